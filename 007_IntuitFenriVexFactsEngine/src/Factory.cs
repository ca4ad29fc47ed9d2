/*
 * Static service locator mapping an interface type to a creator delegate that GetInstance calls on
 * each request. The static constructor registers defaults for the logger, engine config,
 * diagnostics and persisted state. Each default returns one shared object, so every caller gets
 * the same instance until a creator is replaced with SetCreator. Reset rebuilds those defaults and
 * drops every custom registration, including ones for types that have no default and must be
 * registered again before use.
 */
using System;
using System.Collections.Generic;

namespace Intuit.FenriVex.FactsEngine
{
    public static class Factory
    {
        static Factory()
        {
            typeToCreator = new Dictionary<Type, Delegate>();
            InitFactory();
        }
        #region Private Methods
        private static void InitFactory()
        {
            // Clearing drops every creator set through SetCreator, not only the defaults.
            typeToCreator.Clear();
            // Fresh default objects are created on each init, so after Reset callers get instances
            // different from the ones handed out before.
            DefaultLogger = new DebugLogger();
            defaultEngineConfig = new EngineConfig();
            defaultEngineDiagnostics = new EngineDiagnostics();
            defaultPersistedEngineState = new PersistedEngineState();

            SetCreator<Interfaces.ILogger>(GetLogger);
            SetCreator<Interfaces.IEngineConfig>(GetDefaultEngineConfig);
            SetCreator<Interfaces.IEngineDiagnostics>(GetDefaultEngineDiagnostics);
            SetCreator<Interfaces.IPersistedEngineState>(GetDefaultPersistEngineState);
        }
        internal static void Reset()
        {
            InitFactory();
        }
        #endregion Private Methods
        #region Public Methods
        /// <summary>
        /// Throws if no creator was registered for T (the dictionary indexer fails first) or if the
        /// creator returns null. The as-cast matches because SetCreator stores only Func&lt;T&gt;
        /// under typeof(T).
        /// </summary>
        public static T GetInstance<T>()
        {
            Func<T> creator = typeToCreator[typeof(T)] as Func<T>;
            if (creator == null)
            {
                throw new Exception(string.Format("Could not get a creator for type:{0}", typeof(T)));
            }
            T theInstance = creator();
            if (theInstance == null)
            {
                throw new Exception(string.Format("Could not get an instance for type:{0}", typeof(T)));
            }
            return theInstance;
        }
        public static void SetCreator<T>(Func<T> creator)
        {
            if (creator == null)
            {
                throw new ArgumentNullException("creator");
            }
            // A later call for the same type replaces the earlier creator.
            typeToCreator[typeof(T)] = creator;
        }
        #endregion Public Methods

        #region Private Members
        private static Interfaces.ILogger DefaultLogger;
        private static Interfaces.IEngineConfig defaultEngineConfig;
        private static Interfaces.IEngineDiagnostics defaultEngineDiagnostics;
        private static Interfaces.IPersistedEngineState defaultPersistedEngineState;
        private static readonly Dictionary<System.Type, Delegate> typeToCreator;
        #endregion Private Members

        private static Interfaces.ILogger GetLogger()
        {
            return DefaultLogger;
        }
        public static Interfaces.IEngineConfig GetDefaultEngineConfig()
        {
            return defaultEngineConfig;
        }
        public static Interfaces.IEngineDiagnostics GetDefaultEngineDiagnostics()
        {
            return defaultEngineDiagnostics;
        }
        public static Interfaces.IPersistedEngineState GetDefaultPersistEngineState()
        {
            return defaultPersistedEngineState;
        }
    }
}

using System;
using System.Collections.Generic;

using Intuit.FenriVex.FactsEngine.Interfaces;

namespace Intuit.FenriVex.FactsEngine
{
    /// <summary>
    /// Context for the engine.
    /// </summary>
    public class EngineContext
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public EngineContext()
        {
            // Initialize the fact source types.
            factSourceTypes = new Dictionary<string, Func<IFactSource>>();
            // Tracking is off unless WithTrackingEnabled(true) is called.
            TrackingEnabled = false;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="logger"> The logger instance. </param>
        public EngineContext(ILogger logger) : this()
        {
            if (logger != null)
            {
                // A logger given here is registered at once, before Initialize, so it is used even
                // if Initialize is never called.
                Factory.SetCreator<ILogger>(() => logger);
                // Reads IEngineConfig from the Factory. At this point only a config registered
                // earlier is available, since WithEngineConfig cannot yet have run.
                ConfigureLogLevel();
            }
        }

        /// <summary>
        /// Fluent interface to set the configuration settings.
        /// </summary>
        /// <param name="engineConfig"> The configuration settings. </param>
        /// <returns> The current engine context. </returns>
        public EngineContext WithEngineConfig(IEngineConfig engineConfig)
        {
            // The With methods only record values; nothing is registered with the Factory until
            // Initialize runs.
            this.engineConfig = engineConfig;
            return this;
        }

        /// <summary>
        /// Fluent interface to set the fact definitions provider.
        /// </summary>
        /// <param name="factDefinitionsProvider"> The fact definitions provider. </param>
        /// <returns> The current engine context. </returns>
        public EngineContext WithFactDefinitionsProvider(IFactDefinitionsProvider factDefinitionsProvider)
        {
            this.factDefinitionsProvider = factDefinitionsProvider;
            return this;
        }

        /// <summary>
        /// Fluent interface to set the fact store.
        /// </summary>
        /// <param name="factStore"> The fact store. </param>
        /// <returns> The current engine context. </returns>
        public EngineContext WithFactStore(IFactStore factStore)
        {
            this.factStore = factStore;
            return this;
        }

        /// <summary>
        /// Fluent interface to set the tracking flag.
        /// </summary>
        /// <param name="trackingEnabled"> Whether to enable the tracking of diagnostics. </param>
        /// <returns> The current engine context. </returns>
        public EngineContext WithTrackingEnabled(bool trackingEnabled)
        {
            this.TrackingEnabled = trackingEnabled;
            return this;
        }

        /// <summary>
        /// Fluent interface to set the folder for persistence.
        /// </summary>
        /// <param name="folderForPersistence"> The folder for persistence. </param>
        /// <returns> The current engine context. </returns>
        public EngineContext WithFolderForPersistence(string folderForPersistence)
        {
            //store the folder for persistence
            FolderForPersistence = folderForPersistence;
            return this;
        }

        /// <summary>
        /// Fluent interface to add a fact source type.
        /// </summary>
        /// <param name="factSourceType"> Fact source type. </param>
        /// <param name="factSourceCreator"> Fact source creator. </param>
        /// <returns> The engine context. </returns>
        public EngineContext AddFactSource(string factSourceType, Func<IFactSource> factSourceCreator)
        {
            // Store the fact definition source instance with key
            factSourceTypes[factSourceType] = factSourceCreator;
            return this;
        }

        /// <summary>
        /// Get a fact source for a fact source type.
        /// </summary>
        /// <param name="factSourceType"> Fact source type. </param>
        /// <returns> Fact source creator. </returns>
        public IFactSource GetFactSource(string factSourceType)
        {
            IFactSource value = null;

            Func<IFactSource> factSourceCreator;
            if (factSourceTypes.TryGetValue(factSourceType, out factSourceCreator))
            {
                // The creator runs on every call, so each call may return a new source instance.
                value = factSourceCreator();
            }

            // Returns null for an unregistered type rather than throwing.
            return value;
        }

        /// <summary>
        /// Fluent interface to set the analytics reporter.
        /// </summary>
        /// <param name="analyticsReporter"> The analytics report. </param>
        /// <returns> The current engine context. </returns>
        public EngineContext WithAnalyticsReporter(IAnalyticsReporter analyticsReporter)
        {
            this.analyticsReporter = analyticsReporter;
            return this;
        }

        /// <summary>
        /// Initialize from the components setup by dependency injection
        /// and the configuration.
        /// </summary>
        public void Initialize()
        {
            // Set up all our dependencies
            if (engineConfig != null)
            {
                Factory.SetCreator<IEngineConfig>(() => engineConfig);
                // The log level is applied again here because the configured engine config is only
                // now registered.
                ConfigureLogLevel();
            }
            else
            {
                // With no config supplied, the Factory's default config is taken. The log level is
                // not reapplied on this path.
                engineConfig = Factory.GetInstance<IEngineConfig>();
            }

            if (factDefinitionsProvider != null)
            {
                Factory.SetCreator<IFactDefinitionsProvider>(() => factDefinitionsProvider);
            }

            if (factStore != null)
            {
                Factory.SetCreator<IFactStore>(() => factStore);
            }

            if (analyticsReporter != null)
            {
                Factory.SetCreator<IAnalyticsReporter>(() => analyticsReporter);
            }

            if (CFMetadataProvider != null)
            {
                Factory.SetCreator<ICFMetadataProvider>(() => CFMetadataProvider);
            }

            // Store the current context.
            currentContext = this;
        }

        /// <summary>
        /// Gets the current engine context.
        /// </summary>
        public static EngineContext CurrentContext
        {
            get
            {
                if (currentContext == null)
                {
                    // Callers that use persistence or the cache file need Initialize to have run
                    // first.
                    throw new Exception("EngineContext is not initialized");
                }
                return currentContext;
            }
        }
        
        /// <summary>
        /// Gets the current engine configuration.
        /// </summary>
        public IEngineConfig engineConfig { get; private set; }

        /// <summary>
        /// Gets the current CF metadata provider.
        /// </summary>
        public ICFMetadataProvider CFMetadataProvider { get; private set; }

        /// <summary>
        /// Gets the current fact definition provider.
        /// </summary>
        public IFactDefinitionsProvider factDefinitionsProvider { get; private set; }
        
        /// <summary>
        /// Gets the current fact store.
        /// </summary>
        public IFactStore factStore { get; private set; }

        /// <summary>
        /// Gets the current analytics reporter.
        /// </summary>
        public IAnalyticsReporter analyticsReporter { get; private set; }

        /// <summary>
        /// Gets whether the tracking of diagnostics is enabled.
        /// </summary>
        public bool TrackingEnabled { get; private set; }

        /// <summary>
        /// Gets the folder for persistence.
        /// </summary>
        public string FolderForPersistence { get; private set; }

        /// <summary>
        /// Configure the log level.
        /// </summary>
        private void ConfigureLogLevel()
        {
            var existingLogger = Factory.GetInstance<ILogger>();
            // A DebugLogger is never wrapped, so it keeps logging at every level.
            if (existingLogger is DebugLogger)
            {
                return;
            }

            var engineConfig = Factory.GetInstance<IEngineConfig>();
            var loggerDecorator = existingLogger as LogLevelFilteringLogger;
            // The existing decorator is reused, so calling this twice never stacks one filter on
            // another.
            if (null == loggerDecorator)
            {
                loggerDecorator = new LogLevelFilteringLogger(existingLogger);
                Factory.SetCreator<ILogger>(() => loggerDecorator);
            }

            // engineConfig here is the Factory instance; a null config throws at this point.
            loggerDecorator.SetLogLevel(engineConfig.LogLevel);
        }

        /// <summary>
        /// The current context.
        /// </summary>
        private static EngineContext currentContext;

        /// <summary>
        /// The fact source types.
        /// </summary>
        private Dictionary<string, Func<IFactSource>> factSourceTypes;

        /// <summary>
        /// Fluent interface to set the CF metadata.
        /// </summary>
        /// <param name="cfMetadata"> The CF metadata provider. </param>
        /// <returns> The current engine context. </returns>
        public EngineContext WithCFMetadataProvider(ICFMetadataProvider cfMetadata)
        {
            this.CFMetadataProvider = cfMetadata;
            return this;
        }
    }
}

/*
 * Holds the facts engine's settings and builds them from defaults or from an XML document. The
 * constructor chain lets each overload take one more setting than the one before, filling the rest
 * from the Default fields. FromXML reads each child of the FactsEngineConfig root on its own, so a
 * missing, empty or unparsable element falls back to its default with a logged warning instead of
 * failing the whole config. The minimum query timeout is enforced only on the XML path; the
 * constructors accept any value.
 */
#region namespace references
using Intuit.FenriVex.FactsEngine.Interfaces;
using System;
using System.Globalization;
using System.Xml.Linq;
#endregion

namespace Intuit.FenriVex.FactsEngine
{
    public class EngineConfig : IEngineConfig
    {
        public static readonly bool DefaultIsEngineTurnedOn = false;
        public static readonly LogLevel DefaultLogLevel = LogLevel.Warning;
        public static readonly TimeSpan DefaultQueryTimeout = TimeSpan.FromSeconds(10);
        public static readonly TimeSpan DefaultMinimumQueryTimeout = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan DefaultUploadFrequency = TimeSpan.FromHours(24);
        public static readonly string DefaultDiagnosticsFilePath = null;
        public static readonly TimeSpan DefaultWaitTimeAfterFileOpen = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan DefaultThrottleTimeFactEvaluation = TimeSpan.FromSeconds(5);
        public static readonly bool DefaultIsEvaluationTimeTurnedOn = false;

        public bool IsEngineTurnedOn { get; private set; }
        public LogLevel LogLevel { get; private set; }
        public TimeSpan QueryTimeOut { get; private set; }
        public TimeSpan UploadFrequency { get; private set; }
        public string DiagnosticsFilePath { get; private set; }
        public TimeSpan WaitTimeAfterFileOpen { get; private set; }
        public TimeSpan ThrottleTimeFactEvaluation { get; private set; }
        public bool IsEvaluationTimeTurnedOn { get; private set; }
            
        /// <summary>
        /// Takes every value from the Default fields.
        /// </summary>
        public EngineConfig()
            : this(DefaultIsEngineTurnedOn, DefaultLogLevel, DefaultQueryTimeout, DefaultUploadFrequency)
        { }

        public EngineConfig(bool isEngineTurnedOn, LogLevel logLevel, TimeSpan queryTimeOut, TimeSpan uploadFrequency)
            : this(isEngineTurnedOn, logLevel, queryTimeOut, uploadFrequency, DefaultDiagnosticsFilePath)
        { }

        public EngineConfig(bool isEngineTurnedOn, LogLevel logLevel, TimeSpan queryTimeOut, TimeSpan uploadFrequency, string diagnosticsFilePath)
            : this(isEngineTurnedOn, logLevel, queryTimeOut, uploadFrequency, diagnosticsFilePath, DefaultWaitTimeAfterFileOpen)
        { }

        public EngineConfig(bool isEngineTurnedOn, LogLevel logLevel, TimeSpan queryTimeOut, TimeSpan uploadFrequency, string diagnosticsFilePath, TimeSpan waitTimeAfterFileOpen)
            : this(isEngineTurnedOn, logLevel, queryTimeOut, uploadFrequency, diagnosticsFilePath, waitTimeAfterFileOpen, DefaultThrottleTimeFactEvaluation)
        { }

        public EngineConfig(bool isEngineTurnedOn, LogLevel logLevel, TimeSpan queryTimeOut, TimeSpan uploadFrequency, string diagnosticsFilePath, TimeSpan waitTimeAfterFileOpen, TimeSpan throttleTimeFactEvaluation)
            : this(isEngineTurnedOn, logLevel, queryTimeOut, uploadFrequency, diagnosticsFilePath, waitTimeAfterFileOpen, throttleTimeFactEvaluation, DefaultIsEvaluationTimeTurnedOn)
        { }

        public EngineConfig(bool isEngineTurnedOn, LogLevel logLevel, TimeSpan queryTimeOut, TimeSpan uploadFrequency, string diagnosticsFilePath, TimeSpan waitTimeAfterFileOpen, TimeSpan throttleTimeFactEvaluation, bool isEvaluationTimeTurnedOn)
        {
            IsEngineTurnedOn = isEngineTurnedOn;
            LogLevel = logLevel;
            QueryTimeOut = queryTimeOut;
            UploadFrequency = uploadFrequency;
            DiagnosticsFilePath = diagnosticsFilePath;
            WaitTimeAfterFileOpen = waitTimeAfterFileOpen;
            ThrottleTimeFactEvaluation = throttleTimeFactEvaluation;
            IsEvaluationTimeTurnedOn = isEvaluationTimeTurnedOn;
        }

        /// <summary>
        /// Malformed XML makes XDocument.Parse throw to the caller. A document whose root is not
        /// FactsEngineConfig passes null to FromXElement, whose first lookup then throws inside its
        /// try block, so every setting keeps its default.
        /// </summary>
        public static IEngineConfig FromXML(string serializeEngineConfigXML)
        {
            XDocument xDocument = XDocument.Parse(serializeEngineConfigXML);
            return FromXElement(xDocument.Element("FactsEngineConfig"));
        }

        /// <summary>
        /// Starts from a default-built config and overwrites each property in turn. A converter
        /// failure is handled inside GetValueOfChildElement, so the outer catch only sees
        /// structural errors, and any properties not set by then keep their defaults.
        /// </summary>
        private static EngineConfig FromXElement(XElement xElement)
        {
            ILogger logger = Factory.GetInstance<ILogger>();
            EngineConfig factEngineConfig = new EngineConfig(DefaultIsEngineTurnedOn, DefaultLogLevel, DefaultQueryTimeout, DefaultUploadFrequency);
            try
            {
                factEngineConfig.IsEngineTurnedOn = GetValueOfChildElement(xElement, "FactsEngineTurnedOn", DefaultIsEngineTurnedOn, str => Boolean.Parse(str));
                factEngineConfig.QueryTimeOut = GetValueOfChildElement(xElement, "QueryTimeOutInSeconds", DefaultQueryTimeout, str => TimeSpan.FromSeconds(Int32.Parse(str, CultureInfo.InvariantCulture)));

                // Clamps short timeouts; QueryTimeOutInSeconds of 3 becomes 5 seconds, and a
                // negative value is raised the same way.
                if (factEngineConfig.QueryTimeOut < DefaultMinimumQueryTimeout)
                {
                    factEngineConfig.QueryTimeOut = DefaultMinimumQueryTimeout;
                    logger.LogWarning("EngineConfig", "Query timeout cannot be less than {0}; defaulting to {0}.", factEngineConfig.QueryTimeOut);
                }

                factEngineConfig.LogLevel = GetValueOfChildElement(xElement, "LogLevel", DefaultLogLevel, str => GetLogLevel(str));
                // The element is read as whole minutes; 1440 gives 24 hours, the same as the
                // default.
                factEngineConfig.UploadFrequency = GetValueOfChildElement(xElement, "UploadFrequencyInMin", DefaultUploadFrequency, str => TimeSpan.FromMinutes(Int32.Parse(str, CultureInfo.InvariantCulture)));
                // Unlike the constructor default of null, a missing path element here yields an
                // empty string.
                factEngineConfig.DiagnosticsFilePath = GetValueOfChildElement(xElement, "DiagnosticsFilePath", String.Empty, str => str);
                factEngineConfig.WaitTimeAfterFileOpen = GetValueOfChildElement(xElement, "WaitTimeAfterFileOpenInSeconds", DefaultWaitTimeAfterFileOpen, str => TimeSpan.FromSeconds(Int32.Parse(str, CultureInfo.InvariantCulture)));
                factEngineConfig.ThrottleTimeFactEvaluation = GetValueOfChildElement(xElement, "ThrottleTimeFactEvaluationInSeconds", DefaultThrottleTimeFactEvaluation, str => TimeSpan.FromSeconds(Int32.Parse(str, CultureInfo.InvariantCulture)));
                factEngineConfig.IsEvaluationTimeTurnedOn = GetValueOfChildElement(xElement, "EvaluationTimeTurnedOn", DefaultIsEvaluationTimeTurnedOn, str => Boolean.Parse(str));
            }
            catch (Exception ex)
            {
                logger.LogWarning("EngineConfig", "Error configuring engine; Using default values for some members;{2}EngineConfig:{0}{2}Error:{1}", factEngineConfig, ex.ToString(), Environment.NewLine);
            }

            return factEngineConfig;
        }

        /// <summary>
        /// Empty or missing text returns the default without calling the converter. A converter
        /// that throws also returns the default, so "10.5" for an integer setting, or "1" for a
        /// Boolean.Parse setting, falls back with a logged warning.
        /// </summary>
        private static T GetValueOfChildElement<T>(XElement parent, string childElementName, T defaultValue, Func<string, T> converter)
        {
            ILogger logger = Factory.GetInstance<ILogger>();

            string configValueAsString = GetStringValueOfChildElement(parent, childElementName);
            if (String.IsNullOrEmpty(configValueAsString))
            {
                logger.LogWarning("EngineConfig", "An error occurred while reading value for element:{0}; Defaulting to {1}; ", childElementName, defaultValue);
                return defaultValue;
            }

            T value = defaultValue;
            try
            {
                T convertedValue = converter(configValueAsString);
                value = convertedValue;
            }
            catch (Exception ex)
            {
                logger.LogWarning("EngineConfig", "An error occurred while reading value for element:{0}; Defaulting to {1}; Error:{2}", childElementName, defaultValue, ex.ToString());
            }
            return value;
        }

        /// <summary>
        /// Returns null for a missing child. A null parent throws NullReferenceException from the
        /// first Element call.
        /// </summary>
        private static string GetStringValueOfChildElement(XElement parent, string childElementName)
        {
            if (parent.Element(childElementName) == null)
            {
                return null;
            }
            return parent.Element(childElementName).Value;
        }

        /// <summary>
        /// Matching ignores case, so "DEBUG" maps to Debug. Any unknown text quietly returns
        /// DefaultLogLevel, which is Warning, and nothing is logged.
        /// </summary>
        private static LogLevel GetLogLevel(string loglevelStr)
        {
            switch (loglevelStr.ToLower())
            {
                case "debug":
                    return LogLevel.Debug;
                case "info":
                    return LogLevel.Info;
                case "warning":
                    return LogLevel.Warning;
                case "error":
                    return LogLevel.Error;
                default:
                    return DefaultLogLevel;
            }
        }    
    }
}

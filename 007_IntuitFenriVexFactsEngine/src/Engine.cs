/*
 * Runs one facts-engine pass. The pass skips work unless the persisted last-run time plus the
 * configured upload frequency has passed, then evaluates every loaded fact definition and stores
 * each result. It pushes the stored facts to the reporter when tracking is enabled, records the
 * new run time and caches the facts. Each definition gets a freshly created fact source that is
 * cleaned up straight after use, and the in-use sources are tracked in a lock-protected map so
 * Abort can clean them up from another thread. Abort is delivered through an event that the
 * throttle waits and abort checks turn into an exception. Completion is signalled on a named
 * manual-reset event whatever the outcome.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;

namespace Intuit.FenriVex.FactsEngine
{
    public class Engine
    {
        /// <summary>
        /// Format of the persisted last-run time: day first, 24-hour clock, no fractional seconds;
        /// IsEngineRunDue parses with exactly this format, so both sides must change together.
        /// </summary>
        private const string PersistedDateTimeFormat = "dd-MM-yyyy HH:mm:ss";
        public static readonly string DiagnosticSourceName = "Engine";
        /// <summary>
        /// Because the completed event is created with this name, any process that opens a wait
        /// handle by the same name can wait for a run to finish.
        /// </summary>
        public static string EngineCompletedEventName = "{EE3A7B4E-2772-41F9-A8EC-EA93726B1680}";

        private static class DiagnosticIdentifiers
        {
            public static readonly string StartTime = "StartTime";
            public static readonly string EndTime = "EndTime";
            public static readonly string DumpDiagnosticsToFile = "DumpDiagnosticsToFile";
            public static readonly string SessionId = "SessionId";
        }

        /// <summary>
        /// Resolved once when the engine is constructed, so a logger registered with Factory later
        /// is not picked up by this instance.
        /// </summary>
        private Interfaces.ILogger logger = Factory.GetInstance<Interfaces.ILogger>();
        public Engine()
        {
            // Keys are source type names compared case-insensitively, so "Sql" and "SQL" share one
            // entry.
            factSources = new Dictionary<string, FactSourceState>(StringComparer.OrdinalIgnoreCase);
            // Manual reset and initially unsignalled: once Run sets it, it stays signalled for
            // every waiter until the next Run resets it.
            engineCompletedEvent = new EventWaitHandle(false, EventResetMode.ManualReset, EngineCompletedEventName);
            // Unnamed, so only this instance's Abort can signal it.
            engineAbortEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        }
        /// <summary>
        /// Every exception, including the one thrown on abort, is logged rather than rethrown, and
        /// the completed event is set in finally so waiters are always released.
        /// </summary>
        public void Run()
        {
            try
            {
                // Clears any earlier abort first; otherwise a previous Abort would make the first
                // abort check of this run throw at once.
                ResetAbortEvent();
                SetEngineStarted();
                RunInternal();
            }
            catch(Exception exp)
            {
                logger.LogError(DiagnosticSourceName, "Error running facts engine; Error:{0}", exp.ToString());
            }
            finally
            {
                SetEngineCompleted();
            }
        }
        /// <summary>
        /// Does not wait for Run to stop: it signals the event so the next check or throttle wait
        /// in Run throws, then cleans up the sources currently in the map.
        /// </summary>
        public void Abort()
        {
            logger.LogInfo(DiagnosticSourceName,"Setting flag for abort");
            engineAbortEvent.Set();
            CleanupFactSources();
        }

        /// <summary>
        /// Steps run in order, and any abort or failure skips the rest; the finally block still
        /// records the end time and dumps diagnostics.
        /// </summary>
        private void RunInternal()
        {
            try
            {
                CreateSessionId();
                LogEngineStart();

                // When the run is not due nothing else happens, and the last-run time is left
                // unchanged.
                if (!IsEngineRunDue())
                {
                    return;
                }

                // Makes sure the identifier exists, reading or creating it, before any fact is
                // evaluated.
                FactsEngineUid.Instance.EnsureAvailable();

                Interfaces.IFactDefinitionsProvider factDefinitonsProvider = Factory.GetInstance<Interfaces.IFactDefinitionsProvider>();
                Interfaces.IFactStore factStore = Factory.GetInstance<Interfaces.IFactStore>();
                CheckForEngineAbort();

                // Reload empties the definition list, so the FactDefinitionsList read inside
                // EvaluateFacts loads it again for this run.
                factDefinitonsProvider.ReloadDefinitions();
                EvaluateFacts(factDefinitonsProvider, factStore);
                if (FactsCanBeReported())
                {
                    ReportFactsToServer(factStore, factDefinitonsProvider);
                }
                // Reached only when evaluation and reporting finished without throwing, so an
                // aborted or failed run stays due for the next call.
                UpdateLastRunTime();

                factStore.PutFactsToCache();
            }
            finally
            {
                LogEngineEnd();
                DumpDiagnostics();
            }

        }

        /// <summary>
        /// Returns true only when UtcNow is strictly later than last run plus UploadFrequency. For
        /// example, with a last run at 10:00 and a frequency of 24 hours, the run becomes due after
        /// 10:00 the next day. A missing or unparsable entry leaves DateTime.MinValue, which makes
        /// the run due.
        /// </summary>
        private bool IsEngineRunDue()
        {
            bool runDue = false;

            DateTime lastRanDate = DateTime.MinValue;
            Interfaces.IPersistedEngineState persistState = Factory.GetInstance<Interfaces.IPersistedEngineState>();
            Interfaces.ICFMetadataProvider provider = Factory.GetInstance<Interfaces.ICFMetadataProvider>();
            Interfaces.IEngineConfig engineConfig = Factory.GetInstance<Interfaces.IEngineConfig>();

            // The persisted entry is keyed by this company GUID, so each company keeps its own
            // schedule.
            string cidAndRealmID = provider.CompanyGUID;

            string lastUploadDate;
            if (persistState.TryGetEntry(cidAndRealmID, "LastUpdatedTime", out lastUploadDate))
            {
                DateTime lastUploadDateValue;
                if (DateTime.TryParseExact(lastUploadDate, PersistedDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out lastUploadDateValue))
                {
                    lastRanDate = lastUploadDateValue;
                }
            }

            DateTime nextScheduledTime = lastRanDate + engineConfig.UploadFrequency;
            if (DateTime.UtcNow > nextScheduledTime)
            {
                runDue = true;
                logger.LogInfo(DiagnosticSourceName, "Engine run is due; Last run time:{0}",
                    lastRanDate.ToString(PersistedDateTimeFormat, CultureInfo.InvariantCulture));
            }
            else
            {
                logger.LogInfo(DiagnosticSourceName, "Engine run is not due; Last run time:{0}",
                    lastRanDate.ToString(PersistedDateTimeFormat, CultureInfo.InvariantCulture));
            }
            return runDue;
        }

        /// <summary>
        /// Stores the current UTC time in the same format IsEngineRunDue parses, then saves the
        /// state so the schedule holds across process restarts.
        /// </summary>
        private void UpdateLastRunTime()
        {
            Interfaces.IPersistedEngineState persistState = Factory.GetInstance<Interfaces.IPersistedEngineState>();
            Interfaces.ICFMetadataProvider provider = Factory.GetInstance<Interfaces.ICFMetadataProvider>();
            string cidAndRealmID = provider.CompanyGUID;

            string value = DateTime.UtcNow.ToString(PersistedDateTimeFormat, CultureInfo.InvariantCulture);
            persistState.AddEntry(cidAndRealmID, "LastUpdatedTime", value);
            persistState.Save();
        }

        /// <summary>
        /// Definitions are handled one after another. Before each one the loop waits the configured
        /// throttle time on the abort event, so an abort ends the wait early and throws out of the
        /// loop.
        /// </summary>
        private void EvaluateFacts(Interfaces.IFactDefinitionsProvider factDefinitonsProvider, Interfaces.IFactStore factStore)
        {
            IList<Interfaces.FactDefinition> factDefinitions = factDefinitonsProvider.FactDefinitionsList;

            foreach (Interfaces.FactDefinition factDefinition in factDefinitions)
            {
                ThrottleFactEvaluation();
                EvaluateFactForEach(factStore, factDefinition);
            }
        }

        /// <summary>
        /// If no source can be obtained, a Failed value carrying the source's status message is
        /// stored instead, so every definition still gets a value. The source is cleaned up and
        /// removed from the map in finally even when Put throws. If GetFactSource throws on abort,
        /// nothing is stored for this definition.
        /// </summary>
        private void EvaluateFactForEach(Interfaces.IFactStore factStore, Interfaces.FactDefinition factDefinition)
        {
            FactSourceState factSourceState = null;
            try
            {
                factSourceState = GetFactSource(factDefinition.SourceTypeName);

                Interfaces.FactValue factValue = null;
                if (factSourceState.FactSource != null)
                {
                    factValue = EvaluateFact(factSourceState.FactSource, factDefinition);
                }
                else
                {
                    factValue = new Interfaces.FactValue(null, Interfaces.FactValueStatus.Failed,
                        factSourceState.StatusMessage);
                }

                factStore.Put(factDefinition, factValue);
            }
            finally
            {
                if (factSourceState != null && factSourceState.FactSource != null)
                {
                    CleanupFactSource(factDefinition.SourceTypeName, factSourceState.FactSource, true);
                }
            }
        }

        /// <summary>
        /// An exception from the source becomes a Failed value holding the exception message; the
        /// query is logged only at debug level.
        /// </summary>
        private Interfaces.FactValue EvaluateFact(Interfaces.IFactSource factSource, Interfaces.FactDefinition factDefinition)
        {

            Interfaces.FactValue factValue = null;
            try
            {
                factValue = factSource.Evaluate(factDefinition);
            }
            catch (Exception exp)
            {
                logger.LogWarning(DiagnosticSourceName, "Error evaluating fact:{0}; Error:{1}", factDefinition,
                    exp.ToString());
                logger.LogDebug(DiagnosticSourceName, "Query:{0}", factDefinition.Query);
                factValue = new Interfaces.FactValue(null, Interfaces.FactValueStatus.Failed, exp.Message);
            }

            return factValue;
        }

        /// <summary>
        /// Takes the same lock as the cleanup methods, and checks for abort inside it, so after
        /// Abort has cleared the map no new source gets registered. Any existing entry for the type
        /// is replaced.
        /// </summary>
        private FactSourceState GetFactSource(string factSourceType)
        {
            lock (this)
            {
                CheckForEngineAbort();
                FactSourceState factSourceState = CreateFactSource(factSourceType);
                factSources[factSourceType] = factSourceState;
                return factSourceState;
            }
        }

        /// <summary>
        /// Never returns null. A null source from the context keeps the default state with an
        /// "Unable to get factSource" message, and an exception from lookup or Initialize yields a
        /// state with that exception's message.
        /// </summary>
        private FactSourceState CreateFactSource(string factSourceType)
        {
            FactSourceState factSourceState = new FactSourceState
            {
                FactSource = null,
                StatusMessage = string.Format("Unable to get factSource:{0}", factSourceType)
            };

            try
            {
                Interfaces.IFactSource factSource;
                factSource = EngineContext.CurrentContext.GetFactSource(factSourceType);
                if (factSource != null)
                {
                    factSource.Initialize(logger);
                    factSourceState = new FactSourceState
                    {
                        FactSource = factSource,
                        StatusMessage = null
                    };
                }
            }
            catch (Exception exp)
            {
                logger.LogError(DiagnosticSourceName, "Error initializing fact source {0}; Error:{1}",
                    factSourceType, exp.ToString());
                factSourceState = new FactSourceState
                {
                    FactSource = null,
                    StatusMessage = exp.Message
                };
            }
            return factSourceState;
        }

        /// <summary>
        /// Sources are cleaned without individual removal because removing entries while
        /// enumerating the dictionary would break the foreach; the map is cleared afterwards
        /// instead.
        /// </summary>
        private void CleanupFactSources()
        {
            lock (this)
            {
                foreach (KeyValuePair<string, FactSourceState> pair in factSources)
                {
                    if (pair.Value != null && pair.Value.FactSource != null)
                    {
                        CleanupFactSource(pair.Key, pair.Value.FactSource, false);
                    }
                }
                factSources.Clear();
            }
        }

        /// <summary>
        /// Exceptions from Cleanup are logged and swallowed, so one failing source does not stop
        /// the others or replace the evaluation result. If Cleanup throws, the removal step is
        /// skipped and the entry stays until CleanupFactSources clears the map.
        /// </summary>
        private void CleanupFactSource(string factSourceType, Interfaces.IFactSource factSource, bool removeFromFactSources)
        {
            try
            {
                lock (this)
                {
                    factSource.Cleanup();
                    if (removeFromFactSources)
                    {
                        factSources.Remove(factSourceType);
                    }
                }
            }
            catch (Exception exp)
            {
                logger.LogWarning(DiagnosticSourceName, "Error cleaning up fact source:{0}; Error:{1}",
                    factSourceType, exp.ToString());
            }
        }

        /// <summary>
        /// Checks for abort first, so an abort during the last evaluation prevents reporting.
        /// </summary>
        private bool FactsCanBeReported()
        {
            CheckForEngineAbort();
            return EngineContext.CurrentContext.TrackingEnabled;
        }
        private void ReportFactsToServer(Interfaces.IFactStore factStore, Interfaces.IFactDefinitionsProvider factDefinitonsProvider)
        {
            Interfaces.IAnalyticsReporter reporter = Factory.GetInstance<Interfaces.IAnalyticsReporter>();
            // The definitions version is sent along with the stored facts.
            reporter.Push(factStore, factDefinitonsProvider.Version);
        }
       
        private void SetEngineStarted()
        {
            engineCompletedEvent.Reset();
        }
        private void SetEngineCompleted()
        {
            engineCompletedEvent.Set();
        }
        private void ResetAbortEvent()
        {
            engineAbortEvent.Reset();
        }
        private void SetAbortEvent()
        {
            engineAbortEvent.Set();
        }
        /// <summary>
        /// Checks for an abort situation with a Zero wait time on the engineAbortEvent.
        /// Throws an exception if abort condition is found
        /// </summary>
        private void CheckForEngineAbort()
        {
            // A zero timeout makes WaitOne return at once, so this only throws if abort is already
            // signalled.
            ThrottleFactEvaluation(TimeSpan.Zero);
        }
        /// <summary>
        /// Waits on the abort event for the specified amount of time
        /// If abort condition is found, then an exception is thrown.
        /// Just sleep if 'abort' is not signalled
        /// </summary>
        private void ThrottleFactEvaluation()
        {
            // Each call blocks for up to the configured ThrottleTimeFactEvaluation, or returns
            // early by throwing if abort is signalled during the wait.
            Interfaces.IEngineConfig config = Factory.GetInstance<Interfaces.IEngineConfig>();
            if (config != null)
            {
                ThrottleFactEvaluation(config.ThrottleTimeFactEvaluation);
            }
        }
        /// <summary>
        /// Waits on the abort event for the specified amount of time
        /// If abort condition is found, then an exception is thrown.
        /// Just sleep if 'abort' is not signalled
        /// </summary>
        /// <param name="waitTime">Time to sleep</param>
        private void ThrottleFactEvaluation(TimeSpan waitTime)
        {
            // WaitOne returns true when the event is signalled and false when the timeout passes.
            bool result = engineAbortEvent.WaitOne(waitTime);
            if (result)
            {
                throw new Exception("Engine was aborted");
            }
        }

        private void CreateSessionId()
        {
            // Format "D" gives 36 characters with hyphens; it is uppercased and stored in
            // diagnostics so the start log and the dump carry the same id.
            sessionId = Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture);
            sessionId = sessionId.ToUpperInvariant();
            Interfaces.IEngineDiagnostics diag = Factory.GetInstance<Interfaces.IEngineDiagnostics>();
            diag.AddEntry(DiagnosticSourceName, DiagnosticIdentifiers.SessionId, sessionId);
        }

        private void LogEngineStart()
        {
            // Local time with milliseconds, unlike the UTC seconds-only format used for the
            // persisted run time.
            string startTimeString = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture);
            Interfaces.IEngineDiagnostics diag = Factory.GetInstance<Interfaces.IEngineDiagnostics>();
            diag.AddEntry(DiagnosticSourceName, DiagnosticIdentifiers.StartTime, startTimeString);
            logger.LogInfo(DiagnosticSourceName, "FactEngine started; Start time:{0}; SessionId:{1}",
                startTimeString,sessionId);
        }
        private void LogEngineEnd()
        {
            string endTimeString = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture);
            Interfaces.IEngineDiagnostics diag = Factory.GetInstance<Interfaces.IEngineDiagnostics>();
            diag.AddEntry(DiagnosticSourceName, DiagnosticIdentifiers.EndTime, endTimeString);
            logger.LogInfo(DiagnosticSourceName, "FactEngine ended; End time:{0}",
                endTimeString);
        }

        /// <summary>
        /// Always records whether a dump was made. An empty path records False and returns.
        /// Otherwise FileMode.Create truncates any existing file, and write errors are only logged.
        /// </summary>
        private void DumpDiagnostics()
        {
            Interfaces.IEngineDiagnostics diag = Factory.GetInstance<Interfaces.IEngineDiagnostics>();
            Interfaces.IEngineConfig config = Factory.GetInstance<Interfaces.IEngineConfig>();

            bool shouldDump = !string.IsNullOrEmpty(config.DiagnosticsFilePath);
            diag.AddEntry(DiagnosticSourceName, DiagnosticIdentifiers.DumpDiagnosticsToFile, shouldDump.ToString());
            if(!shouldDump)
            {
                return;
            }

            try
            {
                using (System.IO.Stream dumpStream = System.IO.File.Open( config.DiagnosticsFilePath,
                                                                            System.IO.FileMode.Create,
                                                                            System.IO.FileAccess.ReadWrite,
                                                                            System.IO.FileShare.ReadWrite))
                {
                    diag.DumpToStream(dumpStream);
                }
            }
            catch(Exception exp)
            {
                logger.LogWarning(DiagnosticSourceName, "Error while dumping diagnostics:{0}", exp.ToString());
            }
        }

        /// <summary>
        /// Holds either a usable source with a null message, or a null source with the reason it is
        /// missing.
        /// </summary>
        private class FactSourceState
        {
            public Interfaces.IFactSource FactSource { get; set; }
            public string StatusMessage { get; set; }
        }
        #region private fields
        /// <summary>
        /// Sources currently in use, keyed by source type name, so Abort can clean up whatever is
        /// still active.
        /// </summary>
        private IDictionary<string, FactSourceState> factSources;
        private EventWaitHandle engineCompletedEvent;
        private EventWaitHandle engineAbortEvent;
        private string sessionId;
        #endregion private fields
    }
}

/*
 * Collects the facts held in a fact store, turns the stored results into string key/value pairs
 * and sends them synchronously to the cloud logging service. If evaluation timing is turned on, it
 * then makes a second upload of per-fact evaluation times. Push drives the flow: it records the
 * fact count in the engine diagnostics, builds a shared header payload from company metadata and
 * the engine uid, and hands each body payload to UploadFacts. The logger, metadata provider,
 * engine config and diagnostics sink are fetched from Factory each time they are used, not kept in
 * fields. Upload exceptions are logged and turned into a null response, so Push records status and
 * response text only for uploads that returned.
 */
#region namespace references
using CLSCLientLibrary;
using Intuit.FenriVex.FactsEngine.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
#endregion

namespace Intuit.FenriVex.FactsEngine
{
    public class AnalyticsReporter : IAnalyticsReporter
    {
        #region private variables

        /// <summary>
        /// Message identifier for the fact-value upload; evaluation times go under
        /// MessageIdentifierForET so the two bodies stay apart.
        /// </summary>
        private const string MessageIdentifier = "NextGenIPD";
        private const string MessageIdentifierForET = "NextGenIPDEvaluationTime";
        private const string Scenario = "FactsEngine";
        private const string SourceName = "AnalyticsReporter";
        /// <summary>
        /// Passed as the token argument to CloudLoggerServiceFactory.GetLoggingService on every
        /// upload.
        /// </summary>
        private const string IPDFactToken = "<IPD_FACT_TOKEN>";

        /// <summary>
        /// Identifiers used as keys in the engine diagnostics store, under SourceName as the
        /// context.
        /// </summary>
        private static class DiagnosticIdentifiers
        {
            public const string UploadStatus = "UploadStatus";
            public const string FactsCount = "FactsCount";
        }

        /// <summary>
        /// Configuration file path handed to the cloud logging library each time UploadFacts
        /// creates a service.
        /// </summary>
        private readonly string m_clsLibraryConfigFilePath;

        #endregion

        public AnalyticsReporter(string clsLibraryConfigFilePath)
        {
            this.m_clsLibraryConfigFilePath = clsLibraryConfigFilePath;
        }

        /// <summary>
        /// The fact count is written to diagnostics before the zero check, so a count of 0 is still
        /// recorded even though nothing is uploaded. Both uploads share basicPayload as the header,
        /// and the evaluation-time upload runs after the fact upload whether or not the fact upload
        /// returned a response.
        /// </summary>
        public void Push(IFactStore factStore, string version)
        {
            CommonUtils.EnsureNotNull(factStore, "factStore");

            ILogger logger = Factory.GetInstance<ILogger>();

            IList<FactDefinition> allFacts = factStore.GetAllFactIdentifier();
            int factsCount = allFacts.Count;
            // This diagnostics entry is keyed by source and identifier, so each Push replaces the
            // count left by the previous one.
            LogFactsCount(factsCount);

            if (factsCount > 0)
            {
                ICFMetadataProvider metadataProvider = Factory.GetInstance<ICFMetadataProvider>();
                string companyGUID = metadataProvider.CompanyGUID;
                string qbVersion = metadataProvider.QBVersion;

                IDictionary<string, string> basicPayload = new Dictionary<string, string>();
                basicPayload.Add("CompanyGUID", companyGUID);
                basicPayload.Add("qbversion", qbVersion);
                basicPayload.Add("engineuid", FactsEngineUid.Instance.GetUid());

                //Upload Facts Data
                IDictionary<string, string> payload = GetPayloadAsKeyValues(factStore, allFacts, version);
                // A null response means UploadFacts caught an exception and already logged it.
                CLSResponse factsResponse = UploadFacts(basicPayload, payload, MessageIdentifier);

                if (factsResponse != null)
                {
                    LogUploadStatus(factsResponse.CLSStatus);
                    // '&' in the response text is rewritten to "||" before it is stored as a
                    // diagnostics entry.
                    LogUploadMessage(factsResponse.Payload.Replace("&", "||"));
                }
                
                //Upload Evaluation Times
                IEngineConfig engineConfig = Factory.GetInstance<IEngineConfig>();                
                if (engineConfig.IsEvaluationTimeTurnedOn)
                {
                    payload.Clear();

                    // The cleared dictionary is replaced by a fresh one built from the same fact
                    // list, filtered to evaluation times.
                    payload = GetEvaluationTimeAsKeyValues(factStore, allFacts, version);
                    CLSResponse evaluationTimesResponse = UploadFacts(basicPayload, payload, MessageIdentifierForET);

                    if (evaluationTimesResponse != null)
                    {
                        LogUploadStatus(evaluationTimesResponse.CLSStatus);
                        LogUploadMessage(evaluationTimesResponse.Payload.Replace("&", "||"));
                    }
                }
            }
            else
            {
                logger.LogError(SourceName, "No Facts are available to upload to CLS server", null);
            }
        }

        /// <summary>
        /// Builds the body for the fact upload. Facts the store has no value for are skipped. The
        /// key is the identifier with dots turned into underscores, prefixed by the source type
        /// context treated the same way; context "A.B" with identifier "x.y" gives "A_B_x_y".
        /// Dictionary.Add throws ArgumentException on a repeated key, for example two facts whose
        /// names differ only by '.' versus '_', or a fact key equal to "FactDefinitionVersion" when
        /// a version is given.
        /// </summary>
        private IDictionary<string, string> GetPayloadAsKeyValues(IFactStore factStore, IList<FactDefinition> allFacts, string version)
        {
            IDictionary<string, string> payload = new Dictionary<string, string>();

            // Insert definition version.
            if (version != null)
            {
                payload.Add("FactDefinitionVersion", version);
            }

            FactValue value;
            foreach (FactDefinition factDefinition in allFacts)
            {
                if (factStore.TryGet(factDefinition, out value))
                {
                    string key = factDefinition.IdentifierName.Replace('.', '_');
                    if (!String.IsNullOrEmpty(factDefinition.SourceTypeContext))
                    {
                        key = String.Format("{0}_", factDefinition.SourceTypeContext)
                            .Replace('.', '_') + key;
                    }
                    // A status other than Succeeded sends the marker "__Failed" in place of the
                    // value.
                    string factValue = value.Status.ToString() == "Succeeded" ? value.Value : "__Failed";
                    payload.Add(key, factValue);
                }
            }
            return payload;
        }

        /// <summary>
        /// Builds the evaluation-time body in the same way as GetPayloadAsKeyValues, but only for
        /// stored facts whose source type name upper-cases to "ACE". The "_ET" suffix is added only
        /// inside the context branch, so a fact with no context keeps the same key it has in the
        /// fact upload.
        /// </summary>
        private IDictionary<string, string> GetEvaluationTimeAsKeyValues(IFactStore factStore, IList<FactDefinition> allFacts, string version)
        {
            IDictionary<string, string> payload = new Dictionary<string, string>();

            // Insert definition version.
            if (version != null)
            {
                payload.Add("FactDefinitionVersion", version);
            }

            FactValue value;
            foreach (FactDefinition factDefinition in allFacts)
            {
                if (factStore.TryGet(factDefinition, out value) && String.Compare(factDefinition.SourceTypeName.ToUpper(), "ACE") == 0)
                {
                    string key = factDefinition.IdentifierName.Replace('.', '_');
                    if (!String.IsNullOrEmpty(factDefinition.SourceTypeContext))
                    {
                        key = String.Format("{0}_", factDefinition.SourceTypeContext)
                            .Replace('.', '_') + key + "_ET";
                    }
                    // Milliseconds are formatted with the invariant culture, so 12.5 ms is always
                    // sent as "12.5", never "12,5". Facts whose status is not Succeeded send
                    // "__Failed".
                    string evaluationTime = value.Status.ToString() == "Succeeded" ? (value.EvaluationTime.TotalMilliseconds).ToString(CultureInfo.InvariantCulture.NumberFormat) : "__Failed";
                    payload.Add(key, evaluationTime);
                }
            }
            return payload;
        }

        /// <summary>
        /// A logging service is created for each call, and LogSync blocks until the server answers.
        /// Any exception, from creating the service or from sending, is logged and swallowed, so
        /// the caller gets null and carries on.
        /// </summary>
        private CLSResponse UploadFacts(IDictionary<string, string> basicPayload, IDictionary<string, string> payload, string messageIdentifier)
        {
            ILogger logger = Factory.GetInstance<ILogger>();

            CLSResponse response = null;

            try
            {
                CLSCLientLibrary.Interface.ICloudLoggingService cloudLoggingService =
                    CloudLoggerServiceFactory.GetLoggingService(IPDFactToken, "qbdt", "fact", m_clsLibraryConfigFilePath);

                response = cloudLoggingService.LogSync(Scenario, messageIdentifier, MessageType.KeyValue, basicPayload, payload);
            }
            catch (Exception ex)
            {
                logger.LogError(SourceName, "Exception from CLSLibrary;Error : {0}", ex);
            }
            return response;
        }

        /// <summary>
        /// Diagnostics entries are keyed by source and identifier, so when both uploads return, the
        /// evaluation-time message replaces the fact-upload message under "STTLogEntry".
        /// </summary>
        private void LogUploadMessage(string messageFacts)
        {
            IEngineDiagnostics adapter = Factory.GetInstance<IEngineDiagnostics>();
            adapter.AddEntry(SourceName, "STTLogEntry", messageFacts);
        }

        /// <summary>
        /// Shares one diagnostics key across both uploads, so the last upload that returned decides
        /// the recorded status.
        /// </summary>
        private void LogUploadStatus(Status uploadStatus)
        {
            IEngineDiagnostics adapter = Factory.GetInstance<IEngineDiagnostics>();
            adapter.AddEntry(SourceName, DiagnosticIdentifiers.UploadStatus, uploadStatus.ToString());
        }

        /// <summary>
        /// The count is formatted with the invariant culture, so the stored text has no
        /// culture-specific grouping.
        /// </summary>
        private void LogFactsCount(int factCount)
        {
            IEngineDiagnostics adapter = Factory.GetInstance<IEngineDiagnostics>();
            adapter.AddEntry(SourceName, DiagnosticIdentifiers.FactsCount, factCount.ToString(CultureInfo.InvariantCulture));
        }
    }
}

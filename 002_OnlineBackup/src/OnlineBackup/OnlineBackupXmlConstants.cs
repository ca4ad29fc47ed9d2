/*
 * Gives the element names of the settings document and the history document as string constants.
 * Each settings XPath joins a slash, the root element name, a slash and a child element name, for
 * example XPathExpForDBid is "/OLBUSettings/DBID". Since only constants are joined, every path is
 * itself a compile-time constant. For the history document there is an absolute path to the events
 * and a relative one for detail lines.
 */
using System;

namespace OnlineBackup
{
    /// <summary>
    /// Element names and paths of the settings and history documents.
    /// </summary>
    public static class OnlineBackupXmlConstants
    {
        /// <summary>
        /// Every settings path below starts with this name, so changing it changes all of them at
        /// once.
        /// </summary>
        public const string OLBUSettingsRootElement = "OLBUSettings";
        public const string DBIDElement = "DBID";
        public const string SymantecRequestTokenElement = "SymantecRequestToken";
        /// <summary>
        /// The doubled word is part of the element name itself. XPathExpForSymantecUserToken is
        /// built from this same string, so the two always agree.
        /// </summary>
        public const string SymantecUserTokenTokenElement = "SymantecUserTokenToken";
        public const string IPPRequestTokenElement = "IPPRequestToken";
        public const string IPPRequestTokenSecretElement = "IPPRequestTokenSecret";
        public const string IPPAccessTokenElement = "IPPAccessToken";
        public const string IPPAccessTokenSecretElement = "IPPAccessTokenSecret";
        public const string NextBackupTimeElement = "NextBackupTime";
        public const string BackupIntervalElement = "BackupInterval";
        public const string CurrentEntitlementElement = "CurrentEntitlement";
        public const string UserNotifiedForLegacySubscribeElement = "UserNotifiedForLegacySubscribe";
        public const string LegacyNotificationOptOutElement = "LegacyNotificationOptOut";
        public const string LastSurveyTimeElement = "LastSurveyTime";
        public const string LastIDPVersionElement = "LastIDPVersion";
        public const string LastActiveUseElement = "LastActiveUse";
        public const string SampleCellElement = "SampleCell";
        public const string AttachDocsElement = "AttachDocs";
        public const string LastBackupSuccessElement = "LastBackupSuccess";
        public const string LastBackupReportElement = "LastBackupReport";
        public const string BackupCountElement = "BackupCount";
        public const string PartialSuccessCountElement = "PartialSuccessCount";
        public const string LastEntitlementCheckElement = "LastEntitlementCheck";
        /// <summary>
        /// This name lacks the Element suffix but serves as an element name like the others,
        /// through XPathExpForEntitlementCheckDeferredCountElement.
        /// </summary>
        public const string EntitlementCheckDeferredCount = "EntitlementCheckDeferredCount";
        public const string QBVersionElement = "QBVersion";
        public const string QBLicenseElement = "QBLicense";
        public const string QBEmailElement = "QBEmail";
        public const string UserLoginElement = "UserLogin";
        public const string UserNameElement = "UserName";
        public const string UserEmailElement = "UserEmail";
        public const string LastExceptionUploadLogTimeElement = "LastExceptionUploadLogTime";
        public const string LastSurveyEligibilityCheckTimeElement = "LastSurveyEligibilityCheckTime";
        /// <summary>
        /// A leading slash makes the path absolute, so it selects only a DBID directly under the
        /// OLBUSettings document element, from whatever node it is evaluated against. Names in
        /// XPath match case-sensitively.
        /// </summary>
        public const string XPathExpForDBid = "/" + OLBUSettingsRootElement + "/" + DBIDElement;
        public const string XPathExpForSymantecRequestToken = "/" + OLBUSettingsRootElement + "/" + SymantecRequestTokenElement;
        public const string XPathExpForSymantecUserToken = "/" + OLBUSettingsRootElement + "/" + SymantecUserTokenTokenElement;
        public const string XPathExpForIPPRequestToken = "/" + OLBUSettingsRootElement + "/" + IPPRequestTokenElement;
        public const string XPathExpForIPPRequestTokenSecret = "/" + OLBUSettingsRootElement + "/" + IPPRequestTokenSecretElement;
        public const string XPathExpForIPPAccessToken = "/" + OLBUSettingsRootElement + "/" + IPPAccessTokenElement;
        public const string XPathExpForIPPAccessTokenSecret = "/" + OLBUSettingsRootElement + "/" + IPPAccessTokenSecretElement;
        public const string XPathExpForNextBackupTime = "/" + OLBUSettingsRootElement + "/" + NextBackupTimeElement;
        public const string XPathExpForBackupInterval = "/" + OLBUSettingsRootElement + "/" + BackupIntervalElement;
        /// <summary>
        /// Like every settings path here, this reaches one level below the root. An element nested
        /// deeper under the same name would not match.
        /// </summary>
        public const string XPathExpForCurrentEntitlement = "/" + OLBUSettingsRootElement + "/" + CurrentEntitlementElement;
        public const string XPathExpForUserNotifiedForLegacySubscribeElement = "/" + OLBUSettingsRootElement + "/" + UserNotifiedForLegacySubscribeElement;
        public const string XPathExpForLegacyNotificationOptOutElement = "/" + OLBUSettingsRootElement + "/" + LegacyNotificationOptOutElement;
        public const string XPathExpForLastSurveyTime = "/" + OLBUSettingsRootElement + "/" + LastSurveyTimeElement;
        public const string XPathExpForLastIDPVersion = "/" + OLBUSettingsRootElement + "/" + LastIDPVersionElement;
        public const string XPathExpForLastActiveUse = "/" + OLBUSettingsRootElement + "/" + LastActiveUseElement;
        public const string XPathExpForSampleCell = "/" + OLBUSettingsRootElement + "/" + SampleCellElement;
        public const string XPathExpForAttachDocs = "/" + OLBUSettingsRootElement + "/" + AttachDocsElement;
        public const string XPathExpForLastBackupSuccessElement = "/" + OLBUSettingsRootElement + "/" + LastBackupSuccessElement;
        public const string XPathExpForLastBackupReportElement = "/" + OLBUSettingsRootElement + "/" + LastBackupReportElement;
        public const string XPathExpForBackupCountElement = "/" + OLBUSettingsRootElement + "/" + BackupCountElement;
        public const string XPathExpForPartialSuccessCountElement = "/" + OLBUSettingsRootElement + "/" + PartialSuccessCountElement;
        public const string XPathExpForLastEntitlementCheckElement = "/" + OLBUSettingsRootElement + "/" + LastEntitlementCheckElement;
        public const string XPathExpForEntitlementCheckDeferredCountElement = "/" + OLBUSettingsRootElement + "/" + EntitlementCheckDeferredCount;
        public const string XPathExpForQBVersion = "/" + OLBUSettingsRootElement + "/" + QBVersionElement;
        public const string XPathExpForQBLicense = "/" + OLBUSettingsRootElement + "/" + QBLicenseElement;
        public const string XPathExpForQBEmail = "/" + OLBUSettingsRootElement + "/" + QBEmailElement;
        public const string XPathExpForUserLogin = "/" + OLBUSettingsRootElement + "/" + UserLoginElement;
        public const string XPathExpForUserName = "/" + OLBUSettingsRootElement + "/" + UserNameElement;
        public const string XPathExpForUserEmail = "/" + OLBUSettingsRootElement + "/" + UserEmailElement;
        public const string XPathExpForLastExceptionUploadLogTime = "/" + OLBUSettingsRootElement + "/" + LastExceptionUploadLogTimeElement;
        /// <summary>
        /// C# copies const values into the code that uses them, so code in other assemblies keeps
        /// the old string until it is recompiled after a change here.
        /// </summary>
        public const string XPathExpForLastSurveyEligibilityCheckTime = "/" + OLBUSettingsRootElement + "/" + LastSurveyEligibilityCheckTimeElement;

        /// <summary>
        /// Root of the history document, kept apart from the settings root.
        /// </summary>
        public const string OLBUHistoryRootElement = "OLBUHistory";
        /// <summary>
        /// Only Event elements directly under the root are reached by XPathExpForEvents.
        /// </summary>
        public const string OLBUEventElement = "Event";
        public const string OLBUEventSummary = "Summary";
        public const string OLBUEventType = "Type";
        public const string OLBUEventTime = "Time";
        public const string OLBUEventDetails = "Details";
        public const string OLBUEventDetailLine = "DetailLine";
        public const string OLBUEventDetailLineSetName = "SetName";
        public const string OLBUEventDetailLineSetResult = "SetResult";
        public const string OLBUEventDetailLineFailedFileList = "FailedFiles";
        public const string OLBUEventDetailFailedFile = "FailedFile";
        public const string OLBUEventDetailFailedFileName = "FileName";
        public const string OLBUEventDetailFailedFileReason = "Reason";
        public const string OLBUEventDetailFailedFileErrorCode = "ErrorCode";
        public const string OLBUEventDetailLineDetailInfo = "DetailInfo";
        /// <summary>
        /// Evaluates to "/OLBUHistory/Event".
        /// </summary>
        public const string XPathExpForEvents = "/" + OLBUHistoryRootElement + "/" + OLBUEventElement;
        /// <summary>Relative to the details element of an event.</summary>
        public const string XPathExpForEventDetailLines = OLBUEventDetailLine;
    }
}

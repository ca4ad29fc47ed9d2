/*
 * Keeps a history of backup and restore outcomes in one shared instance, holding the events in a
 * list sorted by time. The instance loads that list from an XML stream in the working folder when
 * it is created, and rewrites the whole list each time an event is added. Events come from
 * OLBUStatus.StatusChanged: each status code that maps to a history type becomes one event, with
 * per-set result lines and failed-file entries. After each save to disk, the same event is sent on
 * a worker thread to three remote tables, as a parent record with nested child records.
 * PopulateFromDisk must run to its end before WriteDataToDisk will write anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Windows.Forms;
using System.Text;

namespace OnlineBackup
{
    public class OLBUHistory
    {
        /// <summary>
        /// Field ids for the top-level event table; the same ids 6 to 8 appear again below because
        /// each id belongs to its own table alias, which is appended to settings.DBid to name the
        /// table.
        /// </summary>
        private const string FID_EVENT_HISTORY_SUMMARY = "6";
        private const string FID_EVENT_HISTORY_TYPE = "7";
        private const string FID_EVENT_HISTORY_TIME = "8";
        private const string TABLE_ALIAS_EVENT_HISTORY = "/(_dbid_EventHistory)";

        private const string FID_EVENT_HISTORY_LINE_SET_NAME = "6";
        private const string FID_EVENT_HISTORY_LINE_RESULT = "7";
        private const string FID_EVENT_HISTORY_LINE_DETAIL = "8";
        private const string FID_EVENT_HISTORY_LINE_FK = "9";
        private const string TABLE_ALIAS_EVENT_HISTORY_LINE = "/(_dbid_EventHistoryDetailLines)";

        private const string FID_EVENT_HISTORY_LINE_FF_FILE_NAME = "6";
        private const string FID_EVENT_HISTORY_LINE_FF_ERROR_DETAIL = "7";
        private const string FID_EVENT_HISTORY_LINE_FF_ERROR_CODE = "8";
        private const string FID_EVENT_HISTORY_LINE_FF_FK = "9";
        private const string TABLE_ALIAS_EVENT_HISTORY_LINE_FF = "/(_dbid_EventHistoryDetailLineFailedFiles)";

        /// <summary>
        /// Schema value passed to the remote add call; SaveHistoryToDB uses the RTB or QA value
        /// when OLBUDebugProperties names that environment, and this one otherwise.
        /// </summary>
        private const string IPP_APP_SCHEMA_FOR_HISTORY = "1.39";
        private const string IPP_APP_SCHEMA_FOR_HISTORY_RTB = "1.34";
        private const string IPP_APP_SCHEMA_FOR_HISTORY_QA = "1.34";

        /// <summary>
        /// Created on first use by GetInstance and returned on every later call.
        /// </summary>
        private static OLBUHistory s_this;

        /// <summary>
        /// Values are stored by name, through ToString and Enum.Parse, both in the XML file and in
        /// the remote tables, so renaming a member changes the stored text and makes Enum.Parse
        /// throw when older files are loaded.
        /// </summary>
        public enum OLBUHistoryEventType
        {
            EventType_Unknown,
            EventType_BackupSuccessful,
            EventType_BackupNoChange,
            EventType_BackupStarted,
            EventType_BackupFailed,
            EventType_BackupCancelled,
            EventType_BackupSuccededWithErrors,
            EventType_BackupNotStarted,
            EventType_RestoreStarted,
            EventType_RestoreSuccessful,
            EventType_RestoreFailed,
            EventType_BackupQBWFailed,
            EventType_RestoreCancelled,
            EventType_RestoreSuccededWithErrors
        }

        public struct OLBUHistoryEvent
        {
            public OLBUHistoryEventType eventType;    
            // eventType is an overall event type -- e.g. if we're doing a 
            // backup in the background and everything goes fine, eventType 
            // might be EventType_BackupSuccesful IF there are no other lines in the event
            // of there are lines they will be read up top down for backup status message
            // BackupNotSetup, BackupNeeded, BackupInProgress
            public OLBUHistoryEventDetailLine[] eventDetails;
            public string eventSummary;
            public DateTime eventTime;
        }

        public struct OLBUHistoryEventDetailLine
        {
            public string setName;
            public OLBUHistoryEventType setResult;
            public FailedFileInfo[] fiInfo; // this record WILL be NULL if no failed files
            public string detailInfo;
        }

        /// <summary>
        /// Returns the live list, not a copy; a caller that adds to it must also call
        /// WriteDataToDisk, as OnStatusChange does, for the change to reach the file.
        /// </summary>
        public SortedList<DateTime, OLBUHistoryEvent> EventList
        {
            get { return m_eventList; }
        }

        /// <summary>
        /// The first call builds the instance, and construction loads the file and subscribes to
        /// status changes, so that call does disk I/O; later calls return the same object.
        /// </summary>
        public static OLBUHistory GetInstance()
        {
            if (s_this == null)
            {
                s_this = new OLBUHistory(OnlineBackupConstants.WorkingPath);
            }
            return s_this;
        }

        // **** Class members for representing/storing in memory/encapsulation of in-memory data
        SortedList<DateTime, OLBUHistoryEvent> m_eventList = new SortedList<DateTime, OLBUHistoryEvent>();

        private string m_workPath;
        /// <summary>
        /// Starts false and is set true only when PopulateFromDisk runs to its end; nothing sets it
        /// back to false, so after one complete load no later write is skipped.
        /// </summary>
        private bool dataHasBeenRead = false;

        /// <summary>
        /// Private, so instances come only from GetInstance; the history is loaded before the
        /// subscription, and the static handler reaches the list through GetInstance.
        /// </summary>
        private OLBUHistory(string storageLocation)
        {
            m_workPath = storageLocation;
            PopulateFromDisk();
            // Subscribe to all the events changes so we can add 
            // historical events at the perfect time
            OLBUStatus.StatusChanged += OnStatusChange;
        }

        // *** Public methods to write to and read from disk

        public void WriteDataToDisk()
        {
            if (!dataHasBeenRead)  // Don't proceed with writing when data was never read in first place. This condition occurs when error occurs in decrytion of OLBUHistory file in encrypted mode
                return;
            // The whole document is built in memory first and only then handed to the history
            // stream, so an exception while building never reaches the stream.
            MemoryStream streamHistory = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(streamHistory, System.Text.Encoding.Default);

            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(OnlineBackupXmlConstants.OLBUHistoryRootElement); 
            doc.AppendChild(root); 

            // SortedList enumerates in key order, so events are written oldest first.
            foreach (KeyValuePair<DateTime, OLBUHistoryEvent> histEntry in m_eventList)
            {
                XmlElement eventEl = doc.CreateElement(OnlineBackupXmlConstants.OLBUEventElement); 

                XmlElement event_summary = doc.CreateElement(OnlineBackupXmlConstants.OLBUEventSummary);
                event_summary.InnerText = histEntry.Value.eventSummary;
                eventEl.AppendChild(event_summary);

                XmlElement event_type = doc.CreateElement(OnlineBackupXmlConstants.OLBUEventType);
                event_type.InnerText = histEntry.Value.eventType.ToString();
                eventEl.AppendChild(event_type);

                XmlElement event_time = doc.CreateElement(OnlineBackupXmlConstants.OLBUEventTime);
                // The key is written through DateTime.ToString, which drops fractions of a second,
                // and PopulateFromDisk reads it back with DateTime.Parse; for example, events at
                // 10:15:30.2 and 10:15:30.7 reload under the same key and only the first is kept.
                event_time.InnerText = histEntry.Key.ToString();
                eventEl.AppendChild(event_time);

                // An event with null details gets no details element, and the reader then leaves
                // eventDetails null; the failed-file list below follows the same rule.
                if (histEntry.Value.eventDetails != null)
                {
                    XmlElement event_details = doc.CreateElement(OnlineBackupXmlConstants.OLBUEventDetails);

                    foreach (OLBUHistoryEventDetailLine detailLine in histEntry.Value.eventDetails)
                    {
                        XmlElement detail_line = doc.CreateElement(OnlineBackupXmlConstants.OLBUEventDetailLine);

                        XmlElement setName = doc.CreateElement(OnlineBackupXmlConstants.OLBUEventDetailLineSetName);
                        setName.InnerText = detailLine.setName;
                        detail_line.AppendChild(setName);

                        XmlElement setResult = doc.CreateElement(OnlineBackupXmlConstants.OLBUEventDetailLineSetResult);
                        setResult.InnerText = detailLine.setResult.ToString();
                        detail_line.AppendChild(setResult);

                        if (detailLine.fiInfo != null)
                        {
                            XmlElement failed_file_list = doc.CreateElement(OnlineBackupXmlConstants.OLBUEventDetailLineFailedFileList);
                            foreach (FailedFileInfo info in detailLine.fiInfo)
                            {
                                XmlElement failed_file = doc.CreateElement(OnlineBackupXmlConstants.OLBUEventDetailFailedFile);
                                XmlElement fileName = doc.CreateElement(OnlineBackupXmlConstants.OLBUEventDetailFailedFileName);
                                fileName.InnerText = info.fileName;
                                failed_file.AppendChild(fileName);

                                XmlElement file_reason = doc.CreateElement(OnlineBackupXmlConstants.OLBUEventDetailFailedFileReason);
                                file_reason.InnerText = info.errorStr;
                                failed_file.AppendChild(file_reason);

                                XmlElement file_error_code = doc.CreateElement(OnlineBackupXmlConstants.OLBUEventDetailFailedFileErrorCode);
                                file_error_code.InnerText = info.errorCode.ToString();
                                failed_file.AppendChild(file_error_code);

                                failed_file_list.AppendChild(failed_file);
                            }
                            detail_line.AppendChild(failed_file_list);
                        }

                        // The reader defaults detailInfo to an empty string, so an empty detail
                        // and a missing element both load as an empty string.
                        XmlElement setResultDetail = doc.CreateElement(OnlineBackupXmlConstants.OLBUEventDetailLineDetailInfo);
                        setResultDetail.InnerText = detailLine.detailInfo;
                        detail_line.AppendChild(setResultDetail);

                        event_details.AppendChild(detail_line);
                    }
                    eventEl.AppendChild(event_details);
                }
                root.AppendChild(eventEl);
            }
            doc.Save(writer);
            // Closing the writer also closes streamHistory, but MemoryStream.ToArray still returns
            // its bytes after close, which the Write below relies on.
            writer.Close();
            ComponentStream hisStream = null;
            try
            {
                // Failures opening or writing the stream are logged and not rethrown, so a caller
                // such as OnStatusChange carries on with the new event held only in memory.
                hisStream = GetOnlineBackupHistoryStream();
                hisStream.Write(streamHistory.ToArray(),ComponentStream.EncryptType.None);
            }
            catch(Exception ex)
            {
                Logger.WriteToLog("ERROR - unable to write backup history to file.", ex);
            }
        }

        // ** public method used to read data from the disk. Used to populate structures in memory
        public void PopulateFromDisk()
        {
            // Clearing first makes this a full reload: events no longer in the file leave memory
            // too, and a failed read leaves the list empty rather than stale.
            ClearData();
            int n = 0;
            byte[] content = null;
            try
            {
                ComponentStream stream = GetOnlineBackupHistoryStream();
                // n is the byte count returned by Read; it stays 0 when the stream throws, and the
                // parse below is then skipped.
                n = stream.Read(out content,ComponentStream.EncryptType.None);
            }
            catch (Exception exception)
            {
                Logger.WriteToLog("Conversion of OLBU History stream to XML string failed, file may be corrupted", exception);
            }
            if (n > 0)
            {
                XmlDocument doc = new XmlDocument();

                MemoryStream memStream = new MemoryStream(content);
                // Malformed XML makes XPathDocument throw outside the try block, so the exception
                // reaches the caller and dataHasBeenRead is not set on that run.
                XPathDocument search = new XPathDocument(memStream);

                XPathNavigator navigator = search.CreateNavigator();
                XPathExpression expr = navigator.Compile(OnlineBackupXmlConstants.XPathExpForEvents);
                XPathNodeIterator iterator = navigator.Select(expr);

                while (iterator.MoveNext())
                {
                    // Every struct field gets a default first because C# requires a local struct
                    // to be fully assigned before it is copied into the list; these defaults are
                    // what a missing child element leaves behind.
                    OLBUHistoryEvent newEvent;
                    newEvent.eventDetails = null;
                    newEvent.eventSummary = null;
                    newEvent.eventTime = DateTime.MinValue;
                    newEvent.eventType = OLBUHistoryEventType.EventType_Unknown;

                    XPathNavigator eventKid = iterator.Current.SelectSingleNode(OnlineBackupXmlConstants.OLBUEventSummary);
                    if (eventKid != null)
                    {
                        newEvent.eventSummary = eventKid.Value;
                    }

                    eventKid = iterator.Current.SelectSingleNode(OnlineBackupXmlConstants.OLBUEventType);
                    if (eventKid != null)
                    {
                        // Enum.Parse throws on a name not defined in OLBUHistoryEventType, which
                        // ends the whole load.
                        newEvent.eventType = (OLBUHistoryEventType)Enum.Parse(typeof(OLBUHistoryEventType), eventKid.Value);
                    }

                    eventKid = iterator.Current.SelectSingleNode(OnlineBackupXmlConstants.OLBUEventTime);
                    if (eventKid != null)
                    {
                        // The parsed time becomes the list key below; an event without a time
                        // element gets DateTime.MinValue.
                        newEvent.eventTime = DateTime.Parse(eventKid.Value);
                    }

                    eventKid = iterator.Current.SelectSingleNode(OnlineBackupXmlConstants.OLBUEventDetails);
                    if (eventKid != null)
                    {
                        XPathExpression eventsetexpr = navigator.Compile(OnlineBackupXmlConstants.XPathExpForEventDetailLines);
                        XPathNodeIterator eventsetiterator = eventKid.Select(eventsetexpr);

                        // The array is sized from Count before MoveNext walks the iterator, so
                        // each index from 0 to Count-1 is filled once; a details element with no
                        // lines, which the writer emits for a zero-length array, loads back as
                        // null.
                        if (eventsetiterator.Count > 0)
                        {
                            newEvent.eventDetails = new OLBUHistoryEventDetailLine[eventsetiterator.Count];
                            int eventsetidx = 0;
                            while (eventsetiterator.MoveNext()) // for each event set
                            {
                                OLBUHistoryEventDetailLine newEventDetail;
                                newEventDetail.setName = null;
                                newEventDetail.setResult = OLBUHistoryEventType.EventType_Unknown;
                                newEventDetail.fiInfo = null;
                                newEventDetail.detailInfo = string.Empty;

                                XPathNavigator detailKid = eventsetiterator.Current.SelectSingleNode(OnlineBackupXmlConstants.OLBUEventDetailLineSetName);
                                if (detailKid != null)
                                {
                                    newEventDetail.setName= detailKid.Value;
                                }

                                detailKid = eventsetiterator.Current.SelectSingleNode(OnlineBackupXmlConstants.OLBUEventDetailLineSetResult);
                                if (detailKid != null)
                                {
                                    newEventDetail.setResult = (OLBUHistoryEventType)Enum.Parse(typeof(OLBUHistoryEventType), detailKid.Value);
                                }

                                detailKid = eventsetiterator.Current.SelectSingleNode(OnlineBackupXmlConstants.OLBUEventDetailLineFailedFileList);
                                if (detailKid != null)
                                {
                                    // The failed-file element name is compiled as a relative path,
                                    // selecting the file elements directly under the list element.
                                    XPathExpression eventsetFiexpr = navigator.Compile(OnlineBackupXmlConstants.OLBUEventDetailFailedFile);
                                    XPathNodeIterator eventsetFiiterator = detailKid.Select(eventsetFiexpr);

                                    if (eventsetFiiterator.Count > 0)
                                    {
                                        newEventDetail.fiInfo = new FailedFileInfo[eventsetFiiterator.Count];
                                        int fileIdx = 0;
                                        while (eventsetFiiterator.MoveNext())
                                        {
                                            XPathNavigator fiKid;
                                            FailedFileInfo fileInfo;

                                            fileInfo.errorCode = 0;
                                            fileInfo.errorStr = null;
                                            fileInfo.fileName = null;

                                            fiKid = eventsetFiiterator.Current.SelectSingleNode(OnlineBackupXmlConstants.OLBUEventDetailFailedFileName);
                                            if (fiKid != null)
                                            {
                                                fileInfo.fileName = fiKid.Value;
                                            }

                                            fiKid = eventsetFiiterator.Current.SelectSingleNode(OnlineBackupXmlConstants.OLBUEventDetailFailedFileReason);
                                            if (fiKid != null)
                                            {
                                                fileInfo.errorStr = fiKid.Value;
                                            }

                                            fiKid = eventsetFiiterator.Current.SelectSingleNode(OnlineBackupXmlConstants.OLBUEventDetailFailedFileErrorCode);
                                            if (fiKid != null)
                                            {
                                                // uint.Parse throws on text that is not a
                                                // non-negative integer within range, which also ends
                                                // the load.
                                                fileInfo.errorCode = uint.Parse(fiKid.Value);
                                            }
                                            newEventDetail.fiInfo[fileIdx] = fileInfo;
                                            fileIdx++;
                                        }
                                    }
                                }

                                detailKid = eventsetiterator.Current.SelectSingleNode(OnlineBackupXmlConstants.OLBUEventDetailLineDetailInfo);
                                if (detailKid != null)
                                {
                                    newEventDetail.detailInfo = detailKid.Value;
                                }

                                newEvent.eventDetails[eventsetidx] = newEventDetail;
                                eventsetidx++;
                            }
                        }
                    }
                    // SortedList keys must be unique, so when a time repeats the first event read
                    // is kept and later ones are dropped.
                    if (!m_eventList.ContainsKey(newEvent.eventTime))
                    {
                        m_eventList.Add(newEvent.eventTime, newEvent);
                    }
                }
            }
            dataHasBeenRead = true;
        }

        public void ClearData()
        {
            m_eventList.Clear();
        }

        // ** Private methods helpful methods
        private ComponentStream GetOnlineBackupHistoryStream()
        {
            // A new ComponentStorage is made on each call; the stream is looked up by the working
            // path and the name HISTORY, so reads and writes address the same stored item.
            ComponentStorage storage = new ComponentStorage();
            ComponentStream hisStream = storage.GetStream("NorvaTo", m_workPath, "HISTORY");
            return hisStream;
        }

        private static void OnStatusChange(object sender, OLBUStatus.StatusChangeArgs args)
        {
            // The switch decides whether anything is recorded at all: codes with no mapping, such
            // as BackupInProgress or BackupNeeded, leave eventType Unknown and the handler does
            // nothing more.
            OLBUHistoryEvent tempEvent;             // Construct an event to add to list
            tempEvent.eventType = OLBUHistoryEventType.EventType_Unknown;

            switch (args.m_newStatus.Code)
            {
                case OLBUStatusCode.RestoreSuccess :
                    tempEvent.eventType = OLBUHistoryEventType.EventType_RestoreSuccessful;
                    break;
                case OLBUStatusCode.RestoreFailed :
                    tempEvent.eventType = OLBUHistoryEventType.EventType_RestoreFailed;
                    break;
                case OLBUStatusCode.RestoreCancelled :
                    tempEvent.eventType = OLBUHistoryEventType.EventType_RestoreCancelled;
                    break;
                case OLBUStatusCode.RestoreSuccessWithErrors :
                    tempEvent.eventType = OLBUHistoryEventType.EventType_RestoreSuccededWithErrors;
                    break;
                case OLBUStatusCode.RestoreInProgress :
                    tempEvent.eventType = OLBUHistoryEventType.EventType_RestoreStarted;
                    break;
                case OLBUStatusCode.BackupSuccess :
                    tempEvent.eventType = OLBUHistoryEventType.EventType_BackupSuccessful;
                    break;
                case OLBUStatusCode.BackupFailure :
                    tempEvent.eventType = OLBUHistoryEventType.EventType_BackupFailed;
                    break;
                case OLBUStatusCode.BackupCancelled :
                    tempEvent.eventType = OLBUHistoryEventType.EventType_BackupCancelled;
                    break;
                case OLBUStatusCode.BackupSuccessWithErrors :
                    tempEvent.eventType = OLBUHistoryEventType.EventType_BackupSuccededWithErrors;
                    break;
                // Manual and scheduled starts both map to BackupStarted, so the history does not
                // show which kind of start it was.
                case OLBUStatusCode.ManualBackupStarted:
                case OLBUStatusCode.ScheduledBackupStarted:
                    tempEvent.eventType = OLBUHistoryEventType.EventType_BackupStarted;
                break;
                case OLBUStatusCode.BackupNeeded:
                case OLBUStatusCode.UnknownState :
                case OLBUStatusCode.BackupNotSetup:
                case OLBUStatusCode.BackupInProgress:
                default :
                    break;
            }
            if (tempEvent.eventType != OLBUHistoryEventType.EventType_Unknown)
            {
                // DateTime.Now becomes the list key; SortedList.Add throws ArgumentException if an
                // event with exactly the same time is already present, and then this status change
                // is neither saved nor uploaded.
                tempEvent.eventTime = DateTime.Now;
                tempEvent.eventSummary = args.m_newStatus.Message;
                tempEvent.eventDetails = null;
                // A null StatusInfo leaves eventDetails null, so neither the file nor the upload
                // gets detail lines.
                if (args.m_newStatus.StatusInfo != null)
                {
                    PopulateEventDetails(ref tempEvent, args.m_newStatus.StatusInfo);
                }

                // The event goes into memory first, then the whole list is written to disk, and
                // only after that does the upload start.
                OLBUHistory.GetInstance().EventList.Add(tempEvent.eventTime, tempEvent);
                OLBUHistory.GetInstance().WriteDataToDisk();

                // The upload runs on its own thread so the status-change caller is not held up by
                // the remote call; the struct is boxed as the thread argument and unboxed in
                // SaveHistoryToDB.
                System.Threading.Thread t = new System.Threading.Thread(SaveHistoryToDB);
                t.Start(tempEvent);
            }
        }

        /// <summary>
        /// Builds one parent record for the event, one child per detail line and, under each line,
        /// one record per failed file, then submits them all in one call. Exceptions are caught and
        /// logged here because an unhandled exception on this worker thread would end the process.
        /// </summary>
        private static void SaveHistoryToDB(object olbuEventParam)
        {
            try
            {
                OLBUHistoryEvent olbuEvent = (OLBUHistoryEvent)olbuEventParam;
                OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();

                // Add top level event record to quickbase
                List<KeyValuePair<string, string>> listOfKeyValuePairs = new List<KeyValuePair<string , string>>();
                listOfKeyValuePairs.Add(new KeyValuePair<string, string>(FID_EVENT_HISTORY_SUMMARY, olbuEvent.eventSummary));
                listOfKeyValuePairs.Add(new KeyValuePair<string, string>(FID_EVENT_HISTORY_TYPE, olbuEvent.eventType.ToString()));
                // The time is sent as UTC text, while memory and the file keep local time; for
                // example, a 14:00 event at UTC+2 is sent as 12:00.
                listOfKeyValuePairs.Add(new KeyValuePair<string, string>(FID_EVENT_HISTORY_TIME, olbuEvent.eventTime.ToUniversalTime().ToString()));

                OnlineBackup.Utilities.QuickBaseAddRecord qbParentEvent =
                    new OnlineBackup.Utilities.QuickBaseAddRecord(settings.DBid + TABLE_ALIAS_EVENT_HISTORY, listOfKeyValuePairs);

                // Only the parent goes into the submitted list; lines and failed files reach the
                // call through the Children lists attached below.
                List<OnlineBackup.Utilities.QuickBaseAddRecord> ltrecAddedToOLBUEventHis = new List<Utilities.QuickBaseAddRecord>();
                ltrecAddedToOLBUEventHis.Add(qbParentEvent);

                // inline event detail is a list of set results -- assuming it exists at all
                if (olbuEvent.eventDetails != null)
                {                    
                    List<OnlineBackup.Utilities.QuickBaseAddRecord> ltRecords = 
                        new List<Utilities.QuickBaseAddRecord>();
                    // Children is set to the list before the loop fills it, so the parent refers
                    // to the same list the loop adds to.
                    qbParentEvent.Children = ltRecords;

                    foreach (OLBUHistoryEventDetailLine eventSetResult in olbuEvent.eventDetails)
                    {
                        List<KeyValuePair<string, string>> listKeyValuePairs = new List<KeyValuePair<string, string>>();
                        listKeyValuePairs.Add(new KeyValuePair<string, string>(FID_EVENT_HISTORY_LINE_SET_NAME, eventSetResult.setName));
                        listKeyValuePairs.Add(new KeyValuePair<string, string>(FID_EVENT_HISTORY_LINE_RESULT , eventSetResult.setResult.ToString()));
                        listKeyValuePairs.Add(new KeyValuePair<string, string>(FID_EVENT_HISTORY_LINE_DETAIL, eventSetResult.detailInfo));
                        // Each line record gets FID_EVENT_HISTORY_LINE_FK as its third argument;
                        // failed-file records below do the same with their own field id.
                        OnlineBackup.Utilities.QuickBaseAddRecord qbEventSetResult = new OnlineBackup.Utilities.QuickBaseAddRecord(settings.DBid + TABLE_ALIAS_EVENT_HISTORY_LINE, listKeyValuePairs, FID_EVENT_HISTORY_LINE_FK);
                        ltRecords.Add(qbEventSetResult);


                        // If failed files exist, make corresponding entries for the same in quick base
                        if (eventSetResult.fiInfo != null)
                        {
                            List<OnlineBackup.Utilities.QuickBaseAddRecord> ltFileRecords = new List<Utilities.QuickBaseAddRecord>();
                            qbEventSetResult.Children = ltFileRecords;

                            foreach (FailedFileInfo ff in eventSetResult.fiInfo)
                            {
                                List<KeyValuePair<string, string>> listKeyValuePairsOfffs = new List<KeyValuePair<string, string>>();
                                listKeyValuePairsOfffs.Add(new KeyValuePair<string, string>(FID_EVENT_HISTORY_LINE_FF_FILE_NAME, ff.fileName));
                                listKeyValuePairsOfffs.Add(new KeyValuePair<string, string>(FID_EVENT_HISTORY_LINE_FF_ERROR_DETAIL, ff.errorStr));
                                listKeyValuePairsOfffs.Add(new KeyValuePair<string, string>(FID_EVENT_HISTORY_LINE_FF_ERROR_CODE, ff.errorCode.ToString()));
                                OnlineBackup.Utilities.QuickBaseAddRecord qbEventSetResultFileFailure = new OnlineBackup.Utilities.QuickBaseAddRecord(settings.DBid + TABLE_ALIAS_EVENT_HISTORY_LINE_FF, listKeyValuePairsOfffs, FID_EVENT_HISTORY_LINE_FF_FK);
                                ltFileRecords.Add(qbEventSetResultFileFailure);
                            }
                        }
                    }
                }
                {
                    // Selects the schema value from the debug OAuth environment: RTB and QA each
                    // have their own value, and any other environment uses the default.
                    string appVersion = (OLBUDebugProperties.OAuthEnvironment == OAuthHelper.OAuthEnvironment.RTB) ? IPP_APP_SCHEMA_FOR_HISTORY_RTB : (OLBUDebugProperties.OAuthEnvironment == OAuthHelper.OAuthEnvironment.QA) ? IPP_APP_SCHEMA_FOR_HISTORY_QA : IPP_APP_SCHEMA_FOR_HISTORY;
                    // A false return is only logged at INFO level; the event stays in the local
                    // file either way and is not retried here.
                    if (!OnlineBackup.Utilities.CSUtils.AddRecordsToQuickBaseTables(ltrecAddedToOLBUEventHis, appVersion))
                    {
                        Logger.WriteToLog("Error saving history", Logger.OLBULogLevel.INFO);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Exception saving history to db", ex);
            }
        }

        /// <summary>
        /// Turns the per-set status map into detail lines, one per dictionary entry in enumeration
        /// order, with set names taken from the keys. The caller has already checked the map for
        /// null; an empty map gives a zero-length array, which a later reload turns into null.
        /// </summary>
        static void PopulateEventDetails(ref OLBUHistoryEvent olbuevent, Dictionary<string, OLBUStatusInfo> infoMap)
        {
            // Its possible to have no entries in this dictioinary
            // if the status code is anything besides in progress changed for every setlist
            // Example is bakcups file system change etc check instance where equals to null
            // or else exception occurs
            olbuevent.eventDetails = new OLBUHistoryEventDetailLine[infoMap.Count];
            int eventLineData = 0;		
            foreach (KeyValuePair<string, OLBUStatusInfo> keyAndValue in infoMap)
            {
                OLBUHistoryEventDetailLine lineData;
                lineData.fiInfo = null;
                lineData.setName = keyAndValue.Key;
                lineData.setResult = keyAndValue.Value.setListStatus;
                // An empty failedFiles array is kept as it is, not turned into null; written to
                // disk it gives an empty list element, which reloads as null.
                if (keyAndValue.Value.failedFiles != null)
                {
                    lineData.fiInfo = keyAndValue.Value.failedFiles;
                }
                // detailInfo is copied as given, including null.
                lineData.detailInfo = keyAndValue.Value.detailInfo;
                olbuevent.eventDetails[eventLineData] = lineData;
                eventLineData++;
            }
        }
    }
}

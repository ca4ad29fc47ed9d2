/*
 * Client for the QuickBase XML API that stores report templates, their reviews and feedback
 * records. PapyrusFactory creates one shared Wrapper and fills its app token and table ids from
 * configuration XML returned by a native call. Authenticate reads the credentials from that same
 * source to obtain a ticket. Record operations build a qdbapi request, often through Params2Xml,
 * and hand it to sendCommand. sendCommand re-authenticates when the local ticket window has
 * passed, stamps the current ticket and calls sendCommandRaw, which POSTs the request and returns
 * the response only when errcode is 0. Callers treat an empty string as failure, and most public
 * methods turn exceptions into false or 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml;
using System.IO;
using System.Net;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using ManagedCommon.Utils.Tracing;
using System.Windows;
using System.Windows.Controls;

namespace QuickBase.Net
{
    public class Wrapper
    {
        /// <summary>
        /// The ticket is requested for this many hours, but the local expiry in _dtTicketValidity
        /// is set one hour shorter.
        /// </summary>
        private const int TICKETVALIDITYHRS = 8;
        private static string qbUrl = "https://www.quickbase.com";
        /// <summary>
        /// Local expiry of Ticket. Once DateTime.Now reaches it, the next Authenticate call asks
        /// for a new ticket.
        /// </summary>
        private DateTime _dtTicketValidity;

        /// <summary>
        /// The array index equals the ID in each entry, and AddRecord indexes it with the metadata
        /// daterange number. For example, "3" selects "ID: 3 : This Month". A value outside 0–24
        /// throws, and AddRecord then returns 0.
        /// </summary>
        public static string[] DateRangesList = new string[]
                {
                    "ID: 0 : All",
                    "ID: 1 : Today",
                    "ID: 2 : This Week",
                    "ID: 3 : This Month",
                    "ID: 4 : This Fiscal/Calendar/Tax Quarter",
                    "ID: 5 : This Fiscal/Calendar/Tax Year",
                    "ID: 6 : This Fiscal/Calendar/Tax Year-to-date",
                    "ID: 7 : Yesterday",
                    "ID: 8 : Last Week",
                    "ID: 9 : Last Month",
                    "ID: 10 : Last Fiscal/Calendar/Tax Quarter",
                    "ID: 11 : Last Fiscal/Calendar/Tax Year",
                    "ID: 12 : Last Fiscal/Calendar/Tax Year-to-date",
                    "ID: 13 : Custom",
                    "ID: 14 : Next Week",
                    "ID: 15 : Next 4 Weeks",
                    "ID: 16 : Next Month",
                    "ID: 17 : Next Fiscal/Calendar/Tax Quarter",
                    "ID: 18 : Next Fiscal/Calendar/Tax Year",
                    "ID: 19 : This Week-to-date",
                    "ID: 20 : This Month-to-date",
                    "ID: 21 : This Fiscal/Calendar/Tax Quarter-to-date",
                    "ID: 22 : Last Week-to-date",
                    "ID: 23 : Last Month-to-date",
                    "ID: 24 : Last Fiscal/Calendar/Tax Quarter-to-date"
                };

        /// <summary>
        /// Fills the string with configuration XML whose &lt;QuickBase&gt; root must contain
        /// UserName and Password, read by Authenticate, and AppToken, DBId, TemplatesTableId and
        /// ReportFeedbackTableId, read by PapyrusFactory. A missing element throws in the caller.
        /// </summary>
        [DllImport("ReportInterop.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void GetQuickBaseConfigXMLInterop([MarshalAs(UnmanagedType.BStr)]ref string quickBaseConfigXML);

        public Wrapper()
        {
            // This replaces the process-wide policy, so HTTPS requests made through
            // ServicePointManager in this process are checked by CertPolicy.
            ServicePointManager.CertificatePolicy = new CertPolicy();
            
            // Because the expiry starts in the past, the first Authenticate call requests a
            // ticket.
            _dtTicketValidity = DateTime.Now.AddHours(-1);//set to past time
        }

        public string AppToken { get; set; }

        public string DBId { get; set; }

        public string TemplatesTableId { get; set; }

        /// <summary>
        /// Set only by a successful Authenticate and null before that. sendCommand writes it into
        /// each outgoing request.
        /// </summary>
        public string Ticket { get; private set; }

        public string ReportFeedbackTableId { get; set; }

        /// <summary>
        /// Returns true only when a new ticket was obtained. It also returns false when the current
        /// ticket is still in its window, so callers such as sendCommand ignore the result and use
        /// Ticket as it stands. Credentials are read again from the native configuration on every
        /// call.
        /// </summary>
        public bool Authenticate()
        {
            bool status = false;
            string username = string.Empty; string password = string.Empty;
            try
            {
                try
                {
                    string quickBaseXML;
                    quickBaseXML = "";
                    GetQuickBaseConfigXMLInterop(ref quickBaseXML);
                    XDocument configXML = XDocument.Parse(quickBaseXML);
                    XElement quickBaseSection = configXML.Element("QuickBase");
                    username = quickBaseSection.Element("UserName").Value;
                    password = quickBaseSection.Element("Password").Value;
                }
                catch (Exception exceptionobj)
                {
                    TraceMessage.Error(String.Format("Exception while reading credentials. Info: {0}",
                        exceptionobj.Message));

                    // When the configuration cannot be read, a modal message is shown and the
                    // method returns false without any network call. Ticket and its expiry stay as
                    // they were.
                    System.Windows.MessageBox.Show(
                       "FenriVex has detected an error with your installation cannot continue to use Reports Feature.  Please reinstall the application to use this feature correctly.",
                       "FenriVex Report Center",
                       MessageBoxButton.OK,
                       MessageBoxImage.Hand);
                    return false;
                }

                // Example: a ticket obtained at hour 0 is reused until hour 7, and the first call
                // at or after hour 7 requests a new one. Empty credentials skip the request
                // entirely.
                if (!String.IsNullOrEmpty(username) &&
                    !string.IsNullOrEmpty(password) &&
                    DateTime.Compare(DateTime.Now, _dtTicketValidity) >= 0) //validate for ideal credentials or expired ticket period
                {
                    StringDictionary xmlParameters = new StringDictionary();
                    xmlParameters.Add("username", username);
                    xmlParameters.Add("password", password);
                    xmlParameters.Add("hours", TICKETVALIDITYHRS.ToString());


                    // This calls sendCommandRaw directly because sendCommand would call
                    // Authenticate again. Target "main" posts to the db/main path, and Params2Xml
                    // also puts the apptoken, plus any previous ticket, into the request.
                    string xmlData = sendCommandRaw("API_Authenticate",
                        Params2Xml(xmlParameters, false), "main");

                    if (!string.IsNullOrEmpty(xmlData))
                    {
                        XDocument responseDoc = XDocument.Load(new StringReader(xmlData));
                        // sendCommandRaw already returns an empty string for a nonzero errcode, so
                        // reaching this check with a nonzero value is not expected.
                        if (responseDoc.Element("qdbapi").Element("errcode").Value == "0")
                        {
                            //save ticket
                            Ticket = responseDoc.Element("qdbapi").Element("ticket").Value;
                            // This renews the ticket one hour before the lifetime requested from
                            // the server ends.
                            _dtTicketValidity = DateTime.Now.AddHours(TICKETVALIDITYHRS - 1); //7 hrs validity
                            status = true;
                        }
                    }

                }
            }
            catch (Exception e)
            {
                TraceMessage.Error(String.Format("Exception in Authenticate(). Info: {0}", e.Message));
            }
            return status;
        }

        /// <summary>
        /// Builds a compact &lt;qdbapi&gt; request holding ticket and apptoken plus one entry per
        /// dictionary pair. With bFieldNames false each pair becomes a child element named by its
        /// key, as used for API parameters like rid or query. With true it becomes &lt;field
        /// name="key"&gt;value&lt;/field&gt;, as used for record values in addRecordToTable.
        /// Example: {rid=5} with false gives
        /// &lt;qdbapi&gt;&lt;ticket&gt;…&lt;/ticket&gt;&lt;apptoken&gt;…&lt;/apptoken&gt;&lt;rid&gt;5&lt;/rid&gt;&lt;/qdbapi&gt;.
        /// </summary>
        private string Params2Xml(StringDictionary data, bool bFieldNames)
        {
            XDocument xml = new XDocument();

            XElement root = new XElement("qdbapi");
            // SetElementValue with a null value adds no element, so before the first ticket exists
            // the request carries no ticket element.
            root.SetElementValue("ticket", Ticket);
            root.SetElementValue("apptoken", AppToken);
            if (data != null && data.Count > 0)
            {
                foreach (string key in data.Keys)
                {
                    if (bFieldNames)
                        root.Add(new XElement("field", new XAttribute("name", key), data[key]));
                    else
                        root.SetElementValue(key, data[key]);
                }
            }
            xml.Add(root);
            return xml.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Issues a GET to the service root before each command or download. A certificate rejected
        /// by CertPolicy makes GetResponse throw, and that exception ends the caller's try block.
        /// With no exception it returns true and the body is read and not used.
        /// </summary>
        private bool validateCertificate()
        {
			TraceMessage.Info("***One Quickbase Hit***");
			TraceMessage.Debug("Entering validateCertificate()");
			HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create("https://www.quickbase.com");
            httpRequest.Method = "GET";

            HttpWebResponse response = (HttpWebResponse)httpRequest.GetResponse();
            Console.WriteLine("{0}", response.Headers);
            Console.WriteLine();
            StringBuilder strBuilder = new StringBuilder();
            StreamReader strReader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.Default);
            int charsRead; char[] charBuffer = new char[1024];
            do
            {
                charsRead = strReader.Read(charBuffer, 0, 1024);
                if (charsRead != 0)
                    strBuilder.Append(charBuffer);
            }
            while (charsRead > 0);

			TraceMessage.Debug("Exiting validateCertificate()");
			return true;
        }

        /// <summary>
        /// Wraps sendCommandRaw with a ticket check. xmlRequest must have a &lt;qdbapi&gt; root
        /// because its ticket is overwritten. Parse or send failures are logged and give an empty
        /// string.
        /// </summary>
        private string sendCommand(string cmdName, string xmlRequest, string target)
        {
            string xmlResponse = string.Empty;

            try
            {
                Authenticate(); //authenticate to ensure valid ticket

                XDocument xRequest = XDocument.Parse(xmlRequest);
                // The request was built before Authenticate ran, so its ticket may be missing or
                // stale. The ticket is overwritten with the current one.
                xRequest.Element("qdbapi").SetElementValue("ticket", Ticket); //set ticket before sending

                xmlRequest = xRequest.ToString(SaveOptions.DisableFormatting);

                xmlResponse = sendCommandRaw(cmdName, xmlRequest, target);

            }
            catch (Exception e)
            {
                TraceMessage.Error(String.Format("Exception in sendCommand(). Error: {0}", e.Message));
            }

            return xmlResponse;
        }

        /// <summary>
        /// POSTs xmlRequest to &lt;qbUrl&gt;/db/&lt;target&gt;, where target is "main" for
        /// authentication or a table id otherwise. The API action travels in the QUICKBASE-ACTION
        /// header, not the body. Returns the compact response XML only when errcode is 0. A nonzero
        /// code, a network error or a parse error yields an empty string and a logged error.
        /// </summary>
        private string sendCommandRaw(string cmdName, string xmlRequest, string target)
        {
			TraceMessage.Debug(String.Format("Sending command {0}", cmdName));

			string strTarget = String.Format("{0}/db/{1}",
                qbUrl,
                target);

            string xmlResponse = string.Empty;

            try
            {
                validateCertificate();

                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(strTarget);
                httpRequest.Credentials = CredentialCache.DefaultCredentials;
                httpRequest.Method = "POST";
                httpRequest.ContentType = "application/xml";
                httpRequest.Headers.Add("QUICKBASE-ACTION", cmdName);

                byte[] outBytes = UTF8Encoding.ASCII.GetBytes(xmlRequest);
                Stream outStm = httpRequest.GetRequestStream();
                outStm.Write(outBytes, 0, outBytes.Length);
                outStm.Close();
                WebResponse httpResponse = httpRequest.GetResponse();

                XmlTextReader xReader = new XmlTextReader(httpResponse.GetResponseStream());
                // A DOCTYPE in the response is skipped and no external resource is fetched during
                // parsing.
                xReader.DtdProcessing = DtdProcessing.Ignore;
                xReader.XmlResolver = null;

                XDocument responseDoc = XDocument.Load(xReader);

                // A missing or non-numeric errcode throws here, and the catch below turns it into
                // an empty result.
                int errCode = int.Parse(responseDoc.Element("qdbapi").Element("errcode").Value);

                if (errCode == 0)
                    xmlResponse = responseDoc.ToString(SaveOptions.DisableFormatting);
            }
            catch (Exception e)
            {
                TraceMessage.Error(String.Format("Exception in sendCommand(). Error: {0}", e.Message));
            }

			TraceMessage.Debug("sendCommand() completed.");
			return xmlResponse;
        }

        /// <summary>
        /// Returns the raw DoQuery response for table _TableId, sorted ascending by the timestamp
        /// field. A nonzero _MaxRecords caps the count. Returns an empty string on any failure.
        /// </summary>
        public string GetTableRecords(string _TableId, UInt64 _TimeStamp, int _MaxRecords)
        {
			TraceMessage.Debug(String.Format("Download records for {0}", _TableId));

			//query xml string
			StringDictionary xmlParameters = new StringDictionary();
            xmlParameters.Add("includeRids", "1");
            // With _TimeStamp 0 no query is sent, so every record is returned, including those
            // whose display field is not 1.
            if (_TimeStamp > 0)
            {
                // Field ids come from FieldIds. For example, _TimeStamp 5 produces the query
                // {'2'.GT.'5'}AND{'23'.EX.'1'}: records newer than 5 whose DisplayRecord field is
                // 1.
                string timestampClause = "{'" + ((int)FieldIds.TimeStamp).ToString() + "'.GT.'" +
                    _TimeStamp.ToString() + "'}";
                string showClause = "{'" + ((int)FieldIds.DisplayRecord).ToString() + "'.EX.'1'}";
                string query = string.Format("{0}AND{1}", timestampClause, showClause);
                xmlParameters.Add("query", query);
            }

            xmlParameters.Add("slist", ((int)FieldIds.TimeStamp).ToString());

            string sortOrder = "sortorder-A";
            if (_MaxRecords > 0)
            {
                // For example, _MaxRecords 10 gives the options string "sortorder-A.num-10".
                sortOrder += string.Format(".num-{0}", _MaxRecords);
            }
            xmlParameters.Add("options", sortOrder);
            return sendCommand(Apis.DoQuery, Params2Xml(xmlParameters, false), _TableId);
        }

        public string GetTemplates(UInt64 _TimeStamp, int maxRecordsToDownload)
        {
            return GetTableRecords(TemplatesTableId, _TimeStamp, maxRecordsToDownload);
        }

        /// <summary>
        /// Zero timestamp and zero limit mean no filter and no cap.
        /// </summary>
        public string GetAllTemplates()
        {
            return GetTemplates(0, 0);
        }

        /// <summary>
        /// Saves the ReportTemplate attachment of a template record to path. It then tries up to
        /// three times to increment that record's DownloadCount. The return value reflects only
        /// whether a file exists at path after the download, not whether the count was updated.
        /// </summary>
        public bool DownloadTemplate(string _recordNum, string path)
        {
            bool status = false;
			TraceMessage.Debug(String.Format("Downloading report for record# {0}", _recordNum));

			try
            {
                Authenticate();

                validateCertificate();

                // The first two characters are dropped before parsing, so a value like "xx15"
                // yields record 15. A shorter or non-numeric string throws, and the method returns
                // false.
                int recordNum = int.Parse(_recordNum.Substring(2));

                WebClient client = new WebClient();
                client.Headers.Add("Content-Type", "text/html");
                // The file URL is built from TemplatesTableId, the record number and the
                // ReportTemplate field id. The ticket and apptoken go in the query string because
                // WebClient does not use the qdbapi body.
                string target = string.Format("{0}/up/{1}/a/r{2}/e{3}/v0?ticket={4}&apptoken={5}",
                    qbUrl,//1
                    TemplatesTableId,       //2
                    recordNum,      //3
                    (int)FieldIds.ReportTemplate,          //4
                    this.Ticket,    //5 
                    this.AppToken); //6
                client.DownloadFile(target, path);
                status = File.Exists(path);

                if (status)
                {
                    int retry = 0;
                    bool updated = false;
                    //increment download count
                    StringDictionary xmlParameters = new StringDictionary();
                    xmlParameters[ReportMetaData.RecordId] = recordNum.ToString();
                    long downloadCount = 0;
                    // Each attempt re-reads the stored count. When an update fails, the next
                    // attempt starts from the latest value, with a 100 ms pause between attempts.
                    do
                    {
                        string xmlResponse = sendCommand(Apis.RecordInfo,
                            Params2Xml(xmlParameters, false), TemplatesTableId);

                        XDocument doc = XDocument.Load(new StringReader(xmlResponse));
                        IEnumerable<string> data = from e2 in doc.Descendants("field")
                                                   where e2.Element("name").Value == "DownloadCount"
                                                   select e2.Element("value").Value;
                        string strDownloadCount = data.FirstOrDefault();

                        // An empty count takes the branch without parsing, so on the first attempt
                        // it counts as 0 and is written as 1. An unparseable count skips the
                        // update, but retry still advances and the loop ends after three attempts.
                        if (string.IsNullOrEmpty(strDownloadCount) || long.TryParse(strDownloadCount, out downloadCount))
                        {
                            downloadCount++;
                            updated = updateRecord(TemplatesTableId, recordNum.ToString(),
                                "DownloadCount", downloadCount.ToString());
                            if (!updated)
                                System.Threading.Thread.Sleep(100);
                        }
                        retry++;
                    } while (retry < 3 && !updated);
                }
            }
            catch (Exception e)
            {
                TraceMessage.Error(string.Format("Exception in DownloadTemplate(). Error: {0}", e.Message));
            }
			TraceMessage.Debug(String.Format("Download status: {0}", status));
			return status;
        }

        /// <summary>
        /// Sends data as &lt;field name=…&gt; entries through AddRecord. Returns the new record id,
        /// or 0 when the response is empty, errcode is not 0, rid is not numeric, or anything
        /// throws.
        /// </summary>
        private int addRecordToTable(string tableId, StringDictionary data)
        {
            int retVal = 0;

            try
            {
                string xmlResponse = sendCommand(Apis.AddRecord, Params2Xml(data, true), tableId);
                if (!string.IsNullOrEmpty(xmlResponse))
                {
                    XDocument resXML = XDocument.Load(new StringReader(xmlResponse));
                    if (resXML.Element("qdbapi").Element("errcode").Value == "0")
                    {
                        int.TryParse(resXML.Element("qdbapi").Element("rid").Value, out retVal);
                    }
                }
            }
            catch
            {
            }
            return retVal;
        }

        /// <summary>
        /// Makes two round trips: GetRecordInfo to fetch the record's update_id, then EditRecord
        /// carrying that update_id and the single named field. An empty response from either call
        /// makes XDocument.Load throw, so every failure returns false.
        /// </summary>
        public bool updateRecord(string tableId, string rid, string field, string data)
        {
            try
            {
                StringDictionary xmlParameters = new StringDictionary();
                xmlParameters["rid"] = rid;
                string resXML = sendCommand(Apis.RecordInfo, Params2Xml(xmlParameters, false), tableId);
                XDocument resDoc = XDocument.Load(new StringReader(resXML));
                // Sending back the update_id just read ties the edit to the record state seen by
                // this call. The retry loops in DownloadTemplate and AddReview re-read the data
                // when an edit fails.
                string updateId = resDoc.Element("qdbapi").Element("update_id").Value;

                XDocument dataXML = new XDocument();
                XElement updateDataBase = new XElement("qdbapi");
                updateDataBase.SetElementValue("ticket", Ticket);
                updateDataBase.SetElementValue("apptoken", AppToken);
                updateDataBase.SetElementValue("rid", rid);
                updateDataBase.SetElementValue("update_id", updateId);

                updateDataBase.Add(new XElement("field", new XAttribute("name", field), data));
                dataXML.Add(updateDataBase);

                dataXML = XDocument.Load(new StringReader(sendCommand(Apis.EditRecord, 
                    dataXML.ToString(SaveOptions.DisableFormatting), tableId)));

                return dataXML.Element("qdbapi").Element("errcode").Value == "0";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Embeds the file's Base64 content as the field value, with a filename attribute holding
        /// the name without its directory. A file that does not exist is sent as an empty value,
        /// because EncodeFileToBase64 returns "".
        /// </summary>
        public bool attachFileToRecord(string fileName, string rid, string fieldName, string tableId)
        {
            try
            {
                XDocument dataXML = new XDocument();
                XElement updateDataBase = new XElement("qdbapi");
                updateDataBase.SetElementValue("ticket", Ticket);
                updateDataBase.SetElementValue("apptoken", AppToken);
                updateDataBase.SetElementValue("rid", rid);

                updateDataBase.Add(new XElement("field",
                    new XAttribute("name", fieldName),
                    new XAttribute("filename", System.IO.Path.GetFileName(fileName)),
                    Utils.EncodeFileToBase64(fileName)));
                dataXML.Add(updateDataBase);

                string xmlResults = sendCommand(Apis.EditRecord, 
                    dataXML.ToString(SaveOptions.DisableFormatting), TemplatesTableId);

                dataXML = XDocument.Load(new StringReader(xmlResults));
                return dataXML.Element("qdbapi").Element("errcode").Value == "0";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Expects XML with a &lt;metadata&gt; root. Each child becomes a field named by its local
        /// name. Two children with the same name make StringDictionary.Add throw, and the method
        /// returns 0. Otherwise it returns the new record id from addRecordToTable, or 0.
        /// </summary>
        public int AddReportFeedback(string _data)
        {
            int retVal = 0;
            try
            {
                XDocument xmlData = XDocument.Parse(_data);
                StringDictionary dataToAdd = new StringDictionary();
                foreach (XElement root in xmlData.Element("metadata").Elements())
                {
                    dataToAdd.Add(root.Name.LocalName, root.Value);
                }
                retVal = addRecordToTable(ReportFeedbackTableId, dataToAdd);
            }
            catch
            {
                retVal = 0;
            }

            return retVal;
        }

        /// <summary>
        /// Expects a &lt;Review&gt; element holding rid, description, username, date and rating. It
        /// appends one review entry to the template record's Reviews field, making up to three
        /// attempts with a 100 ms pause. Returns true once an update succeeds.
        /// </summary>
        public bool AddReview(string _data)
        {
            bool bSuccess = false;
            try
            {
                XDocument xmlData = XDocument.Parse(_data);
                XElement metadataRoot = xmlData.Element("Review");

                //ensure rid is int
                string rid = metadataRoot.Element(ReportMetaData.RecordId).Value;
                int m_rid = int.Parse(rid);

                StringDictionary xmlParameters = new StringDictionary();
                xmlParameters["rid"] = rid;
                int retry = 0;
                do
                {
                    string xmlResponse = sendCommand(Apis.RecordInfo,
                        Params2Xml(xmlParameters, false), TemplatesTableId);

                    XDocument doc = XDocument.Load(new StringReader(xmlResponse));

                    // The stored Reviews field is itself XML text with a <Reviews> root. If it is
                    // empty or unparseable, XDocument.Parse throws, ending the loop at once and
                    // returning false with no retry.
                    IEnumerable<string> data = from e2 in doc.Descendants("field")
                                               where e2.Element("name").Value == "Reviews"
                                               select e2.Element("value").Value;
                    string feedback = data.FirstOrDefault();

                    XDocument oFeedback = XDocument.Parse(feedback);
                    XElement oFeedbackRoot = oFeedback.Element("Reviews");
                    XElement review = new XElement("Review");
                    review.Add(new XElement(ReportMetaData.Description,
                        metadataRoot.Element(ReportMetaData.Description).Value));
                    review.Add(new XElement(ReportMetaData.UserName,
                        metadataRoot.Element(ReportMetaData.UserName).Value));
                    review.Add(new XElement(Reviews.Date,
                        metadataRoot.Element(Reviews.Date).Value));
                    review.Add(new XElement(Reviews.Rating,
                        metadataRoot.Element(Reviews.Rating).Value));
                    // The entry is added to the list just read, so each attempt rewrites the whole
                    // field as the latest stored list plus this review.
                    oFeedbackRoot.Add(review);

                    XDocument dataToInsert = new XDocument();
                    dataToInsert.Add(oFeedbackRoot);

                    bSuccess = updateRecord(TemplatesTableId, rid, "Reviews",
                        dataToInsert.ToString());
                    if (!bSuccess)
                        System.Threading.Thread.Sleep(100);
                    retry++;
                } while (retry < 3 && !bSuccess);
            }
            catch
            {
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Creates a template record from a &lt;metadata&gt; document. It copies the listed fields,
        /// sends daterange as its DateRangesList text and attaches reporttemplate as "Report.qbr"
        /// exactly as given. Returns the new record id, or 0 on any failure.
        /// </summary>
        public int AddRecord(string _data)
        {
			TraceMessage.Debug("Entering AddRecord()");

			int retVal = 0;

            // Every key listed here must appear under <metadata>: a missing one makes Element
            // return null, the access throws, and the result is 0. The rid and date_modified keys
            // are not sent.
            string[] dataToAdd = new string[] 
            {
                ReportMetaData.Title,
                ReportMetaData.Description,
                ReportMetaData.UserName,
                ReportMetaData.UserEmail,
                ReportMetaData.ReportPreview,
                ReportMetaData.DownloadCount,
                ReportMetaData.ReportCategory,
                ReportMetaData.CalendarType,
                ReportMetaData.FenriVexVersion,
                ReportMetaData.ApplicableIndustries,
                ReportMetaData.Reviews,
                ReportMetaData.DisplayRecord
            
            };

            try
            {
                XDocument xmlData = XDocument.Parse(_data);

                XDocument xmlRequest = new XDocument();

                XElement root = new XElement("qdbapi");
                root.SetElementValue("ticket", Ticket);
                root.SetElementValue("apptoken", AppToken);

                foreach (string key in dataToAdd)
                {    //undefined nodes makes an error so add only defined nodes
                    root.Add(new XElement("field",
                        new XAttribute("name", key), xmlData.Element("metadata").Element(key).Value));
                }
                //date range should be added after converting to id
                root.Add(new XElement("field",
                        new XAttribute("name", ReportMetaData.DateRange),
                            DateRangesList[int.Parse(xmlData.Element("metadata")
                                .Element(ReportMetaData.DateRange).Value)]));

                 //file should be added after encoding 64 bit
                 root.Add(new XElement("field",
                         new XAttribute("name", ReportMetaData.ReportTemplate),
                         new XAttribute("filename", "Report.qbr"),
                         xmlData.Element("metadata").Element(ReportMetaData.ReportTemplate).Value));

                xmlRequest.Add(root);

                // The records go to TemplatesTableId. The rid is read from the response only when
                // errcode is 0.
                string xmlResponse = sendCommand(Apis.AddRecord, 
                    xmlRequest.ToString(SaveOptions.DisableFormatting), TemplatesTableId);

                if (!string.IsNullOrEmpty(xmlResponse))
                {
                    xmlData = XDocument.Load(new StringReader(xmlResponse));
                    if (xmlData.Element("qdbapi").Element("errcode").Value == "0")
                    {
                        int.TryParse(xmlData.Element("qdbapi").Element("rid").Value, out retVal);
                    }
                }
				TraceMessage.Debug(String.Format("New template record# {0}", retVal));
            }
            catch (Exception e)
            {
                retVal = 0;
				TraceMessage.Error(String.Format("Error while adding record. Error: {0}", e.Message));
			}
			TraceMessage.Debug("Exiting AddRecord()");
			return retVal;
        }

        /// <summary>
        /// Success means a non-empty response, which sendCommandRaw returns only when errcode is 0.
        /// The action string matches Apis.DeleteRecord.
        /// </summary>
        public bool DeleteRecordFromTable(string szRid, string szTableId)
        {
            StringDictionary xmlParameters = new StringDictionary();
            xmlParameters["rid"] = szRid;
            string xmlResponse = sendCommand("API_DeleteRecord", Params2Xml(xmlParameters, false), szTableId);
            return !string.IsNullOrEmpty(xmlResponse);
        }
    }

    /// <summary>
    /// Holds one Wrapper created on first request and configured from the same native XML that
    /// Authenticate reads.
    /// </summary>
    public class PapyrusFactory
    {
        private static Wrapper _obj;
        public static Wrapper GetWrapper()
        {
            if (_obj == null)
            {
                _obj = new Wrapper();
                try
                {
                    string quickBaseXML = string.Empty;
                    Wrapper.GetQuickBaseConfigXMLInterop(ref quickBaseXML);
                    XDocument configXML = XDocument.Parse(quickBaseXML);
                    XElement quickBaseSection = configXML.Element("QuickBase");
                    _obj.AppToken = quickBaseSection.Element("AppToken").Value;
                    _obj.DBId = quickBaseSection.Element("DBId").Value;
                    _obj.TemplatesTableId = quickBaseSection.Element("TemplatesTableId").Value;
                    _obj.ReportFeedbackTableId = quickBaseSection.Element("ReportFeedbackTableId").Value;
                }
                catch (Exception exceptionObj)
                {
                    TraceMessage.Error(String.Format("Exception while reading credentials. Info: {0}",
                        exceptionObj.Message));

                    System.Windows.MessageBox.Show(
                       "FenriVex has detected an error with your installation cannot continue to use Reports Feature.  Please reinstall the application to use this feature correctly.",
                       "FenriVex Report Center",
                       MessageBoxButton.OK,
                       MessageBoxImage.Hand);

                    // After a configuration failure this call returns null, and the next
                    // GetWrapper call builds a new Wrapper and reads the configuration again.
                    _obj = null;
                }
            }
            return _obj;
        }
    }

    /// <summary>
    /// Numeric field ids, used wherever the API takes ids rather than names: the DoQuery query and
    /// sort list, and the attachment download URL.
    /// </summary>
    public enum FieldIds : int
    {
        RecordId = 3,
        TimeStamp = 2,
        ReportTemplate = 22,
        DisplayRecord = 23
    }

    /// <summary>
    /// Action names sent in the QUICKBASE-ACTION header by sendCommandRaw.
    /// </summary>
    public static class Apis
    {
        public const string Authenticate = "API_Authenticate";
        public const string DoQuery = "API_DoQuery";
        public const string AddRecord = "API_AddRecord";
        public const string EditRecord = "API_EditRecord";
        public const string RecordInfo = "API_GetRecordInfo";
        public const string DeleteRecord = "API_DeleteRecord";
    }
}

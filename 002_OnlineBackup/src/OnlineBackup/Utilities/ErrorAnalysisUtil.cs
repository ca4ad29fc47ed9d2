/*
 * Scans the application's log file for known error patterns and summarizes which ones occurred. A
 * static list of ErrorInfo entries, shared by all instances, pairs a case-insensitive regular
 * expression with an error code, description and category. The constructor first merges
 * server-supplied entries into that list through UpdateAnalyzeLogExpression. AnalyzeLog reads the
 * log backwards in chunks and feeds each line to AnalyzeForErrors, which records the first
 * matching entry per line in a per-instance dictionary and a running total. The scan stops once
 * that total passes MAX_ERRORS_TO_ANALYZE, and the result has one description and code fragment
 * per distinct error.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace OnlineBackup.Utilities
{
    class ErrorAnalysisUtil
    {
        #region ErrorInfo class
        /// <summary>
        /// One known error. ErrorDetail is a regular expression tested against log lines, and it
        /// and ErrorCode are fixed at construction. Description and Category can be replaced by
        /// server expressions. Equals is not overridden, so dictionary keys compare by reference
        /// and each list entry is counted on its own.
        /// </summary>
        public class ErrorInfo
        {
            #region members

            private string errorDetail;
            private uint errorCode;
            private string description;
            private ErrorCategory category;
            #endregion

            public string ErrorDetail
            {
                get { return this.errorDetail; }
            }

            public uint ErrorCode
            {
                get { return this.errorCode; }
            }

            public string Description
            {
                get { return this.description; }
                set { this.description = value; }
            }

            public ErrorCategory Category
            {
                get { return this.category; }
                set { this.category = value; }
            }

            #region constructor

            /// <summary>
            /// Entries built without a category get OTHER.
            /// </summary>
            public ErrorInfo(string errorDetail, uint errorCode, string description) : this(errorDetail, errorCode, description, ErrorCategory.OTHER) { }

            public ErrorInfo(string errorDetail, uint errorCode, string description, ErrorCategory category)
            {
                this.errorDetail = errorDetail;
                this.errorCode = errorCode;
                this.description = description;
                this.category = category;
            }
            #endregion

            /// <summary>
            /// Wraps the category name in hash marks; for example, USER gives "#USER#".
            /// </summary>
            public string GetCategoryString()
            {
                return String.Format("#{0}#", this.category);
            }
        }
        #endregion

        #region constants
        /// <summary>
        /// Key passed to CSUtils.GetExpressionFromServer to fetch extra patterns.
        /// </summary>
        public const string ANALYZE_LOG_EXPRESSION = "ANALYZE_LOG_EXPRESSION";
        /// <summary>
        /// AnalyzeLogFileForErrors stops on the match that takes the running total above this
        /// value, that is, on the sixth.
        /// </summary>
        private const int MAX_ERRORS_TO_ANALYZE = 5;
        /// <summary>
        /// Size in bytes of each backward step through the log file.
        /// </summary>
        private const int FILE_CHUNK_SIZE = 30000;
        #endregion

        #region members

        /// <summary>
        /// Total number of matched lines across every AnalyzeForErrors call on this instance.
        /// Nothing in this class resets it.
        /// </summary>
        private int noOfErrors;
        /// <summary>
        /// Match count per entry. AnalyzeLog reports only the keys.
        /// </summary>
        private Dictionary<ErrorInfo, int> errorOccurences = new Dictionary<ErrorInfo, int>();
        #endregion

        #region properties

        public int NoOfErrors
        {
            get { return noOfErrors; }
        }
        #endregion

        public enum ErrorCategory { IPP, BSERVER, USER, OTHER }

        #region static members
        /// <summary>
        /// Order matters. AnalyzeForErrors and ParseForErrors take the first entry whose pattern
        /// matches, and server entries are appended after these.
        /// </summary>
        private static List<ErrorInfo> analyzeLogErrors = new List<ErrorInfo> 
        {

            new ErrorInfo("Could not load file or assembly 'System.ServiceModel", 0, ".Net3.5 not found"),
            new ErrorInfo("0x20000898", 536873112, "File Error"),
            new ErrorInfo("0x200008BB", 536873147, "Not enough disk space", ErrorCategory.USER),
            new ErrorInfo("0x200008D5", 536873173, "Cap exceeded", ErrorCategory.USER),
            new ErrorInfo("0x20000AF7", 536873719, "No backup server", ErrorCategory.BSERVER),
            new ErrorInfo("0x20000421", 536871969, "Backup server busy", ErrorCategory.BSERVER),
            new ErrorInfo("0x20000422", 536871970, "Backup server busy", ErrorCategory.BSERVER),
            new ErrorInfo("0x2000089A", 536873114, "Not enough memory", ErrorCategory.USER),
            new ErrorInfo("0x2000089E", 536873118, "EOF Error"),
            new ErrorInfo("0x200008A3", 536873123, "Backup server error", ErrorCategory.BSERVER),
            new ErrorInfo("0x200008AE", 536873134, "Backup server timedout", ErrorCategory.BSERVER),
            new ErrorInfo("0x20000AFA", 536873722, "Hardware firewall", ErrorCategory.USER),
            new ErrorInfo("0x20000B00", 536873728, "Software firewall", ErrorCategory.USER),
            new ErrorInfo("0x200003E9", 536871913, "Communications link disconnected", ErrorCategory.BSERVER),
            new ErrorInfo("WebException.*portal.example", 0, "IPP server error", ErrorCategory.IPP),
            new ErrorInfo("WebException.*GetUserEntitlementInternal", 0, "IPP server error", ErrorCategory.IPP),
            new ErrorInfo("WebException.*storage.example", 0, "Backup server error", ErrorCategory.BSERVER),
            new ErrorInfo("WebException.*SBLPost", 0, "IPP server error", ErrorCategory.IPP),
            new ErrorInfo("WebException.*UpgradeSchemaIfNeeded", 0, "IPP server error", ErrorCategory.IPP),
            new ErrorInfo("WebException.*SaveFileSetPrefToQuickBase", 0, "IPP server error", ErrorCategory.IPP),
            new ErrorInfo("WebException.*BackupFileInternal", 0, "Backup server error", ErrorCategory.BSERVER),
            new ErrorInfo("PlatformClientException", 0, "IPP server error", ErrorCategory.IPP)
    };

        /// <summary>
        /// Passed by reference to GetExpressionFromServer, starting at 24 hours, so that call can
        /// change it.
        /// </summary>
        private static TimeSpan? ANALYZE_LOG_EXPRESSION_DEFAULT_CACHED_TIME_SPAN = new TimeSpan(24, 0, 0);

        /// <summary>
        /// Entries in the server expression are split on the first separator. Each entry's fields
        /// (pattern, hex code, description and an optional category) are then split on the second.
        /// </summary>
        private static string[] ANALYZE_LOG_EXPR_SEPARATOR = new string[] { "}#{" };
        private static string[] ANALYZE_LOG_EXPR_TOKEN_SEPARATOR = new string[] { "}${" };
        #endregion

        #region constructor
        /// <summary>
        /// Each construction may refresh the shared static pattern list, so entries added through
        /// one instance are seen by every instance.
        /// </summary>
        public ErrorAnalysisUtil()
        {
            UpdateAnalyzeLogExpression();
        }

        #endregion

        #region public methods
        /// <summary>
        /// Returns an empty string when the log is missing or unreadable, or had no matches. For
        /// each distinct matched entry it appends the description and the code as eight hex digits;
        /// for example, code 0 with ".Net3.5 not found" gives ".Net3.5 not found(0x00000000) ,".
        /// The order follows the dictionary's enumeration, not the match counts.
        /// </summary>
        public string AnalyzeLog()
        {
            StringBuilder sb = new StringBuilder();
            if (AnalyzeLogFileForErrors(Path.Combine(OnlineBackupConstants.WorkingPath, OnlineBackupConstants.LogFileName + OnlineBackupConstants.LogFileExtension)))
            {
                Dictionary<ErrorInfo, int>.KeyCollection errorCodes = errorOccurences.Keys;

                foreach (ErrorInfo errInfo in errorCodes)
                {
                    sb.AppendFormat("{0}(0x{1}) ,", errInfo.Description, errInfo.ErrorCode.ToString("X").PadLeft(8, '0'));
                }
            }
            return sb.ToString();
        }

        #region read log file from back
        /// <summary>
        /// Walks the file upward in FILE_CHUNK_SIZE windows and reads each window's lines top to
        /// bottom. For a 70000-byte file the windows start at 40000, then 10000, then 0 (clamped
        /// from -20000), each ending where the previous one began. Returns true when the total
        /// passes MAX_ERRORS_TO_ANALYZE, or when the top is reached with any match. Returns false
        /// when nothing matched, the file is absent, or an exception was logged.
        /// </summary>
        private bool AnalyzeLogFileForErrors(String fileName)
        {
            //read the last coupel of lines and see if they match any known error strings
            //analyze the log bottom up
            long start;
            long byte_read;

            try
            {
                if (File.Exists(fileName))
                {
                    using (StreamReader sr = new StreamReader(fileName))
                    {
                        FileInfo fileInfo = new FileInfo(fileName);
                        long length = fileInfo.Length;
                        //Start reading FILE_CHUNK_SIZE bytes from the end
                        start = length - FILE_CHUNK_SIZE;
                        //last of the file to read
                        long end = length;

                        while (true)
                        {
                            //reset to read this file chunk again
                            byte_read = 0;

                            if (start < 0)
                            {
                                start = 0;
                            }
                            // Buffered data must be dropped after seeking the base stream, or
                            // ReadLine would return text from the old position.
                            sr.DiscardBufferedData();
                            sr.BaseStream.Seek(start, SeekOrigin.Begin);

                            string line = null;
                            bool isFirstLine = true;

                            while ((line = sr.ReadLine()) != null)
                            {
                                // The seek usually lands inside a line, so the first line read in
                                // each window is skipped as partial.
                                if (isFirstLine)
                                {
                                    isFirstLine = false;
                                    continue;
                                }

                                //Count though bytes read. +2 to compensate for carriage return and line feed not counted in ReadLine()
                                byte_read += line.Length + 2;

                                if (AnalyzeForErrors(line) > MAX_ERRORS_TO_ANALYZE)
                                {
                                    return true;
                                }

                                // Ends this window once the counted bytes reach where the previous
                                // window began, so it does not run on into lines already analyzed.
                                if (start + byte_read >= end)
                                {
                                    //if we have reached end(end pointer) this means we have already read this
                                    //end = start pointed to top of a chunk
                                    //if start = 0 which means start is top of the file, then return after analysis
                                    if (start == 0)
                                    {
                                        return NoOfErrors > 0;
                                    }

                                    break;
                                }
                            }

                            //the top of the file has been read, nothing more to analyze
                            if (start == 0)
                            {
                                return NoOfErrors > 0;
                            }

                            //mark the chunk ending set start pointer to the end of a new chunk
                            end = start;
                            start = end - FILE_CHUNK_SIZE;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Exception reading file: {0}", fileName, ex);
            }

            return false;
        }
        #endregion

        #region searching for errors

        //returns no of errors encountered
        public int AnalyzeForErrors(string stringToAnalyze)
        {
            // The value returned is this instance's running total, not the count for this line.
            // Patterns are tried in list order and only the first match is counted, so a line
            // matching two patterns adds one.
            int ctr;

            //don't add errors that are subset of each other
            foreach (ErrorInfo errInfo in analyzeLogErrors)
            {
                if (Regex.IsMatch(stringToAnalyze, errInfo.ErrorDetail, RegexOptions.IgnoreCase))
                {
                    ctr = 0;
                    // TryGetValue leaves ctr at 0 for a first occurrence, so the stored count
                    // starts at 1.
                    errorOccurences.TryGetValue(errInfo, out ctr);
                    ctr++;
                    errorOccurences[errInfo] = ctr;
                    noOfErrors++;
                    break;
                }
            }

            return noOfErrors;
        }

        /// <summary>
        /// Uses the same first-match rule as AnalyzeForErrors but counts nothing. Returns the
        /// shared entry itself, or null when no pattern matches.
        /// </summary>
        public ErrorInfo ParseForErrors(string input)
        {
            foreach (ErrorInfo errInfo in analyzeLogErrors)
            {
                if (Regex.IsMatch(input, errInfo.ErrorDetail, RegexOptions.IgnoreCase))
                {
                    return errInfo;
                }
            }
            return null;
        }

        #endregion

        #region analyze log errors
        /// <summary>
        /// Refreshes the shared pattern list only when GetExpressionFromServer reports an
        /// expiration and returns a non-null string.
        /// </summary>
        public static void UpdateAnalyzeLogExpression()
        {
            bool expirationOccurred = false;
            string exprns = CSUtils.GetExpressionFromServer(ANALYZE_LOG_EXPRESSION, ref ANALYZE_LOG_EXPRESSION_DEFAULT_CACHED_TIME_SPAN, out expirationOccurred);
            if (expirationOccurred && exprns != null)
            {
                ProcessAnalyzeLogExpression(exprns);
            }
        }

        /// <summary>
        /// Merges server entries into the shared list. For "X}${1A}${Disk full}${USER" with no
        /// existing pattern X, it appends an entry with code 26 (hex 1A), description "Disk full"
        /// and category USER; with only three fields the category is OTHER. For an existing
        /// pattern, a non-empty description and category replace the old ones, and the code field
        /// is ignored. A bad hex code, unknown category name or missing field throws, and the
        /// exception is logged before the loop moves on.
        /// </summary>
        private static void ProcessAnalyzeLogExpression(string exprns)
        {
            if (!string.IsNullOrEmpty(exprns))
            {
                string[] exprnsList = exprns.Split(ANALYZE_LOG_EXPR_SEPARATOR, StringSplitOptions.None);
                string[] exprnsTokens;

                ErrorInfo errInfo;
                ErrorCategory category;
                foreach (string expr in exprnsList)
                {
                    exprnsTokens = expr.Split(ANALYZE_LOG_EXPR_TOKEN_SEPARATOR, StringSplitOptions.None);
                    errInfo = LookupAnalyzLogErrors(exprnsTokens[0]);

                    try
                    {
                        if (errInfo == null)
                        {
                            category = ErrorCategory.OTHER;
                            if (exprnsTokens.Length == 4)
                            {
                                category = (ErrorCategory)Enum.Parse(typeof(ErrorCategory), exprnsTokens[3]);
                            }
                            errInfo = new ErrorInfo(exprnsTokens[0], Convert.ToUInt32(exprnsTokens[1], 16), exprnsTokens[2], category);
                            analyzeLogErrors.Add(errInfo);
                            continue;
                        }
                        if (!string.IsNullOrEmpty(exprnsTokens[2]))
                        {
                            errInfo.Description = exprnsTokens[2];
                        }

                        if (!string.IsNullOrEmpty(exprnsTokens[3]))
                        {
                            errInfo.Category = (ErrorCategory)Enum.Parse(typeof(ErrorCategory), exprnsTokens[3]);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.WriteToLog("Exception processing AnalyzeLogExpression:{0}", exprns, e);
                    }
                }
            }
        }

        /// <summary>
        /// Compares the pattern text itself, exactly and case-insensitively in the current culture;
        /// this is not a regex match. Null or empty input returns null.
        /// </summary>
        public static ErrorInfo LookupAnalyzLogErrors(string errorDetail)
        {
            if (!string.IsNullOrEmpty(errorDetail))
            {
                foreach (ErrorInfo errInfo in analyzeLogErrors)
                {
                    if (errorDetail.Equals(errInfo.ErrorDetail, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return errInfo;
                    }
                }
            }
            return null;
        }
        #endregion
        #endregion
    }
}

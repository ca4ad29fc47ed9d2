using System.Collections.Generic;

namespace OnlineBackup
{
    /// <summary>
    /// A class that describes the current status of the backup process
    /// </summary>
    public class OLBUStatusValue
    {
        private readonly OLBUStatusCode m_code;
        /// <summary>
        /// The status code for the current status
        /// </summary>
        public OLBUStatusCode Code
        {
            get { return m_code; }
        }

        private readonly string m_message;
        /// <summary>
        /// A user-viewable message for the current status
        /// </summary>
        public string Message
        {
            get { return m_message; }
        }

        private readonly int m_errorCode;
        /// <summary>
        /// Any additional error code that we may have recieved.
        /// </summary>
        public int ErrorCode
        {
            get { return m_errorCode; }
        }

        private readonly string m_errorString;
        /// <summary>
        /// Any additional error string that might be useful
        /// </summary>
        public string ErrorString
        {
            get { return m_errorString; }
        }

        private readonly string m_displayMessage;
        /// <summary>
        /// The message to display to the user.
        /// </summary>
        public string DisplayMessage
        {
            get { return m_displayMessage; }
        }

        /// <summary>
        /// Not readonly, unlike the other fields, so it can be replaced after construction; it is
        /// null unless assigned or copied.
        /// </summary>
        private Dictionary<string, OLBUStatusInfo> m_additionalStatusInfo;
        /// <summary>
        /// Allows retrieving additional status information
        /// </summary>
        public Dictionary<string, OLBUStatusInfo> StatusInfo
        {
            get { return m_additionalStatusInfo; }
            set { m_additionalStatusInfo = value; }
        }

        /// <summary>
        /// Checks to see if the status is an error status code
        /// </summary>
        /// <returns>True if the status is an error</returns>
        public bool IsError()
        {
            // Negative codes are errors; zero and positive codes are not.
            return ((int)m_code<0);
        }

        /// <summary>
        /// The consturctor
        /// </summary>
        /// <param name="code">The code of the status</param>
        public OLBUStatusValue(OLBUStatusCode code)
        {
            m_code = code;
            m_message = string.Empty;
            m_displayMessage = string.Empty;
            m_errorCode = 0;
            m_errorString = string.Empty;
            m_additionalStatusInfo = null;
        }
        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="code">The code of the status</param>
        /// <param name="message">The user-visible message for this status</param>
        public OLBUStatusValue(OLBUStatusCode code, string message)
        {
            m_code = code;
            m_message = message;
            m_displayMessage = string.Empty;
            m_errorCode = 0;
            m_errorString = string.Empty;
            m_additionalStatusInfo = null;
        }

        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="code">The code of the status</param>
        /// <param name="message">The user-visible message for this status</param>
        /// <param name="displayMessage">The message to display</param>
        public OLBUStatusValue(OLBUStatusCode code, string message, string displayMessage)
        {
            m_code = code;
            m_message = message;
            m_displayMessage = displayMessage;
            m_errorCode = 0;
            m_errorString = string.Empty;
            m_additionalStatusInfo = null;
        }

        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="code">The code of the status</param>
        /// <param name="message">The user-visible message for this status</param>
        /// <param name="errorCode">The error code of this status</param>
        /// <param name="errorString">Any additional error information that you would like to pass with the status</param>
        public OLBUStatusValue(OLBUStatusCode code, string message, int errorCode, string errorString)
        {
            m_code = code;
            m_message = message;
            m_displayMessage = string.Empty;
            m_errorCode = errorCode;
            m_errorString = errorString;
            m_additionalStatusInfo = null;
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public OLBUStatusValue()
        {
            // The default value starts in UnknownState with empty strings and no error, so the
            // first real status set differs from it and raises the event.
            m_code = OLBUStatusCode.UnknownState;
            m_message = string.Empty;
            m_displayMessage = string.Empty;
            m_errorCode = 0;
            m_errorString = string.Empty;
            m_additionalStatusInfo = null;
        }


        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="copy">the instance to make a copy of</param>
        public OLBUStatusValue(OLBUStatusValue copy)
        {
            m_code = copy.m_code;
            m_message = copy.m_message;
            m_displayMessage = copy.m_displayMessage;
            m_errorCode = copy.m_errorCode;
            m_errorString = copy.m_errorString;
            // StatusInfo is shared by reference with the source, so changes to that dictionary
            // show in both instances.
            m_additionalStatusInfo = copy.m_additionalStatusInfo;
        }

        private const string kFormatString_Short = "Status: {0}({1}) '{2}'";
        private const string kFormatString_Full = "Status: {0}({1}) '{2}', Error: {3}, '{4}'";
        public override string ToString()
        {
            string retval;
            // The longer format is used when either an error code or an error string is present; a
            // null error string throws here.
            if (m_errorCode != 0 || m_errorString.Length > 0)
            {
                // GetHashCode on an enum yields its underlying integer value, shown beside the
                // name.
                retval = string.Format(kFormatString_Full, m_code.ToString(), m_code.GetHashCode(), m_message, m_errorCode, m_errorString);
            }
            else
            {
                retval = string.Format(kFormatString_Short, m_code.ToString(), m_code.GetHashCode(), m_message);
            }
            return retval;
        }

        public override bool Equals(object obj)
        {
            bool retval = false;
            OLBUStatusValue val = obj as OLBUStatusValue;
            if (val != null)
                retval = m_code == val.m_code && m_errorCode == val.m_errorCode && m_message == val.m_message && m_errorString == val.m_errorString;
            return retval;
        }

        public override int GetHashCode()
        {
            // The code is shifted left 8 bits and the error code added, e.g. code 3 with error 5
            // gives 3*256+5 = 773; it uses only fields that Equals compares, so equal values hash
            // alike.
            return ((int)((m_code.GetHashCode() << 8) + m_errorCode));
        }
    }
}

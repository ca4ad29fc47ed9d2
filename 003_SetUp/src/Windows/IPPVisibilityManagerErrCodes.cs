/*
 * Maps each visibility-check failure to a user-facing message and keeps the most recent one in
 * static state shared by all callers. SetLastError records an id and traces its text, and
 * GetLastError returns the text for the last recorded id, so a later failure overwrites an earlier
 * one.
 */
using System.Linq;

namespace SetUp.Windows
{
    public class IPPVisibilityManagerErrCodes
    {
        public enum ErrorId
        {
            UnknownError = 0,
            ININotReady,
            IPPNotReady,
            SkuNotsupported,
            CountryNotReady,
            SampleCompanyFileNotSupported,
            NotSingleLicence,
            DisabledFromConfig
        };

        struct Error
        {
            public ErrorId id;
            public string str;
        };

        /// <summary>
        /// Looked up by casting an ErrorId to int, so entry order must follow the enum's order:
        /// DisabledFromConfig, value 7, has to be the eighth entry.
        /// </summary>
        static Error[] m_ErrorDetails =
        {
            new Error
            {
                id = ErrorId.UnknownError,
                str="Unknown Error. Please check log files for more details."
            },
             new Error
            {
                id = ErrorId.ININotReady,
                str="This functionality is disabled through INI file."
            },
             new Error
            {
                id = ErrorId.IPPNotReady,
                str="IPP service is down. Please try later."
            },
            new Error
            {
                id = ErrorId.SkuNotsupported,
                str="This feature is not supported for this SKU."
            },
             new Error
            {
                id = ErrorId.CountryNotReady,
                str="This feature is not supported for this country."
            },
            new Error
            {
                id = ErrorId.SampleCompanyFileNotSupported,
                str="This feature is not supported for sample company files."
            },
            new Error
            {
                id = ErrorId.NotSingleLicence,
                str="This feature is not supported for multi licence flavor of Fenrivex."
            },
            new Error
            {
                id = ErrorId.DisabledFromConfig,
                str="This feature is suppressed from configuration file."
            }
        
        
        
        };


        static public void SetLastError(ErrorId errId)
        {
            // An id at or beyond the table length, such as a value cast to 8 while the table holds
            // 8 entries, is recorded as UnknownError so the lookup below stays in range.
            if(m_ErrorDetails.Length>(int)errId)
                m_lastErrId = errId;
            else
                m_lastErrId = ErrorId.UnknownError;

            ManagedCommon.Utils.Tracing.TraceMessage.Error(m_ErrorDetails[(int)(m_lastErrId)].str);

        }
        static public string GetLastError()
        {
            return  m_ErrorDetails[(int)(m_lastErrId)].str;
        }

        /// <summary>
        /// Starts as UnknownError, value 0, so GetLastError called before any SetLastError returns
        /// the first entry's text.
        /// </summary>
        static ErrorId m_lastErrId;



        
    }
}

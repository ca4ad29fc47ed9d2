/*
 * Holds one update channel's name, last version and last critical version as plain strings. XML
 * serialization writes and reads them as attributes of a Channel element.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.XPath;
using System.Windows.Forms;

namespace OnlineBackup.Utilities
{
    [Serializable()]
    public class Channel
    {
        string mChannelName;
        string mLastVersion;
        string mLastCriticalVersion;

        #region Public members

        /// <summary>
        /// Serialized under the attribute name Name rather than the property name. The value is
        /// stored as given, with no null check.
        /// </summary>
        [XmlAttribute("Name")]
        public string ChannelName
        {
            set
            {
                mChannelName = value;
            }
            get
            {
                return mChannelName;
            }
        }


        [XmlAttribute("LastVersion")]
        public string LastVersion
        {
            set
            {
                mLastVersion = value;
            }
            get
            {
                return mLastVersion;
            }
        }


        [XmlAttribute("LastCriticalVersion")]
        public string LastCriticalVersion
        {
            set
            {
                mLastCriticalVersion = value;
            }
            get
            {
                return mLastCriticalVersion;
            }
        }

        #endregion
    }
}

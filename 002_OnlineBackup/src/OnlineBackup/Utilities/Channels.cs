/*
 * Represents the Channels XML root: a list of Channel objects that serialization exposes as
 * repeated Channel elements through an array property.
 */
using System;
using System.Xml.Serialization;
using System.Collections;

namespace OnlineBackup.Utilities
{
    [Serializable()]
    [XmlRoot("Channels")]
    public class Channels
    {
        #region Public members

        private ArrayList mChannels = new ArrayList();

        [XmlElement("Channel")]
        public Channel[] ChannelVersions
        {
            get
            {
                // Each get returns a fresh array copy, so editing the returned array leaves the
                // stored list unchanged.
                if (null == mChannels)
                {
                    return null;
                }

                Channel[] channels = new Channel[mChannels.Count];
                mChannels.CopyTo(channels, 0);
                return channels;
            }

            set
            {
                // A null array is ignored and the current channels are kept. Otherwise the list is
                // replaced and null entries are dropped, so {a, null, b} stores two channels.
                if (null == value)
                {
                    return;
                }

                Channel[] channels = value;

                mChannels.Clear();
                foreach (Channel ch in channels)
                {
                    if (ch != null)
                    {
                        mChannels.Add(ch);
                    }
                }
            }
        }


        public Channels() { }

        #endregion
    }
}

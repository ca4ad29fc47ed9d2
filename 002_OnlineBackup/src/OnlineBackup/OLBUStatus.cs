using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;     // for usage of the Control

namespace OnlineBackup
{
    /// <summary>
    /// Class for handling status changes from any thread
    /// </summary>
    public class OLBUStatus
    {
        /// <summary>
        /// EventArg for the status change
        /// </summary>
        public class StatusChangeArgs : EventArgs
        {
            public StatusChangeArgs(OLBUStatusValue oldStatus, OLBUStatusValue newStatus)
            {
                m_newStatus = newStatus;
                m_oldStatus = oldStatus;
            }

            /// <summary>
            /// The new status, which will be equal to the current staus if you've set it
            /// </summary>
            public readonly OLBUStatusValue m_newStatus;
            /// <summary>
            /// The previous value of the status.  It's your job to hang on to the pervious
            /// status and reset the status to it.
            /// </summary>
            public readonly OLBUStatusValue m_oldStatus;
        }

        /// <summary>
        /// Our delegate definition for handling status chagne events
        /// </summary>
        public delegate void StatusChangeHander(Object sender, StatusChangeArgs args);
        private static StatusChangeHander m_StatusChanged;
        /// <summary>
        /// An event that will allow listeners to listen to status changes
        /// </summary>
        public static event StatusChangeHander StatusChanged
        {
            // Synchronized on a static accessor locks on the type, serializing add and remove
            // across threads.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_StatusChanged += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_StatusChanged -= value; }
        }
        
        private OLBUStatusValue m_currentStatus;
            
        /// <summary>
        /// The current status of the object, settable and gettable.  If the status changes, the
        /// status changed event will be triggered.
        /// </summary>
        public OLBUStatusValue Status
        {
            get { return m_currentStatus; }
            set { SetStatus(value); }
        }
       
        private Control m_threadSafetyObject;
        private OLBUStatus()
        {
            m_currentStatus = new OLBUStatusValue();
            m_threadSafetyObject = new Control();
            // Forcing handle creation binds the control to the thread running the static
            // constructor, i.e. the thread that first touches OLBUStatus; that thread needs a
            // message loop or queued updates never run.
            m_threadSafetyObject.CreateControl();
        }

        private delegate OLBUStatusValue SetStatusDelegate(OLBUStatusValue newStatus);
        /// <summary>
        /// Sets this object's status and triggers the status changed event if the status has
        /// changed.  The change is processed in a thread safe manner by added a callback to the
        /// message queue.
        /// </summary>
        /// <param name="newStatus">The new value to set the status to</param>
        /// <returns>Returns the previous value of the status</returns>
        public OLBUStatusValue SetStatus(OLBUStatusValue newStatus)
        {
            OLBUStatusValue retval = m_currentStatus;
            // Off the owning thread the call is queued with BeginInvoke and returns at once, so
            // the caller is never blocked; the queued call re-enters this method on the owning
            // thread, where the comparison and event happen.
            if (m_threadSafetyObject.InvokeRequired)
            {
                // if this was called from a separate thread, we need to ensure safety
                // and go back to our original thread to avoid issues.  this will
                // trigger the async calls to this to fire and not block our job.

                SetStatusDelegate newDelegate = new SetStatusDelegate(this.SetStatus);
                // BeginInvoke needs a created handle, which is why the constructor calls
                // CreateControl; the returned value in this branch is the status as read before
                // queuing, not the value replaced when the queued call runs.
                m_threadSafetyObject.BeginInvoke(newDelegate, new object[] { newStatus });
            }
            else
            {
                // Equals ignores DisplayMessage and StatusInfo, so a new value differing only in
                // those is dropped and no event fires.
                if (!m_currentStatus.Equals(newStatus))
                {
                    m_currentStatus = newStatus;
                    OnStatusChanged(retval, newStatus);
                }
            }
            // Returns the status that was current on entry.
            return retval;
        }

        private static OLBUStatus s_this = null;
        public static OLBUStatus GetInstance()
        {
            return s_this;
        }

        static OLBUStatus()
        {
            // The single instance is built once by the runtime, so GetInstance never returns null
            // after type initialization succeeds.
            s_this = new OLBUStatus();
        }

        private void OnStatusChanged(OLBUStatusValue oldStatus, OLBUStatusValue newStatus)
        {
            Logger.WriteToLog("Status Change\r\nOLD: {0}\r\nNEW: {1}", oldStatus, newStatus, Logger.OLBULogLevel.INFO);
            StatusChangeArgs args = new StatusChangeArgs(oldStatus, newStatus);
            try
            {
                // Copying the delegate first keeps a concurrent remove from nulling it between the
                // check and the call.
                StatusChangeHander handler = m_StatusChanged;
                if (handler != null)
                {
                    handler(this, args);
                }
            }
            catch (Exception e)
            {
                // A throwing listener is logged and swallowed; listeners after it in the
                // invocation list are skipped for this change.
                Logger.WriteToLog("Exception while notifying for status change", e);
            }
        }
    }

}

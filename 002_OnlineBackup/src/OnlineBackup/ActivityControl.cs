/*
 * Tracks named long-running activities in one shared registry and reports each begin, finish and
 * timeout to subscribers of InformAll. Callers start an activity with BeginActivity or a timed
 * variant and end it with DoneActivity. A timed activity that is not ended first is ended by its
 * one-shot timer through OnTimeout. Both paths go through End, which removes the entry under the
 * lock, so whichever path comes first reports and the other finds nothing. Events are raised
 * outside the lock, on the caller's thread or, for timeouts, on a thread-pool thread.
 * SleepPreventer separately asks the OS to keep the machine awake.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace OnlineBackup
{
    public enum ActivityType { InitApplication, Authorizing, Patching }

    public enum ActivityStage { ActivityBegin, ActivityDone, ActivityTimeout }

    public class ActivityStatusArg : EventArgs
    {
        public string ActName { get; private set; }
        public ActivityType ActType { get; private set; }
        public ActivityStage ActStage { get; private set; }
        /// <summary>
        /// Zero for a begin, a timeout and a successful finish; DoneActivity passes the caller's
        /// code through unchanged.
        /// </summary>
        public int ErrorCode { get; private set; }

        public ActivityStatusArg(string name, ActivityType type, ActivityStage stage, int errorCode)
        {
            ActName = name;
            ActType = type;
            ActStage = stage;
            ErrorCode = errorCode;
        }
    }

    /// <summary>
    /// Keeps track of the long activities running in the program (start-up, sign-in, patching),
    /// so that two exclusive ones (sign-in, patching) never run together. A timed activity ends by
    /// itself when its time runs out.
    /// </summary>
    public class ActivityControl
    {
        /// <summary>
        /// Key of the start-up activity; it is begun as non-exclusive, so it never blocks sign-in
        /// or patching.
        /// </summary>
        private const string InitApplicationName = "InitApplication";

        /// <summary>
        /// One registry entry; Timer is set only for timed activities and is disposed when the
        /// entry ends.
        /// </summary>
        private class Activity
        {
            public ActivityType Type;
            public bool Exclusive;
            public Timer Timer;
        }

        /// <summary>
        /// Single shared instance: every caller uses the same registry, so an activity name clashes
        /// with the same name begun anywhere else in the program.
        /// </summary>
        private static readonly ActivityControl s_instance = new ActivityControl();
        /// <summary>
        /// Keyed by activity name; also the lock object for every read and write of the registry.
        /// </summary>
        private readonly Dictionary<string, Activity> m_activities = new Dictionary<string, Activity>();

        public static ActivityControl Instance
        {
            get { return s_instance; }
        }

        /// <summary>
        /// Raised when an activity begins, is done or times out.
        /// </summary>
        public event EventHandler<ActivityStatusArg> InformAll;

        public void StartInitApplication()
        {
            BeginActivity(InitApplicationName, ActivityType.InitApplication, false);
        }

        public void DoneInitApplication()
        {
            DoneActivity(InitApplicationName, ActivityType.InitApplication);
        }

        /// <summary>
        /// Throws InvalidOperationException when the activity already runs, or when it is exclusive
        /// and another exclusive one runs.
        /// </summary>
        public void BeginActivity(string name, ActivityType type, bool exclusive)
        {
            lock (m_activities)
            {
                if (m_activities.ContainsKey(name))
                    throw new InvalidOperationException("Activity already running: " + name);
                // Only two exclusive activities conflict: a non-exclusive one may run beside
                // anything, and an exclusive one may run beside non-exclusive ones. For example,
                // with InitApplication running, an exclusive sign-in still begins.
                foreach (KeyValuePair<string, Activity> running in m_activities)
                {
                    if (exclusive && running.Value.Exclusive)
                        throw new InvalidOperationException(string.Format("Cannot begin {0} while {1} is running", name, running.Key));
                }
                m_activities.Add(name, new Activity { Type = type, Exclusive = exclusive });
            }
            // Raised after the lock is released, so handlers do not run while other threads wait
            // on the registry.
            Inform(name, type, ActivityStage.ActivityBegin, 0);
        }

        public void BeginTimedActivity(string name, ActivityType type, bool exclusive, TimeSpan timeout)
        {
            BeginActivity(name, type, exclusive);
            // Runs only if BeginActivity did not throw. The timer is attached under a separate
            // lock, so an activity that is ended in between simply gets no timer.
            AddTimerToActivity(name, timeout);
        }

        /// <returns>False when the activity is already running or cannot begin.</returns>
        public bool BeginTimedActivityIfNotRunning(string name, ActivityType type, bool exclusive, TimeSpan timeout)
        {
            try
            {
                BeginTimedActivity(name, type, exclusive, timeout);
                return true;
            }
            catch (InvalidOperationException ex)
            {
                // A conflict is an expected outcome here, so it is logged at INFO and reported as
                // false instead of propagating.
                Logger.WriteToLog(ex.Message, Logger.OLBULogLevel.INFO);
                return false;
            }
        }

        public void AddTimerToActivity(string name, TimeSpan timeout)
        {
            lock (m_activities)
            {
                Activity activity;
                if (!m_activities.TryGetValue(name, out activity)) return;
                // Replacing a timer restarts the countdown from now with the new timeout.
                if (activity.Timer != null) activity.Timer.Dispose();
                // One-shot timer: it fires once after timeout, with the name as its state, and
                // never repeats.
                activity.Timer = new Timer(OnTimeout, name, timeout, Timeout.InfiniteTimeSpan);
            }
        }

        public void RemoveTimerFromActivity(string name)
        {
            lock (m_activities)
            {
                Activity activity;
                if (m_activities.TryGetValue(name, out activity) && activity.Timer != null)
                {
                    activity.Timer.Dispose();
                    activity.Timer = null;
                }
            }
        }

        public void DoneActivity(string name, ActivityType type)
        {
            DoneActivity(name, type, 0);
        }

        /// <param name="errorCode">Non-zero when the activity failed.</param>
        public void DoneActivity(string name, ActivityType type, int errorCode)
        {
            // End returns null when the name is not running (never begun, already done or timed
            // out), so one activity never raises two closing events.
            if (End(name) != null)
            {
                if (errorCode != 0)
                {
                    Logger.WriteToLog("Activity {0} ended with error {1}", name, errorCode, Logger.OLBULogLevel.INFO);
                }
                Inform(name, type, ActivityStage.ActivityDone, errorCode);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so InformAll handlers for timeouts cannot assume the UI
        /// thread.
        /// </summary>
        private void OnTimeout(object state)
        {
            string name = (string)state;
            // If DoneActivity ended the activity first, End returns null and the timeout is
            // dropped; a callback already queued when the timer was disposed ends here the same
            // way.
            Activity activity = End(name);
            if (activity != null)
            {
                Logger.WriteToLog("Activity {0} timed out", name, Logger.OLBULogLevel.INFO);
                Inform(name, activity.Type, ActivityStage.ActivityTimeout, 0);
            }
        }

        private Activity End(string name)
        {
            lock (m_activities)
            {
                Activity activity;
                if (!m_activities.TryGetValue(name, out activity)) return null;
                if (activity.Timer != null) activity.Timer.Dispose();
                m_activities.Remove(name);
                return activity;
            }
        }

        private void Inform(string name, ActivityType type, ActivityStage stage, int errorCode)
        {
            // Copies the delegate so an unsubscribe on another thread between the null check and
            // the call cannot lead to a null call.
            EventHandler<ActivityStatusArg> handler = InformAll;
            if (handler != null)
            {
                handler(this, new ActivityStatusArg(name, type, stage, errorCode));
            }
        }
    }

    /// <summary>
    /// Keeps the computer awake from PreventSleep until disposed (a backup or restore runs).
    /// </summary>
    public class SleepPreventer : IDisposable
    {
        /// <summary>
        /// Flags for SetThreadExecutionState: continuous makes the request last until it is
        /// changed, and system-required keeps the machine from sleeping.
        /// </summary>
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        [DllImport("kernel32")]
        private static extern uint SetThreadExecutionState(uint flags);

        public void PreventSleep()
        {
            SetState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
        }

        public void Dispose()
        {
            // Continuous alone clears the system-required request; the setting acts on the calling
            // thread's state.
            SetState(ES_CONTINUOUS);
        }

        private static void SetState(uint flags)
        {
            // Where kernel32 cannot be loaded, as on non-Windows systems, both methods become
            // no-ops.
            try
            {
                SetThreadExecutionState(flags);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // No power management to ask on this system.
            }
        }
    }
}

using System;
using Xunit;

namespace OnlineBackup.Tests
{
    public class ActivityControlTests
    {
        // The program is not shut down for a patch while a sign-in runs; a sign-in that hangs ends by its timeout,
        // tells the page so, and the patch may then go ahead.
        [Fact]
        public void PatchWaitsForSignInUntilItTimesOut()
        {
            ActivityControl control = ActivityControl.Instance;
            ActivityStatusArg timedOut = null;
            EventHandler<ActivityStatusArg> listener = (sender, args) => { if (args.ActStage == ActivityStage.ActivityTimeout) timedOut = args; };
            control.InformAll += listener;
            try
            {
                Assert.True(control.BeginTimedActivityIfNotRunning("Hydrating", ActivityType.Authorizing, true, TimeSpan.FromSeconds(1)));
                Assert.False(control.BeginTimedActivityIfNotRunning("Hydrating", ActivityType.Authorizing, true, TimeSpan.FromSeconds(1)));
                Assert.Throws<InvalidOperationException>(() => control.BeginActivity(ActivityName.OCD, ActivityType.Patching, true));

                Assert.True(ProgramState.WaitFor(() => timedOut != null, 10));
                Assert.Equal(ActivityType.Authorizing, timedOut.ActType);
                control.BeginActivity(ActivityName.OCD, ActivityType.Patching, true);
            }
            finally
            {
                control.InformAll -= listener;
                control.DoneActivity(ActivityName.OCD, ActivityType.Patching);
            }
        }
    }
}

using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using OnlineBackup.StandIns;
using OnlineBackup.Utilities;
using TaskScheduler;
using Xunit;

namespace OnlineBackup.Tests
{
    /// <summary>
    /// Starts the built program (mono OnlineBackup.exe ...) the way a user or the system does, each time with
    /// the same private home folder, and reads its log.
    /// </summary>
    public class StartTests : IDisposable
    {
        private readonly string m_home = Path.Combine(Path.GetTempPath(), "olbu-start-" + Guid.NewGuid().ToString("N"));
        private readonly string m_savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private int m_logRead;

        public StartTests()
        {
            Directory.CreateDirectory(m_home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(m_home, "data"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", m_savedDataHome);
            try { Directory.Delete(m_home, true); } catch (IOException) { }
        }

        private string LogFile
        {
            get { return Path.Combine(m_home, "data", "Northwind", "Northwind Safekeep", "NorvaTo.log"); }
        }

        private Process Start(string args)
        {
            var info = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + args) { UseShellExecute = false };
            info.EnvironmentVariables["HOME"] = m_home;
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(m_home, "data");
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(m_home, "config");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["TMPDIR"] = m_home; // the single-instance lock: copies run by others on this machine don't count
            return Process.Start(info);
        }

        /// <summary>The log written since the last call.</summary>
        private string NewLog()
        {
            string log = File.Exists(LogFile) ? File.ReadAllText(LogFile) : string.Empty;
            string added = log.Substring(Math.Min(m_logRead, log.Length));
            m_logRead = log.Length;
            return added;
        }

        /// <summary>Reads the log until it shows the marker, the program ends or 90 s pass; returns what was read.</summary>
        private string ReadLogUntil(Process process, string marker)
        {
            string log = string.Empty;
            ProgramState.WaitFor(() => (log += NewLog()).Contains(marker) || process.HasExited, 90);
            return log;
        }

        /// <summary>Runs the program until its log shows the marker (or it ends); returns the new log.</summary>
        private string Run(string args, string marker)
        {
            string log;
            using (Process process = Start(args))
            {
                log = ReadLogUntil(process, marker);
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
            log += NewLog();
            Assert.True(log.Contains(marker), marker + " not in:\n" + log);
            return log;
        }

        // Each start state opens its wizard page; a malformed number is logged and the start goes on.
        [Fact]
        public void StartStatesOpenTheirPages()
        {
            Run("/UserStart", "Opening wizard page: Setup");
            Run("/Status", "Opening wizard page: Status");
            string log = Run("/UserStart /Setup=abc", "Opening wizard page: Setup");
            Assert.Contains("Exception parsing access point value", log);
        }

        // What one start writes the next one reads. Setup was completed earlier (the wizard leaves SetupComplete
        // in the user's registry; written here in Mono's registry format): the first start migrates the settings
        // to this version and plans the first backup, the second finds both done. Both load the wizard unseen.
        [Fact]
        public void SettingsWrittenByOneStartAreReadByTheNext()
        {
            string key = Path.Combine(m_home, ".mono", "registry", "CurrentUser", "software", "intuit", "norvato");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"SetupComplete\" type=\"string\">true</value></values>");

            string first = Run("/Startup", "Opening wizard page: LoadOnly");
            Assert.Contains("Performing update from version 0.0 to version 1.51.21.4003", first);
            Assert.Contains("Can't find scheduled backup", first);

            string second = Run("/Startup", "Opening wizard page: LoadOnly");
            Assert.DoesNotContain("Performing update", second);
            Assert.DoesNotContain("Can't find scheduled backup", second);
        }

        // A second copy started while one runs ends at once and opens nothing.
        [Fact]
        public void SecondCopyEndsWhileOneRuns()
        {
            using (Process first = Start("/UserStart"))
            {
                try
                {
                    ReadLogUntil(first, "Opening wizard page");
                    using (Process second = Start("/Status"))
                    {
                        Assert.True(second.WaitForExit(60000));
                    }
                    Assert.False(first.HasExited);
                    Assert.DoesNotContain("Opening wizard page: Status", NewLog());
                }
                finally
                {
                    first.Kill();
                    first.WaitForExit();
                }
            }
        }

        // Self-update relaunch: the program asks the task scheduler to start it again after a patch, and the
        // relaunched program (/OCDRestart=version) records the result and removes that task.
        [Fact]
        public void RelaunchAfterUpdateRemovesItsTask()
        {
            Program.ScheduleRelaunchOfIDP("/Startup /OCDRestart=1.51.21.4003", DateTime.Now.AddMinutes(2));
            using (var tasks = new ScheduledTasks())
            using (TaskScheduler.Task task = tasks.OpenTask("IDP Relaunch"))
            {
                Assert.Equal(typeof(Program).Assembly.Location, task.ApplicationName);
                Assert.Equal("/Startup /OCDRestart=1.51.21.4003", task.Parameters);
                Assert.True(task.Flags.HasFlag(TaskFlags.DeleteWhenDone));
            }

            Run("/Startup /OCDRestart=1.51.21.4003", "after OCD update, version: 1.51.21.4003 Success");
            using (var tasks = new ScheduledTasks())
            {
                Assert.Null(tasks.OpenTask("IDP Relaunch"));
            }
        }

        // Self-update: with the host registered and the service naming a newer version, GetOCDInfo asks for a download;
        // the channel download through the host's service manager reports success as UpdateCompleteHandler takes it and
        // leaves the patch where the update looks for it; the service naming the running version gives no update.
        [Fact]
        public void UpdateDownloadsThePatchWhereItIsLookedFor()
        {
            string data = Path.Combine(m_home, "hostdata"), source = Path.Combine(m_home, "channels");
            Directory.CreateDirectory(data);
            Directory.CreateDirectory(Path.Combine(m_home, "host"));
            Directory.CreateDirectory(Path.Combine(source, "DataProtect"));
            File.WriteAllText(Path.Combine(source, "DataProtect", "IDPPatch.exe"), "patch 1.52");
            // the new program beside the patch, carrying its version as a built program does
            var built = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { OutputAssembly = Path.Combine(source, "DataProtect", "NorvaTo.exe"), GenerateExecutable = true },
                "[assembly: System.Reflection.AssemblyFileVersion(\"1.52.0.0\")] class P { static void Main() { } }");
            Assert.False(built.Errors.HasErrors);

            string hostKey = @"Software\Intuit\FenriVex\21.0\test" + Guid.NewGuid().ToString("N");
            using (RegistryKey host = Registry.LocalMachine.CreateSubKey(hostKey))
            {
                host.SetValue("DataPath", data);
                host.SetValue("Path", Path.Combine(m_home, "host", "QBW32.exe"));
                host.SetValue("QBVersion", "21004");
            }
            string savedSource = Environment.GetEnvironmentVariable(SERVICEMGR2003Lib.CServiceManagerClass.SourceVariable);
            Environment.SetEnvironmentVariable(SERVICEMGR2003Lib.CServiceManagerClass.SourceVariable, source);
            OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
            settings.SetupComplete = true;
            try
            {
                using (var ipp = new IppServiceStandIn())
                {
                    ipp.SetExpression("UPDATE_TASK", "if(IsMatch(UserEmail, '@early.example.com$'), '1.52.0.0', '1.51.21.4003')");
                    ExpressionEvaluator.GetInstance().AddGlobalParam("UserEmail", "owner@early.example.com");
                    Assert.Equal(OCDUtils.UpdateType.Download, OCDUtils.GetOCDInfo().UpdateType);

                    QBRegEntry entry = OCDUtils.FindLatestQB();
                    var update = new ChannelUpdateManager("DataProtect", true, entry.qbMajorVersion, entry.flavor, entry.qbExePath);
                    var done = new ManualResetEvent(false);
                    string status = null;
                    int error = -1;
                    update.UpdateCompleted += (s, e) => { status = s; error = e; done.Set(); };
                    update.UpdateNow();
                    Assert.True(done.WaitOne(30000));
                    Assert.True(string.IsNullOrEmpty(status) && error == 0, status + " " + error);

                    Assert.True(OCDUtils.PatchAvailable(out string patch, out Version version, false));
                    Assert.Equal(new Version("1.52.0.0"), version);
                    Assert.Equal("patch 1.52", File.ReadAllText(patch));
                    Assert.StartsWith(data, patch);

                    ExpressionEvaluator.GetInstance().AddGlobalParam("UserEmail", "owner@example.com");
                    Assert.Equal(OCDUtils.UpdateType.None, OCDUtils.GetOCDInfo().UpdateType);
                }
            }
            finally
            {
                settings.SetupComplete = false;
                Environment.SetEnvironmentVariable(SERVICEMGR2003Lib.CServiceManagerClass.SourceVariable, savedSource);
                Registry.LocalMachine.DeleteSubKeyTree(hostKey, false);
            }
        }
    }
}

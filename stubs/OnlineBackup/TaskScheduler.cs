// Stand-in for the Windows Task Scheduler v1 API (TaskScheduler namespace): tasks are kept as small files in a
// folder of this user ("Scheduled Tasks" under the local application data), so a later run sees what an earlier one asked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace TaskScheduler
{
    /// <summary>
    /// Unlike the real v1 scheduler, which keeps tasks as binary .job files in the Windows Tasks
    /// folder and runs them, these tasks are XML files that nothing ever runs, and only run-once
    /// triggers, application, parameters, creator, flags and account survive a save.
    /// </summary>
    [Flags]
    public enum TaskFlags
    {
        Interactive = 0x1,
        DeleteWhenDone = 0x2,
        Disabled = 0x4,
        StartOnlyIfIdle = 0x10,
        KillOnIdleEnd = 0x20,
        DontStartIfOnBatteries = 0x40,
        KillIfGoingOnBatteries = 0x80,
        RunOnlyIfDocked = 0x100,
        Hidden = 0x200,
        RunIfConnectedToInternet = 0x400,
        RestartOnIdleResume = 0x800,
        SystemRequired = 0x1000,
        RunOnlyIfLoggedOn = 0x2000
    }

    public abstract class Trigger
    {
        public DateTime StartTime { get; protected set; }
    }

    public class RunOnceTrigger : Trigger
    {
        public RunOnceTrigger(DateTime runTime)
        {
            StartTime = runTime;
        }
    }

    public class ScheduledTasks : IDisposable
    {
        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Scheduled Tasks"); }
        }

        internal static string FileOf(string name)
        {
            return Path.Combine(Folder, Uri.EscapeDataString(name) + ".job");
        }

        public string[] GetTaskNames()
        {
            return Directory.Exists(Folder)
                ? Directory.GetFiles(Folder, "*.job").Select(f => Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(f))).ToArray()
                : new string[0];
        }

        /// <summary>A new task, saved only by Task.Save; null if one of that name exists.</summary>
        public Task CreateTask(string name)
        {
            return File.Exists(FileOf(name)) ? null : new Task(name);
        }

        public Task OpenTask(string name)
        {
            return File.Exists(FileOf(name)) ? Task.Load(name) : null;
        }

        public bool DeleteTask(string name)
        {
            if (!File.Exists(FileOf(name)))
                return false;
            File.Delete(FileOf(name));
            return true;
        }

        public void Dispose()
        {
        }
    }

    public class Task : IDisposable
    {
        internal Task(string name)
        {
            Name = name;
            Triggers = new List<Trigger>();
        }

        public string Name { get; private set; }
        public string ApplicationName { get; set; }
        public string Parameters { get; set; }
        public string Creator { get; set; }
        public TaskFlags Flags { get; set; }
        public string AccountName { get; private set; }
        public List<Trigger> Triggers { get; private set; }

        /// <summary>
        /// The password is dropped here, whereas the real API stores the account's credentials with
        /// the task.
        /// </summary>
        public void SetAccountInformation(string accountName, string password)
        {
            AccountName = accountName;
        }

        public void Save()
        {
            Directory.CreateDirectory(ScheduledTasks.Folder);
            new XElement("Task",
                new XAttribute("Application", ApplicationName ?? ""), new XAttribute("Parameters", Parameters ?? ""),
                new XAttribute("Creator", Creator ?? ""), new XAttribute("Flags", (int)Flags), new XAttribute("Account", AccountName ?? ""),
                Triggers.Select(t => new XElement("RunOnce", new XAttribute("Start", t.StartTime.ToString("o"))))).Save(ScheduledTasks.FileOf(Name));
        }

        internal static Task Load(string name)
        {
            XElement x = XElement.Load(ScheduledTasks.FileOf(name));
            var task = new Task(name)
            {
                ApplicationName = (string)x.Attribute("Application"),
                Parameters = (string)x.Attribute("Parameters"),
                Creator = (string)x.Attribute("Creator"),
                Flags = (TaskFlags)(int)x.Attribute("Flags"),
                AccountName = (string)x.Attribute("Account")
            };
            foreach (XElement t in x.Elements("RunOnce"))
                task.Triggers.Add(new RunOnceTrigger(DateTime.Parse((string)t.Attribute("Start"), null, System.Globalization.DateTimeStyles.RoundtripKind)));
            return task;
        }

        public void Dispose()
        {
        }
    }
}

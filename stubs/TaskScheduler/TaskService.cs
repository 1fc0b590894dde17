// Stand-in for the Task Scheduler service, its root folder and task definitions: registering a
// definition writes it as Task Scheduler task XML to <TASK_SCHEDULER_DIR>\<task path>
// (default <CommonApplicationData>/TaskScheduler/Tasks), replacing a task of the same path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskService : IDisposable
    {
        internal static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        public static string TasksFolder =>
            Environment.GetEnvironmentVariable("TASK_SCHEDULER_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TaskScheduler", "Tasks");

        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask() => new TaskDefinition();

        /// <summary>
        /// Does nothing here; the library's Dispose releases its connection to the Task Scheduler
        /// service.
        /// </summary>
        public void Dispose() { }
    }

    public class TaskFolder
    {
        /// <summary>Writes the definition to the file of its path, e.g.
        /// Evritra\DockManager\X -> Tasks/Evritra/DockManager/X, replacing what was there.</summary>
        public void RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            // Never contacts the Task Scheduler and returns nothing, unlike the library, which
            // registers the task with the service and returns the registered Task.
            var parts = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            var file = Path.Combine(new[] { TaskService.TasksFolder }.Concat(parts).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            definition.ToXml("\\" + string.Join("\\", parts)).Save(file);
        }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public List<Trigger> Triggers { get; } = new List<Trigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();

        internal XDocument ToXml(string uri)
        {
            var ns = TaskService.Ns;
            return new XDocument(new XElement(ns + "Task", new XAttribute("version", "1.2"),
                new XElement(ns + "RegistrationInfo",
                    new XElement(ns + "Description", RegistrationInfo.Description),
                    new XElement(ns + "URI", uri)),
                new XElement(ns + "Principals", new XElement(ns + "Principal", new XAttribute("id", "Author"),
                    new XElement(ns + "UserId", Principal.UserId),
                    Principal.LogonType == TaskLogonType.None ? null : new XElement(ns + "LogonType", Principal.LogonType),
                    new XElement(ns + "RunLevel", Principal.RunLevel == TaskRunLevel.Highest ? "HighestAvailable" : "LeastPrivilege"))),
                new XElement(ns + "Triggers", Triggers.Select(t => t.ToXml())),
                new XElement(ns + "Actions", new XAttribute("Context", "Author"), Actions.Select(a =>
                    new XElement(ns + "Exec", new XElement(ns + "Command", a.Path), new XElement(ns + "Arguments", a.Arguments))))));
        }
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
        public string UserId { get; set; }
        public TaskLogonType LogonType { get; set; }
    }

    public class ExecAction
    {
        public ExecAction(string path, string arguments) { Path = path; Arguments = arguments; }
        public string Path { get; set; }
        public string Arguments { get; set; }
    }
}

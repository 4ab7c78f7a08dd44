// Stand-in for Task Scheduler (Microsoft.Win32.TaskScheduler): folders and registered tasks kept in tasks.json
// under HostState.Root; NextRunTime is computed from the triggers; no action is ever run.
// {"Folders":["\\Evritra","\\Evritra\\Vantage"],
//  "Tasks":{"\\Evritra\\Vantage\\Name":{"Description":"...","Actions":[{"Path":"...","Arguments":"...","WorkingDirectory":null}],
//           "Triggers":[{"Type":"Time","StartBoundary":"2030-01-01T08:00:00"},{"Type":"Daily","StartBoundary":"...","DaysInterval":1}]}}}
// Paths are backslash-separated from the root folder "\" (always present) and case-insensitive, as in Task Scheduler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Evritra.Vantage.Stubs;
using Newtonsoft.Json;

namespace Microsoft.Win32.TaskScheduler
{
    internal static class TaskStore
    {
        private static readonly object Gate = new object();

        internal sealed class Store
        {
            public List<string> Folders { get; set; } = new List<string>();
            public Dictionary<string, TaskRecord> Tasks { get; set; } = new Dictionary<string, TaskRecord>();
        }

        internal sealed class TaskRecord
        {
            public string Description { get; set; }
            public List<ActionRecord> Actions { get; set; } = new List<ActionRecord>();
            public List<TriggerRecord> Triggers { get; set; } = new List<TriggerRecord>();
        }

        internal sealed class ActionRecord
        {
            public string Path { get; set; }
            public string Arguments { get; set; }
            public string WorkingDirectory { get; set; }
        }

        internal sealed class TriggerRecord
        {
            public string Type { get; set; }
            public DateTime StartBoundary { get; set; }
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public short? DaysInterval { get; set; }
        }

        /// <summary>Reads the store, lets change alter it, and writes it back when change returns true.</summary>
        internal static T Use<T>(Func<Store, (bool changed, T result)> change)
        {
            lock (Gate)
            {
                var path = HostState.PathOf("tasks.json");
                var store = (File.Exists(path) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(path)) : null) ?? new Store();
                store.Folders = store.Folders ?? new List<string>();
                store.Tasks = new Dictionary<string, TaskRecord>(store.Tasks ?? new Dictionary<string, TaskRecord>(), StringComparer.OrdinalIgnoreCase);
                var (changed, result) = change(store);
                if (changed) File.WriteAllText(path, JsonConvert.SerializeObject(store, Formatting.Indented));
                return result;
            }
        }

        /// <summary>"a\b", "\a\b\" -> "\a\b"; "" -> "\".</summary>
        internal static string Normalize(string path)
        {
            return "\\" + string.Join("\\", (path ?? "").Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries));
        }

        internal static string Combine(string folder, string name) => Normalize(folder + "\\" + name);

        internal static string FindFolder(Store store, string path)
        {
            path = Normalize(path);
            return path == "\\" ? path : store.Folders.FirstOrDefault(f => string.Equals(Normalize(f), path, StringComparison.OrdinalIgnoreCase));
        }

        internal static TaskRecord ToRecord(TaskDefinition definition)
        {
            return new TaskRecord
            {
                Description = definition.RegistrationInfo.Description,
                Actions = definition.Actions.Items.Select(a => new ActionRecord { Path = a.Path, Arguments = a.Arguments, WorkingDirectory = a.WorkingDirectory }).ToList(),
                Triggers = definition.Triggers.Items.Select(t => new TriggerRecord
                {
                    Type = t is DailyTrigger ? "Daily" : "Time",
                    StartBoundary = t.StartBoundary,
                    DaysInterval = (t as DailyTrigger)?.DaysInterval,
                }).ToList(),
            };
        }

        internal static TaskDefinition ToDefinition(TaskRecord record)
        {
            var definition = new TaskDefinition();
            definition.RegistrationInfo.Description = record.Description;
            foreach (var a in record.Actions ?? new List<ActionRecord>()) definition.Actions.Add(new ExecAction(a.Path, a.Arguments, a.WorkingDirectory));
            foreach (var t in record.Triggers ?? new List<TriggerRecord>())
            {
                Trigger trigger = t.Type == "Daily" ? (Trigger)new DailyTrigger(t.DaysInterval ?? 1) : new TimeTrigger(t.StartBoundary);
                trigger.StartBoundary = t.StartBoundary;
                definition.Triggers.Add(trigger);
            }
            return definition;
        }
    }

    public sealed class TaskService
    {
        private static readonly TaskService instance = new TaskService();

        private TaskService() { }

        public static TaskService Instance => instance;

        public TaskFolder RootFolder => new TaskFolder("\\");

        /// <summary>The folder at the path, or null when there is none.</summary>
        public TaskFolder GetFolder(string folderName)
        {
            var path = TaskStore.Use(store => (false, TaskStore.FindFolder(store, folderName)));
            return path == null ? null : new TaskFolder(path);
        }

        /// <summary>The registered task at the path ("folder\name"), or null when there is none.</summary>
        public Task GetTask(string taskPath)
        {
            var path = TaskStore.Normalize(taskPath);
            var record = TaskStore.Use(store => (false, store.Tasks.TryGetValue(path, out var r) ? r : null));
            return record == null ? null : new Task(path, TaskStore.ToDefinition(record));
        }

        public TaskDefinition NewTask() => new TaskDefinition();
    }

    public sealed class TaskFolder : IDisposable
    {
        private readonly string _path;

        internal TaskFolder(string path) { _path = path; }

        /// <summary>Creates the sub-folder (and the folders above it). When it exists: it is returned, or, when
        /// exceptionOnExists, COMException ERROR_ALREADY_EXISTS is thrown. The security descriptor is not kept.</summary>
        public TaskFolder CreateFolder(string subFolderName, string sddlForm, bool exceptionOnExists)
        {
            var path = TaskStore.Combine(_path, subFolderName);
            var existed = TaskStore.Use(store =>
            {
                var found = TaskStore.FindFolder(store, path);
                if (found != null) return (false, found);
                var parts = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 1; i <= parts.Length; i++)
                {
                    var folder = "\\" + string.Join("\\", parts.Take(i));
                    if (TaskStore.FindFolder(store, folder) == null) store.Folders.Add(folder);
                }
                return (true, (string)null);
            });
            if (existed == null) return new TaskFolder(path);
            if (exceptionOnExists) throw new COMException("Cannot create a file when that file already exists.", unchecked((int)0x800700B7));
            return new TaskFolder(existed);
        }

        /// <summary>Registers the definition under the name in this folder, replacing a task of that name.</summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            var taskPath = TaskStore.Combine(_path, path);
            var record = TaskStore.ToRecord(definition);
            TaskStore.Use(store => { store.Tasks[taskPath] = record; return (true, 0); });
            return new Task(taskPath, TaskStore.ToDefinition(record));
        }

        /// <summary>Deletes the task; when it is absent, FileNotFoundException if exceptionOnNotExists.</summary>
        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            var taskPath = TaskStore.Combine(_path, name);
            var removed = TaskStore.Use(store =>
            {
                var gone = store.Tasks.Remove(taskPath);
                return (gone, gone);
            });
            if (!removed && exceptionOnNotExists) throw new FileNotFoundException("The system cannot find the file specified.", taskPath);
        }

        public void Dispose() { }
    }

    public class Task
    {
        private readonly string _path;

        internal Task(string path, TaskDefinition definition)
        {
            _path = path;
            Definition = definition;
        }

        public TaskDefinition Definition { get; }

        /// <summary>The earliest future run of the registered task's triggers; DateTime.MinValue when none will run.</summary>
        public DateTime NextRunTime
        {
            get
            {
                var record = TaskStore.Use(store => (false, store.Tasks.TryGetValue(_path, out var r) ? r : null));
                if (record == null) return DateTime.MinValue;
                var now = DateTime.Now;
                var runs = TaskStore.ToDefinition(record).Triggers.Items.Select(t => t.NextRun(now)).Where(t => t != DateTime.MinValue).ToList();
                return runs.Count == 0 ? DateTime.MinValue : runs.Min();
            }
        }

        /// <summary>Registers the changes made to Definition.</summary>
        public void RegisterChanges()
        {
            var record = TaskStore.ToRecord(Definition);
            TaskStore.Use(store => { store.Tasks[_path] = record; return (true, 0); });
        }
    }

    public sealed class TaskDefinition
    {
        internal TaskDefinition() { }

        public ActionCollection Actions { get; } = new ActionCollection();

        public TaskRegistrationInfo RegistrationInfo { get; } = new TaskRegistrationInfo();

        public TriggerCollection Triggers { get; } = new TriggerCollection();
    }

    public sealed class TaskRegistrationInfo
    {
        internal TaskRegistrationInfo() { }

        public string Description { get; set; }
    }

    public sealed class ActionCollection
    {
        internal readonly List<ExecAction> Items = new List<ExecAction>();

        internal ActionCollection() { }

        public ExecAction Add(ExecAction action)
        {
            Items.Add(action);
            return action;
        }

        public void RemoveAt(int index) => Items.RemoveAt(index);
    }

    public sealed class ExecAction
    {
        public ExecAction(string path, string arguments = null, string workingDirectory = null)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; set; }

        public string Arguments { get; set; }

        internal string WorkingDirectory { get; }
    }
}

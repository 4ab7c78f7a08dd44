// Stand-in for Task Scheduler (Microsoft.Win32.TaskScheduler): folders and registered tasks kept in tasks.json
// under HostState.Root; NextRunTime is computed from the triggers; no action is ever run.
// {"Folders":["\\Evritra","\\Evritra\\Vantage"],
//  "Tasks":{"\\Evritra\\Vantage\\Name":{"Description":"...","Actions":[{"Path":"...","Arguments":"..."}],
//           "Triggers":[{"Type":"Time","StartBoundary":"2030-01-01T08:00:00"},{"Type":"Daily","StartBoundary":"...","DaysInterval":1}]}}}
// Paths are backslash-separated from the root folder "\" (always present) and case-insensitive, as in Task Scheduler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Evritra.Vantage.Stubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    internal static class TaskStore
    {
        private static readonly object Gate = new object();

        internal sealed class Store
        {
            public List<string> Folders { get; set; } = new List<string>();
            public Dictionary<string, TaskDefinition> Tasks { get; set; } = new Dictionary<string, TaskDefinition>();
        }

        /// <summary>A trigger in tasks.json: its Type ("Time" or "Daily"), StartBoundary and, when Daily, DaysInterval.</summary>
        internal sealed class TriggerJson : JsonConverter<Trigger>
        {
            public override void WriteJson(JsonWriter writer, Trigger value, JsonSerializer serializer)
            {
                var daily = value as DailyTrigger;
                var json = new JObject { ["Type"] = daily == null ? "Time" : "Daily", ["StartBoundary"] = value.StartBoundary };
                if (daily != null) json["DaysInterval"] = daily.DaysInterval;
                json.WriteTo(writer);
            }

            public override Trigger ReadJson(JsonReader reader, Type objectType, Trigger existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                var json = JObject.Load(reader);
                var start = json.Value<DateTime>("StartBoundary");
                return json.Value<string>("Type") == "Daily" ? new DailyTrigger(json.Value<short?>("DaysInterval") ?? 1) { StartBoundary = start } : (Trigger)new TimeTrigger(start);
            }
        }

        /// <summary>Reads the store, lets change alter it, and writes it back when change returns true.</summary>
        internal static T Use<T>(Func<Store, (bool changed, T result)> change)
        {
            lock (Gate)
            {
                var path = HostState.PathOf("tasks.json");
                var store = (File.Exists(path) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(path)) : null) ?? new Store();
                store.Folders = store.Folders ?? new List<string>();
                store.Tasks = new Dictionary<string, TaskDefinition>(store.Tasks ?? new Dictionary<string, TaskDefinition>(), StringComparer.OrdinalIgnoreCase);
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
            var definition = TaskStore.Use(store => (false, store.Tasks.TryGetValue(path, out var d) ? d : null));
            return definition == null ? null : new Task(path, definition);
        }

        public TaskDefinition NewTask() => new TaskDefinition();
    }

    public sealed class TaskFolder : IDisposable
    {
        private readonly string _path;

        internal TaskFolder(string path) { _path = path; }

        /// <summary>Creates the sub-folder (and the folders above it). When it exists, COMException ERROR_ALREADY_EXISTS
        /// is thrown (callers pass exceptionOnExists true). The security descriptor is not kept.</summary>
        public TaskFolder CreateFolder(string subFolderName, string sddlForm, bool exceptionOnExists)
        {
            var path = TaskStore.Combine(_path, subFolderName);
            var created = TaskStore.Use(store =>
            {
                if (TaskStore.FindFolder(store, path) != null) return (false, false);
                var parts = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 1; i <= parts.Length; i++)
                {
                    var folder = "\\" + string.Join("\\", parts.Take(i));
                    if (TaskStore.FindFolder(store, folder) == null) store.Folders.Add(folder);
                }
                return (true, true);
            });
            // This throws even when exceptionOnExists is false; in that case the library returns
            // the existing folder instead.
            if (!created) throw new COMException("Cannot create a file when that file already exists.", unchecked((int)0x800700B7));
            return new TaskFolder(path);
        }

        /// <summary>Registers the definition under the name in this folder, replacing a task of that name.</summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            var taskPath = TaskStore.Combine(_path, path);
            // The definition is stored as given, with no validation, whereas Task Scheduler
            // rejects some definitions at registration, such as one with no action.
            TaskStore.Use(store => { store.Tasks[taskPath] = definition; return (true, 0); });
            return new Task(taskPath, definition);
        }

        /// <summary>Deletes the task; when it is absent, FileNotFoundException (callers pass exceptionOnNotExists true).</summary>
        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            var taskPath = TaskStore.Combine(_path, name);
            var removed = TaskStore.Use(store =>
            {
                var gone = store.Tasks.Remove(taskPath);
                return (gone, gone);
            });
            // This throws even when exceptionOnNotExists is false; in that case the library
            // returns quietly.
            if (!removed) throw new FileNotFoundException("The system cannot find the file specified.", taskPath);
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
                var definition = TaskStore.Use(store => (false, store.Tasks.TryGetValue(_path, out var d) ? d : null));
                if (definition == null) return DateTime.MinValue;
                var now = DateTime.Now;
                var runs = definition.Triggers.Items.Select(t => t.NextRun(now)).Where(t => t != DateTime.MinValue).ToList();
                return runs.Count == 0 ? DateTime.MinValue : runs.Min();
            }
        }

        /// <summary>Registers the changes made to Definition.</summary>
        public void RegisterChanges()
        {
            TaskStore.Use(store => { store.Tasks[_path] = Definition; return (true, 0); });
        }
    }

    /// <summary>Kept in tasks.json as its Description, Actions and Triggers.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class TaskDefinition
    {
        internal TaskDefinition() { }

        public ActionCollection Actions { get; } = new ActionCollection();

        public TaskRegistrationInfo RegistrationInfo { get; } = new TaskRegistrationInfo();

        public TriggerCollection Triggers { get; } = new TriggerCollection();

        [JsonProperty]
        private string Description { get => RegistrationInfo.Description; set => RegistrationInfo.Description = value; }

        [JsonProperty("Actions")]
        private List<ExecAction> ActionItems => Actions.Items;

        [JsonProperty("Triggers", ItemConverterType = typeof(TaskStore.TriggerJson))]
        private List<Trigger> TriggerItems => Triggers.Items;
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
        public ExecAction(string path, string arguments = null)
        {
            Path = path;
            Arguments = arguments;
        }

        public string Path { get; }

        public string Arguments { get; }
    }
}

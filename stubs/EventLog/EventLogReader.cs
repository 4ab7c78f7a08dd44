// Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader): each log is a file under
// HostState.Root, eventlog/<log name, unsafe characters as '_'>.jsonl, one record a line:
// {"ProviderName":"Microsoft-Windows-AppXDeployment-Server","EventID":400,"UserId":"S-1-5-21-1-2-3-1001",
//  "Properties":[{"Type":"System.UInt32","Value":1},{"Type":"System.String","Value":"..."}]}
// Each property comes back boxed as the .NET type it names. Whether a log is enabled is kept in eventlog/config.json,
// {"<log name>": true|false}; a log not listed there is enabled (Windows' default for its Operational logs), and a
// disabled log records nothing, so a watcher sees no record appended while it is disabled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Evritra.Vantage.Stubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    internal static class EventLogFiles
    {
        internal static readonly object ConfigGate = new object();

        internal static string LogPath(string logName)
        {
            return HostState.PathOf(Path.Combine("eventlog", Regex.Replace(logName ?? "", @"[^A-Za-z0-9._-]", "_") + ".jsonl"));
        }

        internal static string ConfigPath => HostState.PathOf(Path.Combine("eventlog", "config.json"));

        internal static Dictionary<string, bool> LoadConfig()
        {
            var path = ConfigPath;
            var stored = File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, bool>>(File.ReadAllText(path)) : null;
            return new Dictionary<string, bool>(stored ?? new Dictionary<string, bool>(), StringComparer.OrdinalIgnoreCase);
        }

        internal static bool IsEnabled(string logName)
        {
            lock (ConfigGate) return !LoadConfig().TryGetValue(logName, out var enabled) || enabled;
        }
    }

    public class EventLogSession : IDisposable
    {
        /// <summary>
        /// Nothing is released here, whereas the real session holds a native handle that Dispose
        /// closes.
        /// </summary>
        public void Dispose() { }
    }

    public class EventLogConfiguration : IDisposable
    {
        private readonly string _logName;

        /// <summary>
        /// The session argument is ignored and any log name is accepted, counting as enabled unless
        /// config.json says otherwise; on Windows, a log that does not exist makes this constructor
        /// throw EventLogNotFoundException.
        /// </summary>
        public EventLogConfiguration(string logName, EventLogSession session)
        {
            _logName = logName;
            IsEnabled = EventLogFiles.IsEnabled(logName);
        }

        public bool IsEnabled { get; set; }

        public void SaveChanges()
        {
            lock (EventLogFiles.ConfigGate)
            {
                var config = EventLogFiles.LoadConfig();
                config[_logName] = IsEnabled;
                // The change is written with no privilege check, whereas Windows refuses to save a
                // channel's configuration for a caller without administrative rights.
                File.WriteAllText(EventLogFiles.ConfigPath, JsonConvert.SerializeObject(config, Formatting.Indented));
            }
        }

        public void Dispose() { }
    }

    public enum PathType
    {
        LogName = 1,
    }

    public class EventLogQuery
    {
        /// <summary>
        /// pathType is ignored and the path is always taken as a log name; PathType.LogName is the
        /// only value this stub defines.
        /// </summary>
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        internal string Path { get; }

        internal string Query { get; }
    }

    public sealed class EventProperty
    {
        internal EventProperty(object value) { Value = value; }

        public object Value { get; }
    }

    public abstract class EventRecord
    {
        public abstract IList<EventProperty> Properties { get; }

        /// <summary>The user the event was logged for; null when the record names none.</summary>
        public abstract SecurityIdentifier UserId { get; }
    }

    internal sealed class EventLogRecord : EventRecord
    {
        internal EventLogRecord(JObject record)
        {
            ProviderName = (string)record["ProviderName"];
            Id = (int?)record["EventID"] ?? 0;
            var sid = (string)record["UserId"];
            UserId = string.IsNullOrEmpty(sid) ? null : new SecurityIdentifier(sid);
            Properties = ((record["Properties"] as JArray) ?? new JArray())
                .Select(p => new EventProperty(p["Type"] == null ? (p["Value"] as JValue)?.Value : p["Value"].ToObject(Type.GetType((string)p["Type"], true))))
                .ToList().AsReadOnly();
        }

        internal string ProviderName { get; }

        internal int Id { get; }

        public override IList<EventProperty> Properties { get; }

        public override SecurityIdentifier UserId { get; }
    }

    public sealed class EventRecordWrittenEventArgs : EventArgs
    {
        internal EventRecordWrittenEventArgs(EventRecord record) { EventRecord = record; }

        public EventRecord EventRecord { get; }
    }

    /// <summary>Raises EventRecordWritten for each record appended to the query's log after it is enabled whose
    /// provider (@Name='...') and EventID (EventID=N) match the query's XPath.</summary>
    public class EventLogWatcher : IDisposable
    {
        private const int PollMilliseconds = 300;
        private readonly EventLogQuery _query;
        private readonly string _provider;
        private readonly int? _eventId;
        private readonly PollThread _poller = new PollThread();

        public EventLogWatcher(EventLogQuery eventQuery)
        {
            _query = eventQuery;
            // Only a provider name and a single EventID are pulled from the XPath with regular
            // expressions, so any other condition in the query filters nothing, unlike Windows,
            // which evaluates the whole XPath filter.
            var provider = Regex.Match(eventQuery.Query ?? "", @"@Name\s*=\s*'([^']*)'");
            _provider = provider.Success ? provider.Groups[1].Value : null;
            var id = Regex.Match(eventQuery.Query ?? "", @"EventID\s*=\s*(\d+)");
            _eventId = id.Success ? int.Parse(id.Groups[1].Value) : (int?)null;
        }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public bool Enabled
        {
            set
            {
                if (value) Start(); else Stop();
            }
        }

        public void Dispose() { Stop(); }

        private void Start()
        {
            var path = EventLogFiles.LogPath(_query.Path);
            var offset = File.Exists(path) ? new FileInfo(path).Length : 0;
            _poller.Start("EventLogWatcher", stop => Run(path, offset, stop));
        }

        private void Stop() { _poller.Stop(); }

        private void Run(string path, long offset, ManualResetEvent stop)
        {
            while (!stop.WaitOne(PollMilliseconds))
            {
                var lines = ReadAppended(path, ref offset);
                if (lines.Count == 0 || !EventLogFiles.IsEnabled(_query.Path)) continue;
                foreach (var line in lines)
                {
                    if (stop.WaitOne(0)) return;
                    EventLogRecord record;
                    try
                    {
                        using (var reader = new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None })
                            record = new EventLogRecord(JObject.Load(reader));
                    }
                    catch (Exception) { continue; } // not a record
                    if (_provider != null && !string.Equals(record.ProviderName, _provider, StringComparison.OrdinalIgnoreCase)) continue;
                    if (_eventId != null && record.Id != _eventId) continue;
                    try { EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(record)); }
                    catch (Exception) { } // a subscriber's failure does not end the subscription
                }
            }
        }

        /// <summary>The complete lines written after offset; offset moves past them.</summary>
        private static List<string> ReadAppended(string path, ref long offset)
        {
            var lines = new List<string>();
            if (!File.Exists(path)) { offset = 0; return lines; }
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length < offset) offset = 0; // the log was cleared
                stream.Position = offset;
                var bytes = new byte[stream.Length - offset];
                var read = 0;
                while (read < bytes.Length)
                {
                    var n = stream.Read(bytes, read, bytes.Length - read);
                    if (n == 0) break;
                    read += n;
                }
                var end = read == 0 ? -1 : Array.LastIndexOf(bytes, (byte)'\n', read - 1);
                if (end < 0) return lines;
                offset += end + 1;
                lines.AddRange(Encoding.UTF8.GetString(bytes, 0, end + 1).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
            }
            return lines;
        }
    }
}

/*
 * Tests the event hub in two ways. The rule tests call subscription parsing, XML round trips,
 * merging and removal of registry keys, and event filtering directly; they also check agent
 * lifetime and the scheduled-task commands sent through Dispatcher.Dispatch. The listen tests
 * share one running service through the "service process" collection and talk to it through
 * Listener. Listener starts the listening client, writes request lines to it, and collects each
 * reply as "name args" on a background thread, where WaitFor can match it. Events come from real
 * side effects: a short sleep process, a FireEvent request sent by a second client, and an address
 * added to the loopback device.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.Vantage.Stubs;
using Evritra.VantageService.ContractHandler.EventPump;
using Evritra.VantageService.Tests.Support;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.VantageService.Tests
{
    public class EventHubRuleTests
    {
        /// <summary>
        /// Goes through Serialization's JSON reader, so the EventSubArgs type is chosen while
        /// parsing, from the subscription's Name.
        /// </summary>
        private static EventSubscription Parse(string json) => Serialization<EventSubscription>.FromJson(json);

        /// <summary>
        /// Builds the JSON as a JObject, so keys with backslashes are escaped correctly;
        /// Registry("HKCU\\A") yields a RegistryChanged subscription with one key.
        /// </summary>
        private static EventSubscription Registry(params string[] keys) =>
            Parse(new JObject { ["Name"] = "RegistryChanged", ["EventSubArgs"] = new JObject { ["Keys"] = new JArray(keys) } }.ToString());

        /// <summary>
        /// The cast fails unless the args were parsed as RegistryChangeEventSubArgs, so every
        /// caller also checks that the Name picked that type.
        /// </summary>
        private static string[] KeysOf(EventSubscription s) => ((RegistryChangeEventSubArgs)s.EventSubArgs).Keys.ToArray();

        [Fact]
        public void ArgsTypeFollowsTheEventNameAndSurvivesXml()
        {
            // The name is lower case here, so this also checks that the name lookup ignores case.
            // DaysInterval is 2 in the JSON and is compared later as a short.
            var schedule = Parse("{\"Name\":\"scheduledtask\",\"EventSubArgs\":{\"Tasks\":[{\"TaskName\":\"t\",\"Trigger\":\"Daily\",\"StartBoundary\":\"2030-01-01T08:00:00\",\"DaysInterval\":2}]}}");
            Assert.IsType<ScheduleSubArgs>(schedule.EventSubArgs);
            // AppProcessMonitor has no args type of its own, so its args stay the base
            // EventSubArgs.
            Assert.IsType<EventSubArgs>(Parse("{\"Name\":\"AppProcessMonitor\",\"EventSubArgs\":{}}").EventSubArgs);

            // The two subscriptions carry different args types and go through XML together, so the
            // element for each must keep enough to restore the right type.
            var stored = new FullEventSubscrition { EventSubscriptions = new[] { schedule, Registry("HKCU\\A") } }.ToXml();
            var back = Serialization<FullEventSubscrition>.FromXml(stored).EventSubscriptions;
            var task = ((ScheduleSubArgs)back[0].EventSubArgs).Tasks.Single();
            // Compares the four fields as one array, so a failure shows them all together; the
            // (short) cast is needed because boxed 2 and (short)2 are not equal.
            Assert.Equal(new object[] { "t", ScheduleTrigger.Daily, new DateTime(2030, 1, 1, 8, 0, 0), (short)2 },
                new object[] { task.TaskName, task.Trigger, task.StartBoundary, task.DaysInterval });
            Assert.Equal(new[] { "HKCU\\A" }, KeysOf(back[1]));
        }

        [Fact]
        public void MergeJoinsAndRemoveTakesOutByKey()
        {
            // an unknown subscription starts with args of its name's type
            var merged = EventSubscription.Merge(null, new EventSubscription { Name = "RegistryChanged" });
            // Merging into a subscription with no keys gives exactly the keys that were added.
            merged = EventSubscription.Merge(merged, Registry("HKCU\\A", "HKCU\\B"));
            // "hkcu\\b" matches the existing "HKCU\\B" without regard to case, so it appears once,
            // and with the newer spelling: A, hkcu\b, C.
            merged = EventSubscription.Merge(merged, Registry("hkcu\\b", "HKCU\\C"));
            Assert.Equal(new[] { "HKCU\\A", "hkcu\\b", "HKCU\\C" }, KeysOf(merged));

            // Of the two keys removed, only B is present. Item2 is true because something was
            // taken out, and D, which is absent, is ignored.
            var removed = EventSubscription.Remove(merged, Registry("HKCU\\B", "HKCU\\D"));
            Assert.True(removed.Item2);
            Assert.Equal(new[] { "HKCU\\A", "HKCU\\C" }, KeysOf(removed.Item1));
            // what the existing one lacks changes nothing: AddinEventAgent lets it pass the manifest's events
            Assert.False(EventSubscription.Remove(merged, Registry("HKCU\\D")).Item2);
            // A subscription with a different name takes nothing out of this one, so Item2 stays
            // false.
            Assert.False(EventSubscription.Remove(merged, new EventSubscription { Name = "ScheduledTask" }).Item2);
            // Taking out every remaining key leaves nothing, and Item1 then comes back null rather
            // than as a subscription with no keys.
            Assert.Null(EventSubscription.Remove(removed.Item1, Registry("HKCU\\A", "HKCU\\C")).Item1);

            // a subscription without keys is taken out whole: AddinEventAgent refuses it for a manifest's event
            var manifestEvent = EventSubscription.Merge(null, Parse("{\"Name\":\"AppProcessMonitor\"}"));
            // The name differs only in case, and the args have no keys, so the whole subscription
            // goes.
            var refused = EventSubscription.Remove(manifestEvent, Parse("{\"Name\":\"appprocessmonitor\",\"EventSubArgs\":{}}"));
            // Tuple equality compares both items, so this checks null and true in one assertion.
            Assert.Equal(Tuple.Create((EventSubscription)null, true), refused);
        }

        [Fact]
        public void ShouldHandleEventDecidesByTheEventArgs()
        {
            // Only the args are kept; ShouldHandleEvent is called on the args object, not on the
            // subscription.
            var registry = Registry("HKLM\\Software\\X").EventSubArgs;
            // The event's Key is in lower case and still matches, so registry keys are compared
            // without regard to case.
            Assert.True(registry.ShouldHandleEvent(new Event { EventArgs = "{\"Key\":\"hklm\\\\software\\\\x\"}" }));
            Assert.False(registry.ShouldHandleEvent(new Event { EventArgs = "{\"Key\":\"HKLM\\\\Software\\\\Y\"}" }));

            // Only TaskName is given, so the match rests on the task name alone.
            var schedule = Parse("{\"Name\":\"ScheduledTask\",\"EventSubArgs\":{\"Tasks\":[{\"TaskName\":\"Backup\"}]}}").EventSubArgs;
            Assert.True(schedule.ShouldHandleEvent(new Event { EventArgs = "{\"TaskName\":\"Backup\"}" }));
            Assert.False(schedule.ShouldHandleEvent(new Event { EventArgs = "{\"TaskName\":\"Other\"}" }));

            // Base args with no filter accept any event.
            Assert.True(new EventSubArgs().ShouldHandleEvent(new Event { EventArgs = "{}" }));
        }

        [Fact]
        public void AgentOfAClientThatExitsIsRemoved()
        {
            // A one-second sleep gives a client process that ends by itself; its process id is the
            // agent's key.
            var client = ServiceFixture.Run("sleep", "1", "/");
            var agent = EventAgent.GetAgent(client.Id.ToString());
            // Registering an event gives the agent state, so the final check can tell a fresh
            // agent apart from this one.
            agent.RegisterEvent(Parse("{\"Name\":\"AppProcessMonitor\"}"));
            client.WaitForExit();
            // Polls up to 50 times, 100 ms apart, about 5 s, until the hub hands out a different
            // agent for the same id. If it never does, the old agent still holds AppProcessMonitor
            // and the assertion below fails.
            for (var tries = 0; tries < 50 && EventAgent.GetAgent(client.Id.ToString()) == agent; tries++)
            {
                Thread.Sleep(100);
            }
            Assert.Empty(EventAgent.GetAgent(client.Id.ToString()).GetFullEventSubscription().EventSubscriptions);
        }

        [Fact]
        public void ScheduledTaskLivesFromRegisterToUnregister()
        {
            // The test writes to the service's task store, so its prior content is saved here and
            // put back in the finally block.
            var store = Path.Combine(HostState.Root, "tasks.json");
            var before = File.Exists(store) ? File.ReadAllText(store) : null;
            // "N" formats the Guid as 32 hex digits, so task names are unique between runs and
            // leave no dashes inside the JSON.
            var name = "EventHubTest" + Guid.NewGuid().ToString("N");
            // Two tasks. The Time trigger starts in the future, so its next run is exactly its
            // start. The Daily trigger started in the past, so its next run has to be calculated
            // forward.
            var subscription = "{\"Name\":\"ScheduledTask\",\"EventSubArgs\":{\"Tasks\":[{\"TaskName\":\"" + name +
                               "\",\"Trigger\":\"Time\",\"StartBoundary\":\"2030-01-01T08:00:00\"},{\"TaskName\":\"" + name +
                               "Daily\",\"Trigger\":\"Daily\",\"StartBoundary\":\"2020-01-01T03:30:00\"}]}}";
            try
            {
                var registered = Dispatch("RegisterEvent", subscription);
                Assert.Contains(name, (string)registered["Payload"]);
                // The registration reply and a later GetEventSubscription must carry the same
                // payload text.
                Assert.Equal(registered["Payload"], Dispatch("GetEventSubscription", "")["Payload"]);
                // The next run time comes back in the "yyyy-MM-dd HH:mm:ss" form.
                Assert.Equal("2030-01-01 08:00:00", (string)Dispatch("GetNextRunTime", name)["Payload"]);
                var daily = DateTime.Parse((string)Dispatch("GetNextRunTime", name + "Daily")["Payload"]);
                // For a daily task that began in 2020 at 03:30, the next run is some future day at
                // 03:30; the exact date depends on when the test runs.
                Assert.True(daily > DateTime.Now && daily.TimeOfDay == new TimeSpan(3, 30, 0));

                // Unregistering with the same subscription text returns a payload that no longer
                // names the task.
                Assert.DoesNotContain(name, (string)Dispatch("UnRegisterEvent", subscription)["Payload"]);
                var gone = Dispatch("GetNextRunTime", name);
                // After unregistering, a query for the task fails; the test expects error code
                // 498.
                Assert.Equal(498, (int)gone["ErrorCode"]);
            }
            finally
            {
                // If there was no store before the test, the one the test created is deleted
                // instead of being restored.
                if (before == null)
                {
                    File.Delete(store);
                }
                else
                {
                    File.WriteAllText(store, before);
                }
            }
        }

        /// <summary>
        /// Sends the command in-process through Dispatcher, with no client program and no service
        /// process, and returns the reply object.
        /// </summary>
        private static JObject Dispatch(string command, string payload) =>
            Dispatcher.Dispatch("Evritra.Vantage.EventHub", command, payload);
    }

    /// <summary>
    /// Tests in this collection share one ServiceFixture, and xUnit does not run tests of the same
    /// collection in parallel.
    /// </summary>
    [Collection("service process")]
    public class EventHubListenTests
    {
        private readonly ServiceFixture _service;

        public EventHubListenTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void ListenerSeesAProcessStartAndStop()
        {
            // The listener registers for process events first and then sends Listen.
            using (var listener = new Listener(_service, Request("RegisterEvent", "{\"Name\":\"AppProcessMonitor\"}"), Request("Listen", "")))
            {
                // A random six-digit fraction, e.g. "1.482913", makes the sleep command line
                // unique, so events from other processes cannot match.
                var seconds = "1." + new Random().Next(100000, 999999);
                ServiceFixture.Run("sleep", seconds, "/").WaitForExit();
                // The expected text is the end of the process's command line inside the event
                // args, followed by its trigger, so Started and Stopped are each checked
                // separately.
                listener.WaitFor(e => e.StartsWith("AppProcessMonitor") && e.Contains("sleep " + seconds + "\",\"Trigger\":\"Started\""));
                listener.WaitFor(e => e.StartsWith("AppProcessMonitor") && e.Contains("sleep " + seconds + "\",\"Trigger\":\"Stopped\""));
            }
        }

        [Fact]
        public void FiredEventReachesOnlyItsSubscribers()
        {
            var name = "EventHubTest" + Guid.NewGuid().ToString("N");
            // The second Listener is only a sender. It fires one event under an unregistered name,
            // then one under the registered name, and is disposed together with the first.
            using (var listener = new Listener(_service, Request("RegisterEvent", "{\"Name\":\"" + name + "\"}"), Request("Listen", "")))
            using (new Listener(_service, Fire(name + "Other", "first"), Fire(name, "second")))
            {
                // events reach a listener in the order fired: the unregistered one would come first
                Assert.Equal(name + " second", listener.WaitFor(e => e.StartsWith(name)));
            }
        }

        [Fact]
        public void AddressAddedBringsNetworkAddrChange()
        {
            using (var listener = new Listener(_service, Request("RegisterEvent", "{\"Name\":\"NetworkAddrChange\"}"), Request("Listen", "")))
            {
                // Random.Next's upper bound is exclusive, so the last octet is 200 to 249; the /32
                // prefix adds a single host address.
                var address = "192.0.2." + new Random().Next(200, 250) + "/32";
                // The address goes on the loopback device; the command needs the rights to change
                // addresses, which the exit code check confirms.
                var add = ServiceFixture.Run("ip", "addr add " + address + " dev lo", "/");
                try
                {
                    add.WaitForExit();
                    Assert.Equal(0, add.ExitCode);
                    listener.WaitFor(e => e.StartsWith("NetworkAddrChange"));
                }
                finally
                {
                    // Removes the address even when the assertions fail, so reruns do not find it
                    // already present.
                    ServiceFixture.Run("ip", "addr del " + address + " dev lo", "/").WaitForExit();
                }
            }
        }

        /// <summary>
        /// Formatting.None keeps the request on one line, because the client reads one request per
        /// line.
        /// </summary>
        private static string Request(string command, string payload) =>
            new JObject { ["Contract"] = "Evritra.Vantage.EventHub", ["Command"] = command, ["Payload"] = payload }.ToString(Newtonsoft.Json.Formatting.None);

        /// <summary>
        /// The event is serialized into the payload, so the hub receives the event's name and args
        /// inside the FireEvent request.
        /// </summary>
        private static string Fire(string name, string args) => Request("FireEvent", new Event { Name = name, EventArgs = args }.ToJson());

        /// <summary>The signed client program sending the requests one after another; what it receives, each
        /// response or progress report as "event name + event args".</summary>
        private sealed class Listener : IDisposable
        {
            private readonly Process _process;
            /// <summary>
            /// Filled by the reader thread and drained by WaitFor; BlockingCollection lets one
            /// thread wait while the other adds.
            /// </summary>
            private readonly BlockingCollection<string> _received = new BlockingCollection<string>();

            public Listener(ServiceFixture service, params string[] requests)
            {
                // ListeningClient is a lazily built client program, shared by all Listeners.
                var client = ServiceFixture.ListeningClient.Value;
                // Runs under mono with the service endpoint as its argument, from its own folder
                // so that files next to it are found; stdin is redirected to send the requests.
                _process = ServiceFixture.Run("mono", client + " " + service.Endpoint, Path.GetDirectoryName(client), redirectInput: true);
                // A background thread keeps reading stdout, so the client never blocks on a full
                // pipe, and a test run is not kept alive by it.
                new Thread(() =>
                {
                    string line;
                    while ((line = _process.StandardOutput.ReadLine()) != null)
                    {
                        var payload = (string)JObject.Parse(line)["Payload"];
                        // A payload that is not a JSON object, such as an empty acknowledgement,
                        // becomes an empty object and is recorded as " ", which no test matcher
                        // accepts.
                        var ev = payload?.StartsWith("{") == true ? JObject.Parse(payload) : new JObject();
                        _received.Add(ev["Name"] + " " + ev["EventArgs"]);
                    }
                }) { IsBackground = true }.Start();
                foreach (var request in requests)
                {
                    // Requests are sent in the order given, so for example RegisterEvent comes
                    // before Listen.
                    _process.StandardInput.WriteLine(request);
                }
                _process.StandardInput.Flush();
                // The one-second pause comes after the requests are sent and before the
                // constructor returns, so the test's next step follows them.
                Thread.Sleep(1000);
            }

            public string WaitFor(Func<string, bool> match)
            {
                // Each take waits up to 10 s. Items that do not match are dropped, so a later
                // WaitFor only sees events that came after the earlier match.
                while (_received.TryTake(out var received, 10000))
                {
                    if (match(received))
                    {
                        return received;
                    }
                }
                // Thrown only when no event at all arrives for 10 s.
                throw new TimeoutException("no such event came");
            }

            public void Dispose()
            {
                // Killing the client ends its connection, and WaitForExit makes sure it has gone
                // before the next test begins.
                _process.Kill();
                _process.WaitForExit();
            }
        }
    }
}

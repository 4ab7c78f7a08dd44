/*
 * Dispatches event-hub commands from RPC clients to the requesting client's EventAgent and builds
 * the Response. The caller is identified by process id. A pid that belongs to a cached addin host
 * maps to that addin's agent, and any other pid maps to an agent named by the number. Listen keeps
 * the request open and streams each delivered event as a progress response until the client
 * cancels, disconnects or a new Listen replaces it. Errors are reported in ErrorCode: 404 for an
 * unknown command, 498 for an exception and 499 when listening ends.
 */
namespace Evritra.VantageService.ContractHandler.EventPump
{
    using Evritra.VantageService.Addin;
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.CollectionUtil;
    using Evritra.VantageService.Utilities.Contract;
    using Evritra.VantageService.Utilities.EventHub;
    using Evritra.VantageService.Utilities.EventHub.EventArgs;
    using Evritra.VantageService.Utilities.EventHub.Subscription;
    using Evritra.VantageService.Utilities.LogUtil;
    using Evritra.VantageService.Utilities.SerializeUtil;
    using Evritra.Vantage;
    using Evritra.Vantage.RpcCommon;
    using System;
    using System.Globalization;

    public class EventResponder
    {
        public static Response HandleCommand(string command, string payload, uint requestPid)
        {
            // The response starts as a success, and each command branch overwrites Payload or the
            // error fields.
            var response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = $"Request for {command} handled by EventHubResponder successfully",
                Payload = string.Empty,
                Type = ResponseType.Result
            };
            try
            {
                // The agent is resolved, and created if needed, before the command is examined, so
                // FireEvent and unknown commands also create an agent for the caller.
                var agent = GetEventAgent(requestPid);

                switch (command)
                {
                    case "FireEvent":
                        var ev = Serialization<Event>.FromJson(payload);
                        // The event goes to the shared pump, so every agent with a matching
                        // subscription receives it, not only the caller's agent.
                        Evritra.VantageService.EventPump.EventPump.Instance.FireEvent(ev);
                        break;
                    case "RegisterEvent":
                        var subscription = Serialization<EventSubscription>.FromJson(payload);
                        agent.RegisterEvent(subscription);
                        // Replies with the caller's full set of subscriptions as it stands after
                        // the change.
                        response.Payload = agent.GetFullEventSubscription().ToJson();
                        break;
                    case "Listen":
                        return HandleMonitorCommand(agent);
                    case "GetEventSubscription":
                        response.Payload = agent.GetFullEventSubscription().ToJson();
                        break;
                    case "GetNextRunTime":
                        var nextRunTime = EventAgent.GetNextRunTime(payload);
                        response.Payload =
                            nextRunTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        break;
                    case "UnRegisterEvent":
                        var removedSubscription = Serialization<EventSubscription>.FromJson(payload);
                        agent.UnRegisterEvent(removedSubscription);
                        response.Payload = agent.GetFullEventSubscription().ToJson();
                        break;
                    default:
                        response.ErrorCode = 404;
                        response.ErrorDesc = "CommandNotSupported";
                        break;
                }
            }
            catch (Exception e)
            {
                // Any failure, including a payload that does not deserialize, is returned as 498
                // with the exception message.
                response.ErrorCode = 498;
                response.ErrorDesc = e.Message;
            }

            return response;
        }

        private static Response HandleMonitorCommand(EventAgent agent)
        {
            // A caller whose agent is an AddinEventAgent is refused with 403 and gets no event
            // stream.
            if (agent is AddinEventAgent)
            {
                return new Response
                {
                    ErrorCode = 403,
                    ErrorDesc = "You are already listening events now!",
                    Type = ResponseType.Result
                };
            }

            using (var eventQueue = new EventDrivenQueue<Event>())
            {
                // Attaching replaces any previous callback. This is how a second Listen from the
                // same caller ends the first one, because the old loop sees that its Enqueue is no
                // longer attached.
                agent.AttachCallback(eventQueue.Enqueue);
                try
                {
                    // The lambda given to TryDequeue throws OperationCanceledException when this
                    // loop's callback has been replaced or the heartbeat to the client fails, and
                    // that exception ends the loop.
                    while (eventQueue.TryDequeue(out var ev, () =>
                    {
                        // Delegates compare equal by target and method, so this check holds only
                        // while this queue's own Enqueue is still the attached callback.
                        if (agent.CallbackAction != eventQueue.Enqueue)
                        {
                            throw new OperationCanceledException(
                                "New Listen Attached, old will be destroyed now");
                        }

                        try
                        {
                            RpcServer.MakeHeartBeat();
                        }
                        catch (Exception e)
                        {
                            Logger.Warn($"Client might exited, canceling requests message:{e.Message}");
                            throw new OperationCanceledException("Canceled by Client");
                        }
                    }, timeout: 3000))
                    {
                        var response = new Response
                        {
                            ErrorCode = 0,
                            ErrorDesc = "Succeed",
                            Payload = ev.ToJson(),
                            Type = ResponseType.Progress
                        };
                        try
                        {
                            // A Cancel result or a failed report stops the streaming.
                            var result = RpcServer.ReportProgress(response.ToJson());
                            if (result == RpcCallbackResult.Cancel)
                                break;
                        }
                        catch (Exception e)
                        {
                            Logger.Warn($"Client might have exited, {e.Message}");
                            break;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                // Every exit from the loop ends with 499, so the client gets the same result for
                // replacement, cancellation and disconnect.
                return new Response
                {
                    ErrorCode = 499,
                    ErrorDesc = "Listen Canceled by User",
                    Type = ResponseType.Result
                };
            }
        }

        private static EventAgent GetEventAgent(uint requestPid)
        {
            // The pid is first looked up among the addin hosts, so all requests from one addin
            // share an agent named after that addin; otherwise the pid string names the agent.
            return EventAgent.GetAgent(AddinHost.GetAddinNameByPid(requestPid) ?? requestPid.ToString());
        }
    }
}

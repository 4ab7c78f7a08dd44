// Stand-in for the ImController client library (Evritra.Vantage.ImClient.ContractRequestAgent): it plays an ImController
// that echoes each request's parameter, with one progress report at 50% before the complete response.
// It keeps no state on disk: the requests it holds live in this process only.
using System;
using System.Collections.Concurrent;
using Evritra.Vantage.ImClient.Models;

namespace Evritra.Vantage.ImClient
{
    public static class ContractRequestAgent
    {
        private static readonly ConcurrentDictionary<Guid, ContractRequest> Requests = new ConcurrentDictionary<Guid, ContractRequest>();

        public static Guid CreateBorkerReqeust(ContractRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            var guid = Guid.NewGuid();
            Requests[guid] = request;
            return guid;
        }

        public static BrokerResponse GetRequestResponse(Guid brokerRequestGuid, Action<BrokerResponseTask> intermediateResponse, Action intervalAction)
        {
            if (!Requests.TryGetValue(brokerRequestGuid, out var request))
            {
                return new BrokerResponse
                {
                    Error = new BrokerResponseError { ResultCode = 404, ResultDescription = $"No broker request {brokerRequestGuid} is known." },
                };
            }

            var parameter = request.Command?.Parameter;
            intervalAction?.Invoke();
            intermediateResponse?.Invoke(MakeTask(false, 50, parameter));

            Requests.TryRemove(brokerRequestGuid, out _);
            return new BrokerResponse
            {
                Task = MakeTask(true, 100, parameter),
                Error = new BrokerResponseError { ResultCode = 0, ResultDescription = "Success" },
            };
        }

        public static void CancelRequest(Guid brokerRequestGuid)
        {
            Requests.TryRemove(brokerRequestGuid, out _);
        }

        public static BrokerResponse InvokeContract(ContractRequest request, Action<BrokerResponseTask> intermediateResponse, Action intervalAction)
        {
            return GetRequestResponse(CreateBorkerReqeust(request), intermediateResponse, intervalAction);
        }

        private static BrokerResponseTask MakeTask(bool complete, int percentage, string data)
        {
            return new BrokerResponseTask
            {
                IsComplete = complete,
                PercentageComplete = percentage,
                ContractResponse = new ContractResponse { Response = new ContractResponseData { Data = data } },
            };
        }
    }
}

// Stand-in for the ImController client library's models (Evritra.Vantage.ImClient.Models): a contract request and the broker's response.
namespace Evritra.Vantage.ImClient.Models
{
    public class ContractRequest
    {
        public string Name { get; set; }

        public ContractCommandRequest Command { get; set; }
    }

    public class ContractCommandRequest
    {
        public string Name { get; set; }

        public string Parameter { get; set; }

        public string RequestType { get; set; }
    }

    public class BrokerResponse
    {
        public BrokerResponseTask Task { get; set; }

        public BrokerResponseError Error { get; set; }
    }

    public class BrokerResponseTask
    {
        public bool IsComplete { get; set; }

        public int PercentageComplete { get; set; }

        public ContractResponse ContractResponse { get; set; }
    }

    public class BrokerResponseError
    {
        public int ResultCode { get; set; }

        public string ResultDescription { get; set; }
    }

    public class ContractResponse
    {
        public ContractResponseData Response { get; set; }
    }

    public class ContractResponseData
    {
        public string Data { get; set; }
    }
}

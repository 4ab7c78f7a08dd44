using System;

namespace Evritra.ImController.Contracts
{
    public static class ImcContractConverter
    {
        public static string GetRequestDataType(string contract, string command)
        {
            throw new NotImplementedException("ImController forwarding");
        }

        public static string GetResponseDataType(string contract, string command)
        {
            throw new NotImplementedException("ImController forwarding");
        }

        public static string GetIntermideatResponseDataType(string contract, string command, string responseData)
        {
            throw new NotImplementedException("ImController forwarding");
        }

        public static string ConvertJsonToXml(string dataType, string json)
        {
            throw new NotImplementedException("ImController forwarding");
        }

        public static string ConvertXmlToJson(string dataType, string xml)
        {
            throw new NotImplementedException("ImController forwarding");
        }
    }
}

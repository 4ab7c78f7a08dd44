using System;
using Newtonsoft.Json.Linq;

namespace Evritra.JsonLogic.Engine
{
    public class LogicProcessor
    {
        public object Evaluate(JToken rule, object data)
        {
            throw new NotImplementedException("Utilities.DeviceFilter");
        }
    }

    public static class LogicExtensions
    {
        public static bool IsTruthy(this object value)
        {
            throw new NotImplementedException("Utilities.DeviceFilter");
        }
    }
}

using System.Collections.Generic;
using Evritra.VantageService.Utilities.Interfaces;
using JsonLogic.Net;
using Newtonsoft.Json.Linq;

namespace Evritra.JsonLogic.Engine
{
    /// <summary>
    /// JSON-logic (jsonlogic.com) over the device's data: the standard operators of JsonLogic.Net, with a "var"
    /// that reads a data provider's property by name, and a dictionary property by "Property.key", where the key
    /// is everything after the first dot and may hold dots itself ("DeviceTags.System.SMode").
    /// </summary>
    public class LogicProcessor
    {
        private static readonly JsonLogicEvaluator Evaluator = CreateEvaluator();

        public object Evaluate(JToken rule, IIxdevanFilterDataProvidor data)
        {
            return Evaluator.Apply(rule, data);
        }

        private static JsonLogicEvaluator CreateEvaluator()
        {
            var operators = new EvaluateOperators();
            var standardVar = operators.GetOperator("var");
            // This replaces the standard var. For a data provider the name is read by reflection.
            // For any other data, or an empty name, the standard var runs instead.
            operators.AddOperator("var", (processor, args, data) =>
            {
                var name = args.Length > 0 ? processor.Apply(args[0], data) as string : null;
                if (!(data is IIxdevanFilterDataProvidor) || string.IsNullOrEmpty(name))
                {
                    return standardVar(processor, args, data);
                }
                // A missing property or key falls back to the rule's second argument, when one is
                // given. A found null falls back too, because ?? cannot tell the two apart.
                return ReadVar(data, name) ?? (args.Length > 1 ? processor.Apply(args[1], data) : null);
            });
            return new JsonLogicEvaluator(operators);
        }

        private static object ReadVar(object data, string name)
        {
            // Only the first dot splits the name: "DeviceTags.System.SMode" reads property
            // DeviceTags, then key "System.SMode".
            var dot = name.IndexOf('.');
            var value = data.GetType().GetProperty(dot < 0 ? name : name.Substring(0, dot))?.GetValue(data);
            if (dot < 0)
            {
                return value;
            }
            // A dotted name yields null when the property is not a string dictionary or lacks the
            // key.
            return value is IDictionary<string, string> dictionary && dictionary.TryGetValue(name.Substring(dot + 1), out var entry) ? entry : null;
        }
    }

    public static class LogicExtensions
    {
        /// <summary>
        /// JSON-logic truthiness: null, false, 0, "" and an empty array are false, anything else is true.
        /// </summary>
        public static bool IsTruthy(this object value)
        {
            return ObjectExtensions.IsTruthy(value);
        }
    }
}

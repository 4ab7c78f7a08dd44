/*
 * Compares two versions of one group by choice name and sorts each name into inserted, removed,
 * increased, decreased or untouched by its percentage. HypothesisManager.UpdateGroup uses these
 * arrays to decide whether a device keeps its current choice and which freed or new shares go into
 * a fresh draw.
 */
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Model;
using Evritra.VantageService.Utilities;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Diff
{
    public class ChoiceDiff : SerializeUtil.Serialization<Choice>
    {
        public string[] InsertedChoices { get; private set; }

        public string[] RemovedChoices { get; private set; }

        public string[] IncreasedChoices { get; private set; }

        public string[] DecreasedChoices { get; private set; }

        public string[] UntouchedChoices { get; private set; }

        /// <summary>
        /// A null old group makes every new name inserted, and a null new group makes every old
        /// name removed; the other arrays stay empty. When both are null, InsertedChoices comes
        /// back null because of the null-conditional access.
        /// </summary>
        public static ChoiceDiff Diff(HypothesisGroup newGroup, HypothesisGroup oldGroup)
        {
            var diff = new ChoiceDiff();
            if (oldGroup == null)
            {
                diff.InsertedChoices = newGroup?.ChoicesMap.Keys.ToArray();
                return diff;
            }
            if (newGroup == null)
            {
                diff.RemovedChoices = oldGroup.ChoicesMap.Keys.ToArray();
                return diff;
            }
            var inserted = new List<string>();
            var removed = new List<string>();
            var increased = new List<string>();
            var decreased = new List<string>();
            var untouchedChoices = new List<string>();
            // Each new choice lands in exactly one of four buckets, e.g. old A 50 and new A 60
            // puts A in increased, while equal percentages put it in untouched.
            foreach (var item in newGroup.Choices)
            {
                var name = item.Name;
                if (!oldGroup.ChoicesMap.ContainsKey(name))
                {
                    inserted.Add(name);
                }
                else if (item.Percentage > oldGroup.ChoicesMap[name].Percentage)
                {
                    increased.Add(name);
                }
                else if (item.Percentage < oldGroup.ChoicesMap[name].Percentage)
                {
                    decreased.Add(name);
                }
                else
                {
                    untouchedChoices.Add(name);
                }
            }
            // Removed names appear only in the old group, so they can be found only by scanning it
            // a second time.
            foreach (var item in oldGroup.Choices)
            {
                var name = item.Name;
                if (!newGroup.ChoicesMap.ContainsKey(name))
                {
                    removed.Add(name);
                }
            }

            diff.InsertedChoices = inserted.ToArray();
            diff.RemovedChoices = removed.ToArray();
            diff.IncreasedChoices = increased.ToArray();
            diff.DecreasedChoices = decreased.ToArray();
            diff.UntouchedChoices = untouchedChoices.ToArray();

            return diff;
        }

        /// <summary>
        /// Starting with empty arrays lets callers enumerate any category without null checks in
        /// the normal two-group case.
        /// </summary>
        private ChoiceDiff()
        {
            InsertedChoices = new string[0];
            RemovedChoices= new string[0];
            IncreasedChoices= new string[0];
            DecreasedChoices= new string[0];
            UntouchedChoices = new string[0];
        }
    }
}

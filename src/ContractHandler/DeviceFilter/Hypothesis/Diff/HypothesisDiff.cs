/*
 * Compares two configurations by group name and lists groups that were inserted, removed, or
 * modified, where modified means both sides hold the key but their XML serializations differ.
 * HypothesisManager.Update consumes the result, and UpdateChangedGroups may add more keys to the
 * lists before use.
 */
using System.Collections.Generic;
using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Model;
using Evritra.VantageService.Utilities;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Diff
{
    public class HypothesisDiff : SerializeUtil.Serialization<HypothesisDiff>
    {
        public List<string> InsertedGroups { get; }

        public List<string> RemovededGroups { get; }

        public List<string> ModifiedGroups { get; }

        /// <summary>
        /// A null old config makes every new group inserted, and a null new config makes every old
        /// group removed; a null Groups dictionary on that side gives empty lists.
        /// </summary>
        public static HypothesisDiff Diff(HypothesisConfiguration newConfig, HypothesisConfiguration oldConfig)
        {
            var diff = new HypothesisDiff();
            if (oldConfig == null)
            {
                var insertedGroupKeys = newConfig?.Groups?.Keys;
                if (insertedGroupKeys != null)
                {
                    diff.InsertedGroups.AddRange(insertedGroupKeys);
                }
                return diff;
            }
            if (newConfig == null)
            {
                var removedGroupKeys = oldConfig.Groups?.Keys;
                if (removedGroupKeys != null)
                {
                    diff.RemovededGroups.AddRange(removedGroupKeys);
                }
                return diff;
            }
            foreach (var newGroup in newConfig.Groups)
            {
                if (!oldConfig.Groups.ContainsKey(newGroup.Key))
                { 
                    diff.InsertedGroups.Add(newGroup.Key);
                }
                else if(newGroup.Value.ToXml() != oldConfig.Groups[newGroup.Key].ToXml())
                {
                    diff.ModifiedGroups.Add(newGroup.Key);
                }
            }
            foreach (var oldGroup in oldConfig.Groups)
            {
                if (!newConfig.Groups.ContainsKey(oldGroup.Key))
                {
                    diff.RemovededGroups.Add(oldGroup.Key);
                }
            }
            return diff;
        }

        /// <summary>
        /// The lists start empty and stay mutable so the manager can append the keys it finds out
        /// of step with its stored assignments.
        /// </summary>
        private HypothesisDiff()
        {
            InsertedGroups = new List<string>();
            RemovededGroups = new List<string>();
            ModifiedGroups = new List<string>();
        }
    }
}

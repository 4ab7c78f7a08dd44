/*
 * Random draws over the slot tables built by DiceConfig: Roll returns the content of one uniformly
 * picked slot, and ShouldIUpdate decides at random whether a choice whose share shrank gives up
 * its holder.
 */
using System;
using Evritra.VantageService.Utilities;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Dicer
{
    public static class Dice
    {
        private const string TobeReserved = "tobeReserved";
        private static readonly Random Random = new Random();
        public static string Roll(DiceConfig cfg)
        {
            var option = Random.Next(cfg.TotalAmount);
            return cfg.ChoiceArray[option];
        }

        /// <summary>
        /// Equal or larger shares always keep the holder (false); otherwise it returns true with
        /// probability (old−new)/old, e.g. old 40, new 10 marks 10 of 40 slots, so three draws in
        /// four return true.
        /// </summary>
        public static bool ShouldIUpdate(int oldPercentage, int newPercentage)
        {
            if(newPercentage >= oldPercentage)
            {
                return false;
            }
            var oldSystemCfg = new DiceConfig(oldPercentage);
            oldSystemCfg.AddChoice(TobeReserved, newPercentage);
            var option = Random.Next(oldSystemCfg.TotalAmount);
            return !string.Equals(oldSystemCfg.ChoiceArray[option], TobeReserved);
        }
    }
}

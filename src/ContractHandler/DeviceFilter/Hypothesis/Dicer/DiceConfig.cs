/*
 * A fixed table of TotalAmount slots, filled in order by AddChoice, where each slot is one unit of
 * weight for the uniform draw in Dice.
 */
using Evritra.VantageService.Utilities;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Dicer
{
    public class DiceConfig 
    {
        public DiceConfig(int totalAmount)
        {
            TotalAmount = totalAmount;
            ChoiceArray = new string[totalAmount];
        }

        public string[] ChoiceArray { get; }

        public int TotalAmount { get; }

        /// <summary>
        /// Fills the next amount empty slots and stops silently when the table is full: with 100
        /// slots, A 30 then B 80 gives A slots 0–29 and B only 70.
        /// </summary>
        public void AddChoice(string choice, int amount)
        {
            var added = 0;
            for (int option = 0; added < amount && option < TotalAmount; option++)
            {
                if (ChoiceArray[option] == null)
                {
                    ChoiceArray[option] = choice;
                    added++;
                }
            }
        }
    }
}

using System;
using Evritra.VantageService.Utilities.Contract;

namespace Evritra.VantageService.ContractHandler.UEFIHandler
{
    public static class FTBResponder
    {
        public static Response HandleCommand(string command, string payload)
        {
            throw new NotImplementedException("SystemManagement.FlipToBoot");
        }
    }
}

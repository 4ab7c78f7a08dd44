using System;
using Evritra.VantageService.Utilities.Contract;

namespace Evritra.VantageService.ContractHandler.RegistryQuery
{
    public static class RegistryQueryResponsder
    {
        public static Response RequestKeyChildren(string payload)
        {
            throw new NotImplementedException("SystemUtilities.Registry");
        }
    }
}

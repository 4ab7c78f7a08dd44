/*
 * Hook pair that an implementer runs before and after an action.
 */
namespace Evritra.VantageService.ContractHandler.WMIHandler
{
    public interface IActionFilter
    {
        void PreAction();
        void PostAction();
    }
}

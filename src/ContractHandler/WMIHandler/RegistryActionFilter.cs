/*
 * Adapts two optional delegates to IActionFilter. PreAction and PostAction call the stored actions
 * and do nothing when the matching delegate is null.
 */
using System;

namespace Evritra.VantageService.ContractHandler.WMIHandler
{
    public class RegistryActionFilter : IActionFilter
    {
        private Action _preAction;
        private Action _postAction;
        public RegistryActionFilter(Action preAction, Action postAction)
        {
            _preAction = preAction;
            _postAction = postAction;
        }
        public void PostAction()
        {
            if (_postAction != null)
            {
                _postAction();
            }
        }

        public void PreAction()
        {
            if (_preAction != null)
            {
                _preAction();
            }
        }
    }
}

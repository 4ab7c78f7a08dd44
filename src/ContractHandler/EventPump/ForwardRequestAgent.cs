namespace Evritra.VantageService.ContractHandler.EventPump
{
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.Contract;
    using Evritra.VantageService.Utilities.EventHub;
    using Evritra.VantageService.Utilities.EventHub.EventArgs;
    using Evritra.VantageService.Utilities.Impersonate;
    using Evritra.VantageService.Utilities.SerializeUtil;
    using Evritra.VantageService.Utilities.Addin;
    using Evritra.VantageService.Utilities.EventHub.Subscription;
    using Evritra.VantageService.Utilities.LogUtil;

    using System;
    using System.IO;
    using Evritra.VantageService.Addin;
    using Evritra.VantageService.Subscription;

    /// <summary>
    /// Forwards events to one addin's host and keeps that addin's runtime subscriptions in an XML
    /// file.
    /// </summary>
    internal class AddinEventAgent : EventAgent
    {
        private static readonly string EventPumpFolder =
            $"{VantageConfigUtil.ConfigurationRoot}\\EventPump\\";

        private readonly string _addinName;
        private readonly string _subscriptionStorePath;

        public AddinEventAgent(string addinName) : base(addinName)
        {
            _addinName = addinName;
            _subscriptionStorePath = $"{EventPumpFolder}\\{_addinName}.xml";
        }

        public override void InitializeEventSubscription()
        {
            try
            {
                var manifest = SubscriptionManager.GetAddinByName(_addinName);
                if (manifest == null)
                {
                    Logger.Warn("No manifest found for " + _addinName);
                    return;
                }

                // Saved subscriptions are replayed first and the manifest's second. A missing or
                // unreadable file is only logged, and the manifest subscriptions still apply.
                try
                {
                    var fullEventSubscription =
                        Serialization<FullEventSubscrition>.FromXml(File.ReadAllText(_subscriptionStorePath));
                    foreach (var subscription in fullEventSubscription.EventSubscriptions)
                    {
                        SubScribeEvent(subscription);
                    }
                }
                catch (Exception e)
                {
                    Logger.Info(e.Message ?? "");
                }

                foreach (var subscription in manifest.EventSubscriptions)
                {
                    SubScribeEvent(subscription);
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message ?? "");
            }
        }


        public override int FireEvent(Event ev)
        {
            var requst = new Request
            {
                Contract = "Evritra.Vantage.EventHub",
                Command = "EventRecieved",
                Payload = ev.ToJson()
            };

            var host = AddinHost.GetByAddinName(_addinName);
            // A missing host is logged, but the result is still 0, so callers cannot tell the
            // event was dropped.
            if (host == null)
            {
                Logger.Error("Forward event to " + _addinName + " but not not found");
            }

            host?.ForwardRequest(requst, null);
            return 0;
        }

        public override int RegisterEvent(EventSubscription eventSubscription)
        {
            // Disposing the action saves the subscriptions even when ValidateEvent throws.
            using (new DisposeAction(SaveLatestEventSubscription))
            {
                ValidateEvent(eventSubscription);
                SubScribeEvent(eventSubscription);
                return 0;
            }
        }

        private void ValidateEvent(EventSubscription eventSubscription)
        {
            var addinManifest = SubscriptionManager.GetAddinByName(_addinName);
            // With no manifest, or no manifest events, every request passes.
            if (addinManifest?.EventSubscriptions == null)
            {
                return;
            }

            foreach (var subscription in addinManifest.EventSubscriptions)
            {
                // If Remove reports a change against any manifest subscription, the request is
                // rejected with 403 before subscribing.
                var modifyResult = EventSubscription.Remove(subscription, eventSubscription);
                if (modifyResult.Item2)
                {
                    throw new EventSubscribeException(403,
                        "Events Defined in addinManifest is not allowed to Modify");
                }
            }
        }

        public override Tuple<EventSubscription, bool> UnRegisterEvent(EventSubscription eventSubscription)
        {
            // Validation applies to unregistering too, so manifest subscriptions cannot be
            // removed.
            using (new DisposeAction(SaveLatestEventSubscription))
            {
                ValidateEvent(eventSubscription);
                return base.UnRegisterEvent(eventSubscription);
            }
        }

        private void SaveLatestEventSubscription()
        {
            try
            {
                // Save errors are logged as warnings and never thrown, so a failed write does not
                // fail register or unregister.
                var fullEventSubscription = GetFullEventSubscription();
                if (!Directory.Exists(EventPumpFolder))
                {
                    Directory.CreateDirectory(EventPumpFolder);
                }

                File.WriteAllText(_subscriptionStorePath, fullEventSubscription.ToXml());
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message ?? "");
            }
        }
    }
}

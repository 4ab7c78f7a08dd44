/*
 * Writes a snapshot of the machine information as XML to Shared\MachineInformation.xml under the
 * configuration root, then starts event subscription for each add-in that the subscription manager
 * returns. A failure while writing the snapshot is logged as a warning, and subscription still
 * runs afterwards. Registry events are registered by a separate public call, which loops over the
 * same add-in list.
 */
using DeviceInformation.Contracts.SystemInfomation.MachineInformation;
using Evritra.VantageService.ContractHandler.SystemInfo;
using Evritra.VantageService.ContractHandler.EventPump;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities;
using System;
using System.IO;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Addin
{
    public class AddinRegistrationHelper
    {
        public static void RegisterAddins()
        {
            // Runs first, but it catches its own exceptions, so a failed write never prevents the
            // subscription step.
            PrepareMachineInfoFileCacheForAddins();
            SubscribeEventsForAddins();
        }

        private static void PrepareMachineInfoFileCacheForAddins()
        {
            try
            {
                string fileName = VantageConfigUtil.ConfigurationRoot + @"\Shared\MachineInformation.xml";

                FileInfo fileInfo = new FileInfo(fileName);
                // Creates the folder taken from the file path, so WriteAllText does not fail when
                // the Shared directory is missing.
                FileSystemUtil.SystemSecureFolder.CreateFolder(fileInfo.DirectoryName);
                // WriteAllText replaces any earlier snapshot completely rather than appending to
                // it.
                File.WriteAllText(fileName, MachineInfoResponder.GetMachineInformationImp().ToXml());
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("failed to write machine information for add-ins, " + ex.Message);
            }
        }

        private static void SubscribeEventsForAddins()
        {
            // Nothing here catches exceptions, so a throwing agent ends the loop and the exception
            // reaches the caller of RegisterAddins.
            foreach (var addin in SubscriptionManager.GetAllAddins())
            {
                EventAgent.GetAgent(addin.Name).InitializeEventSubscription();
            }
        }

        public static void RegisterRegistryEventsForAddins()
        {
            try
            {
                // The try surrounds the whole loop, so the first add-in that throws is logged and
                // every add-in after it is skipped.
                foreach (var addin in SubscriptionManager.GetAllAddins())
                {
                    EventAgent.GetAgent(addin.Name).RegisterRegistryEvents();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }
    }
}

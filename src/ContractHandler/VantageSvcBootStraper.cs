/*
 * Builds the service's dependency container once, when the static class is first used, and exposes
 * it as Locator. Each device-data provider, the registry reader, the UPE agent and the app version
 * detector is registered as a singleton, so every resolve of one interface returns the same
 * instance.
 */
using DeviceInformation.OS;
using DeviceInformation.Smbios;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.VersionUtil;
using SimpleInjector;

namespace Evritra.VantageService.ContractHandler
{
    /// <summary>
    /// The service's container: one instance of each device-data provider and agent.
    /// </summary>
    public static class VantageSvcBootStraper
    {
        public static Container Locator { get; } = CreateContainer();

        private static Container CreateContainer()
        {
            var container = new Container();
            // With auto-verification off, the first resolve does not check every registration, so
            // a broken registration shows up only when that service is resolved.
            container.Options.EnableAutoVerification = false;
            container.Register<IWindowsInfo, WindowsInfo>(Lifestyle.Singleton);
            container.Register<ISmbInfo, SmbInfo>(Lifestyle.Singleton);
            container.Register<IProcessor, Processor>(Lifestyle.Singleton);
            container.Register<IRegistryQuery, RegistryHelper>(Lifestyle.Singleton);
            container.Register<IUpeAgent, UpeAgent>(Lifestyle.Singleton);
            // A delegate builds the detector with its three models directly, so the container
            // never constructs those model types itself.
            container.RegisterSingleton<IAppVersionDetector>(() => new AppsVersionDetector(new Win32AppModel(), new UapAppModel(), new ImcPluginModel()));
            return container;
        }
    }
}

using System.Linq;
using Evritra.VantageService.Utilities.RegistryUtil;
using Windows.Management.Deployment;

namespace Evritra.VantageService.Utilities.VersionUtil
{
    public interface IAppVersionDetector
    {
        string DetectVersion(string appid);
    }

    public interface IUapAppModel
    {
        /// <summary>The version of the installed package of that family; null when none is installed.</summary>
        string GetVersion(string packageFamilyName);
    }

    /// <summary>
    /// Store (UWP) apps: Windows' app-model API.
    /// </summary>
    public class UapAppModel : IUapAppModel
    {
        public string GetVersion(string packageFamilyName)
        {
            return FullNameParts(new PackageManager().FindPackages(packageFamilyName).FirstOrDefault()?.Id.FullName)?[1];
        }

        /// <summary>
        /// The package family of the app a process runs; null for a process that is no packaged app,
        /// which every process is where Windows' app model is absent.
        /// </summary>
        public static string GetPackageFamilyName(uint pid)
        {
            return null;
        }

        /// <summary>
        /// "Name_Version_Architecture_ResourceId_PublisherId" gives "Name_PublisherId".
        /// </summary>
        public static string PackageFamilyNameFromFullName(string packageFullName)
        {
            var parts = FullNameParts(packageFullName);
            return parts == null ? null : parts[0] + "_" + parts[4];
        }

        /// <summary>
        /// Name, Version, Architecture, ResourceId, PublisherId of a package full name; null for another string.
        /// </summary>
        private static string[] FullNameParts(string packageFullName)
        {
            var parts = packageFullName?.Split('_');
            return parts != null && parts.Length == 5 ? parts : null;
        }
    }

    /// <summary>
    /// Desktop programs: the DisplayVersion of their uninstall entry.
    /// </summary>
    public class Win32AppModel
    {
        private const string UninstallKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        public string GetVersion(string appId)
        {
            var registry = new RegistryHelper();
            return registry.QueryValue(UninstallKey + appId, "DisplayVersion", true) ?? registry.QueryValue(UninstallKey + appId, "DisplayVersion", false);
        }
    }

    public class ImcPluginModel
    {
    }

    public class AppsVersionDetector : IAppVersionDetector
    {
        private readonly Win32AppModel _win32App;
        private readonly IUapAppModel _uapApp;

        public AppsVersionDetector(Win32AppModel win32App, IUapAppModel uapApp, ImcPluginModel imcModel)
        {
            _win32App = win32App;
            _uapApp = uapApp;
        }

        /// <summary>
        /// The version of a Store app (by package family name) or of a desktop program (by uninstall entry); "" when neither is installed.
        /// </summary>
        public string DetectVersion(string name)
        {
            return _uapApp.GetVersion(name) ?? _win32App.GetVersion(name) ?? string.Empty;
        }
    }
}

using System;

namespace Evritra.VantageService.Utilities.VersionUtil
{
    public interface IAppVersionDetector
    {
        string DetectVersion(string appid);
    }

    public interface IUapAppModel
    {
    }

    /// <summary>
    /// Store (UWP) apps: Windows' app-model API.
    /// </summary>
    public class UapAppModel : IUapAppModel
    {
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
            var parts = packageFullName?.Split('_');
            if (parts == null || parts.Length != 5)
            {
                return null;
            }
            return parts[0] + "_" + parts[4];
        }
    }

    public class Win32AppModel
    {
    }

    public class ImcPluginModel
    {
    }

    public class AppsVersionDetector : IAppVersionDetector
    {
        public AppsVersionDetector(Win32AppModel win32App, IUapAppModel uapApp, ImcPluginModel imcModel)
        {
        }

        public string DetectVersion(string name)
        {
            throw new NotImplementedException("Utilities.DeviceFilter");
        }
    }
}

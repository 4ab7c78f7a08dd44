/*
 * Holds the update pipeline shared by the add-in and service updaters: DoUpdate runs download,
 * extract and record generation in order, stopping at the first false, while subclasses supply
 * each step, the NeedUpdate check and temp cleanup.
 */
using Evritra.VantageService.Utilities;

namespace Evritra.VantageService.AutoUpdate.Updater
{
    internal abstract class ComponentUpdaterBase
    {
        /// <summary>
        /// Name of a machine-wide event that both updaters create before starting an installer
        /// process and then wait on for its ready signal.
        /// </summary>
        protected const string InstallerRpcStartUpEventId = "B539B208-FCDC-43CE-AB4E-7D66EC7A932C";
        protected static readonly string UpdateTempFolder = VantageConfigUtil.ConfigurationRoot + "\\Update\\";
        protected abstract bool DownloadPackages();
        protected abstract bool ExtractPackages();
        protected abstract bool GenerateMaintainRecords();
        protected abstract bool UpdateMaintainRecord(string state);
        public abstract bool NeedUpdate();
        protected abstract void CleanupPreviousUpdates(bool allMatches);
        public abstract string Name { get; }

        public bool DoUpdate()
        {
            return DownloadPackages() && ExtractPackages() && GenerateMaintainRecords();
        }
    }
}

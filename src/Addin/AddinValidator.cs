/*
 * Checks an unpacked addin folder by reading its PackageMetaData.xml and rejecting the folder
 * unless CvHelper trusts that XML. It then compares every listed assembly's file hash with its
 * recorded hash.
 */
namespace Evritra.VantageService.Addin
{
    using Evritra.VantageService.AutoUpdate.Updater;
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.LogUtil;
    using System;
    using System.IO;
    using Evritra.Vantage.Utilities.CVHelper.Validation;

    public static class AddinValidator
	{
		public static bool ValidateAddin(string destinationPath)
		{
			try
			{
				var metadataXml = File.ReadAllText(destinationPath + "\\PackageMetaData.xml");
			    if (!CvHelper.IsXmlStringTrusted(metadataXml, out var error))
			    {
			        Logger.Warn($"packageMetadata not trusted, {destinationPath}\\PackageMetaData.xml, {error}");
			        return false;
			    }

				var addinPackage = Utilities.SerializeUtil.Serialization<PackageMetadata>.FromXml(metadataXml);
				// The loop continues past a mismatch so that every corrupted file is logged, not
				// just the first one.
				var allFilesValid = true;
				foreach (var assembly in addinPackage.Assemblies)
				{
				    if (!CvHelper.CheckFileHash(
				        destinationPath + "\\" + assembly.Name, assembly.Hash))
				    {
				        Logger.Warn($"File crupted :{destinationPath}\\{assembly.Name}");
				        allFilesValid = false;
				    }
				}
				return allFilesValid;
			}
			catch (Exception exp)
			{
				Logger.Warn("exception during ValidateAddin " + exp.Message);
			}
			// This line is reached only after an exception, such as a missing metadata file or XML
			// that cannot be parsed, and any such failure counts as invalid.
			return false;
		}
	}
}

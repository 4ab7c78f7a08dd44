global using LogUtil = Evritra.VantageService.Utilities.LogUtil;
global using SerializeUtil = Evritra.VantageService.Utilities.SerializeUtil;
global using FileSystemUtil = Evritra.VantageService.Utilities.FileSystemUtil;
global using VersionUtil = Evritra.VantageService.Utilities.VersionUtil;
global using InternetSettingHelper = Evritra.VantageService.Utilities.InternetSettingHelper;

/*
 * Declares the Start/Stop contract for known event sources, plus three enums for deployment
 * operations, deployment options and target platforms. Each enum member has an explicit numeric
 * value, so renumbering a member changes what a stored or compared value means. The option enum is
 * a bit-flag set, while the other two hold single codes.
 */
using System;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    internal interface IKnownEventSource
    {
        #region Methods

        void Start();

        void Stop();

        #endregion
    }

    /// <summary>
    /// Backed by uint, and 21 is skipped: casting 21 gives an unnamed value, and Enum.IsDefined
    /// returns false for it.
    /// </summary>
    internal enum DeploymentOperation : uint
    {
        /// <summary>
        /// Invalid is 0, so an uninitialized field of this type reads as Invalid.
        /// </summary>
        Invalid = 0,
        Add = 1,
        Remove = 2,
        Update = 3,
        Stage = 4,
        DeStage = 5,
        Register = 6,
        GetListOfRegisteredPackages = 7,
        FixStagedPackages = 8,
        DeleteAllFilesOfThePackage = 9,
        RegisterByPackageFullName = 10,
        StageUserData = 11,
        PreRegisterPackage = 12,
        MovePackageOperation = 13,
        AddVolumeOperation = 14,
        DeleteVolumeOperation = 15,
        SetVolumeOfflineOperation = 16,
        SetVolumeOnlineOperation = 17,
        GetDefaultVolumeOperation = 18,
        SetDefaultVolumeOperation = 19,
        RegisterByPackageFamilyName = 20,
        GeneratePreviewTilesOperation = 22,
        ResetApplicationDataOperation = 23,
        ResetAllApplicationDataForUserOperation = 24,
        ResumeOperation = 25,
        ResetSingleApplicationDataOperation = 26,
        OnDemandRegisterOperation = 27,
        AddByPackageFamilyNameOperation = 28,
        ProvisionPackageOperation = 29,
        AddFromAppInstallerOperation = 30,
        UpdateUsingAppInstallerOperation = 31,
        RegisterPackageOnLogonForUserOperation = 32,
    }

    /// <summary>
    /// Each member is a distinct power of two, so members combine with |. For example,
    /// ForceApplicationShutdownOption | DevelopmentModeOption is 3. FirstLogonInstall is 2^31,
    /// which is above int.MaxValue, so the ulong backing type is needed.
    /// </summary>
    [Flags]
    internal enum DeploymentOptions : ulong
    {
        /// <summary>
        /// Because DefaultOption is 0, HasFlag(DefaultOption) is true for any value, so it cannot
        /// be tested with HasFlag.
        /// </summary>
        DefaultOption = 0,
        ForceApplicationShutdownOption = 1,
        DevelopmentModeOption = 2,
        RepositoryRecoveryOption = 4,
        PushButtonResetOption = 8,
        BackgroundTaskOption = 16,
        InstallAllResources = 32,
        ForceTargetApplicationShutdownOption = 64,
        StageInPlaceUpdate = 128,
        RequiredContentGroupOnly = 256,
        SkipReregisterIfPackageStatusOk = 512,
        PackageIsCoServicing = 1024,
        RegisterHighestVersion = 2048,
        PreserveApplicationData = 4096,
        RegisterProvisionedApp = 8192,
        FailIfNeedsRemediation = 16384,
        SkipSignatureValidationOption = 32768,
        SkipStagingForMoveOption = 65536,
        PreRegisterApplyTrustAce = 131072,
        RegisterAsSystem = 262144,
        DisableUninstall = 524288,
        MobilePreInstall = 1048576,
        MobileFullPreInstall = 2097152,
        DeferredMdilBind = 4194304,
        DeleteXapFile = 8388608,
        HighPriorityRequest = 16777216,
        NormalPriorityRequest = 33554432,
        LowPriorityRequest = 67108864,
        AppRestoreRequest = 134217728,
        ImmediatePriorityRequest = 268435456,
        PreRegisterIndexing = 536870912,
        RepairAppRegistrationOption = 1073741824,
        FirstLogonInstall = 2147483648,
    }

    internal enum TargetPlatform
    {
        Universal = 0,
        Windows8x = 1,
        WindowsPhone8x = 2,
        Desktop = 3,
        Mobile = 4,
        Xbox = 5,
        PPI = 6,
        IoT = 7,
        IoTHeadless = 8,
        Server = 9,
        Analog = 10,
        XboxSRA = 11,
        XboxERA = 12,
        /// <summary>
        /// The value -1 lies outside the 0 to 12 range of the named platforms, so it never collides
        /// with a real platform.
        /// </summary>
        Invalid = -1
    }
}

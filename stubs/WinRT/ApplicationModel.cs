// Stand-in for WinRT Windows.ApplicationModel (Package, PackageId): an installed app package as PackageManager reports it.
namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        internal Package(string fullName)
        {
            Id = new PackageId(fullName);
        }

        public PackageId Id { get; }
    }

    /// <summary>
    /// Only FullName is kept here; WinRT's PackageId also has Name, Version and Publisher.
    /// </summary>
    public sealed class PackageId
    {
        internal PackageId(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
    }
}

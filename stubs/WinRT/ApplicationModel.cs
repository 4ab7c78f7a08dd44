// Stand-in for WinRT Windows.ApplicationModel (Package, PackageId): an installed app package as PackageManager reports it.
namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        internal Package(string fullName, string familyName)
        {
            Id = new PackageId(fullName, familyName);
        }

        public PackageId Id { get; }
    }

    public sealed class PackageId
    {
        internal PackageId(string fullName, string familyName)
        {
            FullName = fullName;
            FamilyName = familyName;
        }

        public string FullName { get; }

        internal string FamilyName { get; }
    }
}

namespace DynamixCRM.ViewModelPackage
{
    /// <summary>
    /// The PowerSearch package as its configuration screen knows it: its code at the registration service (031's
    /// PowerSearch screen registers under the same code) and where the entity icons and the package's own images are
    /// served: a custom entity's icon is the web resource its metadata names (IconSmallName), the package's images are
    /// web resources under its cps_ prefix.
    /// </summary>
    public static class PackageLoader
    {
        public const string PackageCode = "PowerSearch";

        public const string IconsPath = "/WebResources/";

        public const string ImagesPath = "/WebResources/cps_/";
    }
}

namespace Valvilio.IXExtension.CloudConfigurationIde
{
    /// <summary>
    /// The names under which the global reference service holds the project's objects.
    /// </summary>
    public static class Tags
    {
        public const string AllDataSources = "AllDataSources";

        public const string CloudConfiguration = "CloudConfiguration";
    }
}

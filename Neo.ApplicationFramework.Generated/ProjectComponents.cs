namespace Neo.ApplicationFramework.Generated
{
    /// <summary>
    /// The project's alarm server; the project defines no alarms.
    /// </summary>
    public class AlarmServer : System.ComponentModel.Component
    {
    }

    /// <summary>
    /// The project's expressions; the project defines none.
    /// </summary>
    public class Expressions : System.ComponentModel.Component
    {
    }

    /// <summary>
    /// The project's languages; the project has only its default one.
    /// </summary>
    public class MultipleLanguages : System.ComponentModel.Component
    {
    }

    public class LicenseRootComponent : System.ComponentModel.Component
    {
    }

    public class ProjectConfiguration : System.ComponentModel.Component
    {
    }
}

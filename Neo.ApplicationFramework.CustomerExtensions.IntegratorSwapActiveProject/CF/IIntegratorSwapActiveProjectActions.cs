namespace Neo.ApplicationFramework.CustomerExtensions.IntegratorSwapActiveProjectCF
{
    /// <summary>
    /// The actions a project calls to swap the panel's active project.
    /// </summary>
    public interface IIntegratorSwapActiveProjectActions
    {
        void RunTemplateProject();

        void RunExtensionProject();
    }
}

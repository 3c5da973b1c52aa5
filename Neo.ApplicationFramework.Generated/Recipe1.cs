namespace Neo.ApplicationFramework.Generated
{
    /// <summary>
    /// The project's recipe; Screen1 saves, loads and deletes it through the runtime's recipe
    /// base.
    /// </summary>
    public class Recipe1
        : Neo.ApplicationFramework.Tools.Recipe.RecipeBase
    {
        public Recipe1()
        {
            this.InitializeComponent();
        }

        void InitializeComponent()
        {
            this.ConnectDataBindings();
        }
    }
}

// Stand-in for the panel runtime's component bases that generated project components derive
// from (Neo.ApplicationFramework.Tools.Security, .Tools.SNTP, .Tools.Tag, .Tools.Recipe) and its
// multi-language helpers (.Tools.MultiLanguage, .Common.MultiLanguage).
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Neo.ApplicationFramework.Tools
{
    /// <summary>
    /// A project component: its data bindings are connected and its texts applied by the
    /// generated class.
    /// </summary>
    public class RuntimeComponent : Component, ISupportInitialize
    {
        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }

        public virtual void ConnectDataBindings()
        {
        }

        protected virtual void ApplyLanguage()
        {
        }
    }
}

namespace Neo.ApplicationFramework.Tools.Security
{
    public class SecurityManager : RuntimeComponent
    {
    }
}

namespace Neo.ApplicationFramework.Tools.SNTP
{
    public class SntpClientRootComponent : RuntimeComponent
    {
    }
}

namespace Neo.ApplicationFramework.Tools.Tag
{
    /// <summary>
    /// A tag of the project: a named value.
    /// </summary>
    public class DataItem
    {
        public DataItem(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public object Value { get; set; }

        /// <summary>
        /// Flips the tag's value between true and false; an unset tag becomes true.
        /// </summary>
        public void ToggleTag()
        {
            Value = !System.Convert.ToBoolean(Value);
        }
    }

    public class TagContainer : RuntimeComponent
    {
    }
}

namespace Neo.ApplicationFramework.Tools.Recipe
{
    /// <summary>
    /// Keeps the project's recipes by name; a null name means the latest recipe.
    /// </summary>
    public class RecipeBase : RuntimeComponent
    {
        private readonly List<string> m_Recipes = new List<string>();

        public IEnumerable<string> Recipes => m_Recipes;

        public string LoadedRecipe { get; private set; }

        public void SaveRecipe()
        {
            m_Recipes.Add("Recipe" + (m_Recipes.Count + 1));
        }

        public void LoadRecipe(string name)
        {
            LoadedRecipe = name ?? m_Recipes.LastOrDefault();
        }

        public void DeleteRecipe(string name)
        {
            m_Recipes.Remove(name ?? m_Recipes.LastOrDefault());
        }
    }
}

namespace Neo.ApplicationFramework.Tools.MultiLanguage
{
    /// <summary>
    /// The texts of a project type in the current language; the stand-in has no translations, so
    /// each text is its default.
    /// </summary>
    public class MultiLanguageResourceManager
    {
        public MultiLanguageResourceManager(System.Type type)
        {
        }

        public string GetText(string key, string defaultText)
        {
            return defaultText;
        }
    }
}

namespace Neo.ApplicationFramework.Common.MultiLanguage
{
    public static class MultiLanguageExtension
    {
        /// <summary>
        /// Applies the window's translated resources; the stand-in has none.
        /// </summary>
        public static void ApplyResourcesOnWindow(Window window)
        {
        }
    }
}

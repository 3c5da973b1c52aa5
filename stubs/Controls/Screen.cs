// Stand-in for the panel runtime's WPF screen and controls (Neo.ApplicationFramework.Controls,
// .Controls.Controls, .Controls.Screen, .Controls.Script) and its alias entities
// (.Common.Alias.Entities), as generated screens name them.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Neo.ApplicationFramework.Common.Alias.Entities;
using Neo.ApplicationFramework.Interfaces;

namespace Neo.ApplicationFramework.Common.Alias.Entities
{
    public class AliasValueCF
    {
    }

    public class AliasInstanceCF
    {
        public string Name { get; set; }

        public AliasValueCF[] Values { get; set; }
    }

    public class AliasInstancesCF
    {
        public AliasInstanceCF[] Instances { get; set; }
    }
}

namespace Neo.ApplicationFramework.Controls
{
    public class Label : TextBlock
    {
    }

    public class AnalogNumericFX : TextBox
    {
    }
}

namespace Neo.ApplicationFramework.Controls.Controls
{
    public class Rectangle : System.Windows.Shapes.Shape
    {
        protected override Geometry DefiningGeometry => new RectangleGeometry(new Rect(RenderSize));
    }

    public class Ellipse : System.Windows.Shapes.Shape
    {
        protected override Geometry DefiningGeometry => new EllipseGeometry(new Rect(RenderSize));
    }
}

namespace Neo.ApplicationFramework.Controls.Screen
{
    public class ElementCanvas : Canvas
    {
    }

    /// <summary>
    /// A screen's window: its alias instances are created and bound once it is initialized.
    /// </summary>
    public abstract class ScreenWindow : Window, IScreen
    {
        protected ScreenWindow()
        {
            Adapter = new ScreenAdapter(this);
        }

        public IScreenAdapter Adapter { get; private set; }

        public AliasInstancesCF InstanceData { get; private set; }

        bool IScreen.IsCachedDeactivated => false;

        protected abstract AliasInstancesCF CreateInstanceData();

        protected abstract void BindAliases();

        protected virtual void ApplyLanguage()
        {
        }

        protected override void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);
            InstanceData = CreateInstanceData();
            BindAliases();
        }

        private sealed class ScreenAdapter : IScreenAdapter
        {
            private readonly Window m_Window;

            public ScreenAdapter(Window window)
            {
                m_Window = window;
            }

            public void Show()
            {
                m_Window.Show();
            }
        }
    }
}

namespace Neo.ApplicationFramework.Controls.Script
{
    /// <summary>
    /// What a screen's script holds of one of its elements.
    /// </summary>
    public class ElementAdapter
    {
        public FrameworkElement Element { get; internal set; }
    }

    public class ColorElementAdapter : ElementAdapter
    {
    }

    public class TextElementAdapter : ElementAdapter
    {
    }

    public class AnalogNumericAdapter : ElementAdapter
    {
    }

    public static class AdapterService
    {
        public static T CreateAdapter<T>(FrameworkElement element) where T : ElementAdapter, new()
        {
            return new T { Element = element };
        }
    }
}

using Neo.ApplicationFramework.Tools.Tag;

namespace Neo.ApplicationFramework.Generated
{
    /// <summary>
    /// The project's tags; m1_start is the tag that Screen1's first rectangle toggles.
    /// </summary>
    public class Tags
        : Neo.ApplicationFramework.Tools.Tag.TagContainer
    {
        private readonly DataItem m_m1_start = new DataItem("m1_start");

        public Tags()
        {
            this.InitializeComponent();
        }

        public DataItem m1_start
        {
            get { return m_m1_start; }
        }

        void InitializeComponent()
        {
            this.ConnectDataBindings();
        }
    }
}

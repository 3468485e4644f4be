/*
 * WPF user control whose two string properties pass straight through to the Text of two text
 * blocks named in its markup.
 */
using System.Windows.Controls;

namespace Bribelia.Common
{
    /// <summary>
    /// InformationView.xaml の相互作用ロジック
    /// </summary>
    public partial class InformationView : UserControl
    {
        public InformationView()
        {
            // Loads the markup and fills the text block fields, so the properties must not be used
            // before this runs.
            InitializeComponent();
        }

        public string StatusText {
            get { return statusTextBlock.Text; }
            set { statusTextBlock.Text = value; }
        }

        public string ReasonText {
            get { return reasonTextBlock.Text; }
            set { reasonTextBlock.Text = value; }
        }
    }
}

using System.Windows.Controls;

namespace DRADARIO.Plugin.V133.Views
{
    /// <summary>
    /// The plug-in's main view; its DataContext is the plug-in's MainWindowModel.
    /// </summary>
    public partial class MainView : UserControl
    {
        public MainView()
        {
            InitializeComponent();
        }
    }
}

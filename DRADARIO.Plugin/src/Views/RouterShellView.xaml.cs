/*
 * A settings panel view whose only code passes each IsVisible change, as a plain bool, to
 * OnPanelVisibilityChanged when that is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DRADARIO.Plugin.Views
{
    public partial class RouterShellView : UserControl
    {
        public Action<bool> OnPanelVisibilityChanged { get; set; }

        public RouterShellView()
        {
            InitializeComponent();
            IsVisibleChanged += (s, e) => OnPanelVisibilityChanged?.Invoke((bool)e.NewValue);
        }
    }
}

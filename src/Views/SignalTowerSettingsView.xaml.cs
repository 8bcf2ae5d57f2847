/*
 * Code-behind for the settings page. The parameterless constructor leaves DataContext unset, while
 * the other binds the supplied SignalTowerSettingsViewModel.
 */
using Plugin.Component.SignalTower.ViewModels;
using SDM.UI.Foundation;

namespace Plugin.Component.SignalTower.Views
{
    /// <summary>
    /// 信号塔设置页。
    /// </summary>
    public partial class SignalTowerSettingsView : ThemedUserControl
    {
        public SignalTowerSettingsView()
        {
            InitializeComponent();
        }

        public SignalTowerSettingsView(SignalTowerSettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}

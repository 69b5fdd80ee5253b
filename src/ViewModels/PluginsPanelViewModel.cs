/*
 * Backs the plugins panel, holding nothing but its panel name.
 */
namespace Cyvanix.Client.Win.ViewModels
{
    public class PluginsPanelViewModel : BasePanelViewModel
    {
        #region Constructor

        public PluginsPanelViewModel()
        {
            PanelName = "PluginsPanel";
        }

        #endregion
    }
}

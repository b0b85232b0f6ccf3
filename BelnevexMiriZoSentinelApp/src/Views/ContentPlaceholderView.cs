using System.Windows;

namespace Belnevex.MiriZo.Sentinel.App.Views
{
    /// <summary>
    /// The app's main window; its content comes from its data context. Its markup is not part of
    /// the source.
    /// </summary>
    public class ContentPlaceholderView : Window
    {
    }
}

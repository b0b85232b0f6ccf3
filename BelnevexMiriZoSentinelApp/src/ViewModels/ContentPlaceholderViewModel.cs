using Belnevex.MiriZo.Sentinel.App.Models.Interfaces;

namespace Belnevex.MiriZo.Sentinel.App.ViewModels
{
    /// <summary>
    /// The main window's view model, over the shared context.
    /// </summary>
    internal class ContentPlaceholderViewModel
    {
        private readonly IContext _context;

        public ContentPlaceholderViewModel(IContext context)
        {
            _context = context;
        }
    }
}

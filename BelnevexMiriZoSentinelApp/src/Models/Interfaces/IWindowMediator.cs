/*
 * Contract for replacing a window's content with a given transition, and for closing the window.
 */
using Belnevex.MiriZo.Sentinel.App.DataTypes.Enums;

namespace Belnevex.MiriZo.Sentinel.App.Models.Interfaces
{
    interface IWindowMediator
    {
        void UpdateContent(object content, TransitionTypes transitionType);
        void Close();
    }
}

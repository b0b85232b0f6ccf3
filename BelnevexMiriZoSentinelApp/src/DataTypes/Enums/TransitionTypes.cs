/*
 * Kinds of transition that IWindowMediator.UpdateContent takes along with the new content.
 */
namespace Belnevex.MiriZo.Sentinel.App.DataTypes.Enums
{
    enum TransitionTypes
    {
        None,
        SlideIn,
        SlideOut
    }
}

/*
 * Four icon colors, which AppContext.Icon derives from the keepalive sender status.
 */
namespace Belnevex.MiriZo.Sentinel.App.DataTypes.Enums
{
    enum IconStatuses
    {
        Gray,
        Green,
        Yellow,
        Red
    }
}

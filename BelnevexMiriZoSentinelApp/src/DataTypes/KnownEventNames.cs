/*
 * Holds the event name StatusChanged as a shared string constant.
 */
namespace Belnevex.MiriZo.Sentinel.App.DataTypes
{
    internal static class KnownEventNames
    {
        public const string StatusChanged = "StatusChanged";
    }
}

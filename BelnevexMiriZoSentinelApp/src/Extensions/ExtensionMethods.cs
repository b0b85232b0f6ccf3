/*
 * Maps an IconStatuses value to visual resources: an icon file path and a WPF brush. In both
 * switches, Gray and any value without its own case share one fallback. A new enum member
 * therefore shows the gray icon with a black brush until a case is added for it.
 */
using System.Windows;
using System.Windows.Media;
using Belnevex.MiriZo.Sentinel.App.DataTypes.Enums;

namespace Belnevex.MiriZo.Sentinel.App.Extensions
{
    static class ExtensionMethods
    {
        public static string ToIconPath(this IconStatuses iconState)
        {
            switch (iconState)
            {
                case IconStatuses.Red:
                    return "Resources/Icons/Belnevex Red.ico";

                case IconStatuses.Yellow:
                    return "Resources/Icons/Belnevex Yellow.ico";

                case IconStatuses.Green:
                    return "Resources/Icons/Belnevex Green.ico";

                case IconStatuses.Gray:
                default:
                    return "Resources/Icons/Belnevex Gray.ico";
            }
        }

        /// <summary>
        /// Returns the predefined Brushes instances, which WPF freezes, so callers cannot change
        /// their color.
        /// </summary>
        public static SolidColorBrush ToSolidColorBrush(this IconStatuses iconState)
        {
            switch (iconState)
            {
                case IconStatuses.Red:
                    return Brushes.DarkRed;
                case IconStatuses.Yellow:
                    return Brushes.Orange;
                case IconStatuses.Green:
                    return Brushes.Green;
                case IconStatuses.Gray:
                default:
                    return Brushes.Black;
            }
        }

    }
}

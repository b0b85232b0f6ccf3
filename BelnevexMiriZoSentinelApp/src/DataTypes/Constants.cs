/*
 * Relative paths of the four status icons, one per IconStatuses value; ToIconPath in
 * ExtensionMethods returns these same strings from its own literals.
 */
namespace Belnevex.MiriZo.Sentinel.App.DataTypes
{
    static class Constants
    {
        public const string GrayIconPath = "Resources/Icons/Belnevex Gray.ico";
        public const string GreenIconPath = "Resources/Icons/Belnevex Green.ico";
        public const string YellowIconPath = "Resources/Icons/Belnevex Yellow.ico";
        public const string RedIconPath = "Resources/Icons/Belnevex Red.ico";
    }
}

using System.Drawing;

namespace Belnevex.MiriZo.Sentinel.ServiceConfigurator.Properties
{
    /// <summary>
    /// The form's two images. Their files are not part of the source, so each is a blank
    /// placeholder of its picture box's size.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap imageUser
        {
            get { return new Bitmap(80, 80); }
        }

        internal static Bitmap imageCogs
        {
            get { return new Bitmap(80, 80); }
        }
    }
}

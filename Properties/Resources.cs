using System.Drawing;
using System.Reflection;

namespace SyroRex.Properties
{
    /// <summary>
    /// Obrazy programu osadzone w zestawie (TrayIcon.ico i Exit.png to puste zaślepki).
    /// </summary>
    internal static class Resources
    {
        internal static Icon TrayIcon => new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("SyroRex.Properties.TrayIcon.ico"));

        internal static Image Exit => Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("SyroRex.Properties.Exit.png"));
    }
}

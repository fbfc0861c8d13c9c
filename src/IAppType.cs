using System;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Paka
{
    /// <summary>
    /// Picks the help path and icon by executable name. The choice is made once and reused for the
    /// life of the process.
    /// </summary>
    abstract class IAppType
    {
        private static IAppType singleton;
        public abstract String GetHelpPath();
        public abstract Icon GetIcon();
        private static IAppType Detect()
        {
            // Case-insensitive: "PAKAMX.EXE" matches as well; every other name gets
            // AppJupiterType.
            if (Application.ExecutablePath.ToLower().EndsWith("mx.exe"))
                return new AppMFType();
            else
                return new AppJupiterType();
        }

        public static IAppType GetAppType()
        {
            // Created on first call; later calls return the same instance.
            if (IAppType.singleton == null)
                IAppType.singleton = IAppType.Detect();
            return IAppType.singleton;
        }
    }
    class AppMFType : IAppType
    {
        public override string GetHelpPath()
        {
            return Application.StartupPath + "\\rozliczenia\\pomoc_edeklaracje.xml";
        }

        public override Icon GetIcon()
        {
            Assembly a = Assembly.GetExecutingAssembly();
            // Resource name is the default namespace plus the file name; if the name does not
            // match, there is no stream for the icon.
            Stream streamIcon = a.GetManifestResourceStream("Paka.ikonka44m.ico");

            return new Icon(streamIcon);
        }
    }
}

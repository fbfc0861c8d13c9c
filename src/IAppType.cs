using System;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Paka
{
    /// <summary>
    /// Steps of a submission in processing order; the numbers 0 to 6 follow that order, and None
    /// comes after them at 7 as it has no explicit value.
    /// </summary>
    public enum Action
    {
        Nowa = 0,
        Zweryfikowana = 1,
        Utworzona = 2,
        Podpisana = 3,
        Autoryzowana = 4,
        Wyslana = 5,
        PobraneUPO = 6,
        None
    }

    /// <summary>
    /// Przechowuje informacje o aplikacji: plik pomocy i ikone.
    /// Picks the help path and icon by executable name. The choice is made once and reused for the
    /// life of the process.
    /// </summary>
    abstract class IAppType
    {
        private static IAppType singleton;
        /// <summary>
        /// Podaje adres pliku pomocy
        /// </summary>
        public abstract String GetHelpPath();
        /// <summary>
        /// Podaje Ikone aplikacji
        /// </summary>
        /// <returns></returns>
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

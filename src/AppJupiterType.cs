/*
 * Supplies this application type's help file path under the startup folder and its icon, loaded
 * from a resource embedded in the running assembly.
 */
using System.Reflection;
using System.Drawing;

namespace Paka
{
    class AppJupiterType : IAppType
    {
        public override string GetHelpPath()
        {
            return System.Windows.Forms.Application.StartupPath + "\\skrypty\\pomoc_edeklaracje.xml";
        }

        public override Icon GetIcon()
        {
            Assembly myAssembly = Assembly.GetExecutingAssembly();

            // The stream is null when the assembly has no resource with this exact name.
            System.IO.Stream iconStream = myAssembly.GetManifestResourceStream("Paka.Jupiter.ico");
            return new Icon(iconStream);
        }
    }
}

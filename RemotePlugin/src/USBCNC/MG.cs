/*
 * Holds static, program-wide references to three dialogs; each stays null until assigned.
 */
using System.Windows.Forms;

namespace USBCNC
{
    public class MG
    {
        public static XYZDemoDialog xyzDemoDialog;
        public static PlugInControlDialog plugInControlDialog;
        public static ConfigDialog configDialog;
    }
}

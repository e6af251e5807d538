/*
 * A form that adds no controls or members of its own to Form.
 */
using System.Windows.Forms;

namespace USBCNC
{
	public class PlugInControlDialog : Form
	{
	}
}

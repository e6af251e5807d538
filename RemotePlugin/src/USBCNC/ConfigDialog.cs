using System.Drawing;
using System.Windows.Forms;

namespace USBCNC
{
	/// <summary>
	/// The plug-in's about box; it registers itself in MG when made and shows the version.
	/// </summary>
	public class ConfigDialog : Form
	{
		public Label label9 = new Label { Location = new Point(120, 40), AutoSize = true };

		public ConfigDialog()
		{
			Text = "UCR201 configuration";
			ClientSize = new Size(300, 100);
			Controls.Add(new Label { Text = "UCR201 plug-in", Location = new Point(20, 15), AutoSize = true });
			Controls.Add(new Label { Text = "Version:", Location = new Point(20, 40), AutoSize = true });
			Controls.Add(label9);
			MG.configDialog = this;
			Module1.Ver();
		}
	}
}

/*
 * Builds the receiver dialog in code, hooks each settings control to a Module1 handler and runs
 * Module1.TimerRutin every 100 ms from construction on. After OnHandleCreated registers the window
 * for device notifications, each WM_DEVICECHANGE only raises Module1.DeviceChanged.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace USBCNC
{
	/// <summary>
	/// The receiver's dialog: link status, signal level, radio channel and region, and the macros of
	/// the remote's F1–F5 keys.
	/// </summary>
	public class XYZDemoDialog : Form
	{
		// WM_DEVICECHANGE, and the filter that asks for every device interface class.
		private const int WM_DEVICECHANGE = 0x219;

		public Label UCRstate = new Label { Location = new Point(12, 12), Size = new Size(380, 20) };
		public PictureBox pictureBox1 = new PictureBox { Location = new Point(12, 40), Size = new Size(20, 20), BackColor = Color.LightGray };
		/// <summary>
		/// ProgressBar.Value throws ArgumentOutOfRangeException outside 0–500, so any level put
		/// into it must be kept in that range.
		/// </summary>
		public ProgressBar progressBar1 = new ProgressBar { Location = new Point(40, 40), Size = new Size(352, 20), Maximum = 500 };
		/// <summary>
		/// Starts disabled, and nothing in this class enables it.
		/// </summary>
		public GroupBox groupBox1 = new GroupBox { Text = "Settings", Location = new Point(12, 70), Size = new Size(380, 220), Enabled = false };
		/// <summary>
		/// Holds Channel 1 to Channel 8 at indexes 0–7; piPostInitControl sets SelectedIndex
		/// straight from RFCH, so a saved value outside -1..7 throws.
		/// </summary>
		public ComboBox comboBox4 = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(120, 20), Width = 120 };
		/// <summary>
		/// Index 0 is Europe and 1 is USA, so RFRegion must be -1, 0 or 1.
		/// </summary>
		public ComboBox comboBox6 = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(120, 50), Width = 120 };
		public TextBox textBox1 = new TextBox();
		public TextBox textBox2 = new TextBox();
		public TextBox textBox3 = new TextBox();
		public TextBox textBox4 = new TextBox();
		public TextBox textBox5 = new TextBox();
		public SerialPort serialPort1 = new SerialPort { BaudRate = 115200, ReadTimeout = 200, WriteTimeout = 200 };
		public bool deviceAttached;
		/// <summary>
		/// A Windows Forms timer ticks on the UI thread, so TimerRutin never overlaps the control
		/// handlers or WndProc.
		/// </summary>
		private Timer timer1 = new Timer { Interval = 100 };

		public XYZDemoDialog()
		{
			Text = "UCR201 Wireless CNC remote control";
			ClientSize = new Size(404, 302);
			for (int channel = 1; channel <= 8; channel++)
			{
				comboBox4.Items.Add("Channel " + channel);
			}
			comboBox6.Items.Add("Europe");
			comboBox6.Items.Add("USA");
			groupBox1.Controls.Add(new Label { Text = "RF channel", Location = new Point(10, 23), AutoSize = true });
			groupBox1.Controls.Add(new Label { Text = "Region", Location = new Point(10, 53), AutoSize = true });
			groupBox1.Controls.Add(comboBox4);
			groupBox1.Controls.Add(comboBox6);
			TextBox[] macros = { textBox1, textBox2, textBox3, textBox4, textBox5 };
			for (int key = 0; key < macros.Length; key++)
			{
				// The label sits 3 px below its box to line up with the text: F5 (key 4) has its
				// label at y 187 and its box at y 184.
				groupBox1.Controls.Add(new Label { Text = "F" + (key + 1) + " macro", Location = new Point(10, 83 + 26 * key), AutoSize = true });
				macros[key].Location = new Point(120, 80 + 26 * key);
				groupBox1.Controls.Add(macros[key]);
			}
			Controls.Add(UCRstate);
			Controls.Add(pictureBox1);
			Controls.Add(progressBar1);
			Controls.Add(groupBox1);
			comboBox4.SelectedIndexChanged += (sender, e) => Module1.Combo4Click();
			comboBox6.SelectedIndexChanged += (sender, e) => Module1.Combo6Click();
			textBox1.TextChanged += (sender, e) => Module1.F1num();
			textBox2.TextChanged += (sender, e) => Module1.F2num();
			textBox3.TextChanged += (sender, e) => Module1.F3num();
			textBox4.TextChanged += (sender, e) => Module1.F4num();
			textBox5.TextChanged += (sender, e) => Module1.F5num();
			timer1.Tick += (sender, e) => Module1.TimerRutin();
			// The timer starts before the form is shown, so TimerRutin also runs while the dialog
			// is hidden.
			timer1.Start();
		}

		protected unsafe override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			// DEV_BROADCAST_DEVICEINTERFACE: size, type 5 (device interface), reserved, class, name.
			int* filter = stackalloc int[8];
			filter[0] = 32;
			filter[1] = 5;
			Module1.RegisterDeviceNotificationUM((void*)Handle, filter, 4u);
		}

		protected override void WndProc(ref Message m)
		{
			if (m.Msg == WM_DEVICECHANGE)
			{
				Module1.DeviceChanged = true;
			}
			base.WndProc(ref m);
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// The dialog is made once at start; closing it only hides it.
			if (e.CloseReason == CloseReason.UserClosing)
			{
				// Other close reasons, such as Windows shutting down or Application.Exit, are not
				// cancelled and do close the form.
				e.Cancel = true;
				Hide();
			}
			base.OnFormClosing(e);
		}
	}
}

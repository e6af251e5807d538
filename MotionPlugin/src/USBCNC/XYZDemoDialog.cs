/*
 * Builds a settings form whose controls sit in one column of rows beside their labels. Field
 * initializers create and place each control, so the constructor only adds the labels, adds the
 * controls and wires their change events. The encoder pin and port boxes, the reverse checkbox and
 * the PPR box all call Module1.EncPortPin. The prescaler box calls IndexChange, and the three DRO
 * boxes call OemDroChange with 0, 1 and 4. A user close hides the form instead of closing it, so
 * the same form can be shown again.
 */
using System.Drawing;
using System.Windows.Forms;

namespace USBCNC
{
    /// <summary>
    /// The motion controller's settings: the encoder's A and B pin and port, its direction and
    /// pulses per revolution, the index prescaler, and the user DROs for the analog channels.
    /// </summary>
    public class XYZDemoDialog : Form
    {
        /// <summary>
        /// These initial selections, and the initial texts below, are set before the constructor
        /// attaches its handlers, so building the form calls none of the Module1 handlers.
        /// </summary>
        public ComboBox comboBox2 = PinBox(new[] { "None", "Pin 1", "Pin 2", "Pin 3", "Pin 4", "Pin 5" }, 0);
        public ComboBox comboBox3 = PinBox(new[] { "None", "Pin 1", "Pin 2", "Pin 3", "Pin 4", "Pin 5" }, 1);
        public ComboBox comboBox4 = PinBox(new[] { "None", "Port 1", "Port 2" }, 2);
        public ComboBox comboBox5 = PinBox(new[] { "None", "Port 1", "Port 2" }, 3);
        public CheckBox checkBox5 = new CheckBox { Text = "Reverse direction", Location = new Point(160, 130), AutoSize = true };
        public TextBox textBox2 = Box(4, "1");
        public TextBox textBox1 = Box(5, "1");
        public TextBox textBox4 = Box(6, "");
        public TextBox textBox3 = Box(7, "");
        public TextBox textBox6 = Box(8, "");

        public XYZDemoDialog()
        {
            Text = "Ethernet motion controller";
            ClientSize = new Size(340, 320);
            // Label i goes beside the control placed with Row(i), moved 3 pixels down to line up
            // with the box text.
            string[] labels = { "Encoder A pin", "Encoder B pin", "Encoder A port", "Encoder B port", "Encoder PPR", "Index prescaler", "Analog in 1 DRO", "Analog in 2 DRO", "Analog out 1 DRO" };
            for (int row = 0; row < labels.Length; row++)
            {
                Controls.Add(new Label { Text = labels[row], Location = new Point(12, Row(row) + 3), AutoSize = true });
            }
            Controls.AddRange(new Control[] { comboBox2, comboBox3, comboBox4, comboBox5, checkBox5, textBox2, textBox1, textBox4, textBox3, textBox6 });
            comboBox2.SelectedIndexChanged += (sender, e) => Module1.EncPortPin();
            comboBox3.SelectedIndexChanged += (sender, e) => Module1.EncPortPin();
            comboBox4.SelectedIndexChanged += (sender, e) => Module1.EncPortPin();
            comboBox5.SelectedIndexChanged += (sender, e) => Module1.EncPortPin();
            checkBox5.CheckedChanged += (sender, e) => Module1.EncPortPin();
            textBox2.TextChanged += (sender, e) => Module1.EncPortPin();
            textBox1.TextChanged += (sender, e) => Module1.IndexChange();
            textBox4.TextChanged += (sender, e) => Module1.OemDroChange(0);
            textBox3.TextChanged += (sender, e) => Module1.OemDroChange(1);
            textBox6.TextChanged += (sender, e) => Module1.OemDroChange(4);
        }

        /// <summary>
        /// Rows are 30 pixels apart, with one extra 30-pixel gap after row 3. Row(3) is 102 and
        /// Row(4) is 162, which leaves the space where checkBox5 sits at 130.
        /// </summary>
        private static int Row(int row) => 12 + 30 * row + (row > 3 ? 30 : 0);

        private static ComboBox PinBox(string[] items, int row)
        {
            ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(160, Row(row)), Width = 150 };
            box.Items.AddRange(items);
            box.SelectedIndex = 0;
            return box;
        }

        private static TextBox Box(int row, string text) => new TextBox { Location = new Point(160, Row(row)), Width = 150, Text = text };

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The dialog is made once at start; closing it only hides it.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Other close reasons, such as the application exiting, are not cancelled, and the
                // form closes normally.
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }

    public class ConfigDialog : Form
    {
    }

    public class PlugInControlDialog : Form
    {
    }
}

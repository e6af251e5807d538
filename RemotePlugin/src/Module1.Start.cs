using System;
using System.Runtime.InteropServices;
using USBCNC;

internal partial class Module1
{
	internal static int RFRegion;
	internal static int RFCH;
	internal static bool PLoad;
	internal unsafe static sbyte* ProfileName;
	internal static int LCDido;
	internal static int LEDfeny;
	internal static int Tizedes;
	internal static bool THCEmulation;
	internal static int MPGEnableButton;
	internal static int F1Macro;
	internal static int F2Macro;
	internal static int F3Macro;
	internal static int F4Macro;
	internal static int F5Macro;
	internal static bool Waot;
	internal static int MPGmode;
	internal static bool UpdateBusy;
	internal static bool DeviceChanged;
	internal static int USBState;
	internal static int OpenCounter;
	internal static bool Elindult;
	internal static int menuStart;
	internal static int RFant;
	internal static bool RFconnect;

	/// <summary>
	/// Handed in by the host before start-up: gives the first of Count menu ids reserved for this
	/// plug-in.
	/// </summary>
	internal static Func<int, int> GetMenuRange;

	/// <summary>
	/// Keeps the profile path and loads the settings that piStopPlug writes, under the same entry
	/// names, from the "UCR201" section.
	/// </summary>
	internal unsafe static void piSetProName(sbyte* name)
	{
		ProfileName = (sbyte*)Marshal.StringToHGlobalAnsi(new string(name));
		XMLNetProfile xMLNetProfile = new XMLNetProfile(new string(ProfileName), "UCR201", true);
		if (xMLNetProfile.Load())
		{
			LCDido = xMLNetProfile.ReadInt("PowerTime");
			LEDfeny = xMLNetProfile.ReadInt("BackgroundBrightness");
			Tizedes = xMLNetProfile.ReadInt("NumberOfDecimalPlace");
			RFCH = xMLNetProfile.ReadInt("RFChannel");
			RFRegion = xMLNetProfile.ReadInt("Region");
			THCEmulation = xMLNetProfile.ReadBool("THCEmulation");
			MPGEnableButton = xMLNetProfile.ReadInt("MPGEnableButton");
			F1Macro = xMLNetProfile.ReadInt("F1Macro");
			F2Macro = xMLNetProfile.ReadInt("F2Macro");
			F3Macro = xMLNetProfile.ReadInt("F3Macro");
			F4Macro = xMLNetProfile.ReadInt("F4Macro");
			F5Macro = xMLNetProfile.ReadInt("F5Macro");
			Waot = xMLNetProfile.ReadBool("Waot");
			MPGmode = xMLNetProfile.ReadInt("MPFmode");
		}
	}

	/// <summary>
	/// Makes the dialog and fills it from the settings; the controls' handlers run as they are
	/// filled, so Elindult is set last and the warnings only show for a user's choice.
	/// </summary>
	internal static void piPostInitControl()
	{
		XYZDemoDialog dialog = new XYZDemoDialog();
		MG.xyzDemoDialog = dialog;
		dialog.comboBox4.SelectedIndex = RFCH;
		dialog.comboBox6.SelectedIndex = RFRegion;
		dialog.textBox1.Text = F1Macro.ToString();
		dialog.textBox2.Text = F2Macro.ToString();
		dialog.textBox3.Text = F3Macro.ToString();
		dialog.textBox4.Text = F4Macro.ToString();
		dialog.textBox5.Text = F5Macro.ToString();
		menuStart = GetMenuRange(1);
		Elindult = true;
	}
}

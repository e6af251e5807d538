/*
 * Static plugin callbacks and helpers for a UCR201 wireless remote receiver, sharing state through
 * static fields and the dialogs held in MG. piUpdate runs a two-state connection machine, and
 * TimerRutin mirrors its USBState and the RFant signal value onto the dialog. The channel and
 * region combo handlers store RFCH and RFRegion and raise PLoad, which asks piUpdate to resend the
 * settings through DisplaySetting once Elindult is set. The F-key text box handlers parse numbers
 * into the macro fields, and piStopPlug writes these values to an XML profile.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using USBCNC;

internal partial class Module1
{
	/// <summary>
	/// Win32 SetupAPI and user32 imports declared with raw pointers, so callers need an unsafe
	/// context; a list returned by SetupDiGetClassDevs is released with
	/// SetupDiDestroyDeviceInfoList.
	/// </summary>
	[DllImport("setupapi.dll", EntryPoint = "SetupDiOpenDevRegKey", CharSet = CharSet.Ansi)]
	public unsafe static extern HKEY__* SetupDiOpenDevRegKeyUM(void* DeviceInfoSet, 
		_SP_DEVINFO_DATA* DeviceInfoData, 
		uint Scope, 
		uint HwProfile, 
		uint KeyType, 
		uint samDesired);

	[DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryProperty", CharSet = CharSet.Ansi)]
	public unsafe static extern int SetupDiGetDeviceRegistryPropertyUM(void* DeviceInfoSet, 
		_SP_DEVINFO_DATA* DeviceInfoData, 
		uint Property, 
		uint* PropertyRegDataType, 
		byte* PropertyBuffer, 
		uint PropertyBufferSize, 
		uint* RequiredSize);

	[DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList", CharSet = CharSet.Ansi)]
	public unsafe static extern int SetupDiDestroyDeviceInfoListUM(void* DeviceInfoSet);

	[DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo", CharSet = CharSet.Ansi)]
	public unsafe static extern int SetupDiEnumDeviceInfoUM(void* DeviceInfoSet, uint MemberIndex, _SP_DEVINFO_DATA* DeviceInfoData);

	[DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevs", CharSet = CharSet.Ansi)]
	public unsafe static extern void* SetupDiGetClassDevsUM(_GUID* ClassGuid, sbyte* Enumerator, HWND__* hwndParent, uint Flags);

	[DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = CharSet.Ansi)]
	public unsafe static extern void* RegisterDeviceNotificationUM(void* hRecipient, void* NotificationFilter, uint Flags);

	/// <summary>
	/// Sends the radio channel to the receiver: region 0 sends RFCH as is, and any other region
	/// adds 8. For example, RFCH 3 with region 1 sends 11. It clears PLoad and returns false in
	/// every case.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool DisplaySetting()
	{
		if (RFRegion == 0)
		{
			UCR201Settings((byte)RFCH);
		}
		else
		{
			UCR201Settings((byte)(RFCH + 8));
		}
		PLoad = false;
		return false;
	}

	/// <summary>
	/// Extracts byte N of Num, where 0 is the lowest byte; any N outside 0..3 yields 255. For
	/// example, GetB(0x12345678, 2) gives 0x34.
	/// </summary>
	internal static byte GetB(uint Num, int N)
	{
		byte result;
		if (N == 3)
		{
			result = (byte)(Num >> 24);
		}
		else
		{
			if (N == 2)
			{
				result = (byte)(Num >> 16);
			}
			else
			{
				if (N == 1)
				{
					result = (byte)(Num >> 8);
				}
				else
				{
					result = (byte)(N == 0 ? Num : 255u);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Maps an ASCII character code to a digit code: '0'..'9' give 0..9, '.' and ',' both give 10,
	/// '-' gives 11, '%' gives 12, and every other character gives 15.
	/// </summary>
	internal static uint GetNum(sbyte C)
	{
		uint result;
		if (C == 48)
		{
			result = 0u;
		}
		else
		{
			if (C == 49)
			{
				result = 1u;
			}
			else
			{
				if (C == 50)
				{
					result = 2u;
				}
				else
				{
					if (C == 51)
					{
						result = 3u;
					}
					else
					{
						if (C == 52)
						{
							result = 4u;
						}
						else
						{
							if (C == 53)
							{
								result = 5u;
							}
							else
							{
								if (C == 54)
								{
									result = 6u;
								}
								else
								{
									if (C == 55)
									{
										result = 7u;
									}
									else
									{
										if (C == 56)
										{
											result = 8u;
										}
										else
										{
											if (C == 57)
											{
												result = 9u;
											}
											else
											{
												if (C == 46 || C == 44)
												{
													result = 10u;
												}
												else
												{
													if (C == 45)
													{
														result = 11u;
													}
													else
													{
														if (C == 37)
														{
															result = 12u;
														}
														else
														{
															result = 15u;
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Copies Lenght bytes from unmanaged memory into a managed array before writing them to the
	/// serial port. Nothing is sent unless a device is attached and the port is open; a Lenght of 0
	/// writes an empty buffer.
	/// </summary>
	internal unsafe static void WriteSerialPort(byte* Data, int Lenght)
	{
		if (MG.xyzDemoDialog.deviceAttached && MG.xyzDemoDialog.serialPort1.IsOpen)
		{
			byte[] buffer = new byte[Lenght];
			int index = 0;
			if (0 < Lenght)
			{
				do
				{
					buffer[index] = Data[index];
					index++;
				}
				while (index < Lenght);
			}
			MG.xyzDemoDialog.serialPort1.Write(buffer, 0, Lenght);
		}
	}

	internal static void piConfig()
	{
		// The newly created ConfigDialog is hidden and not kept; the dialog actually shown is the
		// shared MG.configDialog.
		new ConfigDialog().Visible = false;
		MG.configDialog.Visible = true;
	}

	internal unsafe static void piStopPlug()
	{
		// Settings are written only when the profile named by ProfileName loads successfully, and
		// Save persists them.
		XMLNetProfile profile = new XMLNetProfile(new string(ProfileName), "UCR201", true);
		if (profile.Load())
		{
			profile.WriteInt("PowerTime", LCDido);
			profile.WriteInt("BackgroundBrightness", LEDfeny);
			profile.WriteInt("NumberOfDecimalPlace", Tizedes);
			profile.WriteInt("RFChannel", RFCH);
			profile.WriteInt("Region", RFRegion);
			profile.WriteBool("THCEmulation", THCEmulation);
			profile.WriteInt("MPGEnableButton", MPGEnableButton);
			profile.WriteInt("F1Macro", F1Macro);
			profile.WriteInt("F2Macro", F1Macro);
			profile.WriteInt("F3Macro", F1Macro);
			profile.WriteInt("F4Macro", F1Macro);
			profile.WriteInt("F5Macro", F1Macro);
			profile.WriteBool("Waot", Waot);
			profile.WriteInt("MPFmode", MPGmode);
			profile.WriteInt("F1Macro", F1Macro);
			profile.WriteInt("F2Macro", F2Macro);
			profile.WriteInt("F3Macro", F3Macro);
			profile.WriteInt("F4Macro", F4Macro);
			profile.WriteInt("F5Macro", F5Macro);
			profile.Save();
		}
	}

	internal static void piUpdate()
	{
		if (!UpdateBusy)
		{
			// UpdateBusy is a reentrancy guard; a call that arrives while an update is still
			// running returns at once. The flag is reset only at the end of this block.
			UpdateBusy = true;
			if (DeviceChanged)
			{
				// A device change restarts the state machine from the not-connected state with a
				// fresh tick count.
				DeviceChanged = false;
				USBState = 0;
				OpenCounter = 0;
			}
			switch (USBState)
			{
			// The receiver-not-connected state counts update ticks. On tick 10 it sends the
			// settings, and on tick 12 it opens the receiver; when that fails (UCR201Open returns
			// true) it closes it and restarts the count. From tick 14 on, the display status decides
			// whether to go to state 1 or start over.
			case 0:
				OpenCounter++;
				if (OpenCounter == 10)
				{
					DisplaySetting();
				}
				else
				{
					if (OpenCounter == 12)
					{
						if (UCR201Open())
						{
							// Closing before restarting the count releases whatever the failed
							// open left behind before the next attempt on tick 12.
							UCR201Close();
							USBState = 0;
							OpenCounter = 0;
						}
					}
					else
					{
						if (OpenCounter >= 14)
						{
							if (GetDisplayStatus())
							{
								USBState = 0;
								OpenCounter = 0;
							}
							else
							{
								USBState = 1;
								OpenCounter = 0;
							}
						}
					}
				}
				break;
			// In the connected state, settings changed through the combo boxes are resent once
			// Elindult is set. A true GetDisplayStatus result drops the machine back to state 0.
			case 1:
				if (PLoad && Elindult)
				{
					DisplaySetting();
					PLoad = false;
				}
				if (GetDisplayStatus())
				{
					USBState = 0;
					OpenCounter = 0;
				}
				break;
			}
			UpdateBusy = false;
		}
	}

	internal static void piNotify(int id)
	{
		// Only the menuStart entry is handled, and it shows the main dialog; other ids are
		// ignored.
		if (id == menuStart)
		{
			MG.xyzDemoDialog.Visible = true;
		}
	}

	/// <summary>
	/// The dwell, reset, jog, purge, probe and home callbacks have empty bodies, so these events do
	/// nothing here.
	/// </summary>
	internal static void piDoDwell(double time)
	{
	}

	internal static void piReset()
	{
	}

	internal static void piJogOn(short axis, short dir, double speed)
	{
	}

	internal static void piJogOff(short axis)
	{
	}

	internal static void piPurge(short flags)
	{
	}

	internal static void piProbe()
	{
	}

	internal static void piHome(short axis)
	{
	}

	internal static void Ver()
	{
		// Builds the version text "1.001" from single characters and shows it in the config
		// dialog.
		string label = '1'.ToString() + "." + '0'.ToString() + '0'.ToString() + '1'.ToString();
		MG.configDialog.label9.Text = label;
	}

	internal static void Combo4Click()
	{
		// SelectedIndex is -1 when nothing is selected, so the channel is clamped to 0..7.
		// Combined with the +8 region offset in DisplaySetting, this keeps the sent value within
		// 0..15.
		RFCH = MG.xyzDemoDialog.comboBox4.SelectedIndex;
		if (RFCH > 7)
		{
			RFCH = 7;
		}
		else
		{
			if (RFCH < 0)
			{
				RFCH = 0;
			}
		}
		// PLoad marks the settings as pending; piUpdate sends them in state 1 once Elindult is
		// set.
		PLoad = true;
		if (Elindult)
		{
			MessageBox.Show("Warning!\n\nSelect the region of your current location only.\nSelecting the wrong location may cause interference\nproblems with other nearby radio devices.", "UCR201 Wireless CNC remote control", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}
	}

	internal static void Combo6Click()
	{
		// The region is clamped to 0 or 1, since DisplaySetting distinguishes only region 0 from
		// any other value.
		RFRegion = MG.xyzDemoDialog.comboBox6.SelectedIndex;
		if (RFRegion < 0)
		{
			RFRegion = 0;
		}
		else
		{
			if (RFRegion > 1)
			{
				RFRegion = 1;
			}
		}
		PLoad = true;
		if (Elindult)
		{
			MessageBox.Show("Warning!\n\nSelect the region of your current location only.\nSelecting the wrong location may cause interference\nproblems with other nearby radio devices.", "UCR201 Wireless CNC remote control", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}
	}

	internal static void TimerRutin()
	{
		// Runs on a UI timer, rendering the connection state. State 0 shows no receiver, while
		// state 1 splits on RFconnect into receiver-only and receiver-plus-remote. Any other
		// USBState leaves the dialog unchanged.
		switch (USBState)
		{
		case 0:
		{
			MG.xyzDemoDialog.UCRstate.Text = "UCR201 status: Receiver not connected";
			MG.xyzDemoDialog.groupBox1.Enabled = false;
			MG.xyzDemoDialog.pictureBox1.BackColor = Color.LightGray;
			// RFant is reset to 500 whenever no remote link is shown, so a stale signal value is
			// not displayed.
			RFant = 500;
			MG.xyzDemoDialog.progressBar1.Value = 0;
			MG.xyzDemoDialog.progressBar1.ForeColor = Color.LimeGreen;
			break;
		}
		case 1:
			if (!RFconnect)
			{
				MG.xyzDemoDialog.UCRstate.Text = "UCR201 status: Receiver connected";
				MG.xyzDemoDialog.groupBox1.Enabled = true;
				RFant = 500;
				MG.xyzDemoDialog.progressBar1.Value = 0;
				MG.xyzDemoDialog.progressBar1.ForeColor = Color.LimeGreen;
				MG.xyzDemoDialog.pictureBox1.BackColor = Color.LightGray;
			}
			else
			{
				MG.xyzDemoDialog.UCRstate.Text = "UCR201 status: Receiver and remote control connected";
				MG.xyzDemoDialog.groupBox1.Enabled = true;
				MG.xyzDemoDialog.progressBar1.Value = RFant;
				// Signal values below 500 colour the bar red, and 500 or more colour it green.
				if (RFant < 500)
				{
					MG.xyzDemoDialog.progressBar1.ForeColor = Color.Red;
				}
				else
				{
					MG.xyzDemoDialog.progressBar1.ForeColor = Color.LimeGreen;
				}
				MG.xyzDemoDialog.pictureBox1.BackColor = Color.LimeGreen;
			}
			break;
		}
	}

	internal static void F1num()
	{
		if (MG.xyzDemoDialog != null)
		{
			XYZDemoDialog xyzDemoDialog = MG.xyzDemoDialog;
			// The pattern accepts only digits and also matches empty text. On a mismatch, only the
			// last character is removed, on the assumption that it was the one just typed.
			if (!Regex.IsMatch(xyzDemoDialog.textBox1.Text, "^[0-9]*$"))
			{
				MessageBox.Show("Please enter only numbers.");
				xyzDemoDialog.textBox1.Text = xyzDemoDialog.textBox1.Text.Remove(xyzDemoDialog.textBox1.Text.Length - 1);
			}
			if (xyzDemoDialog.textBox1.Text != "")
			{
				int macro;
				// TryParse leaves macro at 0 when the digits exceed the int range, for example
				// 99999999999, so F1Macro becomes 0.
				int.TryParse(xyzDemoDialog.textBox1.Text, out macro);
				F1Macro = macro;
			}
			else
			{
				// An emptied box is refilled with "0" so the text and F1Macro stay in agreement.
				xyzDemoDialog.textBox1.Text = "0";
				F1Macro = 0;
			}
		}
	}

	/// <summary>
	/// Same validation and parsing as F1num, applied to textBox2 and F2Macro.
	/// </summary>
	internal static void F2num()
	{
		if (MG.xyzDemoDialog != null)
		{
			XYZDemoDialog xyzDemoDialog = MG.xyzDemoDialog;
			if (!Regex.IsMatch(xyzDemoDialog.textBox2.Text, "^[0-9]*$"))
			{
				MessageBox.Show("Please enter only numbers.");
				xyzDemoDialog.textBox2.Text = xyzDemoDialog.textBox2.Text.Remove(xyzDemoDialog.textBox2.Text.Length - 1);
			}
			if (xyzDemoDialog.textBox2.Text != "")
			{
				int macro;
				int.TryParse(xyzDemoDialog.textBox2.Text, out macro);
				F2Macro = macro;
			}
			else
			{
				xyzDemoDialog.textBox2.Text = "0";
				F2Macro = 0;
			}
		}
	}

	/// <summary>
	/// Same validation and parsing as F1num, applied to textBox3 and F3Macro.
	/// </summary>
	internal static void F3num()
	{
		if (MG.xyzDemoDialog != null)
		{
			XYZDemoDialog xyzDemoDialog = MG.xyzDemoDialog;
			if (!Regex.IsMatch(xyzDemoDialog.textBox3.Text, "^[0-9]*$"))
			{
				MessageBox.Show("Please enter only numbers.");
				xyzDemoDialog.textBox3.Text = xyzDemoDialog.textBox3.Text.Remove(xyzDemoDialog.textBox3.Text.Length - 1);
			}
			if (xyzDemoDialog.textBox3.Text != "")
			{
				int macro;
				int.TryParse(xyzDemoDialog.textBox3.Text, out macro);
				F3Macro = macro;
			}
			else
			{
				xyzDemoDialog.textBox3.Text = "0";
				F3Macro = 0;
			}
		}
	}

	/// <summary>
	/// Same validation and parsing as F1num, applied to textBox4 and F4Macro.
	/// </summary>
	internal static void F4num()
	{
		if (MG.xyzDemoDialog != null)
		{
			XYZDemoDialog xyzDemoDialog = MG.xyzDemoDialog;
			if (!Regex.IsMatch(xyzDemoDialog.textBox4.Text, "^[0-9]*$"))
			{
				MessageBox.Show("Please enter only numbers.");
				xyzDemoDialog.textBox4.Text = xyzDemoDialog.textBox4.Text.Remove(xyzDemoDialog.textBox4.Text.Length - 1);
			}
			if (xyzDemoDialog.textBox4.Text != "")
			{
				int macro;
				int.TryParse(xyzDemoDialog.textBox4.Text, out macro);
				F4Macro = macro;
			}
			else
			{
				xyzDemoDialog.textBox4.Text = "0";
				F4Macro = 0;
			}
		}
	}

	/// <summary>
	/// Same validation and parsing as F1num, applied to textBox5 and F5Macro; an empty box is reset
	/// to "0" and F5Macro to 0.
	/// </summary>
	internal static void F5num()
	{
		if (MG.xyzDemoDialog != null)
		{
			XYZDemoDialog xyzDemoDialog = MG.xyzDemoDialog;
			if (!Regex.IsMatch(xyzDemoDialog.textBox5.Text, "^[0-9]*$"))
			{
				MessageBox.Show("Please enter only numbers.");
				xyzDemoDialog.textBox5.Text = xyzDemoDialog.textBox5.Text.Remove(xyzDemoDialog.textBox5.Text.Length - 1);
			}
			if (xyzDemoDialog.textBox5.Text != "")
			{
				int macro;
				int.TryParse(xyzDemoDialog.textBox5.Text, out macro);
				F5Macro = macro;
			}
			else
			{
				xyzDemoDialog.textBox5.Text = "0";
				F5Macro = 0;
			}
		}
	}
}

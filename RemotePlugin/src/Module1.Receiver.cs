using System;
using System.IO;
using System.Runtime.InteropServices;
using USBCNC;

internal partial class Module1
{
	// The receiver's serial frames: 0x55, a command byte, its data and a sum of all bytes before
	// it. The receiver answers a status poll with 0x55, 0x02, remote connected, signal level high
	// and low byte, and the sum.
	internal const byte FrameStart = 0x55;
	internal const byte SettingsCommand = 0x01;
	internal const byte StatusCommand = 0x02;

	/// <summary>
	/// Finds the receiver among the present serial ports (its friendly name names it, with the port
	/// in parentheses) and opens it. Returns true when it could NOT open the receiver.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool UCR201Open()
	{
		UCR201Close();
		string portName = null;
		// The class of serial and parallel ports; 2 asks for present devices only.
		_GUID ports = new _GUID { Data1 = 0x4D36E978u, Data2 = 0xE325, Data3 = 0x11CE };
		byte[] tail = { 0xBF, 0xC1, 0x08, 0x00, 0x2B, 0xE1, 0x03, 0x18 };
		for (int i = 0; i < 8; i++)
		{
			ports.Data4[i] = tail[i];
		}
		void* deviceInfoSet = SetupDiGetClassDevsUM(&ports, null, null, 2u);
		if (deviceInfoSet == null || deviceInfoSet == (void*)(-1))
		{
			return true;
		}
		_SP_DEVINFO_DATA deviceInfo = new _SP_DEVINFO_DATA { cbSize = (uint)sizeof(_SP_DEVINFO_DATA) };
		byte* friendlyName = stackalloc byte[256];
		for (uint index = 0; portName == null && SetupDiEnumDeviceInfoUM(deviceInfoSet, index, &deviceInfo) != 0; index++)
		{
			uint type, size;
			// 12 is the device's friendly name.
			if (SetupDiGetDeviceRegistryPropertyUM(deviceInfoSet, &deviceInfo, 12u, &type, friendlyName, 256u, &size) != 0)
			{
				string name = new string((sbyte*)friendlyName);
				int open = name.LastIndexOf('(');
				int close = name.LastIndexOf(')');
				if (name.Contains("UCR201") && open >= 0 && close > open)
				{
					portName = name.Substring(open + 1, close - open - 1);
				}
			}
		}
		SetupDiDestroyDeviceInfoListUM(deviceInfoSet);
		if (portName == null)
		{
			return true;
		}
		try
		{
			MG.xyzDemoDialog.serialPort1.PortName = portName;
			MG.xyzDemoDialog.serialPort1.Open();
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
		{
			return true;
		}
		MG.xyzDemoDialog.deviceAttached = true;
		return false;
	}

	internal static void UCR201Close()
	{
		MG.xyzDemoDialog.deviceAttached = false;
		try
		{
			MG.xyzDemoDialog.serialPort1.Close();
		}
		catch (IOException)
		{
		}
	}

	/// <summary>
	/// Sends the settings frame: the channel and region byte, then the display settings.
	/// </summary>
	internal unsafe static void UCR201Settings(byte setting)
	{
		byte* frame = stackalloc byte[7];
		frame[0] = FrameStart;
		frame[1] = SettingsCommand;
		frame[2] = setting;
		frame[3] = (byte)LCDido;
		frame[4] = (byte)LEDfeny;
		frame[5] = (byte)Tizedes;
		frame[6] = FrameSum(frame, 6);
		WriteSerialPort(frame, 7);
	}

	/// <summary>
	/// Polls the receiver and reads its answer into RFconnect and RFant (0..500). Returns true when
	/// no valid answer came.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool GetDisplayStatus()
	{
		if (!MG.xyzDemoDialog.deviceAttached || !MG.xyzDemoDialog.serialPort1.IsOpen)
		{
			return true;
		}
		byte* poll = stackalloc byte[3];
		poll[0] = FrameStart;
		poll[1] = StatusCommand;
		poll[2] = FrameSum(poll, 2);
		byte[] answer = new byte[6];
		try
		{
			MG.xyzDemoDialog.serialPort1.DiscardInBuffer();
			WriteSerialPort(poll, 3);
			for (int count = 0; count < answer.Length; )
			{
				count += MG.xyzDemoDialog.serialPort1.Read(answer, count, answer.Length - count);
			}
		}
		catch (Exception ex) when (ex is TimeoutException || ex is IOException || ex is InvalidOperationException)
		{
			// A receiver that stopped answering is closed, so nothing is written to it until
			// piUpdate opens it again.
			UCR201Close();
			return true;
		}
		fixed (byte* received = answer)
		{
			if (received[0] != FrameStart || received[1] != StatusCommand || received[5] != FrameSum(received, 5))
			{
				return true;
			}
		}
		RFconnect = answer[2] != 0;
		RFant = Math.Min(500, answer[3] << 8 | answer[4]);
		return false;
	}

	internal unsafe static byte FrameSum(byte* frame, int length)
	{
		byte sum = 0;
		for (int i = 0; i < length; i++)
		{
			sum += frame[i];
		}
		return sum;
	}
}

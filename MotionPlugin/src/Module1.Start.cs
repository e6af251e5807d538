using System;
using System.Net;
using System.Runtime.InteropServices;
using USBCNC;

// Start and stop of the motion plug-in, and the state it shares with the host and the controller.
internal partial class Module1
{
    internal unsafe static TrajBuffer* Engine;
    internal unsafe static void* MainPlanner;
    internal unsafe static void* write_mutex;

    /// <summary>Handed in by the host before start-up: read and write a user DRO by number.</summary>
    internal static Func<int, double> GetDRO;
    internal static Action<int, double> SetDRO;

    // The link: ETHconnect once the controller answered, FWcheck once its identification code is
    // one CommCheck knows, UC100enable while the controller may be driven.
    internal static bool ETHconnect;
    internal static bool FWcheck;
    internal static bool UC100enable;
    internal static string ETHAddress;
    internal static int ETHPort;
    internal static uint ETHSocket;
    internal static sockaddr ETHTarget;
    internal static System.Timers.Timer UpdateTimer;

    // Requests that MegszRutin carries out, and what runs on the controller.
    internal static bool ParamLoad;
    internal static bool Stop;
    internal static bool Probe;
    internal static bool Indulas;
    internal static bool HomeRun;
    internal static bool injog;
    internal static bool ETHbusy;
    internal static uint HomeAxis;
    internal static double HomeSpeed;
    internal static int DwellTime;
    internal static int DwellStartTime;

    // The controller's free trajectory room, as last reported, and as left for this update.
    internal static int Zbuff;
    internal static int ZbuffT;

    // The last status: input words and the output change words (Be: set, Ki: cleared).
    internal static int INPA;
    internal static int INPB;
    internal static int OUTBe1;
    internal static int OUTBe2;
    internal static int OUTBe3;
    internal static int OUTKi1;
    internal static int OUTKi2;
    internal static int OUTKi3;

    // Axis positions in steps (p16), as integer offsets (offi) and in units (offd).
    internal static int Xp16, Yp16, Zp16, Ap16, Bp16, Cp16;
    internal static int Xoffi, Yoffi, Zoffi, Aoffi, Boffi, Coffi;
    internal static double Xoffd, Yoffd, Zoffd, Aoffd, Boffd, Coffd;

    // The dialog's settings.
    internal static int EncAPin;
    internal static int EncBPin;
    internal static int EncAPort;
    internal static int EncBPort;
    internal static bool EncRevDir;
    internal static int EncPPR = 1;
    internal static int IndexPrescale = 1;
    internal static int UserDROAnIn1;
    internal static int UserDROAnIn2;
    internal static int UserDROAnOut1;

    internal unsafe static void InitControl(void* engine, void* setup, void* planner, void* view)
    {
        Engine = (TrajBuffer*)engine;
        MainPlanner = planner;
    }

    /// <summary>Reads the controller's address and port from the profile's "AXBB" section.</summary>
    internal unsafe static void piSetProName(sbyte* name)
    {
        XMLNetProfile xMLNetProfile = new XMLNetProfile(new string(name), "AXBB", true);
        if (xMLNetProfile.Load())
        {
            ETHAddress = xMLNetProfile.ReadString("IPAddress", "127.0.0.1");
            ETHPort = xMLNetProfile.ReadInt("Port");
        }
    }

    /// <summary>
    /// Makes the write mutex and the dialog, opens the link to the controller and checks its
    /// identification, then starts the timer that calls MyUpdate.
    /// </summary>
    internal unsafe static void piPostInitControl()
    {
        write_mutex = CreateMutexA(null, 0, null);
        MG.xyzDemoDialog = new XYZDemoDialog();
        int code = ETHOpen();
        ETHconnect = code >= 0;
        FWcheck = CommCheck(code) != 0;
        UC100enable = ETHconnect && FWcheck;
        if (!ETHconnect)
        {
            ReportError("Ethernet motion controller not found at " + ETHAddress + ":" + ETHPort + ".");
        }
        else if (!FWcheck)
        {
            ReportError("Ethernet motion controller firmware " + code + " is not supported.");
        }

        ParamLoad = true;
        UpdateTimer = new System.Timers.Timer(10);
        UpdateTimer.Elapsed += (sender, e) => MyUpdate();
        UpdateTimer.Start();
    }

    internal static void piConfig()
    {
        MG.xyzDemoDialog.Visible = true;
    }

    internal static void piStopPlug()
    {
        UpdateTimer?.Stop();
        if (ETHconnect)
        {
            closesocket(ETHSocket);
            WSACleanup();
        }

        ETHconnect = false;
        UC100enable = false;
    }

    /// <summary>
    /// Opens the UDP socket to the controller and asks for its status. Returns the identification
    /// code of its answer, or -1 when there was none.
    /// </summary>
    internal unsafe static int ETHOpen()
    {
        WSAData wsaData;
        sockaddr local = new sockaddr { sa_family = 2 };

        if (ETHAddress == null || !IPAddress.TryParse(ETHAddress, out IPAddress address) || WSAStartup(0x202, &wsaData) != 0)
        {
            return -1;
        }

        ETHSocket = socket(2, 2, 17);
        bind(ETHSocket, &local, sizeof(sockaddr));
        sockaddr target = new sockaddr { sa_family = 2 };
        *(ushort*)target.sa_data = htons((ushort)ETHPort);
        byte[] bytes = address.GetAddressBytes();
        Marshal.Copy(bytes, 0, (IntPtr)(target.sa_data + 2), 4);
        ETHTarget = target;
        ETHout(StatusCommand);
        byte* packet = stackalloc byte[PacketSize];
        int length = ETHReceive(packet, 500);
        if (length != StatusLength)
        {
            closesocket(ETHSocket);
            WSACleanup();
            return -1;
        }

        TakeStatus(packet);
        return packet[6] << 8 | packet[7];
    }

    internal unsafe static void ReportError(string text)
    {
        IntPtr message = Marshal.StringToHGlobalAnsi(text);
        SetMachError((sbyte*)message);
        Marshal.FreeHGlobal(message);
    }
}

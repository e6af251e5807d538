using System;
using System.Runtime.InteropServices;

// The UDP link to the motion controller. A packet, either way: "#-<", a command byte, a
// big-endian packet id, the payload and a big-endian 16-bit sum of all bytes before it; every
// byte but the id is sent encoded with the key stream that the id seeds (SetKey, CodeKi).
internal partial class Module1
{
    internal const int PacketSize = 512;

    // Commands to the controller; the controller answers every packet with a status packet.
    internal const byte StatusCommand = 20;
    internal const byte ParamCommand = 30;
    internal const byte StopCommand = 31;
    internal const byte CoordCommand = 32;
    internal const byte LimitCommand = 33;
    internal const byte AnalogCommand = 34;
    internal const byte JogOnCommand = 40;
    internal const byte JogOffCommand = 41;
    internal const byte HomeCommand = 42;
    internal const byte BlockCommand = 50;

    // The status packet: identification code at 6, six positions at 8, INPA and INPB at 32,
    // OUTBe1..3 and OUTKi1..3 at 36, analog inputs 1 and 2 (high, low byte) at 48, free
    // trajectory room at 52, events at 54.
    internal const int StatusLength = 57;
    internal const byte HomedEvent = 1;
    internal const byte ProbeEvent = 2;

    // Engine's trajectory ring: points of six step positions below +163840, the count of points
    // written at +163840 and of points sent at +163844. Soft limits in units: +163968 (low) and
    // +163976 (high) of each 96-byte axis entry.
    internal const int RingWritten = 163840;
    internal const int RingSent = 163844;
    internal const int PointSize = 24;
    internal const int RingPoints = RingWritten / PointSize;
    internal const int BlockPoints = 8;

    internal static uint CodeKey;
    internal static ushort PacketID;
    internal static ushort SendID;
    internal static int AnalogOut = -1;

    /// <summary>The key stream's next value.</summary>
    internal static byte GetCode()
    {
        CodeKey = CodeKey * 1103515245u + 12345u;
        return (byte)(CodeKey >> 16);
    }

    internal unsafe static void ETHout(byte command)
    {
        ETHSend(command, null, 0);
    }

    /// <summary>
    /// Sends one packet. The key stream is shared, so a packet is encoded under write_mutex.
    /// </summary>
    internal unsafe static void ETHSend(byte command, byte* payload, int length)
    {
        byte* packet = stackalloc byte[length + 8];
        WaitForSingleObject(write_mutex, uint.MaxValue);
        ushort id = ++SendID;

        packet[0] = 35;
        packet[1] = 45;
        packet[2] = 62;
        packet[3] = command;
        packet[4] = (byte)(id >> 8);
        packet[5] = (byte)id;
        Buffer.MemoryCopy(payload, packet + 6, length, length);
        ushort sum = 0;
        for (int index = 0; index < length + 6; index++)
        {
            sum = (ushort)(sum + packet[index]);
        }

        packet[length + 6] = (byte)(sum >> 8);
        packet[length + 7] = (byte)sum;
        SetKey(id);
        for (int index = 0; index < length + 8; index++)
        {
            if (index != 4 && index != 5)
            {
                packet[index] = (byte)(packet[index] + GetCode());
            }
        }

        sockaddr target = ETHTarget;
        sendto(ETHSocket, (sbyte*)packet, length + 8, 0, &target, sizeof(sockaddr));
        ReleaseMutex(write_mutex);
    }

    /// <summary>
    /// Waits up to milliseconds for a packet. Returns its length when it is a good status packet,
    /// 0 for any other packet, and -1 when none came.
    /// </summary>
    internal unsafe static int ETHReceive(byte* packet, int milliseconds)
    {
        fd_set readable = new fd_set { fd_count = 1 };
        timeval timeout = new timeval { tv_sec = milliseconds / 1000, tv_usec = milliseconds % 1000 * 1000 };

        readable.fd_array[0] = ETHSocket;
        if (select(0, &readable, null, null, &timeout) < 1)
        {
            return -1;
        }

        int length = recvfrom(ETHSocket, (sbyte*)packet, PacketSize, 0, null, null);
        if (length < 0)
        {
            return -1;
        }

        return length == StatusLength && CodeKi(packet, length) && packet[3] == StatusCommand ? length : 0;
    }

    /// <summary>
    /// Takes each status answer that came, then acts on a passed dwell, the analog output, and
    /// the parameter and stop requests.
    /// </summary>
    internal unsafe static void MegszRutin()
    {
        if (*(int*)((nint)Engine + 166476) != 0 && (int)GetTickCount() - DwellStartTime >= DwellTime)
        {
            *(int*)((nint)Engine + 166476) = 0;
            DwellTime = 0;
        }

        if (!ETHconnect)
        {
            return;
        }

        byte* packet = stackalloc byte[PacketSize];
        int length;
        while ((length = ETHReceive(packet, 0)) >= 0)
        {
            if (length == StatusLength)
            {
                TakeStatus(packet);
            }
        }

        byte* payload = stackalloc byte[160];
        int analogOut = UserDROAnOut1 != 0 ? (int)GetDRO(UserDROAnOut1) : AnalogOut;
        if (analogOut != AnalogOut)
        {
            AnalogOut = analogOut;
            PutInt(payload, AnalogOut);
            ETHSend(AnalogCommand, payload, 4);
        }

        if (ParamLoad)
        {
            ParamLoad = false;
            int payloadLength = 0;
            for (sbyte axis = 0; axis < 6; axis++)
            {
                byte* entry = (byte*)Engine + axis * 96;
                payload[payloadLength++] = (byte)(StepCheck(axis) ? KonvOut(entry[163928], entry[163930]) : 0);
                payload[payloadLength++] = (byte)(DirCheck(axis) ? KonvOut(entry[163929], entry[163931]) : 0);
                payload[payloadLength++] = (byte)(StepNeg(axis) ? 1 : 0);
                payload[payloadLength++] = (byte)(DirNeg(axis) ? 1 : 0);
            }

            for (sbyte output = 0; output < 30; output++)
            {
                byte* entry = (byte*)Engine + output * 5;
                payload[payloadLength++] = (byte)(OutCheck(output) ? KonvOut(entry[165441], entry[165442]) : 0);
                payload[payloadLength++] = (byte)(OutNeg(output) ? 1 : 0);
            }

            for (sbyte input = 0; input < 52; input++)
            {
                byte* entry = (byte*)Engine + input * 16;
                payload[payloadLength++] = (byte)(InpCheck(input) ? KonvInp(entry[164593], entry[164594]) : 0);
            }

            payload[payloadLength++] = (byte)KonvInpEncoder(EncAPin, EncAPort);
            payload[payloadLength++] = (byte)KonvInpEncoder(EncBPin, EncBPort);
            payload[payloadLength++] = (byte)(EncRevDir ? 1 : 0);
            PutInt(payload + payloadLength, EncPPR);
            PutInt(payload + payloadLength + 4, IndexPrescale);
            ETHSend(ParamCommand, payload, payloadLength + 8);
        }

        if (Stop)
        {
            Stop = false;
            ETHout(StopCommand);
        }
    }

    /// <summary>Stores a status answer in Engine, the inputs, outputs and user DROs.</summary>
    internal unsafe static void TakeStatus(byte* packet)
    {
        for (int axis = 0; axis < 6; axis++)
        {
            int position = GetInt(packet + 8 + 4 * axis);
            *(int*)((nint)Engine + 163920 + 96 * axis) = position;
            *(int*)((nint)Engine + 167096 + 4 * axis) = position;
        }

        INPA = packet[32] << 8 | packet[33];
        INPB = packet[34] << 8 | packet[35];
        GetInp();
        OUTBe1 = packet[36] << 8 | packet[37];
        OUTBe2 = packet[38] << 8 | packet[39];
        OUTBe3 = packet[40] << 8 | packet[41];
        OUTKi1 = packet[42] << 8 | packet[43];
        OUTKi2 = packet[44] << 8 | packet[45];
        OUTKi3 = packet[46] << 8 | packet[47];
        OutStateCheck();
        if (UserDROAnIn1 != 0)
        {
            SetDRO(UserDROAnIn1, AnalKonv(packet[48], packet[49]));
        }

        if (UserDROAnIn2 != 0)
        {
            SetDRO(UserDROAnIn2, AnalKonv(packet[50], packet[51]));
        }

        Zbuff = packet[52] << 8 | packet[53];
        if ((packet[54] & HomedEvent) != 0 && HomeRun)
        {
            HomeRun = false;
            *(sbyte*)((nint)Engine + 166784) = 0;
            *(sbyte*)((nint)Engine + HomeAxis * 96 + 163964) = 0;
            *(sbyte*)((nint)Engine + HomeAxis + 166553) = 1;
            *(int*)((nint)Engine + 163920 + 96 * HomeAxis) = 0;
            *(int*)((nint)Engine + 167096 + 4 * HomeAxis) = 0;
        }

        if ((packet[54] & ProbeEvent) != 0)
        {
            Probe = false;
        }
    }

    /// <summary>
    /// Input entries are 16 bytes from +164592: enable, pin, port, negation, then the state byte
    /// written here.
    /// </summary>
    internal unsafe static void SetInp(int index, int state)
    {
        byte* entry = (byte*)Engine + 164592 + index * 16;

        entry[4] = (byte)((state != 0) != (entry[3] != 0) ? 1 : 0);
    }

    /// <summary>
    /// Sends the next points of Engine's trajectory ring, at most BlockPoints and no more than the
    /// controller has room for. Indulas tells whether a block went out.
    /// </summary>
    internal unsafe static void SendBlock()
    {
        int* written = (int*)((nint)Engine + RingWritten);
        int* sent = (int*)((nint)Engine + RingSent);
        byte* payload = stackalloc byte[2 + BlockPoints * PointSize];
        int count = 0;

        while (*sent != *written && ZbuffT > 0 && count < BlockPoints)
        {
            int* point = (int*)((nint)Engine + *sent % RingPoints * PointSize);
            for (int axis = 0; axis < 6; axis++)
            {
                PutInt(payload + 2 + count * PointSize + axis * 4, point[axis]);
            }

            *sent = *sent + 1;
            count++;
            ZbuffT--;
            Zbuff--;
        }

        Indulas = count > 0;
        if (count > 0)
        {
            payload[0] = (byte)(Probe ? 1 : 0);
            payload[1] = (byte)count;
            ETHSend(BlockCommand, payload, 2 + count * PointSize);
        }
    }

    /// <summary>
    /// Starts a jog of one axis: dir 0 is positive, any other negative; speed is a percentage of
    /// the axis velocity (steps per second at +801584).
    /// </summary>
    internal unsafe static void JogOnAxis(short axis, short dir, double speed)
    {
        byte* payload = stackalloc byte[6];

        *(sbyte*)((nint)Engine + axis * 96 + 163956) = 1;
        payload[0] = (byte)axis;
        payload[1] = (byte)(dir != 0 ? 1 : 0);
        PutInt(payload + 2, (int)(*(int*)((nint)MainPlanner + 801584 + 4 * axis) * speed / 100));
        ETHSend(JogOnCommand, payload, 6);
    }

    internal unsafe static void JogOffAxis(short axis)
    {
        byte payload = (byte)axis;

        ETHSend(JogOffCommand, &payload, 1);
    }

    internal unsafe static void ETHHomeOn()
    {
        byte* payload = stackalloc byte[5];

        payload[0] = (byte)HomeAxis;
        PutInt(payload + 1, (int)HomeSpeed);
        ETHSend(HomeCommand, payload, 5);
    }

    internal unsafe static void ETHCoord()
    {
        int* positions = stackalloc int[] { Xp16, Yp16, Zp16, Ap16, Bp16, Cp16 };
        byte* payload = stackalloc byte[24];

        for (int axis = 0; axis < 6; axis++)
        {
            PutInt(payload + 4 * axis, positions[axis]);
        }

        ETHSend(CoordCommand, payload, 24);
    }

    /// <summary>Sends each axis' soft limits, in steps.</summary>
    internal unsafe static void ETHSzLimitLoad()
    {
        byte* payload = stackalloc byte[48];

        for (int axis = 0; axis < 6; axis++)
        {
            double stepsPerUnit = *(double*)((nint)MainPlanner + 586904 + 8 * axis);
            PutInt(payload + 8 * axis, (int)(*(double*)((nint)Engine + 163968 + 96 * axis) * stepsPerUnit));
            PutInt(payload + 8 * axis + 4, (int)(*(double*)((nint)Engine + 163976 + 96 * axis) * stepsPerUnit));
        }

        ETHSend(LimitCommand, payload, 48);
    }

    internal unsafe static void PutInt(byte* target, int value)
    {
        target[0] = (byte)(value >> 24);
        target[1] = (byte)(value >> 16);
        target[2] = (byte)(value >> 8);
        target[3] = (byte)value;
    }

    internal unsafe static int GetInt(byte* source)
    {
        return source[0] << 24 | source[1] << 16 | source[2] << 8 | source[3];
    }
}

/*
 * Tests the motion plug-in through one shared MotionRig, which starts it once against a controller
 * process and exposes the host's Engine and Planner memory, read and written here at fixed byte
 * offsets, beside direct calls into Module1. Effects that arrive later are driven by UpdateUntil,
 * which keeps calling piUpdate until a condition holds, and by rig.Logged, which pumps piUpdate
 * until the controller prints a matching line. Locked holds write_mutex so the plug-in's update
 * timer waits while a test changes shared state. All tests share one plug-in and one memory image,
 * so several put back the bytes they changed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using USBCNC;
using Xunit;
using static MotionRig;

public unsafe class MotionPluginTests : IClassFixture<MotionRig>
{
    readonly MotionRig rig;

    public MotionPluginTests(MotionRig rig)
    {
        this.rig = rig;
        // WaitFor returns the last matching line, so clearing the log here keeps a line printed
        // during an earlier test from satisfying Logged in this one.
        rig.Controller.Forget();
    }

    /// <summary>
    /// Axis records are 96 bytes apart from offset 163920, and each starts with its position as a
    /// 32-bit int; axis 1's is at 164016.
    /// </summary>
    static int Position(int axis) => *(int*)(Engine + 163920 + 96 * axis);

    /// <summary>
    /// Empty means the two ints at offsets 163840 and 163844 are equal.
    /// </summary>
    static bool RingEmpty => *(int*)(Engine + 163840) == *(int*)(Engine + 163844);

    /// <summary>Encodes a packet the way the plug-in sends one.</summary>
    static byte[] Encode(byte[] plain, ushort id)
    {
        // Two zero bytes are appended for a 16-bit sum; plain needs at least six bytes because
        // bytes 4 and 5 are overwritten with the id.
        byte[] packet = plain.Concat(new byte[2]).ToArray();
        packet[4] = (byte)(id >> 8);
        packet[5] = (byte)id;
        // The id is written before the sum, so the sum covers it: for the plain bytes used below
        // and id 0x1234 the sum is 35+45+62+20+0x12+0x34+9+8+7 = 256, stored as 1 then 0.
        int sum = packet.Take(plain.Length).Sum(b => b);
        packet[plain.Length] = (byte)(sum >> 8);
        packet[plain.Length + 1] = (byte)sum;
        Module1.SetKey(id);
        // After SetKey(id), one GetCode value is added to each byte in turn, wrapping at 256; the
        // id bytes stay readable.
        for (int i = 0; i < packet.Length; i++)
            if (i != 4 && i != 5)
                packet[i] += Module1.GetCode();
        return packet;
    }

    static bool Decode(byte[] packet)
    {
        // The array is pinned so CodeKi can decode it in place; the test below reads the decoded
        // bytes back from the same array.
        fixed (byte* data = packet)
            return Module1.CodeKi(data, packet.Length);
    }

    [Fact]
    public void StartConnectsToTheControllerAndAMissingOneIsReported()
    {
        Assert.True(Module1.ETHconnect && Module1.FWcheck && Module1.UC100enable);
        // The rig's first start pointed the plug-in at Port + 1, where nothing listens, and kept
        // the error it raised.
        Assert.Equal("Ethernet motion controller not found at 127.0.0.1:" + (Port + 1) + ".", rig.ErrorWithoutController);
    }

    [Fact]
    public void DialogSettingsReachTheControllerAsParameters()
    {
        Module1.piConfig();
        XYZDemoDialog dialog = MG.xyzDemoDialog;
        Assert.True(dialog.Visible);
        // An empty PPR box is refused with a message box and reset to "1"; MessageBoxes closes the
        // box and keeps its text.
        using (var shown = new MessageBoxes())
        {
            dialog.comboBox2.SelectedIndex = 1;
            dialog.comboBox4.SelectedIndex = 2;
            dialog.comboBox3.SelectedIndex = 2;
            dialog.comboBox5.SelectedIndex = 1;
            dialog.checkBox5.Checked = true;
            dialog.textBox2.Text = "";
            Assert.Equal("1", dialog.textBox2.Text);
            Assert.Equal(new[] { "Invalid PPR number!" }, shown.Texts);
        }
        dialog.textBox2.Text = "400";
        dialog.textBox1.Text = "1000";
        // 1000 is refused for textBox1 and the box goes back to "1".
        Assert.Equal("1", dialog.textBox1.Text);
        dialog.textBox1.Text = "25";
        // A refused DRO number turns the box red and leaves UserDROAnIn2 at 0 until a value the
        // plug-in accepts is entered.
        dialog.textBox3.Text = "999";
        Assert.Equal(Color.Red, dialog.textBox3.BackColor);
        Assert.Equal(0, Module1.UserDROAnIn2);
        dialog.textBox3.Text = "2255";
        Assert.Equal(2255, Module1.UserDROAnIn2);
        dialog.Close();
        // Encoder A on port 2 pin 1 is input 6, B on port 1 pin 2 is input 2, then the direction.
        Assert.EndsWith(" 6 2 1 ppr 400 prescale 25", rig.Logged("parameters"));
    }

    [Fact]
    public void StatusBringsInputsOutputsAndAnalogValues()
    {
        MG.xyzDemoDialog.textBox4.Text = "1000";
        MG.xyzDemoDialog.textBox6.Text = "1002";
        // The two boxes set which DROs carry the analog input (1000) and output (1002); writing 7
        // to DRO 1002 reaches the controller.
        HostMemory.SetDRO(1002, 7);
        Assert.Equal("analog out: 7", rig.Logged("analog out"));
        // The controller was started with an1=0x0800; DRO 1000 shows 2043 once a status carrying
        // it has been read.
        UpdateUntil(() => HostMemory.GetDRO(1000) == 2043);
        // INPA bits 4096 and 4 are port 2 pins 1 and 2; OUTKi2 bit 0x200 is output pin 1 of port 1.
        Assert.Equal(new byte[] { 1, 1, 0 }, new[] { Engine[164596], Engine[164612], Engine[164628] });
        // Output records are 5 bytes apart from 165440 with the state in byte 4; 35 selects record
        // 7.
        Assert.Equal(1, Engine[165440 + 35 + 4]);
    }

    [Fact]
    public void ErrorTextReachesTheHostAndItsBufferGrows()
    {
        string text = new string('e', 150);
        Module1.ReportError(text);
        Assert.Equal(text, HostMemory.ErrorMessage);
        Module1.ReportError("short");
        Assert.Equal("short", HostMemory.ErrorMessage);
        // The character data follows a CStringData header, so stepping one header back reads the
        // allocation, which stays at 150 after the shorter text.
        Assert.Equal(150, (*(ATL.CStringData**)(Planner + HostMemory.ErrorText) - 1)->nAllocLength);
    }

    [Fact]
    public void PrepareStringBufferGrowsByDoublingOrBy1024AndCopiesSharedBuffers()
    {
        var block = (ATL.CStringData*)Marshal.AllocHGlobal(16 + 2001);
        *block = new ATL.CStringData { nDataLength = 3, nAllocLength = 600, nRefs = 1 };
        var text = new ATL.CString { m_pszData = (sbyte*)(block + 1) };
        // 700 exceeds the 600 allocated, so the buffer doubles to 1200; for 2100 over 2000 it
        // grows by 1024 to 3024 instead.
        Module1.PrepareStringBuffer(&text, 700);
        Assert.Equal(1200, Module1.StringData(&text)->nAllocLength);
        Module1.StringData(&text)->nAllocLength = 2000;
        Module1.PrepareStringBuffer(&text, 2100);
        Assert.Equal(3024, Module1.StringData(&text)->nAllocLength);
        ATL.CStringData* shared = Module1.StringData(&text);
        // With two references the buffer is copied: the old one drops to one reference and the new
        // one holds exactly the 10 asked for.
        shared->nRefs = 2;
        Module1.PrepareStringBuffer(&text, 10);
        Assert.Equal(1, shared->nRefs);
        Assert.True(shared != Module1.StringData(&text));
        Assert.Equal(10, Module1.StringData(&text)->nAllocLength);
    }

    [Fact]
    public void CodeKiDecodesWhatSetKeyEncodesAndRefusesBadPackets() => Locked(() =>
    {
        byte[] plain = { 35, 45, 62, 20, 0, 0, 9, 8, 7 };
        byte[] packet = Encode(plain, 0x1234);
        Assert.True(Decode(packet));
        // Decoding restores the plain bytes with the id back in bytes 4 and 5, and CodeKi also
        // stores the id in PacketID.
        Assert.Equal(new byte[] { 35, 45, 62, 20, 0x12, 0x34, 9, 8, 7 }, packet.Take(9));
        Assert.Equal(0x1234, Module1.PacketID);
        byte[] badHeader = (byte[])plain.Clone();
        // Changing a header byte before encoding, or the last sum byte after it, makes CodeKi
        // refuse the packet.
        badHeader[1] = 46;
        Assert.False(Decode(Encode(badHeader, 7)));
        byte[] badSum = Encode(plain, 7);
        badSum[badSum.Length - 1]++;
        Assert.False(Decode(badSum));
    });

    [Fact]
    public void CommCheckKnowsTheIdentificationCodes()
    {
        // Codes not in the table, here 3121 and 0, give 0.
        Assert.Equal(new[] { 1, 2, 12, 13, 40, 0, 0 }, new[] { 1839, 1840, 3120, 4143, 7472, 3121, 0 }.Select(Module1.CommCheck));
    }

    [Fact]
    public void PinChecksAndTablesFollowThePorts()
    {
        // These tests change records for axis 5, output 20 and input 20 and do not put them back.
        byte* axis = Engine + 163920 + 96 * 5;
        byte* output = Engine + 165440 + 5 * 20;
        byte* input = Engine + 164592 + 16 * 20;
        // With byte 10 at 3, byte 8 at 14 passes StepCheck and 10 fails it.
        axis[10] = 3;
        axis[8] = 14;
        Assert.True(Module1.StepCheck(5));
        axis[8] = 10;
        Assert.False(Module1.StepCheck(5));
        axis[11] = 3;
        axis[9] = 0;
        Assert.False(Module1.DirCheck(5));
        axis[12] = 1;
        Assert.True(Module1.StepNeg(5));
        axis[35] = 0;
        Assert.False(Module1.StepCheck(5));
        // Output 20 passes OutCheck with byte 1 at 17 but not at 18; input 20 passes InpCheck with
        // byte 1 at 15 but not at 14.
        output[0] = 1;
        output[1] = 17;
        output[2] = 1;
        Assert.True(Module1.OutCheck(20));
        Assert.False(Module1.OutNeg(20));
        output[1] = 18;
        Assert.False(Module1.OutCheck(20));
        input[0] = 1;
        input[1] = 15;
        input[2] = 3;
        Assert.True(Module1.InpCheck(20));
        input[1] = 14;
        Assert.False(Module1.InpCheck(20));
        axis[35] = 1;
        axis[8] = 12;
        axis[10] = axis[11] = 1;
        axis[9] = 13;
        axis[12] = 0;
        // The conversions run after axis 5 is set up again, so their results depend on the records
        // set above.
        Assert.Equal(new[] { 26, 33, 0, 0 }, new[] { Module1.KonvOut(1, 1), Module1.KonvOut(17, 3), Module1.KonvOut(10, 3), Module1.KonvOut(1, 2) });
        Assert.Equal(new[] { 6, 11, 0 }, new[] { Module1.KonvInp(6, 2), Module1.KonvInp(15, 3), Module1.KonvInp(7, 2) });
        Assert.Equal(new[] { 5, 10, 0 }, new[] { Module1.KonvInpEncoder(5, 1), Module1.KonvInpEncoder(5, 2), Module1.KonvInpEncoder(1, 3) });
    }

    [Fact]
    public void OutputChangesFollowEachPortsPolarity() => Locked(() =>
    {
        byte* port1 = Engine + 165440 + 5 * 8;   // output 8: pin 2 of port 1
        // With every change mask clear, OutStateCheck leaves the state byte as it was (7).
        Module1.OUTBe1 = Module1.OUTBe2 = Module1.OUTBe3 = Module1.OUTKi1 = Module1.OUTKi2 = Module1.OUTKi3 = 0;
        port1[4] = 7;
        Module1.OutStateCheck();
        Assert.Equal(7, port1[4]);
        // With byte 2 at 1 the pin follows bit 0x4000 of port 3's words, and the state copies the
        // OUTKi3 bit.
        Module1.OUTBe3 = 0x4000;
        Module1.OutStateCheck();
        Assert.Equal(0, port1[4]);
        Module1.OUTKi3 = 0x4000;
        Module1.OutStateCheck();
        Assert.Equal(1, port1[4]);
        // With byte 2 at 3 the pin follows bit 2 and its polarity is reversed: bit clear gives 1,
        // set gives 0.
        port1[2] = 3;
        Module1.OUTKi3 = 0;
        Module1.OUTBe3 = 2;
        Module1.OutStateCheck();
        Assert.Equal(1, port1[4]);
        Module1.OUTKi3 = 2;
        Module1.OutStateCheck();
        Assert.Equal(0, port1[4]);
        // Byte 2 is put back to 1 because the record is shared with later tests.
        port1[2] = 1;
    });

    [Fact]
    public void InputsHonourTheirNegation() => Locked(() =>
    {
        byte* input = Engine + 164592 + 16 * 6;   // port 3 pin 10: INPB bit 1
        Module1.INPB = 1;
        Module1.GetInp();
        Assert.Equal(1, input[4]);
        // Byte 3 of the input record negates it, so the same INPB bit now gives 0.
        input[3] = 1;
        Module1.GetInp();
        Assert.Equal(0, input[4]);
        input[3] = 0;
    });

    [Fact]
    public void AnalKonvScalesAndClamps()
    {
        // 16 gives 4095, the most the result reaches here.
        Assert.Equal(new[] { 0, 0, 2043, 4095 }, new[] { Module1.AnalKonv(0, 5), Module1.AnalKonv(0, 10), Module1.AnalKonv(8, 0), Module1.AnalKonv(16, 0) });
    }

    [Fact]
    public void CoordLoadConvertsStepsInBothUnitModes() => Locked(() =>
    {
        *(int*)(Engine + 163920) = 2000;
        // 2000 steps give 2.0; with the Planner int at 586884 set to 1 the same steps give 50.8,
        // that is 2.0 × 25.4.
        Module1.CoordLoad();
        Assert.Equal(2.0, Module1.Xoffd, 6);
        *(int*)(Planner + 586884) = 1;
        Module1.CoordLoad();
        Assert.Equal(50.8, Module1.Xoffd, 6);
        *(int*)(Planner + 586884) = 0;
    });

    [Fact]
    public void JogMovesTheAxisUntilJogOff()
    {
        int start = Position(1);
        // Jogging sets byte 36 of axis 1's record; jog-off clears it and sets Engine[163910].
        Module1.piJogOn(1, 0, 10);
        Assert.Equal(1, Engine[163956 + 96]);
        UpdateUntil(() => Position(1) > start + 500);
        Module1.piJogOff(1);
        Assert.Equal(0, Engine[163956 + 96]);
        Assert.Equal(1, Engine[163910]);
        // The stop position is the last word of the controller's jog-off line, and the axis must
        // settle there before jogging back in direction 1.
        int stopped = int.Parse(rig.Logged("jog off: axis 1").Split(' ').Last());
        UpdateUntil(() => Position(1) == stopped);
        Module1.piJogOn(1, 1, 10);
        UpdateUntil(() => Position(1) < stopped - 500);
        Module1.piJogOff(1);
    }

    [Fact]
    public void JogOffStopsOnlyWhenNoAxisStillJogs()
    {
        // Engine[163910] is set only by the jog-off that leaves no axis jogging: turning off axis
        // 0 while axis 3 still jogs leaves it 0.
        Engine[163910] = 0;
        Engine[163956] = Engine[163956 + 3 * 96] = 1;
        Module1.piJogOff(0);
        Assert.Equal(0, Engine[163910]);
        Module1.piJogOff(3);
        Assert.Equal(1, Engine[163910]);
    }

    [Fact]
    public void HomeMovesTheAxisToZeroAndMarksItHomed()
    {
        Module1.piHome(2);
        Assert.True(Module1.HomeRun);
        // Homing sets 166784 and axis 2's byte 44 and clears axis 2's entry in the table at
        // 166553; completion reverses all three and leaves the position at 0.
        Assert.Equal(new byte[] { 1, 1, 0 }, new[] { Engine[166784], Engine[163964 + 2 * 96], Engine[166553 + 2] });
        Assert.Equal("home: axis 2 speed 10000", rig.Logged("home:"));
        UpdateUntil(() => !Module1.HomeRun);
        Assert.Equal(new byte[] { 0, 0, 1 }, new[] { Engine[166784], Engine[163964 + 2 * 96], Engine[166553 + 2] });
        Assert.Equal(0, Position(2));
    }

    [Fact]
    public void HomeIsDroppedWhilePointsWaitAndMarksAMaskInBitmaskMode()
    {
        Locked(() =>
        {
            // A point still waiting to be sent makes piHome start nothing.
            HostMemory.QueueMove(0, 0.1);
            Module1.piHome(0);
            Assert.False(Module1.HomeRun);
        });
        // The ring must drain first so that the bitmask-mode call is not dropped for the same
        // reason.
        UpdateUntil(() => RingEmpty);
        Engine[166553] = Engine[166555] = 0;
        // With Planner[2745206] at 1, piHome(5) starts no homing and sets entries 0 and 2 of the
        // table at 166553.
        Planner[2745206] = 1;
        Module1.piHome(5);
        Planner[2745206] = 0;
        Assert.False(Module1.HomeRun);
        Assert.Equal(new byte[] { 1, 0, 1 }, new[] { Engine[166553], Engine[166554], Engine[166555] });
    }

    [Fact]
    public void PurgeSendsThePositionsAndTheSoftLimits()
    {
        *(int*)(Engine + 167096) = 1234;
        // With Engine[166633] at 1, piPurge sends the int at 167096 as axis 0's position; the flag
        // is cleared again for later tests.
        Engine[166633] = 1;
        Module1.piPurge(1);
        Engine[166633] = 0;
        Assert.Equal(1234, Position(0));
        Assert.StartsWith("coordinates: 1234 ", rig.Logged("coordinates"));
        Assert.Equal("soft limits: " + string.Join(" ", Enumerable.Repeat("-100000 100000", 6)), rig.Logged("soft limits"));
    }

    [Fact]
    public void DwellEndsOnceItsTimeHasPassed()
    {
        Module1.piDoDwell(0.3);
        // piDoDwell(0.3) stores 100 at offset 166476, which updates count down to 0.
        Assert.Equal(100, *(int*)(Engine + 166476));
        UpdateUntil(() => *(int*)(Engine + 166476) == 0);
        // With Planner[1171517] at 1, a dwell stores nothing and the counter stays 0.
        Planner[1171517] = 1;
        Module1.piDoDwell(150);
        Planner[1171517] = 0;
        Assert.Equal(0, *(int*)(Engine + 166476));
    }

    [Fact]
    public void ResetStopsTheControllerAndSendsTheParameters()
    {
        Module1.piReset();
        // Both lines must reach the controller before the Stop and ParamLoad flags are checked.
        rig.Logged("stop");
        rig.Logged("parameters");
        Assert.False(Module1.Stop || Module1.ParamLoad);
    }

    [Fact]
    public void ProbeEndsWhenTheControllerReportsTheHit()
    {
        Module1.piProbe();
        // The move on axis 2 gives the controller something to probe; Probe clears once piUpdate
        // reads its hit report.
        HostMemory.QueueMove(2, -0.5);
        Assert.StartsWith("probe hit", rig.Logged("probe hit"));
        UpdateUntil(() => !Module1.Probe);
    }

    [Fact]
    public void RunSendsTheQueuedPointsAndThePositionFollows()
    {
        // Leftover points from earlier tests are drained first so that the start position is
        // settled.
        UpdateUntil(() => RingEmpty);
        int start = Position(0);
        HostMemory.QueueMove(0, 2);
        // A move of 2 becomes 2000 steps, matching CoordLoad's 2000 steps to 2.0.
        UpdateUntil(() => Position(0) == start + 2000);
        Assert.True(RingEmpty);
    }

    [Fact]
    public void SendBlockKeepsWithinTheControllersRoom()
    {
        Locked(() =>
        {
            HostMemory.QueueMove(3, 1);
            // With five places left in the controller's buffer, the first SendBlock sets Indulas
            // and the second, with nothing left to send, clears it.
            Module1.Zbuff = Module1.ZbuffT = 5;
            Module1.SendBlock();
            Assert.True(Module1.Indulas);
            Assert.Equal(5, *(int*)(Engine + 163844) - *(int*)(Engine + 163840) + 10);
            Module1.SendBlock();
            Assert.False(Module1.Indulas);
        });
        // The ring is drained so later tests start with nothing queued.
        UpdateUntil(() => RingEmpty);
    }
}

/*
 * Tests the remote plug-in by starting it anew for each test from a temporary profile holding
 * channel 2, region 1, macros 11 to 15 and MPF mode 1, then driving Module1 and its dialog
 * directly. A receiver is simulated with socat, which makes a pseudo-terminal linked at a fresh
 * temporary path and runs Receiver.exe behind it; the path is published through the UCR201_PORT
 * variable. UpdateUntil pumps piUpdate until USBState reaches a value, then calls TimerRutin and
 * returns the dialog's status text. Dispose calls UCR201Close and deletes the profile.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using USBCNC;
using Xunit;

public class RemotePluginTests : IDisposable
{
    readonly string profile = Path.GetTempFileName();
    string port;

    public RemotePluginTests()
    {
        File.WriteAllText(profile, "<profile><UCR201><RFChannel>2</RFChannel><Region>1</Region><F1Macro>11</F1Macro>" +
            "<F2Macro>12</F2Macro><F3Macro>13</F3Macro><F4Macro>14</F4Macro><F5Macro>15</F5Macro><MPFmode>1</MPFmode></UCR201></profile>");
        Start();
    }

    public void Dispose()
    {
        Module1.UCR201Close();
        File.Delete(profile);
    }

    void Start()
    {
        // Module1's fields are static and outlive each test instance, so these are reset before
        // every start.
        Module1.Elindult = false;
        Module1.USBState = 0;
        Module1.OpenCounter = 0;
        PlugIn.Start(typeof(Module1).Assembly, profile);
    }

    StandIn Receiver(int connected, int level)
    {
        // A fresh path per receiver keeps a link left by an earlier socat from being found; the
        // wait below returns only once socat has made the link.
        port = Path.Combine(Path.GetTempPath(), "ucr201-test-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("UCR201_PORT", port);
        var receiver = new StandIn("socat", "PTY,link=" + port + ",raw,echo=0 \"EXEC:mono " + StandIn.Beside("Receiver.exe") + " " + connected + " " + level + "\"");
        Wait.Until(() => File.Exists(port));
        return receiver;
    }

    static string UpdateUntil(int state)
    {
        Wait.Until(() =>
        {
            Module1.piUpdate();
            return Module1.USBState == state;
        });
        // TimerRutin runs once after the state is reached so the status label reflects it.
        Module1.TimerRutin();
        return MG.xyzDemoDialog.UCRstate.Text;
    }

    [Fact]
    public void StartShowsTheProfileSettingsInTheDialog()
    {
        XYZDemoDialog dialog = MG.xyzDemoDialog;
        // The profile's channel 2 and region 1 select those indexes.
        Assert.Equal(2, dialog.comboBox4.SelectedIndex);
        Assert.Equal(1, dialog.comboBox6.SelectedIndex);
        Assert.Equal(new[] { "11", "12", "13", "14", "15" }, new[] { dialog.textBox1, dialog.textBox2, dialog.textBox3, dialog.textBox4, dialog.textBox5 }.Select(box => box.Text));
        Assert.Equal(1, Module1.MPGmode);
        // menuStart is the last menu id the host registered for "RemotePlugin".
        Assert.Equal(HostMemory.MenuIds.Last(id => id.Value == "RemotePlugin").Key, Module1.menuStart);
        Assert.True(Module1.Elindult);
    }

    [Fact]
    public void NotifyOpensTheDialogForItsMenuIdOnly()
    {
        // An id one past menuStart is ignored.
        Module1.piNotify(Module1.menuStart + 1);
        Assert.False(MG.xyzDemoDialog.Visible);
        Module1.piNotify(Module1.menuStart);
        Assert.True(MG.xyzDemoDialog.Visible);
        MG.xyzDemoDialog.Close();
        Assert.False(MG.xyzDemoDialog.Visible);
    }

    [Fact]
    public void ConfigShowsTheVersion()
    {
        Module1.piConfig();
        Assert.True(MG.configDialog.Visible);
        Assert.Equal("1.001", MG.configDialog.label9.Text);
        MG.configDialog.Close();
    }

    [Fact]
    public void ChannelAndRegionChoicesWarnAndReachTheReceiver()
    {
        using (StandIn receiver = Receiver(1, 500))
        using (var boxes = new MessageBoxes())
        {
            UpdateUntil(1);
            // Each of the three changes shows a warning, and PLoad stays set until the settings
            // frame has gone to the receiver.
            MG.xyzDemoDialog.comboBox6.SelectedIndex = 0;
            MG.xyzDemoDialog.comboBox6.SelectedIndex = 1;
            MG.xyzDemoDialog.comboBox4.SelectedIndex = 3;
            Assert.Equal(3, boxes.Texts.Count(text => text.StartsWith("Warning!")));
            Assert.Equal(3, Module1.RFCH);
            Assert.True(Module1.PLoad);
            // Region 1 moves the channel up by 8.
            receiver.WaitFor("channel/region 11 ", () => Module1.piUpdate());
            Assert.False(Module1.PLoad);
        }
    }

    [Fact]
    public void MacroBoxesKeepDigitsRefuseLettersAndTurnEmptyToZero()
    {
        XYZDemoDialog dialog = MG.xyzDemoDialog;
        var boxes = new[] { dialog.textBox1, dialog.textBox2, dialog.textBox3, dialog.textBox4, dialog.textBox5 };
        Func<int>[] macros = { () => Module1.F1Macro, () => Module1.F2Macro, () => Module1.F3Macro, () => Module1.F4Macro, () => Module1.F5Macro };
        using (var shown = new MessageBoxes())
        {
            for (int key = 0; key < 5; key++)
            {
                // For each box, "42" is taken, "42x" is refused with one message and the box goes
                // back to "42", and an empty box becomes "0".
                boxes[key].Text = "42";
                Assert.Equal(42, macros[key]());
                boxes[key].Text = "42x";
                Assert.Equal("42", boxes[key].Text);
                Assert.Equal(42, macros[key]());
                boxes[key].Text = "";
                Assert.Equal("0", boxes[key].Text);
                Assert.Equal(0, macros[key]());
            }
            Assert.Equal(Enumerable.Repeat("Please enter only numbers.", 5), shown.Texts);
        }
    }

    [Fact]
    public void TheStatusFollowsTheReceiverAndTheRemote()
    {
        // With no receiver the status says so and the controls group stays disabled.
        Assert.EndsWith("Receiver not connected", UpdateUntil(0));
        Assert.False(MG.xyzDemoDialog.groupBox1.Enabled);
        using (Receiver(1, 300))
        {
            Assert.EndsWith("Receiver and remote control connected", UpdateUntil(1));
            Assert.Equal(300, MG.xyzDemoDialog.progressBar1.Value);
            Assert.Equal(Color.Red, MG.xyzDemoDialog.progressBar1.ForeColor);
            Assert.Equal(Color.LimeGreen, MG.xyzDemoDialog.pictureBox1.BackColor);
        }
        Assert.EndsWith("Receiver not connected", UpdateUntil(0));
        using (Receiver(0, 500))
        {
            // Remote flag 0 gives "Receiver connected" alone, yet the group is enabled.
            Assert.EndsWith("Receiver connected", UpdateUntil(1));
            Assert.True(MG.xyzDemoDialog.groupBox1.Enabled);
        }
    }

    [Fact]
    public void StopPlugSavesTheSettingsForTheNextStart()
    {
        Module1.Elindult = false;
        MG.xyzDemoDialog.comboBox4.SelectedIndex = 6;
        MG.xyzDemoDialog.textBox5.Text = "77";
        MG.xyzDemoDialog.comboBox6.SelectedIndex = 0;
        Module1.piStopPlug();
        // F5Macro is cleared so that 77 after the restart can only come from the saved profile.
        Module1.F5Macro = 0;
        Start();
        Assert.Equal(6, MG.xyzDemoDialog.comboBox4.SelectedIndex);
        Assert.Equal(0, MG.xyzDemoDialog.comboBox6.SelectedIndex);
        Assert.Equal("77", MG.xyzDemoDialog.textBox5.Text);
        Assert.Equal("11", MG.xyzDemoDialog.textBox1.Text);
    }

    [Fact]
    public void UpdateHonoursItsGuardAndTheDeviceChangeFlag()
    {
        // While UpdateBusy is set, piUpdate leaves OpenCounter at 0.
        Module1.UpdateBusy = true;
        Module1.piUpdate();
        Assert.Equal(0, Module1.OpenCounter);
        Module1.UpdateBusy = false;
        for (int tick = 0; tick < 11; tick++)
            Module1.piUpdate();
        Assert.Equal(11, Module1.OpenCounter);
        // Tick 12 cannot open a receiver that is not there, so the count starts over.
        Module1.piUpdate();
        Assert.Equal(0, Module1.OpenCounter);
        // DeviceChanged drops USBState to 0, clears the flag and starts a new count at 1.
        Module1.USBState = 1;
        Module1.DeviceChanged = true;
        Module1.piUpdate();
        Assert.Equal(0, Module1.USBState);
        Assert.False(Module1.DeviceChanged);
        Assert.Equal(1, Module1.OpenCounter);
    }

    [Fact]
    public void ProfileEntriesFollowSimplePathsAndFallBackToDefaults()
    {
        var written = new XMLNetProfile(profile, "Test", true);
        written.Load();
        // Slash-separated names make nested entries; missing ones return null from FindEntry or
        // the given default.
        written.WriteInt("axis/x", 5);
        written.WriteBool("on", true);
        written.Save();
        var read = new XMLNetProfile(profile, "Test", true);
        read.Load();
        Assert.Equal(5, read.ReadInt("axis/x", 9));
        Assert.True(read.ReadBool("on", false));
        Assert.Null(read.FindEntry("axis/y"));
        Assert.Equal(9, read.ReadInt("axis/y", 9));
        Assert.Equal("d", read.ReadString("missing", "d"));
        // With false as the third argument, FindEntry finds nothing.
        Assert.Null(new XMLNetProfile(profile, "Test", false).FindEntry("axis/x"));
        Assert.Equal(2, new XMLNetProfile(profile, "UCR201", true).ReadInt("RFChannel", 2));
    }

    [Fact]
    public void GetBPicksBytesAndGetNumMapsDisplayCharacters()
    {
        // GetB returns byte n of the value, lowest first; n = 4 gives 255.
        Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12, 255 }, Enumerable.Range(0, 5).Select(n => Module1.GetB(0x12345678, n)));
        // Digits map to their values, "." and "," to 10, "-" to 11, "%" to 12, and "a" to 15.
        Assert.Equal(new uint[] { 0, 9, 10, 10, 11, 12, 15 }, "09.,-%a".Select(c => Module1.GetNum((sbyte)c)));
    }
}

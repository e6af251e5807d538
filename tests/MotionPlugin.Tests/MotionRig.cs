using System;
using System.IO;

/// <summary>
/// The motion plug-in started by the host stand-in's code: first with no controller at its
/// address, then with the controller stand-in.
/// </summary>
public sealed unsafe class MotionRig : IDisposable
{
    public const int Port = 5511;
    public readonly string ErrorWithoutController;
    public readonly StandIn Controller;
    readonly string profile = Path.GetTempFileName();

    public MotionRig()
    {
        HostMemory.Create();
        Start(Port + 1);
        ErrorWithoutController = HostMemory.ErrorMessage;
        Module1.piStopPlug();
        Controller = new StandIn("mono", StandIn.Beside("Controller.exe") + " " + Port + " inpa=0x1004 outki2=0x200 an1=0x0800");
        Controller.WaitFor("listening");
        Start(Port);
    }

    void Start(int port)
    {
        File.WriteAllText(profile, "<profile><AXBB><IPAddress>127.0.0.1</IPAddress><Port>" + port + "</Port></AXBB></profile>");
        PlugIn.Start(typeof(Module1).Assembly, profile);
    }

    public static byte* Engine => HostMemory.Engine;

    public static byte* Planner => HostMemory.Planner;

    /// <summary>Runs code while the plug-in's update timer waits.</summary>
    public static void Locked(Action action)
    {
        Module1.WaitForSingleObject(Module1.write_mutex, uint.MaxValue);
        try
        {
            action();
        }
        finally
        {
            Module1.ReleaseMutex(Module1.write_mutex);
        }
    }

    /// <summary>Calls piUpdate, as the host's timer does, until done.</summary>
    public static void UpdateUntil(Func<bool> done) => Wait.Until(() =>
    {
        Module1.piUpdate();
        return done();
    });

    public string Logged(string text) => Controller.WaitFor(text, Module1.piUpdate);

    public void Dispose()
    {
        Module1.piStopPlug();
        Controller.Dispose();
        File.Delete(profile);
    }
}

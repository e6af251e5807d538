// Stand-in for the CNC host program; it is not the real host. It does the host's part for the
// plug-ins and no more: it keeps the engine and planner memory they read and write, hands in the
// host functions they call, starts them, forwards the calls a host makes on its own, and shows
// their state.
//   Host.exe PROFILE.xml PLUGIN.dll...
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>The host's memory blocks and the functions it hands to the plug-ins.</summary>
public static unsafe class HostMemory
{
    public const int EngineSize = 170000;
    public const int PlannerSize = 2745300;
    public const int ErrorText = 1161996;
    public const int RingWritten = 163840;
    public const int PointSize = 24;

    public static byte* Engine;
    public static byte* Planner;
    public static byte* Setup;
    public static byte* View;
    public static readonly Dictionary<int, double> DROs = new Dictionary<int, double>();
    public static readonly List<KeyValuePair<int, string>> MenuIds = new List<KeyValuePair<int, string>>();
    public static string LoadingPlugIn;
    static int nextMenuId = 100;

    /// <summary>Zeroed blocks with the few values the plug-ins read set to working numbers.</summary>
    public static void Create()
    {
        Engine = Zeroed(EngineSize);
        Planner = Zeroed(PlannerSize);
        Setup = Zeroed(4096);
        View = Zeroed(4096);
        for (int axis = 0; axis < 6; axis++)
        {
            byte* entry = Engine + 163920 + 96 * axis;
            *(double*)(Planner + 586904 + 8 * axis) = 1000;   // steps per unit
            *(int*)(Planner + 801584 + 4 * axis) = 20000;     // velocity, steps per second
            *(double*)(Planner + 586952 + 8 * axis) = 50;     // homing speed, percent
            entry[8] = (byte)(2 + 2 * axis);                  // step pin, port 1
            entry[9] = (byte)(3 + 2 * axis);                  // direction pin, port 1
            entry[10] = 1;
            entry[11] = 1;
            entry[35] = 1;                                    // axis enabled
            *(double*)(entry + 48) = -100;                    // soft limits, units
            *(double*)(entry + 56) = 100;
        }
        byte[][] inputs = { new byte[] { 1, 2 }, new byte[] { 2, 2 }, new byte[] { 3, 2 }, new byte[] { 4, 2 }, new byte[] { 5, 2 }, new byte[] { 6, 2 }, new byte[] { 10, 3 }, new byte[] { 12, 3 } };
        for (int input = 0; input < inputs.Length; input++)
        {
            byte* entry = Engine + 164592 + 16 * input;
            entry[0] = 1;
            entry[1] = inputs[input][0];
            entry[2] = inputs[input][1];
        }
        for (int output = 7; output < 13; output++)
        {
            byte* entry = Engine + 165440 + 5 * output;
            entry[0] = 1;
            entry[1] = (byte)(output - 6);                     // pins 1..6 of port 1
            entry[2] = 1;
        }
        // The error text: a string block, a 16-byte header (length, allocated size, references)
        // before its characters, with the pointer to the characters kept in the planner.
        byte* text = Zeroed(16 + 64 + 1);
        *(int*)(text + 8) = 64;
        *(int*)(text + 12) = 1;
        *(IntPtr*)(Planner + ErrorText) = (IntPtr)(text + 16);
    }

    static byte* Zeroed(int size)
    {
        byte* block = (byte*)Marshal.AllocHGlobal(size);
        for (int i = 0; i < size; i++)
            block[i] = 0;
        return block;
    }

    public static int GetMenuRange(int count)
    {
        int first = nextMenuId;
        for (int i = 0; i < count; i++)
            MenuIds.Add(new KeyValuePair<int, string>(nextMenuId++, LoadingPlugIn));
        return first;
    }

    public static double GetDRO(int number) => DROs.TryGetValue(number, out double value) ? value : 0;

    public static void SetDRO(int number, double value) => DROs[number] = value;

    public static string ErrorMessage => new string(*(sbyte**)(Planner + ErrorText));

    public static int Position(int axis) => *(int*)(Engine + 163920 + 96 * axis);

    /// <summary>
    /// Queues the points of a straight move of one axis by distance units into the trajectory
    /// ring, from the last queued point or, with an empty ring, from the current position.
    /// </summary>
    public static void QueueMove(int axis, double distance)
    {
        int* written = (int*)(Engine + RingWritten);
        int* sent = written + 1;
        int ringPoints = RingWritten / PointSize;
        int[] from = new int[6];
        for (int i = 0; i < 6; i++)
            from[i] = *written == *sent ? Position(i) : ((int*)(Engine + (*written - 1) % ringPoints * PointSize))[i];
        int steps = (int)(distance * *(double*)(Planner + 586904 + 8 * axis));
        int count = Math.Max(1, Math.Abs(steps) / 100);
        for (int n = 1; n <= count; n++)
        {
            int* point = (int*)(Engine + *written % ringPoints * PointSize);
            for (int i = 0; i < 6; i++)
                point[i] = from[i];
            point[axis] = from[axis] + (int)((long)steps * n / count);
            *written = *written + 1;
        }
    }

    public static string Status()
    {
        var text = new StringBuilder();
        for (int axis = 0; axis < 6; axis++)
            text.AppendFormat(CultureInfo.InvariantCulture, "{0}={1:0.000} ", "XYZABC"[axis], Position(axis) / *(double*)(Planner + 586904 + 8 * axis));
        text.Append("| in ");
        for (int input = 0; input < 8; input++)
            text.Append(Engine[164592 + 16 * input + 4]);
        text.Append(" | out ");
        for (int output = 7; output < 13; output++)
            text.Append(Engine[165440 + 5 * output + 4]);
        text.Append(" | homed ");
        for (int axis = 0; axis < 6; axis++)
            text.Append(Engine[166553 + axis]);
        text.AppendFormat(" | homing {0} dwell {1} | DRO", Engine[166784], *(int*)(Engine + 166476));
        foreach (var dro in DROs.OrderBy(d => d.Key))
            text.AppendFormat(CultureInfo.InvariantCulture, " {0}={1}", dro.Key, dro.Value);
        return text.Append(" | error: ").Append(ErrorMessage).ToString();
    }
}

/// <summary>A plug-in: its Module1 and its entry points, found by name.</summary>
public unsafe class PlugIn
{
    public readonly string Name;
    readonly Type module;

    public PlugIn(Assembly assembly)
    {
        Name = assembly.GetName().Name;
        module = assembly.GetType("Module1", true);
    }

    /// <summary>Hands in the host functions, then starts the plug-in as the host does.</summary>
    public static PlugIn Start(Assembly assembly, string profile)
    {
        var plugIn = new PlugIn(assembly);
        HostMemory.LoadingPlugIn = plugIn.Name;
        plugIn.Hand("GetMenuRange", new Func<int, int>(HostMemory.GetMenuRange));
        plugIn.Hand("GetDRO", new Func<int, double>(HostMemory.GetDRO));
        plugIn.Hand("SetDRO", new Action<int, double>(HostMemory.SetDRO));
        plugIn.Entry<InitControlEntry>("InitControl")?.Invoke(HostMemory.Engine, HostMemory.Setup, HostMemory.Planner, HostMemory.View);
        sbyte* name = (sbyte*)Marshal.StringToHGlobalAnsi(Path.GetFullPath(profile));
        plugIn.Entry<ProfileEntry>("SetProName")?.Invoke(name);
        plugIn.Entry<ProfileEntry>("piSetProName")?.Invoke(name);
        plugIn.Call("piInitControl");
        plugIn.Call("piPostInitControl");
        return plugIn;
    }

    public delegate void InitControlEntry(void* engine, void* setup, void* planner, void* view);
    public delegate void ProfileEntry(sbyte* profile);

    /// <summary>An entry point that takes pointers, as a delegate, or null when there is none.</summary>
    T Entry<T>(string entry) where T : class
    {
        MethodInfo method = module.GetMethod(entry, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        return method == null ? null : (T)(object)Delegate.CreateDelegate(typeof(T), method);
    }

    void Hand(string field, Delegate function)
    {
        module.GetField(field, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.SetValue(null, function);
    }

    /// <summary>Calls an entry point when the plug-in has it; numbers are converted to its types.</summary>
    public void Call(string entry, params object[] arguments)
    {
        MethodInfo method = module.GetMethod(entry, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        if (method == null)
            return;
        ParameterInfo[] parameters = method.GetParameters();
        for (int i = 0; i < arguments.Length; i++)
            arguments[i] = Convert.ChangeType(arguments[i], parameters[i].ParameterType, CultureInfo.InvariantCulture);
        try
        {
            method.Invoke(null, arguments);
        }
        catch (TargetInvocationException error)
        {
            throw error.InnerException;
        }
    }
}

/// <summary>The host's window: plug-in menus, a command line and a status line.</summary>
public class HostWindow : Form
{
    readonly List<PlugIn> plugIns;
    readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 40 };
    readonly TextBox command = new TextBox { Dock = DockStyle.Bottom };
    readonly System.Windows.Forms.Timer update = new System.Windows.Forms.Timer { Interval = 100 };

    public HostWindow(List<PlugIn> plugIns)
    {
        this.plugIns = plugIns;
        Text = "CNC host stand-in";
        ClientSize = new Size(900, 120);
        var menu = new MenuStrip();
        var control = new ToolStripMenuItem("PlugIn Control");
        foreach (var id in HostMemory.MenuIds)
            control.DropDownItems.Add(id.Value + " (" + id.Key + ")", null, (s, e) => Execute("Notify " + id.Key));
        var config = new ToolStripMenuItem("Config");
        foreach (PlugIn plugIn in plugIns)
            config.DropDownItems.Add(plugIn.Name, null, (s, e) => plugIn.Call("piConfig"));
        menu.Items.Add(control);
        menu.Items.Add(config);
        Controls.Add(command);
        Controls.Add(status);
        Controls.Add(menu);
        MainMenuStrip = menu;
        command.KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                Execute(command.Text);
                command.Clear();
            }
        };
        update.Tick += (s, e) =>
        {
            foreach (PlugIn plugIn in plugIns)
                plugIn.Call("piUpdate");
            status.Text = HostMemory.Status();
        };
        update.Start();
        new Thread(ReadStandardInput) { IsBackground = true }.Start();
    }

    void ReadStandardInput()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string text = line;
            BeginInvoke(new Action(() => Execute(text)));
        }
    }

    /// <summary>
    /// The calls a host makes on its own: JogOn axis dir speed, JogOff axis, Home axis, DoDwell
    /// seconds, Reset, Purge flags, Probe axis distance, Run axis distance, and DRO number value,
    /// Notify id, Config, Status and Quit for a user.
    /// </summary>
    void Execute(string line)
    {
        string[] word = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (word.Length == 0)
            return;
        try
        {
            Execute(word, word.Skip(1).Select(w => (object)double.Parse(w, CultureInfo.InvariantCulture)).ToArray());
        }
        catch (Exception error) when (error is FormatException || error is IndexOutOfRangeException || error is TargetParameterCountException)
        {
            Console.WriteLine("wrong numbers: " + line);
        }
    }

    void Execute(string[] word, object[] numbers)
    {
        switch (word[0].ToLowerInvariant())
        {
            case "jogon": CallAll("piJogOn", numbers); break;
            case "jogoff": CallAll("piJogOff", numbers); break;
            case "home": CallAll("piHome", numbers); break;
            case "dodwell": CallAll("piDoDwell", numbers); break;
            case "reset": CallAll("piReset"); break;
            case "purge": CallAll("piPurge", numbers); break;
            case "notify": CallAll("piNotify", numbers); break;
            case "config": CallAll("piConfig"); break;
            case "probe":
                CallAll("piProbe");
                HostMemory.QueueMove((int)(double)numbers[0], (double)numbers[1]);
                break;
            case "run": HostMemory.QueueMove((int)(double)numbers[0], (double)numbers[1]); break;
            case "dro": HostMemory.SetDRO((int)(double)numbers[0], (double)numbers[1]); break;
            case "status": Console.WriteLine(HostMemory.Status()); break;
            case "quit": Close(); break;
            default: Console.WriteLine("unknown command: " + word[0]); break;
        }
    }

    void CallAll(string entry, params object[] arguments)
    {
        foreach (PlugIn plugIn in plugIns)
            plugIn.Call(entry, (object[])arguments.Clone());
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        update.Stop();
        CallAll("piStopPlug");
        base.OnFormClosing(e);
    }

    [STAThread]
    static void Main(string[] args)
    {
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        HostMemory.Create();
        var plugIns = args.Skip(1).Select(path => PlugIn.Start(Assembly.LoadFrom(Path.GetFullPath(path)), args[0])).ToList();
        Application.Run(new HostWindow(plugIns));
    }
}

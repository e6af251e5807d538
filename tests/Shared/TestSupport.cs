using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Closes the message boxes that show while it lives and keeps their texts.</summary>
public sealed class MessageBoxes : IDisposable
{
    public readonly List<string> Texts = new List<string>();
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };

    public MessageBoxes()
    {
        timer.Tick += (sender, e) =>
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
            {
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                Texts.Add(text == null ? form.Text : (string)text.GetValue(form));
                form.Close();
            }
        };
        timer.Start();
    }

    public void Dispose() => timer.Stop();
}

/// <summary>A device stand-in run as a process, with the lines it prints.</summary>
public sealed class StandIn : IDisposable
{
    readonly Process process;
    readonly List<string> lines = new List<string>();

    public StandIn(string program, string arguments)
    {
        var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        process = Process.Start(start);
        process.OutputDataReceived += (sender, e) => Add(e.Data);
        process.ErrorDataReceived += (sender, e) => Add(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public static string Beside(string file) => Path.Combine(Path.GetDirectoryName(typeof(StandIn).Assembly.Location), file);

    void Add(string line)
    {
        if (line != null)
            lock (lines)
                lines.Add(line);
    }

    /// <summary>Forgets the lines printed so far.</summary>
    public void Forget()
    {
        lock (lines)
            lines.Clear();
    }

    /// <summary>Waits for a printed line that holds text, calling pump meanwhile.</summary>
    public string WaitFor(string text, Action pump = null)
    {
        string found = null;
        Wait.Until(() =>
        {
            pump?.Invoke();
            lock (lines)
                found = lines.LastOrDefault(line => line.Contains(text));
            return found != null;
        });
        return found;
    }

    public void Dispose()
    {
        if (!process.HasExited)
            Process.Start("kill", process.Id.ToString()).WaitForExit();
        process.WaitForExit();
    }
}

public static class Wait
{
    /// <summary>Calls done until it is true, for five seconds at most, letting the window messages run.</summary>
    public static void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.ElapsedMilliseconds < 5000, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}

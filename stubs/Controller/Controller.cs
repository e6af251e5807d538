// Stand-in for the Ethernet step/dir motion controller; it is not the real device. It listens on
// 127.0.0.1 at the port given first on its command line, decodes the plug-in's packets with its
// own copy of the key-stream rule, answers each with a status packet, moves its six axes for
// jogs, trajectory points and homing, sends a status unasked on a probe hit, and reports what its
// options give:
//   Controller.exe PORT [id=N] [inpa=N] [inpb=N] [outbe1=N] .. [outki3=N] [an1=N] [an2=N] [room=N]
// Numbers may be written 0x... . Each command other than status and trajectory is logged.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;

class Controller
{
    const uint KeyOffset = 538181632u;
    const double TickSeconds = 0.01;

    static uint key;
    static readonly Dictionary<string, int> options = new Dictionary<string, int>
    {
        ["id"] = 1840, ["inpa"] = 0, ["inpb"] = 0, ["outbe1"] = 0, ["outbe2"] = 0, ["outbe3"] = 0,
        ["outki1"] = 0, ["outki2"] = 0, ["outki3"] = 0, ["an1"] = 0, ["an2"] = 0, ["room"] = 200,
    };
    static readonly int[] position = new int[6];
    static readonly double[] moving = new double[6];
    static readonly double[] jogSpeed = new double[6];
    static readonly Queue<int[]> points = new Queue<int[]>();
    static int homingAxis = -1;
    static double homingSpeed;
    static bool probing;
    static byte events;
    static bool pushStatus;

    static byte Code()
    {
        key = key * 1103515245u + 12345u;
        return (byte)(key >> 16);
    }

    static void Seed(int id)
    {
        key = (uint)id + KeyOffset;
        Code();
        Code();
    }

    static int Get(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];

    static void Put(List<byte> data, int value, int bytes)
    {
        for (int shift = 8 * (bytes - 1); shift >= 0; shift -= 8)
            data.Add((byte)(value >> shift));
    }

    static byte[] Decode(byte[] packet)
    {
        if (packet.Length < 8)
            return null;
        Seed(packet[4] << 8 | packet[5]);
        byte[] plain = (byte[])packet.Clone();
        for (int i = 0; i < plain.Length; i++)
            if (i != 4 && i != 5)
                plain[i] = (byte)(plain[i] - Code());
        int sum = plain.Take(plain.Length - 2).Sum(b => b) & 0xFFFF;
        bool good = plain[0] == 35 && plain[1] == 45 && plain[2] == 62 && sum == (plain[plain.Length - 2] << 8 | plain[plain.Length - 1]);
        return good ? plain : null;
    }

    static byte[] Status(int id)
    {
        var data = new List<byte> { 35, 45, 62, 20, (byte)(id >> 8), (byte)id };
        Put(data, options["id"], 2);
        foreach (int p in position)
            Put(data, p, 4);
        foreach (string word in new[] { "inpa", "inpb", "outbe1", "outbe2", "outbe3", "outki1", "outki2", "outki3", "an1", "an2" })
            Put(data, options[word], 2);
        Put(data, Math.Max(0, options["room"] - points.Count), 2);
        data.Add(events);
        events = 0;
        Put(data, data.Sum(b => b), 2);
        Seed(id);
        byte[] packet = data.ToArray();
        for (int i = 0; i < packet.Length; i++)
            if (i != 4 && i != 5)
                packet[i] = (byte)(packet[i] + Code());
        return packet;
    }

    static void Log(string text)
    {
        Console.WriteLine(text);
        Console.Out.Flush();
    }

    static void Act(byte[] p)
    {
        int n = p.Length - 8;
        switch (p[3])
        {
            case 30:
                Log("parameters: " + string.Join(" ", p.Skip(6).Take(n - 8)) + " ppr " + Get(p, 6 + n - 8) + " prescale " + Get(p, 6 + n - 4));
                break;
            case 31:
                points.Clear();
                Array.Clear(jogSpeed, 0, 6);
                homingAxis = -1;
                Log("stop");
                break;
            case 32:
                for (int axis = 0; axis < 6; axis++)
                    moving[axis] = position[axis] = Get(p, 6 + 4 * axis);
                Log("coordinates: " + string.Join(" ", position));
                break;
            case 33:
                Log("soft limits: " + string.Join(" ", Enumerable.Range(0, 12).Select(i => Get(p, 6 + 4 * i))));
                break;
            case 34:
                Log("analog out: " + Get(p, 6));
                break;
            case 40:
                jogSpeed[p[6]] = (p[7] == 0 ? 1 : -1) * Get(p, 8);
                Log("jog on: axis " + p[6] + " speed " + jogSpeed[p[6]]);
                break;
            case 41:
                jogSpeed[p[6]] = 0;
                Log("jog off: axis " + p[6] + " at " + position[p[6]]);
                break;
            case 42:
                homingAxis = p[6];
                homingSpeed = Math.Max(1, Get(p, 7));
                Log("home: axis " + homingAxis + " speed " + homingSpeed);
                break;
            case 50:
                probing = p[6] != 0;
                for (int i = 0; i < p[7]; i++)
                    points.Enqueue(Enumerable.Range(0, 6).Select(axis => Get(p, 8 + 24 * i + 4 * axis)).ToArray());
                break;
        }
    }

    static void Tick()
    {
        if (points.Count > 0)
        {
            int[] point = points.Dequeue();
            for (int axis = 0; axis < 6; axis++)
                moving[axis] = point[axis];
            if (points.Count == 0 && probing)
            {
                probing = false;
                events |= 2;
                pushStatus = true;
                Log("probe hit at " + string.Join(" ", point));
            }
        }
        for (int axis = 0; axis < 6; axis++)
            moving[axis] += jogSpeed[axis] * TickSeconds;
        if (homingAxis >= 0)
        {
            double step = homingSpeed * TickSeconds;
            double at = moving[homingAxis];
            moving[homingAxis] = Math.Abs(at) <= step ? 0 : at - Math.Sign(at) * step;
            if (moving[homingAxis] == 0)
            {
                Log("homed: axis " + homingAxis);
                homingAxis = -1;
                events |= 1;
            }
        }
        for (int axis = 0; axis < 6; axis++)
            position[axis] = (int)Math.Round(moving[axis]);
    }

    static void Main(string[] args)
    {
        foreach (string option in args.Skip(1))
        {
            string[] pair = option.Split('=');
            options[pair[0].ToLowerInvariant()] = pair[1].StartsWith("0x") ? int.Parse(pair[1].Substring(2), NumberStyles.HexNumber) : int.Parse(pair[1]);
        }
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, int.Parse(args[0])));
        Log("controller listening on 127.0.0.1:" + args[0]);
        var clock = Stopwatch.StartNew();
        long ticks = 0;
        byte[] buffer = new byte[2048];
        EndPoint plugIn = null;
        int lastId = 0;
        while (true)
        {
            if (socket.Poll(2000, SelectMode.SelectRead))
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                int length = socket.ReceiveFrom(buffer, ref sender);
                byte[] plain = Decode(buffer.Take(length).ToArray());
                if (plain != null)
                {
                    Act(plain);
                    plugIn = sender;
                    lastId = plain[4] << 8 | plain[5];
                    socket.SendTo(Status(lastId), sender);
                }
            }
            for (; ticks < clock.Elapsed.TotalSeconds / TickSeconds; ticks++)
                Tick();
            // While probing the plug-in asks for no status, so the probe hit is sent unasked.
            if (pushStatus && plugIn != null)
                socket.SendTo(Status(++lastId & 0xFFFF), plugIn);
            pushStatus = false;
        }
    }
}

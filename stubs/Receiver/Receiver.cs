// Stand-in for the remote's USB radio receiver; it is not the real device. Run behind a
// pseudo-terminal (socat PTY,link=PATH,raw,echo=0 EXEC:"mono Receiver.exe CONNECTED LEVEL"), it
// reads the plug-in's frames on standard input and answers on standard output: a settings frame
// (0x55 0x01 channel/region, power time, brightness, decimals, sum) is logged on standard error,
// and a status poll (0x55 0x02 sum) is answered with 0x55 0x02, the remote connected (the first
// argument, 0 or 1), the signal level (the second, 0..500) high and low byte, and the sum.
using System;
using System.IO;

class Receiver
{
    static int ReadByte(Stream input)
    {
        int value = input.ReadByte();
        if (value < 0)
            Environment.Exit(0);
        return value;
    }

    static void Main(string[] args)
    {
        byte connected = byte.Parse(args[0]);
        int level = int.Parse(args[1]);
        Stream input = Console.OpenStandardInput();
        Stream output = Console.OpenStandardOutput();
        while (true)
        {
            if (ReadByte(input) != 0x55)
                continue;
            int command = ReadByte(input);
            if (command == 0x01)
            {
                byte[] frame = new byte[5];
                for (int i = 0; i < frame.Length; i++)
                    frame[i] = (byte)ReadByte(input);
                Console.Error.WriteLine("settings: channel/region {0} power time {1} brightness {2} decimals {3}", frame[0], frame[1], frame[2], frame[3]);
            }
            else if (command == 0x02)
            {
                ReadByte(input);
                byte[] answer = { 0x55, 0x02, connected, (byte)(level >> 8), (byte)level, 0 };
                for (int i = 0; i < 5; i++)
                    answer[5] += answer[i];
                output.Write(answer, 0, answer.Length);
                output.Flush();
            }
        }
    }
}

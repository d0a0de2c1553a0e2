// Stand-in for the tablet's controller service, which belongs to the device and cannot be had
// here. It serves the controller service's pipe with NamedPipeClass's own protocol and types:
// one 32-bit register for each name that a Get or Set command carries, printed on each Set; key
// matrices printed as they arrive; and the event codes typed on the console, in hex, sent to the
// clients that asked for events.
//
// Usage: ControllerService [NAME=VALUE ...], for example
//   ControllerService AutoFunctionStatus=0x8 AttachedDevice1=0x5 DeviceStatus1=0x5 DeviceStatus3=0x2 RFSwitchStatus=1
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using ButtonSettings;
using PipeCmd = ButtonSettings.NamedPipeClass.PipeCmd;

static class Program
{
    static readonly Dictionary<string, uint> Registers = new Dictionary<string, uint>();
    static readonly List<Stream> EventClients = new List<Stream>();

    static int Main(string[] args)
    {
        foreach (PipeCmd command in Enum.GetValues<PipeCmd>())
        {
            if (command != PipeCmd.SetKeyMatrixType)
            {
                Registers[Register(command)] = 0;
            }
        }
        foreach (string arg in args)
        {
            string[] pair = arg.Split('=');
            if (pair.Length != 2 || !Registers.ContainsKey(pair[0]))
            {
                Console.Error.WriteLine("Unknown start value '" + arg + "'. Registers: " + string.Join(", ", Registers.Keys));
                return 2;
            }
            Registers[pair[0]] = ParseNumber(pair[1]);
        }

        NamedPipeServerStream server = Listen();
        Console.WriteLine("Listening on pipe " + NamedPipeClass.PipeName);
        new Thread(() => Accept(server)) { IsBackground = true }.Start();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length > 0)
            {
                SendEvent(int.Parse(line.Trim(), NumberStyles.HexNumber));
            }
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>
    /// The register that a command names: its name without Get or Set.
    /// </summary>
    static string Register(PipeCmd command)
    {
        return command.ToString().Substring(3);
    }

    static uint ParseNumber(string text)
    {
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? uint.Parse(text.Substring(2), NumberStyles.HexNumber)
            : uint.Parse(text);
    }

    static NamedPipeServerStream Listen()
    {
        return new NamedPipeServerStream(NamedPipeClass.PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    static void Accept(NamedPipeServerStream server)
    {
        while (true)
        {
            server.WaitForConnection();
            NamedPipeServerStream client = server;
            server = Listen();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(NamedPipeServerStream pipe)
    {
        try
        {
            byte[] head = new byte[4];
            if (!NamedPipeClass.ReadFull(pipe, head, Timeout.Infinite))
            {
                pipe.Dispose();
                return;
            }
            int command = BitConverter.ToInt32(head, 0);
            uint reply;
            if (command == (int)PipeCmd.SetKeyMatrixType)
            {
                reply = KeyMatrix(pipe, head);
            }
            else
            {
                byte[] value = new byte[2];
                NamedPipeClass.ReadFull(pipe, value, Timeout.Infinite);
                if (command == NamedPipeClass.EventRequest)
                {
                    lock (EventClients)
                    {
                        EventClients.Add(pipe);
                    }
                    Console.WriteLine("Events requested");
                    return;
                }
                reply = Command((PipeCmd)command, BitConverter.ToUInt16(value, 0));
            }
            pipe.Write(BitConverter.GetBytes(reply), 0, 4);
            pipe.Flush();
        }
        catch (Exception e) when (e is IOException || e is AggregateException)
        {
            Console.WriteLine("Client dropped: " + e.Message);
        }
        pipe.Dispose();
    }

    /// <summary>
    /// A Get answers the register's value; a Set writes the value and answers it back.
    /// </summary>
    static uint Command(PipeCmd command, ushort value)
    {
        string name = command.ToString();
        if (!Enum.IsDefined(command))
        {
            Console.WriteLine("Unknown command " + (int)command);
            return 0;
        }
        lock (Registers)
        {
            if (name.StartsWith("Set"))
            {
                Registers[Register(command)] = value;
                Console.WriteLine(name + " 0x" + value.ToString("X"));
            }
            return Registers[Register(command)];
        }
    }

    static uint KeyMatrix(Stream pipe, byte[] head)
    {
        byte[] request = new byte[Marshal.SizeOf<NamedPipeClass.PipeCmdKeyMapStruct>()];
        head.CopyTo(request, 0);
        byte[] rest = new byte[request.Length - head.Length];
        NamedPipeClass.ReadFull(pipe, rest, Timeout.Infinite);
        rest.CopyTo(request, head.Length);
        GCHandle handle = GCHandle.Alloc(request, GCHandleType.Pinned);
        NamedPipeClass.PipeCmdKeyMapStruct keyMap;
        try
        {
            keyMap = Marshal.PtrToStructure<NamedPipeClass.PipeCmdKeyMapStruct>(handle.AddrOfPinnedObject());
        }
        finally
        {
            handle.Free();
        }
        NamedPipeClass.SETKEYMATRIXTYPE set = keyMap.SetKeyMatrixType;
        List<string> keys = new List<string>();
        for (int i = 0; i < set.Matrix.Count && i < set.Matrix.Keys.Length; i++)
        {
            keys.Add(set.Matrix.Keys[i].Flags.ToString("X2") + ":" + set.Matrix.Keys[i].MakeCode.ToString("X2"));
        }
        Console.WriteLine("SetKeyMatrixType type=" + set.Type + " count=" + set.Matrix.Count + " keys=" + string.Join(" ", keys));
        return 0;
    }

    static void SendEvent(int code)
    {
        byte[] data = BitConverter.GetBytes(code);
        int sent = 0;
        lock (EventClients)
        {
            foreach (Stream client in EventClients.ToArray())
            {
                try
                {
                    client.Write(data, 0, 4);
                    client.Flush();
                    sent++;
                }
                catch (IOException)
                {
                    EventClients.Remove(client);
                    client.Dispose();
                }
            }
        }
        Console.WriteLine("Event 0x" + code.ToString("X") + " sent to " + sent + " client(s)");
    }
}

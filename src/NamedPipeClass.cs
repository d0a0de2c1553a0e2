using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ButtonSettings
{
    /// <summary>
    /// Client of the controller service's named pipe, in byte mode. Each command opens its own
    /// connection and writes a request: the command as an Int32 and its value as a UInt16, or,
    /// for SetKeyMatrixType, the whole marshalled PipeCmdKeyMapStruct, which also starts with the
    /// command. The service answers every request with a UInt32. RequestStartEvent sends the
    /// command EventRequest on a connection that stays open, and the service writes each
    /// controller event to it as an Int32. All values are little-endian.
    /// </summary>
    public class NamedPipeClass
    {
        internal const string PipeName = "ButtonSettingsController";

        /// <summary>
        /// The request for the controller's events. It lies outside PipeCmd.
        /// </summary>
        internal const int EventRequest = -1;

        /// <summary>
        /// Milliseconds a command waits for the service to accept it and to answer.
        /// </summary>
        internal const int Timeout = 1000;

        public enum PipeCmd
        {
            GetAutoFunctionStatus,
            SetAutoFunctionStatus,
            GetAttachedDevice1,
            GetDeviceStatus1,
            GetDeviceStatus3,
            GetRFSwitchStatus,
            GetRotatationStatus,
            GetProgramKey1,
            GetProgramKey2,
            GetProgramKey3,
            SetProgramKey1,
            SetProgramKey2,
            SetProgramKey3,
            SetKeyMatrixType
        }

        /// <summary>
        /// One key of a key matrix: Flags 0 for a plain scan code, 2 for an 0xE0 prefix and 4 for
        /// an 0xE1 prefix, and the scan code's low byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct KEYMAPTYPE
        {
            public Byte Flags;
            public Byte MakeCode;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct KEYMATRIXTYPE
        {
            public byte Count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public KEYMAPTYPE[] Keys;

            public KEYMATRIXTYPE(byte count, KEYMAPTYPE[] keys)
            {
                Count = count;
                Keys = keys;
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SETKEYMATRIXTYPE
        {
            public byte Type;
            public KEYMATRIXTYPE Matrix;

            public SETKEYMATRIXTYPE(byte type, KEYMATRIXTYPE matrix)
            {
                Type = type;
                Matrix = matrix;
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PipeCmdKeyMapStruct
        {
            public PipeCmd Command;
            public SETKEYMATRIXTYPE SetKeyMatrixType;
        }

        public delegate void ACPIEventDelegate(int Event);

        public event ACPIEventDelegate ACPIEventCallback;

        private NamedPipeClientStream eventPipe;
        private Thread eventThread;

        /// <summary>
        /// Returns the service's reply: for a Get the register's value.
        /// </summary>
        public UInt32 SendPipeCommand(PipeCmd Command, UInt16 Value)
        {
            return Send(Request((int)Command, Value));
        }

        public UInt32 SendPipeCommand(PipeCmdKeyMapStruct KeyMap)
        {
            int size = Marshal.SizeOf(typeof(PipeCmdKeyMapStruct));
            byte[] request = new byte[size];
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(KeyMap, buffer, false);
                Marshal.Copy(buffer, request, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return Send(request);
        }

        /// <summary>
        /// Raises ACPIEventCallback with each event code from the service, on a background thread,
        /// until RequestStopEvent.
        /// </summary>
        public void RequestStartEvent()
        {
            NamedPipeClientStream pipe = Open();
            byte[] request = Request(EventRequest, 0);
            pipe.Write(request, 0, request.Length);
            eventPipe = pipe;
            eventThread = new Thread(() => ReadEvents(pipe));
            eventThread.IsBackground = true;
            eventThread.Start();
        }

        /// <summary>
        /// Closing the pipe ends the pending read, and no callback follows once this returns.
        /// </summary>
        public void RequestStopEvent()
        {
            eventPipe.Dispose();
            eventThread.Join();
        }

        private void ReadEvents(Stream pipe)
        {
            byte[] code = new byte[4];
            try
            {
                while (ReadFull(pipe, code, System.Threading.Timeout.Infinite))
                {
                    ACPIEventDelegate callback = ACPIEventCallback;
                    if (callback != null)
                    {
                        callback(BitConverter.ToInt32(code, 0));
                    }
                }
            }
            // Closing the pipe, here or at the service, ends the events.
            catch (AggregateException) { }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        private static NamedPipeClientStream Open()
        {
            NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(Timeout);
            return pipe;
        }

        private static byte[] Request(int command, UInt16 value)
        {
            byte[] request = new byte[6];
            BitConverter.GetBytes(command).CopyTo(request, 0);
            BitConverter.GetBytes(value).CopyTo(request, 4);
            return request;
        }

        private static UInt32 Send(byte[] request)
        {
            using (NamedPipeClientStream pipe = Open())
            {
                pipe.Write(request, 0, request.Length);
                byte[] reply = new byte[4];
                if (!ReadFull(pipe, reply, Timeout))
                {
                    throw new IOException("The controller service closed the pipe without an answer.");
                }
                return BitConverter.ToUInt32(reply, 0);
            }
        }

        /// <summary>
        /// Fills the buffer from the stream. Returns false when the stream ends first, and throws
        /// TimeoutException when a read waits longer than timeout milliseconds.
        /// </summary>
        internal static bool ReadFull(Stream stream, byte[] buffer, int timeout)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                Task<int> read = stream.ReadAsync(buffer, done, buffer.Length - done);
                if (!read.Wait(timeout))
                {
                    throw new TimeoutException("The controller service did not answer.");
                }
                if (read.Result == 0)
                {
                    return false;
                }
                done += read.Result;
            }
            return true;
        }
    }
}

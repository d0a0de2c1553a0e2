using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using ButtonSettings;
using Xunit;
using PipeCmd = ButtonSettings.NamedPipeClass.PipeCmd;

namespace ButtonSettings.Tests
{
    /// <summary>
    /// NamedPipeClass against the controller service stand-in, started from stubs/ for each test.
    /// The pipe's name is one constant, so these tests share one class and run one at a time.
    /// </summary>
    public class NamedPipeClassTests
    {
        private sealed class ControllerService : IDisposable
        {
            private readonly Process process;

            public ControllerService(string startValues)
            {
                // Single throws unless exactly one ControllerService metadata entry exists, so a
                // missing setting fails here before any program starts.
                string path = typeof(NamedPipeClassTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                    .Single(a => a.Key == "ControllerService").Value;
                ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + Path.GetFullPath(path) + "\" " + startValues);
                info.RedirectStandardInput = true;
                info.RedirectStandardOutput = true;
                process = Process.Start(info);
                // Waiting for the Listening line keeps a test from connecting before the service
                // has created its pipe.
                Assert.StartsWith("Listening", ReadLine());
            }

            public string ReadLine()
            {
                var line = process.StandardOutput.ReadLineAsync();
                // The ten-second bound turns a silent or crashed service into a failed assertion
                // instead of a hung test.
                Assert.True(line.Wait(10000), "the controller service printed nothing");
                return line.Result;
            }

            public void Type(string line)
            {
                process.StandardInput.WriteLine(line);
                process.StandardInput.Flush();
            }

            public void Dispose()
            {
                // Killing the service and waiting for it to exit frees the shared pipe name before
                // the next test starts its own.
                process.Kill();
                process.WaitForExit();
                process.Dispose();
            }
        }

        [Fact]
        public void SetProgramKeyIsReadBackAsSetButtonECSettingDoesIt()
        {
            using (ControllerService service = new ControllerService("ProgramKey2=0xFF AutoFunctionStatus=0x8"))
            {
                NamedPipeClass pipe = new NamedPipeClass();
                Assert.Equal(0x8u, pipe.SendPipeCommand(PipeCmd.GetAutoFunctionStatus, 0));

                // Button 4 gets ScanCode (1) in bits 2-3 of ProgramKey2.
                uint value = pipe.SendPipeCommand(PipeCmd.GetProgramKey2, 0);
                // With the start value 0xFF: 0xFF & 0xF3 = 0xF3, then | 0x4 = 0xF7, which the
                // service stores and prints.
                value = (value & 0xF3) | (1 << 2);
                pipe.SendPipeCommand(PipeCmd.SetProgramKey2, (ushort)value);

                Assert.Equal("SetProgramKey2 0xF7", service.ReadLine());
                Assert.Equal(0xF7u, pipe.SendPipeCommand(PipeCmd.GetProgramKey2, 0));
                // ProgramKey1 had no start value, so 0 shows the Set changed only ProgramKey2.
                Assert.Equal(0u, pipe.SendPipeCommand(PipeCmd.GetProgramKey1, 0));
            }
        }

        [Fact]
        public void KeyMatrixReachesTheServiceIntact()
        {
            using (ControllerService service = new ControllerService(""))
            {
                NamedPipeClass.KEYMAPTYPE[] keys = new NamedPipeClass.KEYMAPTYPE[3];
                keys[0].Flags = 0;
                keys[0].MakeCode = 0x2A;
                keys[1].Flags = 2;
                keys[1].MakeCode = 0x1D;
                keys[2].Flags = 4;
                keys[2].MakeCode = 0x45;
                NamedPipeClass.PipeCmdKeyMapStruct command = new NamedPipeClass.PipeCmdKeyMapStruct();
                command.Command = PipeCmd.SetKeyMatrixType;
                command.SetKeyMatrixType = new NamedPipeClass.SETKEYMATRIXTYPE(5, new NamedPipeClass.KEYMATRIXTYPE(3, keys));

                new NamedPipeClass().SendPipeCommand(command);

                // The service prints each key as Flags:MakeCode in two hex digits, so this checks
                // that type, count and every key survived the struct layout.
                Assert.Equal("SetKeyMatrixType type=5 count=3 keys=00:2A 02:1D 04:45", service.ReadLine());
            }
        }

        [Fact]
        public void EventsReachTheCallbackUntilStopped()
        {
            using (ControllerService service = new ControllerService(""))
            {
                NamedPipeClass pipe = new NamedPipeClass();
                BlockingCollection<int> events = new BlockingCollection<int>();
                pipe.ACPIEventCallback += code => events.Add(code);
                pipe.RequestStartEvent();
                // Until this line appears, the service may not yet list this client, and a typed
                // code could reach no one.
                Assert.Equal("Events requested", service.ReadLine());

                service.Type("E081");
                Assert.True(events.TryTake(out int received, 5000));
                Assert.Equal(0xE081, received);
                // Consumes the report of the first event, so the next ReadLine gets the report for
                // D7.
                service.ReadLine();

                pipe.RequestStopEvent();
                service.Type("D7");
                Assert.StartsWith("Event 0xD7", service.ReadLine());
                // The Event 0xD7 line shows the code was already sent, so nothing arriving within
                // 500 ms means the callback no longer fires after RequestStopEvent.
                Assert.False(events.TryTake(out _, 500));
            }
        }

        [Fact]
        public void CommandFailsWhenNoServiceListens()
        {
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Throws<TimeoutException>(() => new NamedPipeClass().SendPipeCommand(PipeCmd.GetProgramKey1, 0));
            // With no service running, the command must fail with TimeoutException, and within ten
            // seconds.
            Assert.True(watch.ElapsedMilliseconds < 10000);
        }
    }
}

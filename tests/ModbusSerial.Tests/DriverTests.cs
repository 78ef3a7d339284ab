using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PlugInDriver;
using Project;
using SharedMemory;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModbusSerial.Tests
{
    /// <summary>
    /// Runs the driver as the host joins it, on the stand-in lines of stubs/serial-line.sh, which the
    /// README's test command starts: COM1 RTU 9600 with devices 1 and 2, COM2 ASCII 19200 with device 3.
    /// </summary>
    public class DriverTests : IDisposable
    {
        const string Com1 = "/tmp/modbus-serial/COM1";
        const string Com2 = "/tmp/modbus-serial/COM2";
        /// <summary>
        /// No test line serves this path, so DeviceHealth expects its device's message to start
        /// with the connect error.
        /// </summary>
        const string Nowhere = "/tmp/modbus-serial/NONE";

        readonly SharedMemOperator memory = new SharedMemOperator();
        /// <summary>
        /// Each Start call replaces this driver, and Dispose stops only the current one. A test
        /// that starts twice must stop the first driver itself.
        /// </summary>
        IDriver driver;

        public DriverTests()
        {
            // One store serves the whole process: clear what an earlier test left, registers to -1.
            memory.WriteBits(_RegType.Coil, 0, 1024, new byte[1024]);
            memory.WriteBits(_RegType.DI, 0, 1024, new byte[1024]);
            // -1 marks a register that no driver wrote, so the asserts can tell an unpolled
            // address from a read 0, as with device 7's AI at address 13.
            short[] unset = Enumerable.Repeat((short)-1, 1024).ToArray();
            memory.WriteInt16Regs(_RegType.AI, 0, 1024, unset);
            memory.WriteInt16Regs(_RegType.AO, 0, 1024, unset);
            for (int slot = 0; slot < 1024; slot++)
                memory.WriteString(slot, "");
        }

        public void Dispose()
        {
            driver?.Stop();
        }

        [Fact]
        public void Project_GivesBlocksStatusAndMessageTheNextAddressesFromTheOffsets()
        {
            // Start reads device 1's single coil from the device into address 40, which gives 0.
            // Address 41 belongs to no block and keeps its 1.
            memory.WriteBits(_RegType.Coil, 40, 2, new byte[] { 1, 1 });

            // Blocks fill each area in order from its offset. Device 1's two AI go to 10 and 11,
            // device 2's to 12 and device 7's to 13. After device 1's two DI bits at 30 and 31
            // comes one status bit per device at 32, 33 and 34. Each device also gets one message
            // slot, at 50, 51 and 52.
            string listing = Start(Project(new[] { Port(0, Com1) },
                    Device(Com1, 1, "DI 0 2", "AI 0 2", "AO 0 1", "DO 0 1"),
                    Device(Com1, 2, "AI 0 1"),
                    Device(Com1, 7, "AI 0 1")),
                ai: 10, ao: 20, di: 30, coil: 40, text: 50);

            Assert.Equal(new[] { "COM" + Com1, "Device1", "Device2", "Device7" }, Lines(listing));
            // Device 7 never answers, so its message appears only after a pass has waited out its
            // 300 ms time-out. The asserts below rely on that pass.
            WaitFor(() => Message(52) != "", "device 7's error");
            Assert.Equal(new short[] { 1000, 1001, 2000, -1 }, Registers(_RegType.AI, 10, 4));
            Assert.Equal(new short[] { 100, -1 }, Registers(_RegType.AO, 20, 2));
            Assert.Equal(new byte[] { 0, 1 }, Bits(_RegType.Coil, 40, 2));
            Assert.Equal(new byte[] { 1, 0, 1, 1, 0 }, Bits(_RegType.DI, 30, 5));
            Assert.Equal("", Message(50) + Message(51));
            Assert.Contains("[ID=7]", Message(52));
        }

        [Fact]
        public void Start_MirrorsInputsIntoSharedMemoryOnEveryPass()
        {
            Start(Project(new[] { Port(0, Com1) }, Device(Com1, 1, "DI 0 4", "AI 0 4")));

            WaitFor(() => Registers(_RegType.AI, 0, 4).SequenceEqual(new short[] { 1000, 1001, 1002, 1003 }), "AI 1000..1003");
            // The first four bits come from the device; device 1's status bit follows at address
            // 4.
            Assert.Equal(new byte[] { 1, 0, 1, 0, 1 }, Bits(_RegType.DI, 0, 5));

            // Overwriting one AI and one DI and then waiting for both to come back shows the
            // inputs are polled again, not read only once.
            memory.WriteInt16Regs(_RegType.AI, 0, 1, new short[] { -1 });
            memory.WriteBits(_RegType.DI, 0, 1, new byte[] { 0 });
            WaitFor(() => Registers(_RegType.AI, 0, 1)[0] == 1000 && Bits(_RegType.DI, 0, 1)[0] == 1, "the next pass");
        }

        [Fact]
        public void AsciiMode_PollsTheDeviceOnTheAsciiLine()
        {
            Start(Project(new[] { Port(0, Com2, "ASCII", 19200) }, Device(Com2, 3, "AI 0 2")));

            WaitFor(() => Registers(_RegType.AI, 0, 2).SequenceEqual(new short[] { 3000, 3001 }), "AI 3000, 3001");
            Assert.Equal("", Message(0));
        }

        [Fact]
        public void Start_ReadsCoilsAndHoldingRegistersOnce()
        {
            memory.WriteBits(_RegType.Coil, 0, 8, Enumerable.Repeat((byte)1, 8).ToArray());

            // A long poll delay keeps the scan thread's first pass well after Start returns.
            Start(Project(new[] { Port(0, Com1, delay: 1000) }, Device(Com1, 1, "DO 0 8", "AO 0 4")));

            // Zeros and 100 to 103 are the device's values. Start read them itself before it
            // returned, over the coils set to 1 above.
            Assert.Equal(new byte[8], Bits(_RegType.Coil, 0, 8));
            Assert.Equal(new short[] { 100, 101, 102, 103 }, Registers(_RegType.AO, 0, 4));
        }

        [Fact]
        public void ChangedOutputs_AreWrittenToTheDevice()
        {
            // Each output is polled twice: a client changes the first copy, and the second copy
            // shows what the device then holds.
            XMLProject project = Project(new[] { Port(0, Com1) }, Device(Com1, 2, "DO 10 1", "DO 10 1", "AO 10 1", "AO 10 1"));
            Start(project);
            // The targets are the opposite of the coil and one more than the register that Start
            // read, so the second copies match only after the driver has written them to the
            // device.
            byte coil = (byte)(1 - Bits(_RegType.Coil, 0, 1)[0]);
            short register = (short)(Registers(_RegType.AO, 0, 1)[0] + 1);

            WaitFor(() =>
            {
                // A pass that compared before the client's change reads the device back over it.
                if (Bits(_RegType.Coil, 0, 1)[0] != coil)
                    memory.WriteOneBit(_RegType.Coil, 0, coil);
                if (Registers(_RegType.AO, 0, 1)[0] != register)
                    memory.WriteInt16Regs(_RegType.AO, 0, 1, new[] { register });
                return Bits(_RegType.Coil, 1, 1)[0] == coil && Registers(_RegType.AO, 1, 1)[0] == register;
            }, "the device to take the new outputs");
            // Stopping here leaves the next driver as the only one on COM1.
            driver.Stop();

            // A second driver reads them from the device at its start.
            memory.WriteOneBit(_RegType.Coil, 0, (byte)(1 - coil));
            memory.WriteInt16Regs(_RegType.AO, 0, 1, new short[] { -1 });
            Start(project);
            Assert.Equal(coil, Bits(_RegType.Coil, 0, 1)[0]);
            Assert.Equal(register, Registers(_RegType.AO, 0, 1)[0]);
        }

        [Fact]
        public void DeviceHealth_FailuresGiveStatusZeroAndTheirErrorText()
        {
            // Device 1 answers, 7 does not, 2 answers with an exception (address past its table),
            // and 3 sits on a port that cannot be opened.
            Start(Project(new[] { Port(0, Com1), Port(1, Nowhere) },
                Device(Com1, 1, "AI 0 1"), Device(Com1, 7, "AI 0 1"), Device(Com1, 2, "AI 150 1"), Device(Nowhere, 3, "AI 0 1")));

            // Device 7 reports only after its time-out and device 2 only after its exception
            // answer, so the test waits for both.
            WaitFor(() => Message(1) != "" && Message(2) != "", "the errors of devices 7 and 2");
            // Here the status bits sit at DI 0 to 3, one per device, since there are no DI blocks;
            // only device 1's is 1.
            Assert.Equal(new byte[] { 1, 0, 0, 0 }, Bits(_RegType.DI, 0, 4));
            Assert.Equal("", Message(0));
            Assert.Contains("timed out", Message(1));
            // This text comes from SlaveException's message, which carries the code the device
            // answered.
            Assert.Contains("exception code 2", Message(2));
            Assert.StartsWith("[Modbus Serial] connect error:", Message(3));
        }

        [Fact]
        public void Stop_EndsTheScanThreadsSoTheHostProcessExits()
        {
            string file = ProjectFile(new[] { Port(0, Com1), Port(1, Com2, "ASCII", 19200) },
                Device(Com1, 1, "AI 0 1"), Device(Com2, 3, "AI 0 1"));
            // Host.exe must sit in the test's output folder. The project path is passed as its
            // argument, which Program reads as args[0].
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Host.exe") + "\" " + file)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (Process host = Process.Start(start))
            {
                // Program prints the GetLastError line right after Start, so quit is sent only
                // once the driver runs.
                while (!host.StandardOutput.ReadLine().StartsWith("GetLastError"))
                {
                }
                host.StandardInput.WriteLine("quit");
                // A host still running after 10 s is killed so it does not outlive the test, and
                // the test then fails.
                bool exited = host.WaitForExit(10000);
                if (!exited)
                    host.Kill();
                Assert.True(exited, "the host process still runs after quit");
            }
        }

        [Fact]
        public void StartAfterStop_PollsAgain()
        {
            Start(Project(new[] { Port(0, Com1) }, Device(Com1, 1, "AI 0 1")));
            WaitFor(() => Registers(_RegType.AI, 0, 1)[0] == 1000, "AI 1000");
            driver.Stop();

            memory.WriteInt16Regs(_RegType.AI, 0, 1, new short[] { -1 });
            // The same driver object is started again with its project and offsets unchanged. The
            // AI reset to -1 must come back as 1000.
            driver.Start();
            WaitFor(() => Registers(_RegType.AI, 0, 1)[0] == 1000, "AI 1000 after the restart");
        }

        [Theory]
        [InlineData(0, 1)]
        [InlineData(1, 0)]
        public void NoPortOrNoDevice_NothingIsConfigured(int ports, int devices)
        {
            // Take keeps the first port or device, or none. One case has a device but no port, the
            // other a port but no device, and either way the listing must be empty.
            string listing = Start(Project(new[] { Port(0, Com1) }.Take(ports).ToArray(),
                new[] { Device(Com1, 1, "AI 0 1") }.Take(devices).ToArray()));

            Assert.Equal("", listing);
        }

        [Fact]
        public void DeviceOnAPortNotConfigured_IsNeverPolled()
        {
            // The COM2 device comes first, but its port is not in the project. It is left out of
            // the listing, yet it still holds AI address 0, which stays -1, so device 1's register
            // lands at 1.
            string listing = Start(Project(new[] { Port(0, Com1) }, Device(Com2, 3, "AI 0 1"), Device(Com1, 1, "AI 0 1")));

            Assert.Equal(new[] { "COM" + Com1, "Device1" }, Lines(listing));
            WaitFor(() => Registers(_RegType.AI, 1, 1)[0] == 1000, "device 1's AI");
            Assert.Equal(-1, Registers(_RegType.AI, 0, 1)[0]);
        }

        [Fact]
        public void ConvertToInt_ReadsEmptyAsZeroAndTakesEveryModbusAddress()
        {
            var plain = new Driver();

            // Empty text reads as 0, and 65535, the top 16-bit address, converts whole.
            Assert.Equal(0, plain.ConvertToInt(""));
            Assert.Equal(65535, plain.ConvertToInt("65535"));
        }

        /// <summary>
        /// Creates the driver as the host does, hands it the project and starts it; returns what
        /// the driver printed while it read the project.
        /// </summary>
        string Start(XMLProject project, int ai = 0, int ao = 0, int di = 0, int coil = 0, int text = 0)
        {
            driver = new Driver
            {
                InputRegisterOffset = ai,
                HoldingRegisterOffset = ao,
                InputStatusOffset = di,
                CoilStatusOffset = coil,
                StringOffset = text,
            };
            TextWriter console = Console.Out;
            var listing = new StringWriter();
            // Output is captured only while Project is set, and finally restores the console even
            // if the setter throws. Whatever Start prints goes to the real console.
            Console.SetOut(listing);
            try
            {
                driver.Project = project;
            }
            finally
            {
                Console.SetOut(console);
            }
            driver.Start();
            return listing.ToString();
        }

        static string Port(int i, string name, string mode = "RTU", int baud = 9600, int delay = 20)
        {
            // Element names carry the port index i. Every port gets 8 data bits, parity 0, one
            // stop bit and a 300 ms time-out.
            return $"<ComPort{i}>{name}</ComPort{i}><Mode{i}>{mode}</Mode{i}><BaudRate{i}>{baud}</BaudRate{i}>" +
                $"<DataBit{i}>8</DataBit{i}><Parity{i}>0</Parity{i}><StopBit{i}>1</StopBit{i}>" +
                $"<TimeOut{i}>300</TimeOut{i}><DelayBetweenPoll{i}>{delay}</DelayBetweenPoll{i}>";
        }

        /// <summary>
        /// Each block is "type start length", as in "AI 0 4".
        /// </summary>
        static string Device(string port, int id, params string[] blocks)
        {
            // A fresh Guid gives each device a distinct Key. RegisterNumber is the block count,
            // and block j's fields carry j in their names.
            string xml = $"<Device Key=\"{Guid.NewGuid()}\"><ComPort>{port}</ComPort><ID>{id}</ID><RegisterNumber>{blocks.Length}</RegisterNumber>";
            for (int j = 0; j < blocks.Length; j++)
            {
                string[] block = blocks[j].Split(' ');
                xml += $"<RegisterType{j}>{block[0]}</RegisterType{j}><StartAddress{j}>{block[1]}</StartAddress{j}><RegisterLength{j}>{block[2]}</RegisterLength{j}>";
            }
            return xml + "</Device>";
        }

        static string ProjectFile(string[] ports, params string[] devices)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, $"<Project><Driver Key=\"ModbusSerial\"><ComPortNumber>{ports.Length}</ComPortNumber>{string.Concat(ports)}" +
                $"<DeviceNum>{devices.Length}</DeviceNum>{string.Concat(devices)}</Driver></Project>");
            return path;
        }

        static XMLProject Project(string[] ports, params string[] devices)
        {
            return new XMLProject(ProjectFile(ports, devices));
        }

        static string[] Lines(string text)
        {
            return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static void WaitFor(Func<bool> condition, string what)
        {
            // Checks every 20 ms and fails through Assert with the given text once 10 s pass
            // without the condition.
            for (DateTime deadline = DateTime.Now.AddSeconds(10); !condition(); Thread.Sleep(20))
                Assert.True(DateTime.Now < deadline, "no " + what + " within 10 s");
        }

        short[] Registers(_RegType type, int addr, int length)
        {
            var data = new short[length];
            memory.ReadInt16Regs(type, addr, length, data);
            return data;
        }

        byte[] Bits(_RegType type, int addr, int length)
        {
            var data = new byte[length];
            memory.ReadBits(type, addr, length, data);
            return data;
        }

        string Message(int slot)
        {
            return memory.ReadString(slot);
        }
    }
}

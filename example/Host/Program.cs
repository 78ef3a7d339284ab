// The host's part, as the SCADA runtime would do it, and no more: load the project, create the
// driver, set its offsets, hand it the project, start it; then act as an HMI client on shared memory.
using System;
using SharedMemory;

class Program
{
    const string Commands = "Commands: show, DO <addr> <0|1>, AO <addr> <value>, quit";

    static void Main(string[] args)
    {
        // Without an argument the project path is relative to the working directory.
        var project = new Project.XMLProject(args.Length > 0 ? args[0] : "example/project.xml");
        PlugInDriver.IDriver driver = new ModbusSerial.Driver();
        // Every offset is 0, so blocks, status bits and messages start at address 0 of each area
        // and at slot 0.
        driver.InputRegisterOffset = 0;
        driver.HoldingRegisterOffset = 0;
        driver.InputStatusOffset = 0;
        driver.CoilStatusOffset = 0;
        driver.StringOffset = 0;
        // The offsets are set before the project, and the project before Start, in the same order
        // as the tests' Start helper.
        driver.Project = project;
        driver.Start();
        // The Stop test reads output up to the first line that starts with GetLastError and then
        // sends quit, so this line must come after Start.
        Console.WriteLine("GetLastError() = " + driver.GetLastError());
        Console.WriteLine(Commands);

        var memory = new SharedMemOperator();
        string line;
        // End of input leaves the loop just as quit does, so Stop still runs.
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;
            if (words[0] == "quit")
                break;
            if (words[0] == "show")
                Show(memory);
            else if (words[0] == "DO" && words.Length == 3)
                memory.WriteOneBit(_RegType.Coil, int.Parse(words[1]), byte.Parse(words[2]));
            else if (words[0] == "AO" && words.Length == 3)
                memory.WriteInt16Regs(_RegType.AO, int.Parse(words[1]), 1, new[] { short.Parse(words[2]) });
            else
                Console.WriteLine(Commands);
        }
        driver.Stop();
    }

    static void Show(SharedMemOperator memory)
    {
        var bits = new byte[16];
        var registers = new short[16];
        foreach (var type in new[] { _RegType.Coil, _RegType.DI })
        {
            memory.ReadBits(type, 0, 16, bits);
            Console.WriteLine(type + ": " + string.Join(" ", bits));
        }
        foreach (var type in new[] { _RegType.AI, _RegType.AO })
        {
            memory.ReadInt16Regs(type, 0, 16, registers);
            Console.WriteLine(type + ": " + string.Join(" ", registers));
        }
        // All 1024 string slots are scanned. ReadString gives an empty string for a slot never
        // written, and such slots are skipped.
        for (int slot = 0; slot < 1024; slot++)
        {
            string message = memory.ReadString(slot);
            if (message != "")
                Console.WriteLine("message " + slot + ": " + message);
        }
    }
}

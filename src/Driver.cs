/*
 * Builds the serial port and device layout from the project's driver and device settings when
 * Project is assigned. Each register block, and each device's status bit and message string, gets
 * its own run of shared memory slots by advancing a per-type offset. Start then makes one
 * DriverScan per port that opens and runs its Scan loop on its own thread, and Stop closes those
 * ports and aborts the threads. The offset setters must be called before Project, because the
 * layout is worked out inside its setter from their current values.
 */
namespace ModbusSerial
{
    using Project;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using Modbus;
    using Modbus.Device;
    using System.IO.Ports;
    using Modbus.IO;
    using SharedMemory;


    public class Driver : PlugInDriver.IDriver
    {

        #region 變數宣告

        private Project.XMLProject _project;

        /// <summary>
        /// Next free slot in each shared memory area; each block or per-device slot takes the
        /// current value and moves it on. For example, a coil offset of 100 and a DO block of
        /// length 8 give slots 100 to 107 and leave the offset at 108.
        /// </summary>
        private int _inputRegisterOffset = -1;
        private int _holdingRegisterOffset = -1;
        private int _inputStatusOffset = -1;
        private int _coilStatusOffset = -1;
        private int _stringOffset = -1;

        List<ModbusCom> listModbusCom = new List<ModbusCom>();
        /// <summary>
        /// Filled side by side in Start, with one entry each per port that opened, so index i of
        /// both lists refers to the same port; Stop relies on this.
        /// </summary>
        List<Thread> listThreadScan = new List<Thread>();
        List<DriverScan> listDriverScan = new List<DriverScan>();
        SharedMemOperator RegOperator = new SharedMemOperator();



        #endregion

        #region PropertySetter
        /// <summary>
        /// Write-only; the Project setter reads and advances the value, so set it before assigning
        /// Project.
        /// </summary>
        public int InputRegisterOffset
        {
            set { _inputRegisterOffset = value; }
        }
        public int HoldingRegisterOffset
        {
            set { _holdingRegisterOffset = value; }
        }
        public int InputStatusOffset
        {
            set { _inputStatusOffset = value; }
        }

        public int CoilStatusOffset
        {
            set { _coilStatusOffset = value; }
        }

        public int StringOffset
        {
            set { _stringOffset = value; }
        }


        public Project.XMLProject Project
        {
            set
            {
                _project = value;

                string driverKey = "ModbusSerial";//區分檔頭檔尾driver的key

                _project.DriverKey = driverKey;

                int comPortNumber = ConvertToInt(_project.GetDriver("ComPortNumber"));

                // A count of zero, or an empty setting (which ConvertToInt reads as 0), ends setup
                // with no ports, so Start then does nothing.
                if (comPortNumber <= 0) return;

                int deviceNumber = ConvertToInt(_project.GetDriver("DeviceNum"));

                // This return comes before the port loop, so with no devices not even the ports
                // are recorded.
                if (deviceNumber <= 0) return;


                #region 記錄使用幾個COM port
                for (int i = 0; i < comPortNumber; i++)
                {
                    ModbusCom mcom = new ModbusCom();

                    mcom.COMPortName = _project.GetDriver("ComPort" + i.ToString());
                    mcom.Mode = _project.GetDriver("Mode" + i.ToString());
                    // Unlike the other fields, the baud rate goes through Convert.ToInt64
                    // directly, so an empty setting throws instead of reading as 0.
                    mcom.Baudrate = Convert.ToInt64(_project.GetDriver("BaudRate" + i.ToString()));
                    mcom.DataBit = ConvertToInt(_project.GetDriver("DataBit" + i.ToString()));
                    // Only the first character of the parity text is used, and an empty one reads
                    // as "0". With "0", "1" or anything else it becomes 0, 1 or another value, and
                    // SerialConnect maps these to none, odd or even.
                    mcom.Parity = ConvertToInt(_project.GetDriver("Parity" + i.ToString()).PadRight(1, '0').Substring(0, 1));
                    mcom.StopBit = ConvertToInt(_project.GetDriver("StopBit" + i.ToString()));
                    // DriverScan uses Timeout as the Modbus transport's read timeout and
                    // DelayBetweenPoll as the Thread.Sleep pause between polls, both in
                    // milliseconds.
                    mcom.Timeout = ConvertToInt(_project.GetDriver("TimeOut" + i.ToString()));
                    mcom.DelayBetweenPoll = ConvertToInt(_project.GetDriver("DelayBetweenPoll" + i.ToString()));

                    // ModbusCom is a struct, so the list must exist before the struct is copied
                    // into listModbusCom; every copy then holds the same list.
                    mcom.ListDevice = new List<ModbusDevice>();

                    listModbusCom.Add(mcom);


                }

                #endregion

                #region Device-端判斷device在哪個com port中

                for (int i = 0; i < deviceNumber; i++)
                {
                    _project.DeviceKey = _project.GetDeviceKey(i);

                    int registerNumber = ConvertToInt(_project.GetDevice("RegisterNumber"));

                    ModbusDevice md = new ModbusDevice();

                    md.COMPortName = _project.GetDevice("ComPort");

                    md.ListRegister = new List<ModbusDeviceRegister>();

                    // A device with no register blocks skips this and keeps ID 0, but it still
                    // gets a status bit and a message slot below.
                    if (registerNumber > 0)
                    {

                        md.ID = Convert.ToByte(_project.GetDevice("ID"));


                        for (int j = 0; j < registerNumber; j++)
                        {


                            ModbusDeviceRegister mdr = new ModbusDeviceRegister();

                            string strRegType = _project.GetDevice("RegisterType" + j.ToString());

                            // DO, DI, AI and AO map to coils, input status, input registers and
                            // holding registers, each drawing from its own offset. Any other text
                            // leaves mdr at its defaults, a CoilStatus block of length 0 at memory
                            // slot 0, and that block is still added below.
                            switch (strRegType)
                            {
                                case "DO":
                                    mdr.Type = RegType.CoilStatus;

                                    mdr.StartAddress = ConvertToInt(_project.GetDevice("StartAddress" + j.ToString()));
                                    mdr.DataLength = ConvertToInt(_project.GetDevice("RegisterLength" + j.ToString()));

                                    mdr.MemoryStartAddress = _coilStatusOffset;

                                    _coilStatusOffset += mdr.DataLength;
                                    break;
                                case "DI":
                                    mdr.Type = RegType.InputStatus;
                                    mdr.StartAddress = ConvertToInt(_project.GetDevice("StartAddress" + j.ToString()));
                                    mdr.DataLength = ConvertToInt(_project.GetDevice("RegisterLength" + j.ToString()));

                                    mdr.MemoryStartAddress = _inputStatusOffset;

                                    _inputStatusOffset += mdr.DataLength;
                                    break;
                                case "AI":
                                    mdr.Type = RegType.InputRegister;
                                    mdr.StartAddress = ConvertToInt(_project.GetDevice("StartAddress" + j.ToString()));
                                    mdr.DataLength = ConvertToInt(_project.GetDevice("RegisterLength" + j.ToString()));

                                    mdr.MemoryStartAddress = _inputRegisterOffset;

                                    _inputRegisterOffset += mdr.DataLength;
                                    break;
                                case "AO":
                                    mdr.Type = RegType.HoldingRegister;
                                    mdr.StartAddress = ConvertToInt(_project.GetDevice("StartAddress" + j.ToString()));
                                    mdr.DataLength = ConvertToInt(_project.GetDevice("RegisterLength" + j.ToString()));

                                    mdr.MemoryStartAddress = _holdingRegisterOffset;

                                    _holdingRegisterOffset += mdr.DataLength;
                                    break;

                            }

                            md.ListRegister.Add(mdr);
                        }
                    }

                    // The status bit shares the DI area with input blocks and sits after this
                    // device's own. With the DI offset at 0 and one DI block of length 8, the
                    // inputs take 0 to 7, the status bit takes 8, and the next device starts at 9.
                    md.StatusAddr = _inputStatusOffset;
                    _inputStatusOffset += 1;
                    md.MessageAddr = _stringOffset;
                    _stringOffset += 1;

                    // The device goes to the first port whose name matches exactly; if none
                    // matches, it is never scanned, though its slots stay reserved.
                    for (int j = 0; j < listModbusCom.Count; j++)
                    {
                        if (listModbusCom[j].COMPortName == md.COMPortName)
                        {
                            // The indexer returns a copy of the struct, but the copy's ListDevice
                            // is the same list, so the Add is seen through the stored entry.
                            listModbusCom[j].ListDevice.Add(md);
                            break;
                        }
                    }

                }

                #endregion

                #region 信息顯示

                // A handler is added each time Project is assigned; it only writes the message to
                // debug output and does not keep the process from ending.
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
               {
                   Exception ex = (Exception)e.ExceptionObject;
                   Debug.WriteLine("RTU error=" + ex.Message);

               };

                for (int i = 0; i < listModbusCom.Count; i++)
                {
                    Console.WriteLine("COM" + listModbusCom[i].COMPortName);

                    for (int j = 0; j < listModbusCom[i].ListDevice.Count; j++)
                    {
                        Console.WriteLine("Device" + listModbusCom[i].ListDevice[j].ID);

                    }


                }

                #endregion






            }
        }
        #endregion


        /// <summary>
        /// One scanner and one thread are created for each port that opens; a port that cannot be
        /// opened gets none, so its devices keep the connect error. All scanners are built and their
        /// ports opened before any thread starts.
        /// </summary>
        public void Start()
        {

            if (listModbusCom.Count > 0)
            {

                //OpenCOM
                int res;

                for (int i = 0; i < listModbusCom.Count; i++)
                {
                    DriverScan dscan = new DriverScan();

                    dscan.ModbusCom = listModbusCom[i];

                    res = dscan.DriverInitial();

                    if (res != 0) continue;

                    Thread threadScan = new Thread(dscan.Scan);

                    listThreadScan.Add(threadScan);

                    listDriverScan.Add(dscan);

                }

                if (listThreadScan.Count > 0)
                {
                    for (int i = 0; i < listThreadScan.Count; i++)
                        listThreadScan[i].Start();

                }

            }
        }

        public void Stop()
        {

            // Indexes listDriverScan with the same i as listThreadScan, which holds because Start
            // adds to both together.
            for (int i = 0; i < listThreadScan.Count; i++)
            {
                try
                {
                    // The port is closed before the thread is aborted; SerialClose catches its own
                    // errors, so this catch handles those from Abort.
                    listDriverScan[i].SerialClose();
                    listThreadScan[i].Abort();
                }
                catch
                {
                    Debug.WriteLine("Serial Stop error");
                }
            }

            // An aborted thread cannot be started again, so the next Start builds new scanners.
            listThreadScan.Clear();
            listDriverScan.Clear();

        }

        /// <summary>
        /// Always 0; port and device failures are reported through each device's shared memory
        /// status bit and message instead.
        /// </summary>
        public int GetLastError()
        {
            return 0;
        }

        /// <summary>
        /// An empty setting counts as 0. The value is parsed as Int32, so every Modbus address
        /// (0 to 65535) is taken; text that is not numeric throws.
        /// </summary>
        public int ConvertToInt(string key)
        {

            if (key == "")
                key = "0";

            return Convert.ToInt32(key);
        }

    }

}

/*
 * Drives one serial port: opens it, builds a Modbus RTU or ASCII master on it, and keeps that
 * port's devices in step with shared memory. DriverInitial must run first, since the master exists
 * only after SerialConnect succeeds; it also reads every coil and holding register block once into
 * shared memory and into the shadow arrays tmpCoilStatus and tmpHoldingRegister. Scan then loops
 * without end. For each output block it sends the device any shared memory value that differs from
 * the shadow, then it reads every block back into shared memory and, for outputs, into the shadow.
 * Each device's DI status bit and message string record how its latest operations went.
 */
using Modbus;
using Modbus.Device;
using Project;
using SharedMemory;
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;


namespace ModbusSerial
{
    class DriverScan
    {

        #region 變數宣告
        /// <summary>
        /// DriverInitial returns _NoError or _OpenComFail; Driver.Start skips any port whose result
        /// is not 0.
        /// </summary>
        const int _NoError = 0;
        const int _TimeOut = 1;
        const int _OpenComFail = 2;

        public static Mutex mut = new Mutex();

        private ModbusCom modbusCom;

        SharedMemOperator RegOperator = new SharedMemOperator();

        /// <summary>
        /// Configured and opened by SerialConnect and closed by SerialClose; the Modbus master
        /// reads and writes through it.
        /// </summary>
        SerialPort comPort = new SerialPort();

        /// <summary>
        /// Both refer to the same master once SerialConnect succeeds and are null before that.
        /// </summary>
        IModbusSerialMaster serialMaster;
        IModbusMaster master;


        /// <summary>
        /// Shadows of the last output values read from the devices, indexed by shared memory slot
        /// (MemoryStartAddress + k). Scan treats a shared memory value that differs from its shadow
        /// as a new value to send; slots from 1024 up fall outside these arrays.
        /// </summary>
        byte[] tmpCoilStatus = new byte[1024];
        Int16[] tmpHoldingRegister = new Int16[1024];

        #endregion
        #region Property Setter
        public ModbusCom ModbusCom
        {
            set { modbusCom = value; }
        }
        #endregion


        public int DriverInitial()
        {
            if (SerialConnect())
            {
                // Zeroed before the first read, so a block whose read fails keeps a shadow of 0.
                Array.Clear(tmpCoilStatus, 0, 1024);
                Array.Clear(tmpHoldingRegister, 0, 1024);

                // Seeding shared memory and the shadows with the same device values keeps the
                // first Scan pass from sending unchanged outputs back.
                ReadOutputOnce();

                return _NoError;
            }
            else
                return _OpenComFail;
        }

        /// <summary>
        /// Reads only coil and holding register blocks; input blocks are first read by Scan. An
        /// error in one block sets the device's status bit to 0 and replaces its message, and the
        /// remaining blocks are still read.
        /// </summary>
        private void ReadOutputOnce()
        {

            try
            {

                byte ID = 0;
                int Addr = 0;
                int Length = 0;
                int MemoryAddr = 0;
                RegType _Type;


                #region Output

                for (int i = 0; i < modbusCom.ListDevice.Count; i++)
                {
                    ID = modbusCom.ListDevice[i].ID;
                    bool blockFailed = false;

                    for (int j = 0; j < modbusCom.ListDevice[i].ListRegister.Count; j++)
                    {

                        try
                        {

                            _Type = modbusCom.ListDevice[i].ListRegister[j].Type;
                            Addr = modbusCom.ListDevice[i].ListRegister[j].StartAddress;
                            Length = modbusCom.ListDevice[i].ListRegister[j].DataLength;
                            MemoryAddr = modbusCom.ListDevice[i].ListRegister[j].MemoryStartAddress;

                            switch (_Type)
                            {
                                case RegType.CoilStatus:

                                    // For example, Addr 100, Length 4 and MemoryAddr 20 read coils
                                    // 100 to 103 into shadow slots 20 to 23.
                                    bool[] datasBool = master.ReadCoils(ID, (ushort)Addr, (ushort)Length);

                                    for (int ii = 0; ii < Length; ii++)
                                    {
                                        if (datasBool[ii])
                                            tmpCoilStatus[ii + MemoryAddr] = 1;
                                        else
                                            tmpCoilStatus[ii + MemoryAddr] = 0;

                                    }

                                    RegOperator.WriteBits(_RegType.Coil, MemoryAddr, Length, boolArrToByteArr(datasBool));

                                    break;
                                case RegType.HoldingRegister:

                                    ushort[] datasUshort = master.ReadHoldingRegisters(ID, (ushort)Addr, (ushort)Length);

                                    for (int ii = 0; ii < Length; ii++)
                                    {
                                        // The cast keeps the 16 bits, so 65535 is stored as -1 in
                                        // the default unchecked context.
                                        tmpHoldingRegister[ii + MemoryAddr] = (Int16)datasUshort[ii];
                                    }


                                    RegOperator.WriteInt16Regs(_RegType.AO, MemoryAddr, Length, ushortArrToShortArr(datasUshort));

                                    break;

                            }

                        }
                        catch (Exception e)
                        {
                            RegOperator.WriteOneBit(_RegType.DI, modbusCom.ListDevice[i].StatusAddr, 0);

                            string tmpMessage = "[Modbus Serial]Error:" + e.Message;

                            RegOperator.WriteString(modbusCom.ListDevice[i].MessageAddr, tmpMessage);

                            blockFailed = true;
                        }
                    }


                    // The status bit is set to 1 after every device none of whose blocks failed
                    // above.
                    if (!blockFailed)
                        RegOperator.WriteOneBit(_RegType.DI, modbusCom.ListDevice[i].StatusAddr, 1);

                    // Pauses once per device here, whereas Scan pauses before every block.
                    Thread.Sleep(modbusCom.DelayBetweenPoll);

                }


                #endregion
            }
            catch (Exception e)
            {
                // Catches errors outside the per-block try, such as a shadow index out of range,
                // and only logs them.
                Debug.WriteLine("ReadOutputOnce error=" + e.Message);
            }

        }

        public void Scan()
        {
            byte ID = 0;
            int Addr = 0;
            int Length = 0;
            int MemoryAddr = 0;
            RegType _Type;

            // datasUshort and datasBool are replaced by the arrays the master returns; byteData
            // and Int16Data are the buffers that shared memory is read into.
            ushort[] datasUshort = new ushort[256];
            bool[] datasBool = new bool[256];
            byte[] byteData = new byte[256];
            Int16[] Int16Data = new Int16[256];

            Array.Clear(datasUshort, 0, 256);
            Array.Clear(datasBool, 0, 256);
            Array.Clear(byteData, 0, 256);
            Array.Clear(Int16Data, 0, 256);

            // Runs until the thread is aborted, with no pause between passes beyond the per-block
            // delay.
            while (true)
            {

                #region Output


                for (int i = 0; i < modbusCom.ListDevice.Count; i++)
                {
                    ID = modbusCom.ListDevice[i].ID;

                    // Gathers this device's errors for the current pass. Each error text is
                    // appended once, joined by CRLF, and the whole text is written to the device's
                    // message slot. A pass with no errors writes nothing, so the previous message
                    // stays in shared memory.
                    string message = "";

                    for (int j = 0; j < modbusCom.ListDevice[i].ListRegister.Count; j++)
                    {
                        // A pass therefore takes at least the number of blocks times
                        // DelayBetweenPoll milliseconds.
                        Thread.Sleep(modbusCom.DelayBetweenPoll);

                        _Type = modbusCom.ListDevice[i].ListRegister[j].Type;
                        Addr = modbusCom.ListDevice[i].ListRegister[j].StartAddress;
                        Length = modbusCom.ListDevice[i].ListRegister[j].DataLength;
                        MemoryAddr = modbusCom.ListDevice[i].ListRegister[j].MemoryStartAddress;

                        switch (_Type)
                        {
                            case RegType.CoilStatus:

                                // For each coil, the block is read from shared memory into
                                // byteData, whose index k matches the block, and compared with the
                                // shadow at MemoryAddr + k. With Addr 100 and MemoryAddr 20, a
                                // change at slot 23 is sent as coil 103.
                                for (int k = 0; k < Length; k++)
                                {

                                    RegOperator.ReadBits(_RegType.Coil, MemoryAddr, Length, byteData);

                                    Console.WriteLine(string.Format("byteData[{0}]={1},tmpCoilStatus[{2}]={3}", k, byteData[k], k + MemoryAddr, tmpCoilStatus[k + MemoryAddr]));
                                    if (byteData[k] != tmpCoilStatus[k + MemoryAddr])
                                    {
                                        try
                                        {

                                            Console.WriteLine(string.Format("WriteSingleCoil deviceID={0}, addr={1}, data={2}", ID, Addr + k, byteData[k]));

                                            // Any nonzero byte is written as on.
                                            master.WriteSingleCoil(ID, (ushort)(Addr + k), Convert.ToBoolean(byteData[k]));


                                        }
                                        catch (Exception e)
                                        {
                                            RegOperator.WriteOneBit(_RegType.DI, modbusCom.ListDevice[i].StatusAddr, 0);

                                            string tmpMessage = "[Modbus Serial][ID=" + modbusCom.ListDevice[i].ID + "] Write coil Error:" + e.Message;

                                            if (message.IndexOf(tmpMessage) == -1)
                                                message += (message.Length > 0) ? "\r\n" + tmpMessage : tmpMessage;

                                            RegOperator.WriteString(modbusCom.ListDevice[i].MessageAddr, message);
                                        }


                                    }
                                }

                                try
                                {

                                    // Read back after the writes so that shared memory and the
                                    // shadow both hold the device's actual state; a value whose
                                    // write failed is replaced here by the device's value.
                                    datasBool = master.ReadCoils(ID, (ushort)Addr, (ushort)Length);
                                     
                                    RegOperator.WriteBits(_RegType.Coil, MemoryAddr, Length, boolArrToByteArr(datasBool));

                                    //copy data to tmp
                                    Array.Copy(boolArrToByteArr(datasBool), 0, tmpCoilStatus, MemoryAddr, Length);
                                  

                                    // Status becomes 1 after any successful read, even if a write
                                    // in this block failed; a later failing block sets it back to
                                    // 0, so the bit reflects the device's latest operation.
                                    RegOperator.WriteOneBit(_RegType.DI, modbusCom.ListDevice[i].StatusAddr, 1);

                                }
                                catch (Exception e)
                                {
                                    RegOperator.WriteOneBit(_RegType.DI, modbusCom.ListDevice[i].StatusAddr, 0);

                                    string tmpMessage = "[Modbus Serial][ID=" + modbusCom.ListDevice[i].ID + "] Read coil Error:" + e.Message;

                                    if (message.IndexOf(tmpMessage) == -1)
                                        message += (message.Length > 0) ? "\r\n" + tmpMessage : tmpMessage;

                                    RegOperator.WriteString(modbusCom.ListDevice[i].MessageAddr, message);
                                }

                                break;


                            #region 輸入
                            // Input status and input register blocks are only read, never written,
                            // so they have no shadow.
                            case RegType.InputStatus:

                                try
                                {


                                    datasBool = master.ReadInputs(ID, (ushort)Addr, (ushort)Length);

                                    RegOperator.WriteBits(_RegType.DI, MemoryAddr, Length, boolArrToByteArr(datasBool));

                                    RegOperator.WriteOneBit(_RegType.DI, modbusCom.ListDevice[i].StatusAddr, 1);


                                }
                                catch (Exception e)
                                {
                                    RegOperator.WriteOneBit(_RegType.DI, modbusCom.ListDevice[i].StatusAddr, 0);

                                    string tmpMessage = "[Modbus Serial][ID=" + modbusCom.ListDevice[i].ID + "] Read inputs status Error:" + e.Message;

                                    if (message.IndexOf(tmpMessage) == -1)
                                        message += (message.Length > 0) ? "\r\n" + tmpMessage : tmpMessage;

                                    RegOperator.WriteString(modbusCom.ListDevice[i].MessageAddr, message);
                                }


                                break;
                            case RegType.InputRegister:

                                try
                                {

                                    datasUshort = master.ReadInputRegisters(ID, (ushort)Addr, (ushort)Length);

                                    RegOperator.WriteInt16Regs(_RegType.AI, MemoryAddr, Length, ushortArrToShortArr(datasUshort));

                                    RegOperator.WriteOneBit(_RegType.DI, modbusCom.ListDevice[i].StatusAddr, 1);

                                }
                                catch (Exception e)
                                {
                                    RegOperator.WriteOneBit(_RegType.DI, modbusCom.ListDevice[i].StatusAddr, 0);

                                    string tmpMessage = "[Modbus Serial][ID=" + modbusCom.ListDevice[i].ID + "] Read input reisters Error:" + e.Message;

                                    if (message.IndexOf(tmpMessage) == -1)
                                        message += (message.Length > 0) ? "\r\n" + tmpMessage : tmpMessage;

                                    RegOperator.WriteString(modbusCom.ListDevice[i].MessageAddr, message);
                                }

                                break;

                            case RegType.HoldingRegister:


                                for (int k = 0; k < Length; k++)
                                {

                                    // Each register is read from shared memory on its own into
                                    // Int16Data[0] and compared with its shadow slot; a differing
                                    // value goes to device register Addr + k.
                                    RegOperator.ReadInt16Regs(_RegType.AO, MemoryAddr + k, 1, Int16Data);

                                    if (Int16Data[0] != tmpHoldingRegister[k + MemoryAddr])
                                    {

                                        try
                                        {

                                            // Casting to ushort keeps the 16 bits, so -1 is sent
                                            // as 65535.
                                            master.WriteSingleRegister(ID, (ushort)(Addr + k), (ushort)Int16Data[0]);


                                        }
                                        catch (Exception e)
                                        {
                                            RegOperator.WriteOneBit(_RegType.DI, modbusCom.ListDevice[i].StatusAddr, 0);

                                            string tmpMessage = "[Modbus Serial][ID=" + modbusCom.ListDevice[i].ID + "] write holding register Error:" + e.Message;

                                            if (message.IndexOf(tmpMessage) == -1)
                                                message += (message.Length > 0) ? "\r\n" + tmpMessage : tmpMessage;

                                            RegOperator.WriteString(modbusCom.ListDevice[i].MessageAddr, message);
                                        }



                                    }
                                }
                                

                                try
                                {

                                    // As with coils, the read-back resets shared memory and the
                                    // shadow to the device's values.
                                    datasUshort = master.ReadHoldingRegisters(ID, (ushort)Addr, (ushort)Length);


                                    RegOperator.WriteInt16Regs(_RegType.AO, MemoryAddr, Length, ushortArrToShortArr(datasUshort));

                                    Array.Copy(ushortArrToShortArr(datasUshort), 0, tmpHoldingRegister, MemoryAddr, Length);
                                    

                                    RegOperator.WriteOneBit(_RegType.DI, modbusCom.ListDevice[i].StatusAddr, 1);

                                }
                                catch (Exception e)
                                {
                                    RegOperator.WriteOneBit(_RegType.DI, modbusCom.ListDevice[i].StatusAddr, 0);

                                    string tmpMessage = "[Modbus Serial][ID=" + modbusCom.ListDevice[i].ID + "] Read holding registers Error:" + e.Message;

                                    if (message.IndexOf(tmpMessage) == -1)
                                        message += (message.Length > 0) ? "\r\n" + tmpMessage : tmpMessage;

                                    RegOperator.WriteString(modbusCom.ListDevice[i].MessageAddr, message);
                                }

                                break;

                                #endregion
                        }
                    }
                }


                #endregion
            }


        }



        /// <summary>
        /// Returns false instead of throwing. On failure, every device on the port gets the connect
        /// error as its message, and its status bit is left unchanged here.
        /// </summary>
        private bool SerialConnect()
        {
            try
            {
                // Closing first lets the same SerialPort be reconfigured if this is called again.
                if (comPort != null)
                    comPort.Close();

                comPort.PortName = modbusCom.COMPortName;
                comPort.BaudRate = (int)modbusCom.Baudrate;
                comPort.DataBits = modbusCom.DataBit;

                switch (modbusCom.Parity)
                {
                    case 0:
                        comPort.Parity = Parity.None;
                        break;
                    case 1:
                        comPort.Parity = Parity.Odd;
                        break;
                    default:
                        comPort.Parity = Parity.Even;
                        break;
                }
                // Only 1 gives one stop bit; any other value, including 0, gives two.
                switch (modbusCom.StopBit)
                {
                    case 1:
                        comPort.StopBits = StopBits.One;
                        break;
                    default:
                        comPort.StopBits = StopBits.Two;
                        break;
                }


                comPort.Open();

                // Mode must be exactly "RTU"; any other text, including "rtu" or an empty one,
                // selects ASCII framing.
                if (modbusCom.Mode == "RTU")
                    serialMaster = ModbusSerialMaster.CreateRtu(comPort);
                else
                    serialMaster = ModbusSerialMaster.CreateAscii(comPort);

                // The configured timeout is applied to the Modbus transport's reads.
                serialMaster.Transport.ReadTimeout = modbusCom.Timeout;

                master = serialMaster;

                return true;
            }
            catch (Exception e)
            {
                for (int i = 0; i < modbusCom.ListDevice.Count; i++)
                {
                    RegOperator.WriteString(modbusCom.ListDevice[i].MessageAddr, "[Modbus Serial] connect error:" + e.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// Called by Driver.Stop; errors while closing are logged, not thrown.
        /// </summary>
        public void SerialClose()
        {
            try
            {
                if (comPort != null)
                {
                    comPort.Close();
                }
            }
            catch
            {
                Debug.WriteLine("SerialClose error=");
            }
        }


        /// <summary>
        /// Returns a new array of the same length with each value's 16 bits kept, as in the reads
        /// above.
        /// </summary>
        short[] ushortArrToShortArr(ushort[] ushortArr)
        {
            short[] shortArr = new short[ushortArr.Length];


            for (int i = 0; i < ushortArr.Length; i++)
            {
                shortArr[i] = (short)ushortArr[i];
            }

            return shortArr;

        }



        /// <summary>
        /// Returns a new array with true as 1 and false as 0, the form the Coil and DI areas take.
        /// </summary>
        byte[] boolArrToByteArr(bool[] boolArr)
        {
            byte[] byteArr = new byte[boolArr.Length];


            for (int i = 0; i < boolArr.Length; i++)
            {
                byteArr[i] = Convert.ToByte(boolArr[i]);
            }

            return byteArr;
        }

    }


}

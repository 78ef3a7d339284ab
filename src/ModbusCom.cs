/*
 * Plain structs carry the configuration that Driver builds from the project. They hold each port's
 * serial settings and devices, each device's ID, register blocks and shared memory status and
 * message slots, and each block's Modbus address range and first shared memory slot.
 */
using System;
using System.Collections.Generic;

namespace ModbusSerial
{
    struct ModbusCom
    {
        public string COMPortName;
        public string Mode ;
        public long Baudrate ; //ex : 9600
        public int DataBit ; //ex 8、7
        public int Parity;//ex 0:none,1:odd,2:even
        public int Timeout ;//ex:300
        public int StopBit ; //ex:2
        public int DelayBetweenPoll;//ex:10


        public List<ModbusDevice> ListDevice;

    }


    struct ModbusDevice
    {
        public string COMPortName;
        public byte ID;

        public List<ModbusDeviceRegister> ListRegister;

        public int StatusAddr;//通報狀態
        public int MessageAddr;//通報
    }

    struct ModbusDeviceRegister
    {

        public RegType Type;
        public int StartAddress;
        public int DataLength;

        public int MemoryStartAddress;
    }

    /// <summary>
    /// The four Modbus tables; CoilStatus, with value 0, is also the default.
    /// </summary>
    enum RegType
    {
        CoilStatus = 0,
        InputStatus = 1,
        InputRegister = 2,
        HoldingRegister = 3
    }
}

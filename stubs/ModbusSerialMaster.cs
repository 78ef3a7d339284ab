// Stand-in for NModbus4, which no registry here serves: own code, written from the driver's calls.
// A Modbus serial master over an open SerialPort with RTU or ASCII framing; no retries, no TCP, no
// slave side.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Modbus.IO;

namespace Modbus
{
    /// <summary>
    /// The device answered with a Modbus exception (its function code with bit 0x80 set).
    /// </summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte function, byte code)
            : base("Modbus exception answer to function " + function + ": exception code " + code)
        {
        }
    }
}

namespace Modbus.IO
{
    /// <summary>
    /// Frames one request and its answer on the serial line: RTU is slave id + PDU + CRC-16 (low
    /// byte first); ASCII is ':' + upper-case hex of slave id, PDU and LRC + CR LF.
    /// </summary>
    public class ModbusSerialTransport
    {
        readonly SerialPort port;
        readonly bool ascii;

        internal ModbusSerialTransport(SerialPort port, bool ascii)
        {
            this.port = port;
            this.ascii = ascii;
        }

        /// <summary>
        /// Milliseconds to wait for the answer; it is the port's own read time-out.
        /// </summary>
        public int ReadTimeout
        {
            get { return port.ReadTimeout; }
            set { port.ReadTimeout = value; }
        }

        /// <summary>
        /// Sends the request and returns the answer's PDU, once its slave id, check sum and
        /// function code are right.
        /// </summary>
        internal byte[] Exchange(byte id, byte[] pdu)
        {
            // A time-out or a faulty answer is not retried here. NModbus4's transport resends such
            // a request, three times by default, before it throws.
            port.DiscardInBuffer();
            byte[] frame = new[] { id }.Concat(pdu).ToArray();
            byte[] answer;
            if (ascii)
            {
                port.Write(":" + Hex(frame.Concat(new[] { Lrc(frame) })) + "\r\n");
                answer = ReadAscii();
            }
            else
            {
                port.Write(frame.Concat(Crc(frame)).ToArray(), 0, frame.Length + 2);
                answer = ReadRtu();
            }

            if (answer[0] != id)
                throw new IOException("Answer from slave " + answer[0] + " to a request for slave " + id);
            if (answer[1] == (pdu[0] | 0x80))
                throw new SlaveException(pdu[0], answer[2]);
            if (answer[1] != pdu[0])
                throw new IOException("Answer with function " + answer[1] + " to a request with function " + pdu[0]);
            return answer.Skip(1).ToArray();
        }

        byte[] ReadRtu()
        {
            byte[] head = Read(2);
            byte[] rest;
            if ((head[1] & 0x80) != 0)
                rest = Read(3);
            else if (head[1] <= 4)
            {
                byte[] count = Read(1);
                rest = count.Concat(Read(count[0] + 2)).ToArray();
            }
            else
                rest = Read(6);

            byte[] frame = head.Concat(rest).ToArray();
            byte[] body = frame.Take(frame.Length - 2).ToArray();
            if (!Crc(body).SequenceEqual(frame.Skip(body.Length)))
                throw new IOException("CRC error in the answer");
            return body;
        }

        byte[] ReadAscii()
        {
            var text = new StringBuilder();
            char c;
            while ((c = (char)Read(1)[0]) != '\n')
                text.Append(c);
            string line = text.ToString().TrimEnd('\r');
            if (!line.StartsWith(":") || line.Length % 2 == 0 || line.Length < 7)
                throw new IOException("Malformed ASCII answer: " + line);

            byte[] data = Enumerable.Range(0, line.Length / 2)
                .Select(i => Convert.ToByte(line.Substring(1 + 2 * i, 2), 16)).ToArray();
            byte[] body = data.Take(data.Length - 1).ToArray();
            if (Lrc(body) != data[body.Length])
                throw new IOException("LRC error in the answer");
            return body;
        }

        /// <summary>
        /// Reads exactly count bytes; the port throws TimeoutException when none come in time.
        /// </summary>
        byte[] Read(int count)
        {
            byte[] data = new byte[count];
            for (int read = 0; read < count;)
                read += port.Read(data, read, count - read);
            return data;
        }

        static string Hex(IEnumerable<byte> data)
        {
            return string.Concat(data.Select(b => b.ToString("X2")));
        }

        static byte Lrc(byte[] data)
        {
            return (byte)-data.Sum(b => b);
        }

        static byte[] Crc(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return new[] { (byte)crc, (byte)(crc >> 8) };
        }
    }
}

namespace Modbus.Device
{
    public interface IModbusMaster
    {
        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
    }

    public interface IModbusSerialMaster : IModbusMaster
    {
        ModbusSerialTransport Transport { get; }
    }

    public class ModbusSerialMaster : IModbusSerialMaster
    {
        ModbusSerialMaster(ModbusSerialTransport transport)
        {
            Transport = transport;
        }

        public ModbusSerialTransport Transport { get; }

        public static ModbusSerialMaster CreateRtu(SerialPort port)
        {
            return new ModbusSerialMaster(new ModbusSerialTransport(port, false));
        }

        public static ModbusSerialMaster CreateAscii(SerialPort port)
        {
            return new ModbusSerialMaster(new ModbusSerialTransport(port, true));
        }

        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadBits(slaveAddress, 1, startAddress, numberOfPoints);
        }

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadBits(slaveAddress, 2, startAddress, numberOfPoints);
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(slaveAddress, 3, startAddress, numberOfPoints);
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(slaveAddress, 4, startAddress, numberOfPoints);
        }

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
        {
            Write(slaveAddress, 5, coilAddress, value ? (ushort)0xFF00 : (ushort)0);
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            Write(slaveAddress, 6, registerAddress, value);
        }

        /// <summary>
        /// Bits come packed eight to a byte, the lowest address in the lowest bit.
        /// </summary>
        bool[] ReadBits(byte id, byte function, ushort start, ushort count)
        {
            // The count is not checked here. NModbus4 throws ArgumentException for 0 points or for
            // more than 2000 coils or inputs.
            byte[] data = Read(id, function, start, count, (count + 7) / 8);
            return Enumerable.Range(0, count).Select(i => ((data[i / 8] >> (i % 8)) & 1) == 1).ToArray();
        }

        ushort[] ReadRegisters(byte id, byte function, ushort start, ushort count)
        {
            // There is no count check here either, where NModbus4 rejects 0 or more than 125
            // registers.
            byte[] data = Read(id, function, start, count, count * 2);
            return Enumerable.Range(0, count).Select(i => (ushort)(data[2 * i] << 8 | data[2 * i + 1])).ToArray();
        }

        byte[] Read(byte id, byte function, ushort start, ushort count, int byteCount)
        {
            byte[] answer = Transport.Exchange(id, Pdu(function, start, count));
            if (answer.Length != 2 + byteCount || answer[1] != byteCount)
                throw new IOException("Answer of " + (answer.Length - 2) + " data bytes where " + byteCount + " were asked for");
            return answer.Skip(2).ToArray();
        }

        /// <summary>
        /// A single write is answered by an echo of its request.
        /// </summary>
        void Write(byte id, byte function, ushort address, ushort value)
        {
            byte[] request = Pdu(function, address, value);
            if (!Transport.Exchange(id, request).SequenceEqual(request))
                throw new IOException("The device's answer to function " + function + " is not an echo of the request");
        }

        static byte[] Pdu(byte function, ushort address, ushort value)
        {
            return new[] { function, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
        }
    }
}

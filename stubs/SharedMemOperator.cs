// Stand-in for the host runtime's own shared memory: one store for the whole process, so every
// SharedMemOperator sees the same data. Areas of 1024 bits (Coil, DI), 1024 Int16 registers
// (AI, AO) and 1024 string slots. Reads fill the caller's array from index 0.
using System;

namespace SharedMemory
{
    public enum _RegType { Coil, DI, AI, AO }

    public class SharedMemOperator
    {
        const int Size = 1024;
        static readonly object sync = new object();
        static readonly byte[][] bits = { new byte[Size], new byte[Size] };
        static readonly short[][] registers = { new short[Size], new short[Size] };
        static readonly string[] strings = new string[Size];

        static byte[] Bits(_RegType type)
        {
            return bits[(int)type - (int)_RegType.Coil];
        }

        static short[] Registers(_RegType type)
        {
            return registers[(int)type - (int)_RegType.AI];
        }

        public void WriteBits(_RegType type, int addr, int length, byte[] data)
        {
            lock (sync) Array.Copy(data, 0, Bits(type), addr, length);
        }

        public void ReadBits(_RegType type, int addr, int length, byte[] data)
        {
            lock (sync) Array.Copy(Bits(type), addr, data, 0, length);
        }

        public void WriteOneBit(_RegType type, int addr, byte value)
        {
            lock (sync) Bits(type)[addr] = value;
        }

        public void WriteInt16Regs(_RegType type, int addr, int length, short[] data)
        {
            lock (sync) Array.Copy(data, 0, Registers(type), addr, length);
        }

        public void ReadInt16Regs(_RegType type, int addr, int length, short[] data)
        {
            lock (sync) Array.Copy(Registers(type), addr, data, 0, length);
        }

        public void WriteString(int slot, string text)
        {
            lock (sync) strings[slot] = text;
        }

        public string ReadString(int slot)
        {
            lock (sync) return strings[slot] ?? "";
        }
    }
}

#!/usr/bin/python3
"""Device stand-in: Modbus devices on one serial line, served by Debian's python3-pymodbus.

Usage: /usr/bin/python3 stubs/modbus_device.py PORT MODE BAUD ID...   (MODE: RTU, else ASCII)

Each ID has tables of 100: discrete input a = (a + ID) % 2, coils all 0, input register
a = ID*1000 + a, holding register a = ID*100 + a. An address past them gets exception 2, and an
id that nobody serves gets no answer, as on a real bus.
"""
import sys

from pymodbus.datastore import ModbusSequentialDataBlock as Block
from pymodbus.datastore import ModbusServerContext, ModbusSlaveContext
from pymodbus.server import StartSerialServer
from pymodbus.transaction import ModbusAsciiFramer, ModbusRtuFramer

port, mode, baud = sys.argv[1], sys.argv[2], int(sys.argv[3])
table = range(100)
slaves = {
    i: ModbusSlaveContext(
        zero_mode=True,
        di=Block(0, [(a + i) % 2 for a in table]),
        co=Block(0, [0 for a in table]),
        ir=Block(0, [i * 1000 + a for a in table]),
        hr=Block(0, [i * 100 + a for a in table]),
    )
    for i in map(int, sys.argv[4:])
}
StartSerialServer(
    context=ModbusServerContext(slaves=slaves, single=False),
    framer=ModbusRtuFramer if mode == "RTU" else ModbusAsciiFramer,
    port=port,
    baudrate=baud,
    ignore_missing_slaves=True,
)

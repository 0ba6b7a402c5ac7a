#!/usr/bin/env python3
"""Stand-in for DPS sensor units behind a serial USB-CAN hub (not the real device).

Opens a pseudo-terminal, links it to the first free /dev/ttyUSBn (or --link PATH) and answers the
hub's 21-byte J1939 frames as the program expects, for one or more units, each with its own address,
device type, serial number and memory:  --unit ADDRESS:TYPE:SERIAL (default 1:30:1001).
It prints one line per frame it takes and per action.
"""
import argparse
import math
import os
import select
import signal
import struct
import termios
import time
import tty

BASE = 0x08007400  # производственные настройки; +0x400 пользовательские, +0x500 параметры, +0x800 таблицы
USER, PARAM, TABLES = 0x400, 0x500, 0x800
GROUP = 0xF0


def frame(ps, sa, payload):
    ident = 3 << 26 | 0xE6 << 16 | ps << 8 | sa
    return bytes(4) + struct.pack('<I', ident) + bytes([0, 0, 4, 0, len(payload)]) + bytes(payload).ljust(8, b'\0')


def frames(ps, sa, data):
    """Порядковый номер и 7 байт данных в каждом кадре."""
    return [frame(ps, sa, bytes([i]) + data[i * 7:i * 7 + 7]) for i in range((len(data) + 6) // 7)]


class Unit:
    def __init__(self, adr, typ, serial):
        self.adr, self.typ = adr, typ
        self.mem = bytearray(b'\xff' * 0xC00)
        date = bytes([13, 12]) + struct.pack('<H', 2026)
        self.mem[0:24] = struct.pack('<I4BII4s4s', 0, 1, 2, 1, 3, typ, serial, date, date)
        for k in range(3):
            for i in range(5):
                self.put(TABLES + k * 336 + i * 8, struct.pack('<If', i * 1000, i * 250.0 * (k + 1)))
        self.defaults()
        self.unlocked = False
        self.write = None
        self.row = None
        self.rows = 0
        self.stored = 0
        self.busy = 0

    def put(self, offset, data):
        self.mem[offset:offset + len(data)] = data

    def defaults(self):
        date = bytes([1, 1]) + struct.pack('<H', 2026)
        self.put(USER, struct.pack('<6I4H4s4si', 0, 0, 0x18FF0000 | self.adr, 0, 0, 100, 8, 4, 3000, 500, date, date, 0))
        self.put(PARAM, struct.pack('<I4sII17H8B18s8s', 1, date, 0, 0, 0, 8000, *[0] * 15, 0, 1, 3, 1, 2, 0, 0, 1,
                                    b'XTA00000000000000', b'A000AA'))

    def table(self, k):
        rows = []
        for i in range(42):
            pressure, load = struct.unpack_from('<If', self.mem, TABLES + k * 336 + i * 8)
            if pressure >> 24 == 0xFF:
                break
            rows.append((pressure, load))
        return rows

    def load(self, k, pressure):
        """Нагрузка по калибровочной таблице k: линейно между соседними строками."""
        rows = self.table(k)
        for (p0, l0), (p1, l1) in zip(rows, rows[1:]):
            if p0 <= pressure <= p1 and p1 != p0:
                return l0 + (l1 - l0) * (pressure - p0) / (p1 - p0)
        return rows[-1][1] if rows else 0

    def values(self, t):
        pressure = int(2000 + 1500 * math.sin(t + self.adr))
        loads = [max(-32768, min(32767, int(self.load(k, pressure)))) for k in range(3)]
        data = struct.pack('<HH6h', pressure * 4095 // 5000, pressure, loads[0], 20 + self.adr, loads[1], 21, loads[2], 22)
        return frames(0xF5, self.adr, data)

    def take(self, pf, ps, data, log):
        """Ответ блока на кадр, адресованный ему или всем (0xF0)."""
        if pf == 0xE7:
            adr, words = struct.unpack_from('<IH', data)
            log('read 0x%08X, %d words' % (adr, words))
            return frames(0xF4, self.adr, bytes(self.mem[adr - BASE:adr - BASE + words * 4]))
        if pf == 0xE8:
            self.unlocked = struct.unpack_from('<I', data)[0] == 1234
            log('unlock: %s' % ('yes' if self.unlocked else 'wrong password'))
        elif pf == 0xE9:
            if data[0] == 0:
                self.write = bytearray()
            if self.write is not None:
                self.write += data[1:]
                if len(self.write) >= 6 and len(self.write) >= 6 + struct.unpack_from('<H', self.write, 4)[0] * 4:
                    adr, words = struct.unpack_from('<IH', self.write)
                    if self.unlocked:
                        self.put(adr - BASE, self.write[6:6 + words * 4])
                        log('write 0x%08X, %d words: %s' % (adr, words, self.write[6:6 + words * 4].hex()))
                    else:
                        log('write 0x%08X refused: locked' % adr)
                    self.write = None
        elif pf == 0xEA:
            self.unlocked = False
            log('reboot')
        elif pf == 0xEB:
            self.defaults()
            # стирание и запись флеш-памяти настроек: 0,5 с блок не отвечает и не шлёт значений
            self.busy = time.monotonic() + 0.5
            log('defaults restored')
        elif pf == 0xFA:
            if data[0] != self.typ:
                log('bootloader: type %d is not mine' % data[0])
            elif data[1] == 0:
                log('bootloader: started')
                return [frame(0xFA, self.adr, [0])]
            else:
                self.row, self.rows, self.stored = None, 0, 0
                log('bootloader: flash erased')
                return [frame(0xFB, self.adr, [0])]
        elif pf == 0xFB:
            if time.monotonic() < self.busy:
                log('firmware frame %d lost: busy writing' % data[0])
                return []
            if data[0] == 0:
                self.row = bytearray()
            if self.row is None:
                return []
            self.row += data[1:]
            if len(self.row) >= self.row[0] + 5:
                self.rows += 1
                self.stored += len(self.row)
                log('firmware row %d: %s; stored %d rows, %d bytes' % (self.rows, self.row.hex(), self.rows, self.stored))
                self.row = None
            elif ps != GROUP:
                return []
            # ответ - после записи, 10 мс на единицу адреса; до него блок кадры не принимает
            self.busy = time.monotonic() + 0.01 * self.adr
            return [frame(0xFB, self.adr, [0])]
        return []


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument('--link', help='path of the port link (default: first free /dev/ttyUSBn)')
    parser.add_argument('--unit', action='append', help='ADDRESS:TYPE:SERIAL')
    args = parser.parse_args()
    units = [Unit(*map(int, u.split(':'))) for u in (args.unit or ['1:30:1001'])]
    link = args.link or next('/dev/ttyUSB%d' % n for n in range(100) if not os.path.lexists('/dev/ttyUSB%d' % n))

    master, slave = os.openpty()
    tty.setraw(slave)
    os.set_blocking(master, False)
    if os.path.lexists(link):
        os.unlink(link)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *a: exit(0))
    print('units %s on %s' % (', '.join('%d (type %d)' % (u.adr, u.typ) for u in units), link), flush=True)

    later = []  # (когда, кадры) ответов блоков, занятых записью

    def send(items):
        for f in items:
            try:
                os.write(master, f)
            except BlockingIOError:
                termios.tcflush(slave, termios.TCIFLUSH)  # никто не читает порт: старое выбрасываем

    buf = bytearray()
    start = next_values = time.monotonic()
    try:
        while True:
            due = min([next_values] + [when for when, _ in later])
            ready, _, _ = select.select([master], [], [], max(0.0, due - time.monotonic()))
            if ready:
                buf += os.read(master, 4096)
            while len(buf) >= 21:
                if buf[0:4] != bytes(4) or buf[10] != 4:
                    del buf[0]
                    continue
                ident, = struct.unpack_from('<I', buf, 4)
                pf, ps, data = ident >> 16 & 0xFF, ident >> 8 & 0xFF, bytes(buf[13:13 + min(buf[12], 8)])
                del buf[:21]
                print('rx PF %02X PS %02X: %s' % (pf, ps, data.hex()), flush=True)
                for unit in units:
                    if ps in (unit.adr, GROUP):
                        replies = unit.take(pf, ps, data, lambda text, u=unit: print('unit %d: %s' % (u.adr, text), flush=True))
                        later.append((unit.busy, replies))
            for item in [item for item in later if item[0] <= time.monotonic()]:
                later.remove(item)
                send(item[1])
            if time.monotonic() >= next_values:
                for unit in units:
                    if unit.busy <= time.monotonic():
                        send(unit.values(time.monotonic() - start))
                next_values = max(next_values + 0.02, time.monotonic())
    finally:
        os.unlink(link)


if __name__ == '__main__':
    main()

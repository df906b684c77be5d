#!/usr/bin/env python3
"""Device stand-in: no measuring instrument can be attached to these machines, so this program
plays one on a pseudo-terminal linked as a serial port that Mono lists (/dev/ttyUSB0 unless --port
names another; making the link needs root).

It answers the frames that src/Device.cs sends, for the one device kind named when it starts, with
its own state: it checks every frame's checksum, answers from its state, applies the writes (serial
number, brand, radio flags, power level, legacy EEPROM bytes), stores the loader blocks it
receives, and after the upgrade command takes its build number from the mark in the image it
received. A device answers only its own protocols. Every applied write is printed on stdout.

  python3 stubs/device.py KIND [--port P] [--build N] [--serial N] [--brand N] [--type N]
                               [--no-query] [--frames2005]

KIND is a DeviceName of src/Helper.cs. --serial is the 19-bit number (524287 is an erased one).
Open the port with stubs/libtiocm.so preloaded (see README.md).
"""
import argparse
import os
import re
import select
import signal
import sys
import time
import tty

NAMES = {'ZeroPlus': 3, 'MinilevelNT': 4, 'ClinoHLS': 6, 'ClinoPlus': 7, 'MultiTC': 8,
         'Clino2000': 9, 'Levelmeter2000': 10, 'ZeroHLS32': 11, 'Legacy_BlueLEVEL': 12,
         'Legacy_BlueLEVEL_BASIC': 13, 'Legacy_BlueLEVEL_JAPAN': 14, 'Legacy_BlueMETER': 15,
         'Legacy_BlueMETER_BASIC': 16, 'Legacy_BlueMETER_JAPAN': 17, 'Legacy_BlueTC': 18,
         'Zeromatic21': 21, 'Zeromatic22': 22, 'BlueCLINO': 29, 'BlueLEVEL': 30, 'BlueTC': 31,
         'BlueMETER': 32, 'BlueMETER_SIGMA': 33, 'BlueCUBE': 34, 'NivelSWISS_D': 35,
         'calsariaCUBE': 36, 'BlueLEVEL_2D': 37}
BLUESYSTEM = ('BlueCLINO', 'BlueLEVEL', 'BlueTC', 'BlueMETER', 'BlueMETER_SIGMA', 'BlueCUBE',
              'NivelSWISS_D', 'BlueLEVEL_2D')
# Ids in the answer to the legacy frames relayed by the LM2000, as LegacyDeviceConnected reads them.
LEGACY_IDS = {'MinilevelNT': 4, 'Zeromatic21': 21, 'Zeromatic22': 22, 'ClinoHLS': 6,
              'ClinoPlus': 6, 'ZeroPlus': 3, 'ZeroHLS32': 3, 'calsariaCUBE': 36}
# LegacyDeviceConnected tells ClinoHLS (build 207 and up) and ZeroHLS32 (444 and up) by the build.
BUILDS = {'ClinoHLS': 300, 'ZeroHLS32': 450}
HEX = b'0123456789ABCDEF'
# The mark that Firmware.cs searches for; the build number follows it at +24 and +26.
MARK = re.compile(b'\xaa.\x55.\xcc.\x33.{9}\x33.\xcc.\x55.\xaa', re.S)
PAUSE = 0.005


def nibbles(text):
  return [HEX.index(c) for c in text]


def hexstr(value, count):
  return bytes(HEX[(value >> (4 * (count - 1 - i))) & 0xF] for i in range(count))


def checked(text, count):
  """True when the first count characters sum, as nibbles, to the two checksum characters after
  them, as Device.cs builds its frames."""
  return sum(nibbles(text[:count])) & 0xFF == int(text[count:count + 2], 16)


def framed(body):
  return b'~~~~~~' + body + hexstr(sum(nibbles(body)) & 0xFF, 2) + b'\r'


class Device:
  def __init__(self, a, master):
    self.master = master
    self.name = NAMES[a.kind]
    self.build = a.build if a.build is not None else BUILDS.get(a.kind, 152)
    self.serial = a.serial & 0x7FFFF
    self.brand = a.brand
    self.type = a.type
    self.radio_enable = 0
    self.power_level = 0x14
    self.eeprom = bytearray(256)
    self.eeprom[0x0A:0x0D] = self.serial.to_bytes(3, 'little')
    self.legacy_id = LEGACY_IDS.get(a.kind)
    self.lm2000 = a.kind in ('Levelmeter2000', 'Clino2000')
    self.multitc = a.kind == 'MultiTC'
    self.frames2005 = a.kind.startswith('Legacy_') or a.frames2005
    self.frames2009 = a.kind in BLUESYSTEM and not self.frames2005
    self.query = self.frames2009 and not a.no_query
    self.image = bytearray(b'\xff' * (2 * 1024 * 1024))
    self.last = (1, 0)
    self.poll_answer = None
    self.lm_state = 0

  def send(self, data, pause=PAUSE):
    time.sleep(pause)
    os.write(self.master, data)

  def log(self, text):
    print(text, flush=True)

  def command(self, opcode, data):
    """Opcodes 1 and 0x0E of the 2009 and 2005 frames; None when there is nothing to answer."""
    if opcode == 0x01:
      return (self.build << 16) | self.name
    if opcode != 0x0E:
      return None
    if data == 0x00000000:
      return self.serial
    if data == 0xAA400000:
      return self.brand | (self.type << 8) | (self.radio_enable << 16)
    if data == 0x00470000:
      return self.power_level
    if data & 0xFFF80000 == 0xAAF00000:
      self.serial = data & 0x7FFFF
      self.log('serial %d' % self.serial)
    elif data & 0xFFFF0000 == 0xAA410000:
      self.brand = data & 0xF
      self.log('brand %d' % self.brand)
    elif data & 0xFFFF0000 == 0xAA420000:
      self.type = data & 1
      self.log('type %d' % self.type)
    elif data & 0xFFFF0000 == 0xAA430000:
      self.radio_enable = data & 1
      self.log('radio %d' % self.radio_enable)
    elif data & 0xFFFF0000 == 0x00460000:
      self.power_level = data & 0xFF
      self.log('power %d' % self.power_level)
    else:
      return None
    return data

  def relayed(self, opcode, data):
    """Legacy frames relayed by the LM2000: id and build, EEPROM read and write."""
    if opcode == 0x01:
      return (self.build << 16) | self.legacy_id
    if opcode == 0x02:
      return self.eeprom[(data >> 8) & 0xFF]
    if opcode == 0x0C:
      self.eeprom[(data >> 8) & 0xFF] = data & 0xFF
      self.log('eeprom %d %d' % ((data >> 8) & 0xFF, data & 0xFF))
      return data
    return None

  def loader(self, text):
    """PIC18 loader frame: 14 header characters, then optional data and its checksum."""
    ok = checked(text, 12) and (len(text) == 14 or checked(text[14:], len(text) - 16))
    data = int(text[4:12], 16)
    if ok and data >> 16 == 0x3301:
      block = bytes.fromhex(text[14:-2].decode())
      address = (data & 0xFFFF) * len(block)
      self.image[address:address + len(block)] = block
      self.log('block %d' % (data & 0xFFFF))
    elif ok and data == 0x33040000:
      mark = MARK.search(self.image)
      if mark:
        self.build = self.image[mark.start() + 24] + (self.image[mark.start() + 26] << 8)
      self.log('upgrade %d' % self.build)
    self.poll_answer = framed(text[:3] + b'0' + hexstr(1 if ok else 0, 8))

  def frame(self, frame):
    n = len(frame)
    while n > 0 and frame[n - 1] in HEX:
      n -= 1
    prefix, text = frame[:n], frame[n:]
    if len(text) < 14:
      return
    if prefix.endswith(b'U~~~~~') and not prefix.endswith(b'~~~~~~') and not self.lm2000:
      self.loader(text)
    elif len(text) == 24 and self.frames2009 and checked(text, 22):
      msg_nr = int(text[0:2], 16)
      data = int(text[14:22], 16)
      if text[13:14] == b'1' and data == 0x55AA55AA:
        msg_nr, value = self.last
      else:
        value = self.command(nibbles(text[13:14])[0], data)
        if value is None:
          return
        self.last = (msg_nr, value)
      self.send(framed(hexstr(msg_nr, 2) + b'0' + text[2:10] + b'000' + hexstr(value, 8)))
    elif len(text) == 14 and checked(text, 12):
      opcode, data = nibbles(text[3:4])[0], int(text[4:12], 16)
      value = None
      if prefix.endswith(b'QU' + b'~' * 15) and text[:2] == b'FF' and self.legacy_id:
        value = self.relayed(opcode, data)
      elif prefix.endswith(b'~' * 17) and text[:2] == b'FE' and self.multitc:
        if opcode == 0x01 and data == 0xAA55AA00:
          value = (self.build << 16) | self.name
      elif prefix.endswith(b'~' * 6) and text[:2] == b'00' and self.frames2005:
        value = self.command(opcode, data)
      if value is not None:
        self.send(framed(text[:3] + b'0' + hexstr(value, 8)))

  def sector(self, frame):
    """LM2000/CL2000 loader sector: SOH, address and data as hex characters, STX, a 16-bit sum of
    those characters as four, ETX. Answered 0x55, or 0x3C when the sum does not hold."""
    stx = frame.find(b'\x02')
    text = frame[1:stx]
    ok = stx > 7 and sum(text) & 0xFFFF == int(frame[stx + 1:stx + 5], 16)
    if ok:
      address = int(text[:6], 16)
      block = bytes.fromhex(text[6:].decode())
      self.image[address:address + len(block)] = block
      self.log('sector %d' % address)
    self.send(b'\x55' if ok else b'\x3C')

  def feed(self, buf):
    """Handles every complete frame in buf and returns what is left of it."""
    while True:
      if self.poll_answer is not None and b'|' in buf:
        buf = buf[buf.index(b'|') + 1:]
        self.send(self.poll_answer, 0)
        self.poll_answer = None
      elif self.lm2000:
        if self.lm_state < 2:
          mark = buf.find(b'q\x06'[self.lm_state:self.lm_state + 1])
          if mark < 0:
            return b''
          self.lm_state += 1
          buf = buf[mark + 1:]
        else:
          start = buf.find(b'\x01')
          end = buf.find(b'\x03', start)
          if start < 0 or end < 0:
            return buf
          self.sector(buf[start:end])
          buf = buf[end + 1:]
      else:
        cr = buf.find(b'\r')
        if cr < 0:
          return buf
        self.frame(buf[:cr])
        buf = buf[cr + 1:]

  def querry(self):
    """The 'Q' query: 'C', name, brand, type, build, three spare characters, checksum, CR."""
    body = b'C' + hexstr(self.name, 2) + hexstr(self.brand, 1) + hexstr(self.type, 1) + \
        hexstr(self.build, 3) + b'000'
    self.send(body + hexstr(sum(nibbles(body)) & 0xFF, 2) + b'\r', 0)


def main():
  p = argparse.ArgumentParser(description='Device stand-in on a pseudo-terminal.')
  p.add_argument('kind', choices=sorted(NAMES))
  p.add_argument('--port', default='/dev/ttyUSB0')
  p.add_argument('--build', type=int)
  p.add_argument('--serial', type=int, default=23456)
  p.add_argument('--brand', type=int, default=1)
  p.add_argument('--type', type=int, default=0)
  p.add_argument('--no-query', action='store_true')
  p.add_argument('--frames2005', action='store_true')
  a = p.parse_args()

  master, slave = os.openpty()
  tty.setraw(slave)
  if os.path.lexists(a.port):
    os.remove(a.port)
  os.symlink(os.ttyname(slave), a.port)
  signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
  device = Device(a, master)
  device.log('ready %s' % a.port)
  buf = b''
  try:
    while True:
      if not select.select([master], [], [], 0.02)[0]:
        if buf.endswith(b'Q') and device.query:
          device.querry()
          buf = b''
        continue
      buf = device.feed(buf + os.read(master, 4096))
  finally:
    os.remove(a.port)


if __name__ == '__main__':
  main()

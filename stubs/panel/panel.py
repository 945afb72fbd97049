#!/usr/bin/env python3
"""Stand-in for the serial touch panel of the device service (TouchDisplayConfig.json, port
/dev/ttyACM0): a pseudo terminal linked at the port that speaks the framing of UsbProtocol
(the device service's src/UsbProtocol.cs), keeps the files, windows and items it is told to draw, and sends the
touches and typed texts it is given through the control pipe DIR/control. DIR/screen shows what the
panel shows. Control lines: touch ID | type ID TEXT | unplug | plug | garble N (the next N
frames of file data arrive damaged)."""
import argparse, contextlib, datetime, os, pty, re, select, signal, struct, sys, time, tty

DC3, DC4, ACK, NAK = 0x13, 0x14, 0x06, 0x15


def crc(data):
    c = 0xFFFF
    for b in data:
        c = ((c >> 8) & 0xFF) | ((c << 8) & 0xFF00)
        c ^= b
        c ^= ((c & 0xFF) >> 4) & 0x0FFF
        c ^= (c << 12) & 0xFFFF
        c ^= ((c & 0xFF) << 5) & 0xFFE0
    return c


def split(args):
    """Parameters separated by ',' or ';', quoted texts unquoted."""
    out, cur, quoted, i = [], '', False, 0
    while i < len(args):
        c = args[i]
        if quoted and c == '\\' and args[i + 1:i + 2] == '"':
            cur, i = cur + '"', i + 1
        elif c == '"':
            quoted = not quoted
        elif c in ',;' and not quoted:
            out, cur = out + [cur.strip()], ''
        else:
            cur += c
        i += 1
    return out + [cur.strip()]


class Panel:
    def __init__(self, port, folder):
        self.port, self.folder = port, folder
        self.master = self.slave = None
        self.rx, self.pending, self.garble = bytearray(), [], 0
        self.files, self.file, self.project = {}, None, ''
        self.offset = datetime.timedelta()
        self.clear()

    def clear(self):
        self.items, self.background, self.picture, self.focus = {}, '', '', 0

    def plug(self):
        self.master, self.slave = pty.openpty()
        tty.setraw(self.slave)
        if os.path.islink(self.port):
            os.remove(self.port)
        os.symlink(os.ttyname(self.slave), self.port)

    def unplug(self):
        if self.master is not None:
            if os.path.islink(self.port) and os.readlink(self.port) == os.ttyname(self.slave):
                os.remove(self.port)
            os.close(self.master)
            os.close(self.slave)
        self.master, self.rx = None, bytearray()
        self.clear()

    def received(self, data):
        self.rx += data
        while self.rx:
            if self.rx[0] not in (DC3, DC4):
                del self.rx[0]
                continue
            if len(self.rx) < 3 or len(self.rx) < 5 + (self.rx[1] | self.rx[2] << 8):
                return
            n = self.rx[1] | self.rx[2] << 8
            frame, self.rx = bytearray(self.rx[:5 + n]), self.rx[5 + n:]
            if self.garble > 0 and frame[3:8] == b'#FWD ':
                self.garble -= 1
                frame[-1] ^= 0xFF
            if crc(frame[:3 + n]) != frame[3 + n] | frame[4 + n] << 8:
                print('panel: CRC error, NAK', file=sys.stderr)
                os.write(self.master, bytes([NAK]))
            elif frame[0] == DC4:
                os.write(self.master, bytes([ACK]) + self.frame(self.pending.pop(0) if self.pending else b''))
            else:
                os.write(self.master, bytes([ACK]))
                self.payload(bytes(frame[3:3 + n]))

    @staticmethod
    def frame(payload):
        f = bytes([DC3, len(payload) & 0xFF, len(payload) >> 8]) + payload
        return f + struct.pack('<H', crc(f))

    def payload(self, p):
        if p.startswith(b'#FWD '):
            comma = p.index(b',')
            n = int(p[5:comma])
            if self.file is None or p[comma + 1 + n:] != b'\r\n':
                print('panel: bad #FWD', file=sys.stderr)
            else:
                self.file[2] += p[comma + 1:comma + 1 + n]
            return
        for line in p.decode('utf-16-le').split('\n'):
            if line.startswith('#'):
                handler = getattr(self, 'cmd_' + line[1:4], self.unknown)
                try:
                    handler(line[4:].strip())
                except (KeyError, ValueError, IndexError) as e:
                    print(f'panel: {line.strip()}: {e!r}', file=sys.stderr)

    def item(self, id, kind, text=''):
        self.items[int(id)] = {'kind': kind, 'text': text, 'disabled': False, 'hidden': False}

    def ignore(self, args):
        pass

    def unknown(self, args):
        raise ValueError('unknown command')

    cmd_YCB = cmd_CBS = cmd_MRN = cmd_KDB = cmd_KDS = cmd_TID = cmd_VSO = ignore

    def cmd_FWO(self, args):
        a = split(args)
        self.file = [a[0].strip('<>'), int(a[3]), bytearray()]

    def cmd_FWC(self, args):
        name, size, data = self.file
        if len(data) == size:
            self.files[name] = bytes(data)
            path = os.path.join(self.folder, 'files', name)
            os.makedirs(os.path.dirname(path), exist_ok=True)
            with open(path, 'wb') as f:
                f.write(data)
        else:
            print(f'panel: {name} has {len(data)} of {size} bytes', file=sys.stderr)
        self.file = None

    def cmd_XPS(self, args):
        self.project = args.strip('<>/')

    def cmd_WTD(self, args):
        h, mi, s, d, mo, y = map(int, split(args))
        self.offset = datetime.datetime(y, mo, d, h, mi, s) - datetime.datetime.now()

    def cmd_ODI(self, args):
        if int(args) <= 0:
            self.clear()
        else:
            self.items.pop(int(args), None)

    def cmd_OBG(self, args):
        self.background = args.lstrip('$')

    def cmd_PPP(self, args):
        name = split(args)[1].strip('<>')
        self.picture = name + ('' if f'{self.project}/{name[2:]}' in self.files else ' (missing)')

    def cmd_SSP(self, args):
        a = split(args)
        self.item(a[0], 'label', a[5])

    def cmd_SDP(self, args):
        a = split(args)
        self.item(a[0], 'clock' if '%h' in a[5] else 'date', a[5])

    def cmd_TBR(self, args):
        a = split(args)
        self.item(a[0], 'button', a[2])

    def cmd_SEP(self, args):
        self.item(split(args)[0], 'edit')

    def cmd_KKP(self, args):
        self.item(split(args)[0], 'keyboard')

    def cmd_SSC(self, args):
        a = split(args)
        self.items[int(a[0])]['text'] = a[1]

    cmd_TCL = cmd_SED = cmd_SSC

    def cmd_SEC(self, args):
        id, rest = args.split(',', 1)
        item = self.items[int(id)]
        for m in re.finditer(r'\\8|"((?:\\"|[^"])*)"', rest):
            item['text'] = item['text'][:-1] if m.group(1) is None else item['text'] + m.group(1).replace('\\"', '"')

    def cmd_TCE(self, args):
        a = split(args)
        for id in a[1:]:
            self.items[int(id)]['disabled'] = a[0] == '0'

    def cmd_OVI(self, args):
        a = split(args)
        for id in a[1:]:
            self.items[int(id)]['hidden'] = a[0] == '0'

    def cmd_TRA(self, args):
        a = [int(x) for x in split(args)]
        for id in a[1:]:
            self.items[id]['group'] = a[0]

    def cmd_TCS(self, args):
        group, id = [int(x) for x in split(args)]
        for i, item in self.items.items():
            if item.get('group') == group:
                item['selected'] = i == id

    def cmd_SEK(self, args):
        a = [int(x) for x in split(args)]
        for id in a[1:]:
            self.items[id]['keyboard'] = a[0]

    def cmd_SEA(self, args):
        self.focus = int(split(args)[0])

    def cmd_VSA(self, args):
        id = int(args)
        text = self.items.get(id, {}).get('text', '')
        self.pending.append(b'\x1bVSA' + struct.pack('<hh', id, len(text)) + text.encode('utf-8'))

    def control(self, line):
        words = line.split(' ', 2)
        try:
            if words[0] == 'touch':
                id = int(words[1])
                item = self.items[id]
                if item['kind'] != 'button' or item['disabled'] or item['hidden']:
                    raise ValueError(f'{id} is not an enabled button')
                if 'group' in item:
                    self.cmd_TCS(f"{item['group']},{id}")
                self.pending.append(('\x1bTQR' if 'group' in item else '\x1bTQB').encode() + struct.pack('<hh', id, 1))
            elif words[0] == 'type':
                item = self.items[int(words[1])]
                if item['kind'] != 'edit' or item.get('keyboard') not in self.items:
                    raise ValueError(f'{words[1]} is not an edit field with its keyboard')
                item['text'] += words[2] if len(words) > 2 else ''
            elif words[0] == 'unplug':
                self.unplug()
            elif words[0] == 'plug':
                if self.master is None:
                    self.plug()
            elif words[0] == 'garble':
                self.garble = int(words[1])
            else:
                raise ValueError('unknown control line')
        except (KeyError, ValueError, IndexError) as e:
            print(f'panel: {line}: {e}', file=sys.stderr)

    def render(self, item):
        if item['kind'] not in ('date', 'clock'):
            return item['text']
        now = datetime.datetime.now() + self.offset
        codes = {'%D': f'{now.day:02}', '%M': f'{now.month:02}', '%2Y': f'{now.year % 100:02}', '%Y': f'{now.year}',
                 '%h': f'{now.hour:02}', '%m': f'{now.minute:02}', '%s': f'{now.second:02}'}
        return re.sub(r'%2Y|%[DMYhms]', lambda m: codes[m.group(0)], item['text']).strip()

    def write_screen(self):
        lines = [f'window {self.background} picture {self.picture}' if self.master is not None else 'unplugged']
        for id, item in sorted(self.items.items()):
            flags = [f for f in ('disabled', 'hidden', 'selected') if item.get(f)] + (['focus'] if id == self.focus else [])
            lines.append(f'{id} {item["kind"]} "{self.render(item)}"' + ''.join(' ' + f for f in flags))
        with open(os.path.join(self.folder, 'screen.new'), 'w') as f:
            f.write('\n'.join(lines) + '\n')
        os.replace(os.path.join(self.folder, 'screen.new'), os.path.join(self.folder, 'screen'))


def main():
    ap = argparse.ArgumentParser(description=__doc__)
    ap.add_argument('--port', default='/dev/ttyACM0')
    ap.add_argument('--dir', default='/tmp/sfc-panel')
    args = ap.parse_args()
    os.makedirs(args.dir, exist_ok=True)
    control = os.path.join(args.dir, 'control')
    if not os.path.exists(control):
        os.mkfifo(control)
    ctl = os.open(control, os.O_RDWR | os.O_NONBLOCK)
    panel, parent, buf, dirty = Panel(args.port, args.dir), os.getppid(), b'', 0
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    with contextlib.suppress(PermissionError):
        os.nice(-10)  # a panel answers within the 100 ms the service waits, whatever this machine's load
    panel.plug()
    try:
        while os.getppid() == parent:
            fds = [ctl] + ([panel.master] if panel.master is not None else [])
            ready = select.select(fds, [], [], 0.05 if dirty else 1.0)[0]
            if panel.master is not None and panel.master in ready:
                try:
                    panel.received(os.read(panel.master, 4096))
                except OSError:
                    pass
            if ctl in ready:
                buf += os.read(ctl, 4096)
                while b'\n' in buf:
                    line, buf = buf.split(b'\n', 1)
                    panel.control(line.decode().strip())
            dirty = dirty or (time.monotonic() if ready else 0)
            if not ready or time.monotonic() - dirty > 0.5:  # the screen is written when the talk pauses
                panel.write_screen()
                dirty = 0
    finally:
        panel.unplug()


if __name__ == '__main__':
    main()

#!/usr/bin/env python3
"""Stand-in for the TLog20 temperature logger on /dev/ttyUSB0, read by the device service
(TLog20TemperatureController) and by AssignDS1820 (TLog20Protocol).

A pseudo terminal linked at /dev/ttyUSB0 sends, sensor after sensor, a telegram of two lines:
    "INFO-B " + serial number (12 characters) + CR
    "V: " + temperature in hundredths of a degree as 4 hex digits, twice + " C" + CR
(the device service reads the first hex field, AssignDS1820 the second). Sensors are given as
arguments SERIAL=TEMP; while it runs, a line SERIAL=TEMP on standard input adds or changes a
sensor and a line SERIAL removes it. Each time a reader closes the port, a new pty is linked.
"""
import os, pty, select, signal, sys, threading, time, tty

PORT = "/dev/ttyUSB0"
sensors = {}
lock = threading.Lock()


def set_sensor(text):
    serial, _, temp = text.strip().partition("=")
    if len(serial) != 12:
        print(f"tlog20: serial number must have 12 characters: {serial!r}", file=sys.stderr)
        return
    with lock:
        if temp:
            sensors[serial] = float(temp)
        else:
            sensors.pop(serial, None)


def read_commands():
    for line in sys.stdin:
        if line.strip():
            set_sensor(line)


def telegram(serial, temp):
    value = "%04X" % (round(temp * 100) & 0xFFFF)
    return f"INFO-B {serial}\rV: {value}{value} C\r".encode("ascii")


def link_pty():
    master, slave = pty.openpty()
    tty.setraw(slave)
    name = os.ttyname(slave)
    os.close(slave)  # from now on the master sees POLLHUP while no reader has the port open
    os.set_blocking(master, False)
    os.symlink(name, PORT + ".new")
    os.replace(PORT + ".new", PORT)
    return master


def unlink(*_):
    if os.path.islink(PORT):
        os.remove(PORT)
    sys.exit(0)


def main():
    for arg in sys.argv[1:]:
        set_sensor(arg)
    signal.signal(signal.SIGTERM, unlink)
    signal.signal(signal.SIGINT, unlink)
    threading.Thread(target=read_commands, daemon=True).start()
    poller = select.poll()
    turn = 0
    while True:
        master = link_pty()
        poller.register(master, select.POLLIN)
        opened = False
        while True:
            events = poller.poll(0)
            if any(e & select.POLLHUP for _, e in events):
                if opened:
                    break
                time.sleep(0.05)
                continue
            opened = True
            if events:
                os.read(master, 1024)  # readers send nothing; drop what comes
            with lock:
                items = list(sensors.items())
            if items:
                turn = (turn + 1) % len(items)
                try:
                    os.write(master, telegram(*items[turn - 1]))
                except BlockingIOError:
                    pass  # the reader does not read; drop the telegram
            time.sleep(0.1)
        poller.unregister(master)
        os.close(master)


main()

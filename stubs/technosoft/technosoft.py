#!/usr/bin/env python3
"""Stand-in for the Technosoft drive (one linear axis) that TechnosoftMotorController talks to
over a serial port: a pseudo terminal linked at PATH speaking the drive's binary protocol.
Answers the sync byte 0xFF and the resync byte 0x0D with 0x0D; a message is [length][axis ID,
opcode, data: length bytes][checksum = sum mod 256], answered with 'O' when length and checksum
hold. Answers ?SRL/?SRH (0xB004) with 0xB404 and ?APOS (0xB005) with 0xB405, and sends the status
update 0xD5FF when AXISON/AXISOFF, HOMING and a move (UPD to CPOS at CSPD) change the axis-on,
homing-active and motion-complete bits. Positions are in encoder counts, speeds in counts per
millisecond (16.16 fixed point).
usage: technosoft.py PATH"""
import os, pty, sys, threading, time, tty

AXIS_ON, MOTION_COMPLETE, HOMING_ACTIVE = 1 << 15, 1 << 10, 1 << 8

master, slave = pty.openpty()
tty.setraw(slave)
path = sys.argv[1]
if os.path.lexists(path):
    os.remove(path)
os.symlink(os.ttyname(slave), path)
print(f"listening on {path}", flush=True)

out = threading.Lock()
state = {"srl": MOTION_COMPLETE, "position": 0, "cpos": 0, "cspd": 1.0, "homepos": 0, "motion": 0}


def write(data):
    with out:
        os.write(master, bytes(data))


def frame(ident, body):
    message = [len(body) + 2, *ident, *body]
    write(message + [sum(message) & 0xFF])


def status(ident):
    frame(ident, [0xD5, 0xFF, *ident, state["srl"] >> 8, state["srl"] & 0xFF, 0, 0])


def value(data):
    """32-bit value as the controller sends it: low word first, then high word."""
    v = (data[2] << 24 | data[3] << 16 | data[0] << 8 | data[1]) if len(data) == 4 else data[0] << 8 | data[1]
    return v - (1 << 32) if v >= 1 << 31 else v


def run(ident, target, seconds, srl_during):
    motion = state["motion"] = state["motion"] + 1
    state["srl"] = state["srl"] & ~MOTION_COMPLETE | srl_during
    status(ident)
    time.sleep(seconds)
    if state["motion"] == motion:
        state["position"] = target
        state["srl"] = state["srl"] & ~HOMING_ACTIVE | MOTION_COMPLETE
        status(ident)


def handle(message):
    ident, opcode, data = message[1:3], message[3] << 8 | message[4], message[5:-1]
    name = {0x0102: "AXISON", 0x0002: "AXISOFF", 0x0108: "UPD", 0x01C4: "STOP", 0x0402: "RESET", 0x249E: "CPOS",
            0x24A0: "CSPD", 0x2792: "HOMEPOS", 0xB004: "?SR", 0xB005: "?APOS"}.get(opcode, f"0x{opcode:04X}")
    if opcode >> 8 == 0xEA:
        name = f"HOMING {opcode & 0xFF}"
    shown = value(data) / 65536 if name == "CSPD" else value(data) if len(data) in (2, 4) and name[0] != "?" else data.hex()
    if opcode == 0x9005:
        name, shown = "WRITE", f"{data[0] << 8 | data[1]} {value(data[2:])}"
    print(name, shown, flush=True)
    if name in ("AXISON", "AXISOFF"):
        state["srl"] = state["srl"] | AXIS_ON if name == "AXISON" else state["srl"] & ~AXIS_ON
        status(ident)
    elif name == "RESET":
        state.update(srl=MOTION_COMPLETE, motion=state["motion"] + 1)
    elif name == "STOP":
        state["motion"] += 1
        state["srl"] |= MOTION_COMPLETE
        status(ident)
    elif name in ("CPOS", "HOMEPOS"):
        state[name.lower()] = value(data)
    elif name == "CSPD":
        state["cspd"] = value(data) / 65536
    elif name.startswith("HOMING") and state["srl"] & AXIS_ON:
        threading.Thread(target=run, args=(ident, state["homepos"], 0.3, HOMING_ACTIVE)).start()
    elif name == "UPD" and state["srl"] & AXIS_ON:
        seconds = abs(state["cpos"] - state["position"]) / max(state["cspd"], 1e-3) / 1000
        threading.Thread(target=run, args=(ident, state["cpos"], seconds, 0)).start()
    elif name == "?SR":
        register = state["srl"] if data[-1] == 0x0E else 0
        frame(ident, [0xB4, 0x04, *ident, *data[2:4], register >> 8, register & 0xFF])
    elif name == "?APOS":
        p = state["position"] & 0xFFFFFFFF
        frame(ident, [0xB4, 0x05, *ident, *data[2:4], p >> 8 & 0xFF, p & 0xFF, p >> 24, p >> 16 & 0xFF])


buffer = b""
while True:
    buffer += os.read(master, 256)
    while buffer:
        length = buffer[0]
        if length in (0xFF, 0x0D):
            write([0x0D])
        elif 0 < length <= 12:
            if len(buffer) < length + 2:
                break
            message = buffer[:length + 2]
            buffer = buffer[length + 1:]
            if sum(message[:-1]) & 0xFF == message[-1]:
                write([0x4F])
                handle(message)
        buffer = buffer[1:]

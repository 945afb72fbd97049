#!/usr/bin/env python3
"""Stand-in for the Aerotech motion controller (one linear axis) that AerotechMotorController
talks to over TCP: newline-terminated ASCII commands, one reply line each: '%' + result on
success, '!' for an unknown command, '#' when the axis is in fault. Keeps the axis state the
commands imply; a move takes distance / speed, and an ABORT on another connection stops it where
it is and answers it with '!'. SIGUSR1 tells it to lag: from then on every move
stops 0.05 mm short of its target.
usage: aerotech.py [--port N (0 = any free port)] [--counts-per-unit N]; prints 'listening on PORT'."""
import argparse, re, signal, socket, threading, time

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=8000)
ap.add_argument("--counts-per-unit", type=float, default=1000)  # encoder counts per mm of the stage
args = ap.parse_args()

lock = threading.Lock()
aborted = threading.Event()
lag = [0.0]
signal.signal(signal.SIGUSR1, lambda *_: lag.__setitem__(0, 0.05))


def fresh():
    return {"enabled": False, "fault": False, "position": 0.0, "ramp_mode": "RATE", "ramp_rate": 0.0,
            "params": {2: args.counts_per_unit}, "pso": {}}


axis = fresh()


def move(target, speed):
    if not axis["enabled"] or axis["fault"]:
        axis["fault"] = True
        return "#"
    start, duration, began = axis["position"], abs(target - axis["position"]) / speed if speed > 0 else 0, time.time()
    aborted.clear()
    if aborted.wait(duration):
        axis["position"] = round(start + (target - start) * (time.time() - began) / duration, 6)
        return "!"
    axis["position"] = round(target - lag[0], 6)
    return "%"


def execute(command):
    global axis
    c = command.strip()
    if c in ("ENABLE", "DISABLE"):
        axis["enabled"] = c == "ENABLE"
    elif c == "FAULTACK":
        axis["fault"] = False
    elif c == "RESET":
        axis = fresh()
    elif c == "HOME":
        return move(0.0, axis["params"].get(76, 20.0))
    elif c == "PFBKPROG":
        return "%" + repr(axis["position"])
    elif m := re.fullmatch(r"MOVEABS D (\S+) F (\S+)", c):
        return move(float(m[1]), float(m[2]))
    elif m := re.fullmatch(r"RAMP MODE (\w+)", c):
        axis["ramp_mode"] = m[1]
    elif m := re.fullmatch(r"RAMP RATE (\S+)", c):
        axis["ramp_rate"] = float(m[1])
    elif m := re.fullmatch(r"SETPARM\((\d+), *(\S+)\)", c):
        axis["params"][int(m[1])] = float(m[2])
    elif m := re.fullmatch(r"GETPARM\((\d+)\)", c):
        return "%" + ("%g" % axis["params"].get(int(m[1]), 0))
    elif m := re.fullmatch(r"(PSOCONTROL|PSOTRACK|PSODISTANCE|PSOPULSE|PSOOUTPUT) (.+)", c):
        axis["pso"][m[1]] = m[2]
    else:
        return "!"
    return "%"


def serve(conn):
    with conn, conn.makefile("rb") as lines:
        for line in lines:
            command = line.decode("ascii").strip()
            if command == "ABORT":  # taken at once, while a move on another connection holds the lock
                aborted.set()
                reply = "%"
            else:
                with lock:
                    reply = execute(command)
            print(f"{command} -> {reply}\n", end="", flush=True)  # one write, as two connections print
            conn.sendall(reply.encode("ascii") + b"\n")


server = socket.create_server(("127.0.0.1", args.port))
print(f"listening on {server.getsockname()[1]}", flush=True)
while True:
    conn, _ = server.accept()
    threading.Thread(target=serve, args=(conn,), daemon=True).start()

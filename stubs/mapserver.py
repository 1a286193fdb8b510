#!/usr/bin/env python3
"""Stands in for the game's map server, which cannot run here. Listens on a loopback port and,
for each client (stubs/build/Ragexe.exe), plays the scenario file in a loop until the client
leaves: map moves, stand entries, vending boards, item lists and buying stores, laid out as the
game sends them (little-endian, names in code page 932), with a pause between steps.

    python3 stubs/mapserver.py [--host 127.0.0.1] [--port 5121] [--scenario stubs/scenario.json]

The scenario is {"pause_seconds": N, "steps": [[packet, ...], ...]}: the packets of one step are
sent together, then the server pauses. Every packet is built when the file is loaded, so a
scenario that does not fit the layouts stops the server before it listens.
"""
import argparse
import json
import os
import select
import socket
import struct
import threading
import time

# Item sizes of 0x0800 that the scenario uses, in the order the reader tries them (before any
# other): the first one whose size divides the list's item bytes is the layout it reads.
LAYOUTS = [("V53", 53), ("V64", 64)]


def text(value, size):
    data = value.encode("cp932")
    if len(data) >= size:
        raise ValueError("name too long for %d bytes: %s" % (size, value))
    return data.ljust(size, b"\0")


def pos_dir(x, y, direction):
    return bytes([x >> 2, ((x & 3) << 6) | (y >> 4), ((y & 0x0F) << 4) | direction])


def vending_item(layout, item):
    wide = layout == "V64"
    cards = item.get("cards", [0, 0, 0, 0])
    data = struct.pack("<IHHB", item["price"], item["count"], item["index"], item["type"])
    data += struct.pack("<I" if wide else "<H", item["item_id"])
    data += struct.pack("<BBB", item.get("identified", 1), item.get("damaged", 0), item.get("refine", 0))
    data += struct.pack("<4I" if wide else "<4H", *cards)
    options = item.get("options", []) + [[0, 0, 0]] * (5 - len(item.get("options", [])))
    data += b"".join(struct.pack("<HhB", *option) for option in options)
    data += struct.pack("<IH", item.get("location", 0), item.get("view", 0))
    if wide:
        data += struct.pack("<B", item.get("grade", 0))
    if len(data) != dict(LAYOUTS)[layout]:
        raise ValueError("item does not fit %s" % layout)
    return data


def build(packet, host_ip, port, host):
    kind = packet["packet"]
    if kind == "accept_enter":
        return struct.pack("<HI3sBBH", 0x02EB, int(time.monotonic() * 1000) & 0xFFFFFFFF,
                           pos_dir(packet["x"], packet["y"], packet.get("dir", 0)), 5, 5, 0)
    if kind in ("map_move", "map_server_move", "map_server_move_domain"):
        data = struct.pack("<H16sHH", {"map_move": 0x0091, "map_server_move": 0x0092,
                                       "map_server_move_domain": 0x0AC7}[kind],
                           text(packet["map"], 16), packet["x"], packet["y"])
        if kind != "map_move":
            # The map server's own address, its bytes in network order as the game keeps them.
            data += socket.inet_aton(host_ip) + struct.pack("<H", port)
        if kind == "map_server_move_domain":
            data += text(host, 128)
        return data
    if kind == "stand":
        return struct.pack("<HHBIIHHHIHHIIHHHHHHHIHHIBB3sBBBHHIIBH24s", 0x09FF, 108, 0,
                           packet["aid"], packet["gid"], 150, 0, 0, 0, packet.get("job", 5),
                           packet.get("head", 1), 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0,
                           packet.get("sex", 1), pos_dir(packet["x"], packet["y"], packet.get("dir", 0)),
                           5, 5, 0, packet.get("level", 99), 0, 10000, 10000, 0, 0,
                           text(packet["name"], 24))
    if kind in ("vending_board", "buying_board"):
        return struct.pack("<HI80s", 0x0131 if kind == "vending_board" else 0x0814, packet["aid"],
                           text(packet["title"], 80))
    if kind == "vending_list":
        layout = packet["layout"]
        items = b"".join(vending_item(layout, item) for item in packet["items"])
        read_as = next(name for name, size in LAYOUTS if len(items) % size == 0)
        if read_as != layout:
            raise ValueError("a %s list of %d items reads as %s" % (layout, len(packet["items"]), read_as))
        return struct.pack("<HHII", 0x0800, 12 + len(items), packet["aid"], packet["unique_id"]) + items
    if kind == "buying_list":
        items = b"".join(struct.pack("<IHBH", item["price"], item["count"], item["type"], item["item_id"])
                         for item in packet["items"])
        return struct.pack("<HHIII", 0x0818, 16 + len(items), packet["aid"], packet["store_id"],
                           packet["zeny_limit"]) + items
    raise ValueError("unknown packet kind: %s" % kind)


def play(connection, peer, steps, pause):
    print("client %s:%d connected" % peer, flush=True)
    try:
        while True:
            for step in steps:
                connection.sendall(step)
                # The client sends nothing, so a readable socket with no data means it has left.
                deadline = time.monotonic() + pause
                while deadline > time.monotonic():
                    if select.select([connection], [], [], deadline - time.monotonic())[0] and not connection.recv(4096):
                        return
    except OSError:
        pass
    finally:
        connection.close()
        print("client %s:%d left" % peer, flush=True)


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description="Map server stand-in")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=5121)
    parser.add_argument("--scenario", default=os.path.join(here, "scenario.json"))
    args = parser.parse_args()
    with open(args.scenario, encoding="utf-8") as source:
        scenario = json.load(source)
    host_ip = socket.gethostbyname(args.host)
    steps = [b"".join(build(packet, host_ip, args.port, args.host) for packet in step) for step in scenario["steps"]]
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind((host_ip, args.port))
    server.listen()
    print("map server on %s:%d, %d steps" % (host_ip, args.port, len(steps)), flush=True)
    try:
        while True:
            connection, peer = server.accept()
            threading.Thread(target=play, args=(connection, peer, steps, scenario["pause_seconds"]), daemon=True).start()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()

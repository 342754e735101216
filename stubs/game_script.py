#!/usr/bin/env python3
"""Stand-in for the game's side of MibeLix: the game client's folder and its registry entry, the
packs that the game's mod downloads, and the mod's client script that talks to the helper through
the files of <game folder>/mods/deathmatch/resources/ngui-cache/booster/. It does the real file
work; the game itself is not rebuilt.

  install DIR [--version 1.6]        make DIR a game folder and register it as the installer would
  pack OUT NAME=FILE... [NAME@TARGET...]   write a pack; NAME@TARGET is a redirect entry
  run DIR [--required N]             the script's heartbeat, until stopped
  send DIR FILE [--timeout S]        send one command and print the answer
"""
import argparse
import os
import struct
import sys
import time
from xml.sax.saxutils import escape

RESOURCES = os.path.join("mods", "deathmatch", "resources")
REGISTRY_ROOT = ["software", "multi theft auto: san andreas all"]


def booster_dir(game):
    return os.path.join(game, RESOURCES, "ngui-cache", "booster")


def install(args):
    game = os.path.abspath(args.dir)
    for sub in ("ngui-dprvd", os.path.join("ngui-cache", "booster"), os.path.join("ngui-cache", "cl")):
        os.makedirs(os.path.join(game, RESOURCES, sub), exist_ok=True)
    open(os.path.join(game, "Multi Theft Auto.exe"), "ab").close()
    # Mono keeps HKEY_LOCAL_MACHINE in files: one folder a key, named in lower case.
    store = os.environ.get("MONO_REGISTRY_PATH", "/etc/mono/registry")
    key = os.path.join(store, "LocalMachine", *REGISTRY_ROOT, args.version.lower())
    os.makedirs(key, exist_ok=True)
    with open(os.path.join(key, "values.xml"), "w") as f:
        f.write('<values><value name="Last Install Location" type="string">%s</value></values>\n'
                % escape(game))
    print("installed game folder %s (version %s, registry %s)" % (game, args.version, key))


def pack(args):
    with open(args.out, "wb") as out:
        for entry in args.entries:
            if "=" in entry:
                name, path = entry.split("=", 1)
                with open(path, "rb") as f:
                    data = f.read()
            elif "@" in entry:
                name, target = entry.split("@", 1)
                data = ("REDIRECTTO:" + target).encode("ascii")
            else:
                sys.exit("entry %r is neither NAME=FILE nor NAME@TARGET" % entry)
            raw = name.encode("ascii")
            out.write(bytes([len(raw)]) + raw + struct.pack("<i", len(data)) + data)
    print("wrote %s with %d entries" % (args.out, len(args.entries)))


def read(path):
    try:
        with open(path) as f:
            return f.read()
    except OSError:
        return None


def run(args):
    folder = booster_dir(args.dir)
    os.makedirs(folder, exist_ok=True)
    with open(os.path.join(folder, "requiredversion"), "w") as f:
        f.write(str(args.required))
    counter, seen, last_change, alive = 0, read(os.path.join(folder, "boosteractivity")), 0.0, False
    print("script running in %s (required version %d); stop with Ctrl+C" % (folder, args.required), flush=True)
    try:
        while True:
            counter += 1
            with open(os.path.join(folder, "scriptactivity"), "w") as f:
                f.write(str(counter))
            value = read(os.path.join(folder, "boosteractivity"))
            now = time.monotonic()
            if value != seen:
                seen, last_change = value, now
                if not alive:
                    alive = True
                    print("helper is running (boosteractivity %s)" % value, flush=True)
            elif alive and now - last_change > 3:
                alive = False
                print("helper stopped (boosteractivity stays %s)" % value, flush=True)
            time.sleep(1)
    except KeyboardInterrupt:
        pass


def send(args):
    folder = booster_dir(args.dir)
    finished = os.path.join(folder, "commandfinished")
    result = os.path.join(folder, "commandresult")
    for path in (finished, result):
        if os.path.exists(path):
            os.remove(path)
    with open(args.file) as f:
        text = f.read()
    with open(os.path.join(folder, "command.tmp"), "w") as f:
        f.write(text)
    os.replace(os.path.join(folder, "command.tmp"), os.path.join(folder, "command"))
    deadline = time.monotonic() + args.timeout
    while not os.path.exists(finished):
        if time.monotonic() > deadline:
            print("no answer within %g s" % args.timeout)
            return 1
        time.sleep(0.1)
    print("commandresult: %r" % read(result))
    name = {"paintjob": "VinilizerRT.dds", "decals": "DecalizerRT.dds"}.get(text.split("\n", 1)[0].strip())
    path = os.path.join(folder, name or "")
    if name and os.path.exists(path):
        print("%s: %d bytes" % (name, os.path.getsize(path)))
    return 0


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the game client and its script.")
    commands = parser.add_subparsers(dest="command", required=True)
    p = commands.add_parser("install")
    p.add_argument("dir")
    p.add_argument("--version", default="1.6")
    p.set_defaults(func=install)
    p = commands.add_parser("pack")
    p.add_argument("out")
    p.add_argument("entries", nargs="+")
    p.set_defaults(func=pack)
    p = commands.add_parser("run")
    p.add_argument("dir")
    p.add_argument("--required", type=int, default=3)
    p.set_defaults(func=run)
    p = commands.add_parser("send")
    p.add_argument("dir")
    p.add_argument("file")
    p.add_argument("--timeout", type=float, default=60)
    p.set_defaults(func=send)
    args = parser.parse_args()
    sys.exit(args.func(args) or 0)


if __name__ == "__main__":
    main()

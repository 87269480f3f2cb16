#!/usr/bin/env python3
"""The browser's part: starts the host, sends each non-empty line of standard input as one
framed request (4-byte length in host order, then UTF-8 JSON) and prints each reply as one line.
Usage: python3 examples/cliente.py [command that starts the host] < requests.txt"""
import json, struct, subprocess, sys

comando = sys.argv[1:] or ["dotnet", "run", "--project", "src", "-v", "q"]
host = subprocess.Popen(comando, stdin=subprocess.PIPE, stdout=subprocess.PIPE)
for linea in sys.stdin:
    if not linea.strip():
        continue
    cuerpo = linea.strip().encode("utf-8")
    host.stdin.write(struct.pack("=I", len(cuerpo)) + cuerpo)
    host.stdin.flush()
    longitud = struct.unpack("=I", host.stdout.read(4))[0]
    print(json.dumps(json.loads(host.stdout.read(longitud).decode("utf-8")), ensure_ascii=False), flush=True)
host.stdin.close()
sys.exit(host.wait())

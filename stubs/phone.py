#!/usr/bin/env python3
"""Stand-in for the phone app, Python 3 standard library only.

  phone.py discover HOST [PORT]            send DISCOVER and print the reply
  phone.py CLIENT_ID PAYLOAD [LINE ...]    pair or come back with a QR payload, then send each LINE

Without a code in the payload the phone comes back as already trusted. A FILE reply is saved
under its name in the current folder."""
import hashlib, os, socket, ssl, sys
from urllib.parse import parse_qs, urlsplit

args = sys.argv[1:]
if args[0] == 'discover':
    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM); udp.settimeout(5)
    udp.sendto(b'DISCOVER', (args[1], int(args[2]) if len(args) > 2 else 3001))
    print(udp.recvfrom(4096)[0].decode()); sys.exit()
qr = {key: values[0] for key, values in parse_qs(urlsplit(args[1]).query).items()}
# The desktop's certificate is self-signed: it is trusted by the fingerprint pinned in the QR.
context = ssl.SSLContext(ssl.PROTOCOL_TLS_CLIENT); context.check_hostname = False; context.verify_mode = ssl.CERT_NONE
conn = context.wrap_socket(socket.create_connection((qr['host'], int(qr['port'])), timeout=120))
if hashlib.sha256(conn.getpeercert(True)).hexdigest() != qr['fp'].lower(): sys.exit('certificate does not match the fingerprint in the QR')
replies = conn.makefile('rb')

def send(line):
    conn.sendall((line + '\n').encode())
    reply = replies.readline().decode().rstrip('\n')
    if reply.startswith('FILE '):
        _, length, name = reply.split(' ', 2); data = replies.read(int(length))
        with open(os.path.basename(name), 'wb') as out: out.write(data)
        reply = 'FILE %s %d bytes' % (name, len(data))
    print(reply); return reply

if send(' '.join(['HELLO', args[0]] + ([qr['code']] if 'code' in qr else []))) == 'OK':
    for line in args[2:]: send(line)

#!/usr/bin/env python3
"""Board stand-in: a plain board for the device link of ConfigManagerTools (DownloadData, UploadData),
written from the library's side of the link only.

  board.py tcp PORT DIR [MAC]    TCP on 127.0.0.1:PORT; with MAC also the UDP reset and IP parameters
                                 exchange on port 12000 (run it only inside its own network namespace)
  board.py serial PATH DIR CARD [mute]
                                 the serial loader on a pty whose other end is linked at PATH;
                                 CARD is tk400 or tk5xx (its memory map); a mute loader echoes
                                 "break" but never answers "ver"

It keeps the Intel HEX text it receives, settings and code apart, in DIR/settings.hex and DIR/code.hex,
and serves it back on upload. It prints "ready" once it listens.
"""
import os, socket, sys, threading, tty

END = ':00000001FF\r\n'
SETTINGS = {'tk400': (0x4A0000, 0x4AFFFF), 'tk5xx': (0x8000, 0xFFFF)}


def records(text):
    """(full address, data, line) of each data record; extended address records move the base."""
    base = 0
    for line in text.split('\n'):
        line = line.strip()
        if line[:1] != ':' or len(line) < 11:
            continue
        kind, addr = int(line[7:9], 16), int(line[3:7], 16)
        if kind == 4:
            base = int(line[9:13], 16) << 16
            yield None, None, line
        elif kind == 0:
            yield base + addr, bytes.fromhex(line[9:-2]), line


def keep(folder, text, card):
    """Stores the settings records and the code records of a download, each with its address records."""
    low, high = SETTINGS[card]
    parts, ext, last = {'settings': [], 'code': []}, None, {}
    for addr, _, line in records(text):
        if addr is None:
            ext = line
            continue
        name = 'settings' if low <= addr <= high else 'code'
        if ext and last.get(name) != ext:
            parts[name].append(ext)
            last[name] = ext
        parts[name].append(line)
    for name, lines in parts.items():
        if lines:
            with open(os.path.join(folder, name + '.hex'), 'w', newline='') as f:
                f.write('\r\n'.join(lines) + '\r\n' + END)


def kept(folder, name):
    path = os.path.join(folder, name + '.hex')
    return open(path, newline='').read() if os.path.exists(path) else ''


def record(addr, data, kind=0):
    body = bytes([len(data), addr >> 8 & 0xFF, addr & 0xFF, kind]) + data
    return ':' + (body + bytes([-sum(body) & 0xFF])).hex().upper() + '\r\n'


# ----- TCP: download and upload texts of CommParametersEthernet -----

def serve_tcp(conn, folder):
    with conn:
        request = conn.recv(13).decode('ascii')
        if request == 'TK400 dwnload':
            conn.sendall(b'TK400 ready  ')
            data = b''
            while not data.endswith(b'TK400 complet'):
                chunk = conn.recv(65536)
                if not chunk:
                    return
                data += chunk
            keep(folder, data[:-13].decode('ascii'), 'tk400')
            conn.sendall(b'TK400 success')
        elif request in ('TK400 up para', 'TK400 up code'):
            text = kept(folder, 'settings' if request.endswith('para') else 'code')
            count = sum(len(data) for addr, data, _ in records(text) if addr is not None)
            conn.sendall(b'\x00' + count.to_bytes(3, 'big') + text.encode('ascii') + b'TK400 complet')
            conn.shutdown(socket.SHUT_WR)
            conn.recv(13)


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = crc >> 1 ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def serve_udp(listen, mac):
    """The reset and IP parameters exchange; replies go to the sender's address (its port 12000
    for the boot announcement, the port named in the parameters for their confirmation)."""
    send = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    while True:
        msg, (host, port) = listen.recvfrom(512)
        if msg == b'Restart_TK400!' + mac:
            send.sendto(b'Restart_TK400!OK' + mac, (host, port))
            send.sendto(b'NBOOT TK400' + mac, (host, 12000))
        elif msg.startswith(b'NBOOT&IP ' + mac) and msg[15:34] == b'NBOOT IP PARAMETERS':
            params = msg[15:-2]
            if crc16(params) == msg[-2] | msg[-1] << 8:
                send.sendto(b'NBOOT&IP OK' + mac, (host, int.from_bytes(params[-2:], 'big')))


# ----- serial loader -----

def serve_serial(path, folder, card, mute):
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(path):
        os.remove(path)
    os.symlink(os.ttyname(slave), path)
    print('ready', flush=True)
    line, frame, last = b'', None, ''
    while True:
        line += os.read(master, 4096)
        while b'\n' in line:
            text, line = line.split(b'\n', 1)
            text = text.decode('ascii').strip()
            reply = ''
            if text == 'break':
                reply = 'break\r\n'
            elif text == 'ver' and not mute:
                reply = 'Loader 1.0\r\n'
            elif text == 'OPENCOM2':
                frame = []
            elif text == 'CLOSECOM2':
                if frame:
                    keep(folder, '\n'.join(frame), card)
                frame = None
            elif text.startswith(':upload'):
                start, end = (int(a, 16) for a in text.split()[1:3])
                memory = {}
                for addr, data, _ in records(kept(folder, 'settings') + kept(folder, 'code')):
                    for i, b in enumerate(data or b''):
                        memory[addr + i] = b
                reply = record(0, (start >> 16).to_bytes(2, 'big'), 4) if card == 'tk400' else ''
                for addr in range(start, end, 16):
                    reply += record(addr & 0xFFFF, bytes(memory.get(a, 0xFF) for a in range(addr, min(addr + 16, end))))
                last = reply = reply + END
            elif text == 'scount':
                reply = '%d\r\n' % last.count('\r\n')
            elif text.startswith(':') and frame is not None:
                frame.append(text)
            os.write(master, reply.encode('ascii'))


def main():
    mode, where, folder = sys.argv[1:4]
    if mode == 'serial':
        serve_serial(where, folder, sys.argv[4], sys.argv[5:] == ['mute'])
        return
    server = socket.socket()
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(('127.0.0.1', int(where)))
    server.listen(4)
    if len(sys.argv) > 4:
        listen = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        listen.bind(('255.255.255.255', 12000))
        threading.Thread(target=serve_udp, args=(listen, bytes.fromhex(sys.argv[4])), daemon=True).start()
    print('ready', flush=True)
    while True:
        serve_tcp(server.accept()[0], folder)


main()

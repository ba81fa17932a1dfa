"""Stand-in for the Apple Drive Reader's engine (engine/AppleReader/reader.py), which is not in this
code. It reads one JSON request line on stdin and answers the reader form's actions on stdout:
progress lines {"progress", "message", "bytes", "total"}, then one reply {"ok", "error" or "result"}.
  discover: {source}                               -> {"volumes": [{offset, index, locked, name, format}]}
  list:     {source, offset, index, password, recovery, path}   -> {"entries": [{name, kind, size, modified}]}
  export:   {..., destination, paths}             -> {"files", "skipped", "folder"}
Volumes are looked for at the start of the source and in its MBR and GPT partitions. The reading
itself is handed on to Debian's python3-libfshfs (pyfshfs: HFS, HFS+) and python3-fsapfs (pyfsapfs:
APFS). The source is only read; an export goes into a new folder and never overwrites a file."""
import datetime
import json
import os
import re
import stat
import struct
import sys
import time

import pyfsapfs
import pyfshfs


class Slice:
    """The source from a byte offset on, as the file object the libraries read."""
    def __init__(self, path, offset):
        self.file = open(path, 'rb')
        self.offset = offset
        self.size = self.file.seek(0, 2) - offset
        self.file.seek(offset)

    def read(self, size=-1):
        return self.file.read(size)

    def seek(self, position, whence=0):
        base = (self.offset, self.file.tell(), self.offset + self.size)[whence]
        self.file.seek(base + position)

    def tell(self):
        return self.file.tell() - self.offset

    get_offset = tell

    def get_size(self):
        return self.size


def partitions(source):
    """Byte offsets where a volume may start: 0, then each MBR and GPT partition."""
    offsets = [0]
    with open(source, 'rb') as f:
        head = f.read(8192)
        if head[510:512] == b'\x55\xaa':
            for i in range(4):
                kind, start = struct.unpack_from('<4xB3xI', head, 446 + 16 * i)
                if kind not in (0, 0xEE):
                    offsets.append(start * 512)
        for sector in (512, 4096):
            if head[sector:sector + 8] == b'EFI PART':
                table, count, size = struct.unpack_from('<QII', head, sector + 72)
                f.seek(table * sector)
                entries = f.read(count * size)
                for i in range(0, len(entries), size):
                    if entries[i:i + 16] != bytes(16):
                        offsets.append(struct.unpack_from('<Q', entries, i + 32)[0] * sector)
    return offsets


def discover(request):
    volumes = []
    for offset in partitions(request['source']):
        f = Slice(request['source'], offset)
        if pyfsapfs.check_container_signature_file_object(f):
            container = pyfsapfs.container()
            container.open_file_object(f)
            for index in range(container.number_of_volumes):
                volume = container.get_volume(index)
                volumes.append({'offset': offset, 'index': index, 'locked': volume.is_locked(),
                                'name': volume.name, 'format': 'APFS'})
        elif pyfshfs.check_volume_signature_file_object(f):
            volume = pyfshfs.volume()
            volume.open_file_object(f)
            f.seek(1024)
            volumes.append({'offset': offset, 'index': 0, 'locked': False, 'name': volume.name,
                            'format': 'HFS' if f.read(2) == b'BD' else 'HFS+'})
    if not volumes:
        raise IOError('No APFS or HFS+ volume was found in this source.')
    return {'volumes': volumes}


opened = []  # containers stay open while their volumes are read


def open_volume(request):
    f = Slice(request['source'], int(request['offset']))
    if not pyfsapfs.check_container_signature_file_object(f):
        volume = pyfshfs.volume()
        volume.open_file_object(f)
        return volume
    container = pyfsapfs.container()
    container.open_file_object(f)
    volume = container.get_volume(int(request['index']))
    if volume.is_locked():
        if not request.get('password'):
            raise IOError('This volume is encrypted. Enter its password or recovery key.')
        if request.get('recovery'):
            volume.set_recovery_password(request['password'])
        else:
            volume.set_password(request['password'])
        if not volume.unlock():
            raise IOError('The password or recovery key was not accepted.')
    opened.append(container)
    return volume


def entry(volume, path):
    found = volume.get_file_entry_by_path(path)
    if found is None:
        raise IOError('Not found on the volume: ' + path)
    return found


def kind(item):
    mode = item.file_mode or 0
    return ('Folder' if stat.S_ISDIR(mode) else 'File' if stat.S_ISREG(mode)
            else 'Link' if stat.S_ISLNK(mode) else 'Special')


def listing(request):
    entries = [{'name': item.name, 'kind': kind(item), 'size': item.size if kind(item) == 'File' else 0,
                'modified': item.modification_time.strftime('%Y-%m-%d %H:%M') if item.modification_time else ''}
               for item in entry(open_volume(request), request['path']).sub_file_entries]
    entries.sort(key=lambda e: (e['kind'] != 'Folder', e['name'].lower()))
    return {'entries': entries}


def windows_name(name):
    """A volume name as a Windows file name: characters Windows refuses become '_'."""
    return re.sub(r'[<>:"/\\|?*\x00-\x1f]', '_', name)


def export(request):
    volume = open_volume(request)
    folders, files, skipped = [], [], 0
    stamp = time.strftime('%Y-%m-%d %H%M%S')
    folder = os.path.join(request['destination'], 'Apple Drive Reader export ' + stamp)
    number = 1
    while os.path.exists(folder):
        number += 1
        folder = os.path.join(request['destination'], 'Apple Drive Reader export %s (%d)' % (stamp, number))
    pending = [(entry(volume, path), folder) for path in request['paths']]
    while pending:
        item, parent = pending.pop()
        target = os.path.join(parent, windows_name(item.name))
        if kind(item) == 'Folder':
            folders.append(target)
            pending.extend((child, target) for child in item.sub_file_entries)
        elif kind(item) == 'File':
            files.append((item, target))
        else:
            skipped += 1
    os.makedirs(folder)
    for target in folders:
        os.makedirs(target, exist_ok=True)
    total, done, shown = sum(item.size for item, _ in files), 0, 0
    for item, target in files:
        with open(target, 'xb') as out:
            item.seek_offset(0)
            while True:
                chunk = item.read_buffer(1 << 20)
                if not chunk:
                    break
                out.write(chunk)
                done += len(chunk)
                if time.monotonic() - shown > 0.15:
                    shown = time.monotonic()
                    print(json.dumps({'progress': True, 'message': 'Copying ' + item.name, 'bytes': done, 'total': total}))
        if item.modification_time:
            when = item.modification_time.replace(tzinfo=datetime.timezone.utc).timestamp()
            os.utime(target, (when, when))
    return {'files': len(files), 'skipped': skipped, 'folder': folder}


def main():
    actions = {'discover': discover, 'list': listing, 'export': export}
    try:
        request = json.loads(sys.stdin.readline())
        if request.get('action') not in actions:
            raise ValueError('Unknown action: %s' % request.get('action'))
        reply = {'ok': True, 'result': actions[request['action']](request)}
    except Exception as error:
        reply = {'ok': False, 'error': str(error) or type(error).__name__}
    print(json.dumps(reply))


main()

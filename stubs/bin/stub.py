# Stand-in helpers shared by the Windows command stand-ins in this folder,
# for runs and tests under Mono on Linux. All state lives in the cwd.
import json, os, sys


def log(tool):
    with open('stubs.log', 'a', encoding='utf-8') as f:
        f.write(' '.join([tool] + sys.argv[1:]) + '\n')


def load(name, default):
    if not os.path.exists(name):
        return default
    with open(name, encoding='utf-8') as f:
        return json.load(f)


def save(name, obj):
    with open(name, 'w', encoding='utf-8') as f:
        json.dump(obj, f)


def fail(msg, code=1):
    print(msg)
    sys.exit(code)


def opts(argv):
    d = {}
    for a in argv:
        if a.startswith('/'):
            k, _, v = a[1:].partition(':')
            d[k.lower()] = v
    return d

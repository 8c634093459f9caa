#!/usr/bin/env python3
"""Stand-in for the Radiance tools the MRT's DDS chain calls (RadianceDdsSteps).

Radiance can't be had here, so bin/<tool> runs this script. Each tool accepts the command line the
chain builds and writes the file the next step reads; no light is traced. Sensor coefficients come
from each sensor's normal: direct = max(0, normal z), diffuse = (1 + normal z) / 2. Sky matrices
carry each hour's direct normal and diffuse horizontal irradiance from the .wea, so the final
annual_total.ill = DNI * direct + DHI * diffuse and annual_dir.ill = DNI * direct per sensor.
"""
import os
import re
import sys

HEADER = "#?RADIANCE\n{tool} (stand-in)\nNROWS={rows}\nNCOLS={cols}\nNCOMP={comp}\nFORMAT=ascii\n\n"


def fail(msg):
    sys.stderr.write(msg + "\n")
    sys.exit(1)


def opts(argv, with_value):
    """Splits -flag [value] pairs from positional arguments."""
    flags, pos, i = {}, [], 0
    while i < len(argv):
        a = argv[i]
        if a.startswith("-") and a != "-" and not re.match(r"^-\d", a):
            if a in with_value:
                flags[a] = argv[i + 1]
                i += 2
                continue
            flags[a] = True
        else:
            pos.append(a)
        i += 1
    return flags, pos


def read_matrix(text):
    """Rows of numbers after a Radiance header (ended by the line after FORMAT=)."""
    lines = text.split("\n")
    start = 0
    for n, line in enumerate(lines):
        if line.startswith("FORMAT="):
            start = n + 2
            break
    return [[float(v) for v in line.split()] for line in lines[start:] if line.strip()]


def write_matrix(tool, rows, comp):
    cols = len(rows[0]) // comp if rows else 0
    out = [HEADER.format(tool=tool, rows=len(rows), cols=cols, comp=comp)]
    out += [" ".join("%.6g" % v for v in r) + "\n" for r in rows]
    sys.stdout.write("".join(out))


def epw2wea(argv):
    epw, wea = argv[0], argv[1]
    with open(epw) as f:
        lines = f.read().splitlines()
    loc = lines[0].split(",")
    out = ["place %s\nlatitude %s\nlongitude %s\ntime_zone %s\nsite_elevation %s\nweather_data_file_units 1\n"
           % (loc[1], loc[6], -float(loc[7]), -15 * float(loc[8]), loc[9])]
    for line in lines[8:]:
        f = line.split(",")
        if len(f) > 15:
            out.append("%s %s %.3f %s %s\n" % (f[1], f[2], int(f[3]) - 0.5, f[14], f[15]))
    with open(wea, "w") as w:
        w.write("".join(out))


def gendaymtx(argv):
    with open(argv[-1]) as f:
        rows = [l.split() for l in f.read().splitlines()[6:] if l.strip()]
    # -d: the sun alone.
    direct_only = "-d" in argv
    # Two patches (sun, sky), one column per hour, RGB alike.
    sun = [float(r[3]) for r in rows]
    sky = [0.0 if direct_only else float(r[4]) for r in rows]
    write_matrix("gendaymtx", [[v for x in sun for v in (x, x, x)], [v for x in sky for v in (x, x, x)]], 3)


def oconv(argv):
    out = []
    for path in argv:
        if not os.path.exists(path):
            fail("oconv: cannot open scene file " + path)
        with open(path) as f:
            out.append(f.read())
    sys.stdout.write("#octree (stand-in)\n" + "".join(out))


def cnt(argv):
    sys.stdout.write("".join("%d\n" % i for i in range(int(argv[0]))))


def rcalc(argv):
    flags, pos = opts(argv, {"-e", "-f", "-o"})
    if not os.path.exists(flags.get("-f", "")):
        fail("rcalc: cannot open " + str(flags.get("-f")))
    template = flags["-o"]
    for n, line in enumerate(sys.stdin, start=1):
        sys.stdout.write(re.sub(r"\$\{(\w+)\}", lambda m: "%d" % n if m.group(1) == "Rbin" else "0", template) + "\n")


def coefficients(tool, argv, diffuse):
    flags, pos = opts(argv, {"-y", "-lw", "-ab", "-ad", "-n", "-i", "-dc", "-dt", "-dj", "-e", "-f", "-b", "-bn", "-m"})
    for path in [p for p in pos if p != "-"] + ([flags["-i"]] if "-i" in flags else []):
        if not os.path.exists(path):
            fail("%s: cannot open %s" % (tool, path))
    if "-f" in flags and not os.path.exists(flags["-f"]):
        fail("%s: cannot open %s" % (tool, flags["-f"]))
    sensors = [l.split() for l in sys.stdin.read().splitlines() if l.strip()]
    if len(sensors) != int(flags["-y"]):
        fail("%s: expected %s sensors (-y), got %d" % (tool, flags["-y"], len(sensors)))
    rows = []
    for s in sensors:
        nz = float(s[5])
        rows.append([max(0.0, nz), (1 + nz) / 2 if diffuse else 0.0])
    write_matrix(tool, rows, 1)


def dctimestep(argv):
    with open(argv[0]) as f:
        coef = read_matrix(f.read())
    with open(argv[1]) as f:
        sky = read_matrix(f.read())
    sun, dif = sky[0][0::3], sky[1][0::3]
    rows = []
    for d, s in coef:
        row = []
        for h in range(len(sun)):
            v = d * sun[h] + s * dif[h]
            row += (v, v, v)
        rows.append(row)
    write_matrix("dctimestep", rows, 3)


def rmtxop(argv):
    if argv[:2] == ["-fa", "-t"]:
        weights = [float(w) for w in argv[3:6]]
        rows = read_matrix(sys.stdin.read())
        single = [[sum(r[i + k] * weights[k] for k in range(3)) for i in range(0, len(r), 3)] for r in rows]
        write_matrix("rmtxop", [list(c) for c in zip(*single)], 1)
        return
    # Sum of terms: file [+ -s factor file]...
    total, scale = None, 1.0
    for a in argv:
        if a == "+":
            continue
        if a == "-s":
            scale = None
            continue
        if scale is None:
            scale = float(a)
            continue
        with open(a) as f:
            m = read_matrix(f.read())
        total = [[scale * v for v in r] for r in m] if total is None else [[t + scale * v for t, v in zip(tr, r)] for tr, r in zip(total, m)]
        scale = 1.0
    write_matrix("rmtxop", total, 1)


TOOLS = {
    "epw2wea": epw2wea, "gendaymtx": gendaymtx, "oconv": oconv, "cnt": cnt, "rcalc": rcalc,
    "rfluxmtx": lambda a: coefficients("rfluxmtx", a, True),
    "rcontrib": lambda a: coefficients("rcontrib", a, False),
    "dctimestep": dctimestep, "rmtxop": rmtxop,
}

if __name__ == "__main__":
    TOOLS[sys.argv[1]](sys.argv[2:])

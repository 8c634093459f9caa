#!/usr/bin/env python3
"""Stand-in weather source: writes a synthetic but well-formed EnergyPlus weather file (.epw).

Weather files are downloaded by users and none can be fetched here, so the README start, the
tests and the tries make one with this script: a LOCATION header and the 7 other header lines,
then 8760 hourly rows of 35 fields. The sun follows the site's latitude, longitude and time zone;
temperatures, humidity, cloud and wind follow smooth annual and daily cycles; irradiance comes
from a clear-sky model dimmed by the cloud cover.

usage: make_epw.py OUT.epw [--lat 40.0] [--lon -105.0] [--tz -7] [--elev 1600]
"""
import argparse
import math
import os

DAYS = [31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31]


def sun(day_of_year, local_hour, lat, lon, tz):
    """Solar elevation and azimuth (degrees, azimuth clockwise from north), NOAA equations."""
    g = 2 * math.pi / 365 * (day_of_year - 1 + (local_hour - 12) / 24)
    eqt = 229.18 * (0.000075 + 0.001868 * math.cos(g) - 0.032077 * math.sin(g)
                    - 0.014615 * math.cos(2 * g) - 0.040849 * math.sin(2 * g))
    decl = (0.006918 - 0.399912 * math.cos(g) + 0.070257 * math.sin(g) - 0.006758 * math.cos(2 * g)
            + 0.000907 * math.sin(2 * g) - 0.002697 * math.cos(3 * g) + 0.00148 * math.sin(3 * g))
    ha = math.radians((local_hour * 60 + eqt + 4 * lon - 60 * tz) / 4 - 180)
    la = math.radians(lat)
    el = math.asin(max(-1.0, min(1.0, math.sin(la) * math.sin(decl) + math.cos(la) * math.cos(decl) * math.cos(ha))))
    az = math.atan2(math.sin(ha), math.cos(ha) * math.sin(la) - math.tan(decl) * math.cos(la)) + math.pi
    return math.degrees(el), math.degrees(az) % 360


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("out")
    ap.add_argument("--lat", type=float, default=40.0)
    ap.add_argument("--lon", type=float, default=-105.0)
    ap.add_argument("--tz", type=float, default=None)
    ap.add_argument("--elev", type=float, default=1600.0)
    a = ap.parse_args()
    tz = a.tz if a.tz is not None else round(a.lon / 15)
    south = a.lat < 0

    lines = [
        f"LOCATION,Synthetic,NA,XXX,Synthetic,000000,{a.lat:.2f},{a.lon:.2f},{tz:.1f},{a.elev:.1f}",
        "DESIGN CONDITIONS,0",
        "TYPICAL/EXTREME PERIODS,0",
        "GROUND TEMPERATURES,0",
        "HOLIDAYS/DAYLIGHT SAVINGS,No,0,0,0",
        "COMMENTS 1,Synthetic weather year made by stubs/weather/make_epw.py",
        "COMMENTS 2,Not measured data",
        "DATA PERIODS,1,1,Data,Sunday, 1/ 1,12/31",
    ]
    doy = 0
    for month, ndays in enumerate(DAYS, start=1):
        for day in range(1, ndays + 1):
            doy += 1
            season = math.cos(2 * math.pi * (doy - 200) / 365)  # +1 mid-July, -1 mid-January
            if south:
                season = -season
            cloud = 5 + 4 * math.sin(2 * math.pi * doy / 7.3) * math.cos(2 * math.pi * doy / 29)
            for hour in range(1, 25):
                el, _ = sun(doy, hour - 0.5, a.lat, a.lon, tz)
                daily = math.cos(2 * math.pi * (hour - 15) / 24)  # warmest at 15:00
                dry = 12 + 12 * season + 5 * daily
                dew = dry - 6 - 2 * daily
                es = 6.112 * math.exp(17.62 * dry / (243.12 + dry))
                ed = 6.112 * math.exp(17.62 * dew / (243.12 + dew))
                rh = max(5.0, min(100.0, 100 * ed / es))
                opaque = round(max(0.0, min(10.0, cloud)))
                total = min(10, opaque + 1)
                dni = dhi = ghi = 0.0
                if el > 0:
                    s = math.sin(math.radians(el))
                    clear_dni = 1000 * math.exp(-0.14 / max(s, 0.05))
                    dni = clear_dni * (1 - 0.75 * opaque / 10)
                    dhi = (80 + 120 * opaque / 10) * s
                    ghi = dni * s + dhi
                tk = dry + 273.15
                eps = (0.787 + 0.764 * math.log((dew + 273.15) / 273)) * (1 + 0.0224 * opaque - 0.0035 * opaque ** 2 + 0.00028 * opaque ** 3)
                ir = eps * 5.6697e-8 * tk ** 4
                wind = 3 + 2 * math.sin(2 * math.pi * (doy * 24 + hour) / 97) + daily
                wdir = (doy * 13 + hour * 7) % 360
                row = [1999, month, day, hour, 60, "?9?9?9?9E0?9?9?9?9?9?9?9?9?9?9?9?9?9?9?9*9*9?9?9?9",
                       f"{dry:.1f}", f"{dew:.1f}", f"{rh:.0f}", 101325 - int(a.elev * 11), 0, 0, f"{ir:.0f}",
                       f"{ghi:.0f}", f"{dni:.0f}", f"{dhi:.0f}", f"{ghi * 110:.0f}", f"{dni * 100:.0f}", f"{dhi * 120:.0f}", 0,
                       wdir, f"{max(0.0, wind):.1f}", total, opaque, 9999, 77777, 9, 999999999, 10, 0.1, 0, 88, 0.2, 0, 0]
                lines.append(",".join(str(v) for v in row))
    os.makedirs(os.path.dirname(os.path.abspath(a.out)), exist_ok=True)
    with open(a.out, "w", newline="\n") as f:
        f.write("\n".join(lines) + "\n")


if __name__ == "__main__":
    main()

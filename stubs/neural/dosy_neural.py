#!/usr/bin/env python3
"""STAND-IN for the DRECT / DREAM neural DOSY models, which can't be had here. Not a neural network.

It plays the model's part in the exchange the DOSY window's DRECT/DREAM review writes and reads
(PelbeTor.DesktopUi/Dosy/DosyWindows.cs, NeuralDosyWindow.Review):

    python3 dosy_neural.py request.json reply.json

The request holds, per spectral column, the signed binned attenuation (one row per acquisition),
b in s/m2 and the D window in 1e-9 m2/s. The reply gives one entry per column, computed from the
request in the plainest way: a log-linear Stejskal-Tanner fit ln I = ln A - b*D over the column's
positive points. D is in 1e-9 m2/s and null where no decay can be fitted (excluded column, fewer
than two positive points at distinct b, or no decay). Python 3 standard library only.
"""
import json
import math
import sys


def fit(b, y):
    """Least-squares line through (b, ln y) on the positive points: (D, amplitude, r2) or None."""
    pts = [(x, math.log(v)) for x, v in zip(b, y) if v > 0]
    if len(pts) < 2 or len({x for x, _ in pts}) < 2:
        return None
    n = len(pts)
    mx = sum(x for x, _ in pts) / n
    my = sum(l for _, l in pts) / n
    sxx = sum((x - mx) ** 2 for x, _ in pts)
    slope = sum((x - mx) * (l - my) for x, l in pts) / sxx
    intercept = my - slope * mx
    if not slope < 0:
        return None
    total = sum((l - my) ** 2 for _, l in pts)
    misfit = sum((l - (intercept + slope * x)) ** 2 for x, l in pts)
    r2 = 1 - misfit / total if total > 0 else None
    return -slope * 1e9, math.exp(intercept), r2


def main(request_path, reply_path):
    with open(request_path, encoding="utf-8") as f:
        request = json.load(f)
    b = request["bValuesSi"]
    spectra = request["spectra"]
    excluded = request.get("excluded") or [False] * len(request["ppm"])
    columns = []
    for j, ppm in enumerate(request["ppm"]):
        result = None if excluded[j] else fit(b, [row[j] for row in spectra])
        d, amplitude, r2 = result if result else (None, 0.0, None)
        columns.append({"ppm": ppm, "d": d, "amplitude": amplitude, "r2": r2})
    reply = {
        "schema": "pelbetor.neural-dosy.reply.v1",
        "model": "stand-in: log-linear Stejskal-Tanner per column (not DRECT/DREAM)",
        "inputManifestSha256": request["inputManifestSha256"],
        "columns": columns,
    }
    with open(reply_path, "w", encoding="utf-8") as f:
        json.dump(reply, f)


if __name__ == "__main__":
    if len(sys.argv) != 3:
        sys.exit("usage: dosy_neural.py request.json reply.json")
    main(sys.argv[1], sys.argv[2])

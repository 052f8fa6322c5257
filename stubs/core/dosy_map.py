#!/usr/bin/env python3
"""STAND-IN for the scientific core's dosy_map.py (the reference DOSY engine), which cannot be had here.

It plays that program's part in PelbeTor's request/reply exchange (DosyService, engine "reference"):
    python3 dosy_map.py request.json reply.json
request: {"algorithm", "b_s_m2": [b], "ppm": [column ppm], "d_1e9_m2_s": [D grid], "sigma", "columns": [[decay over b] per column]}
reply:   {"method", "status", "weights": [[weight per D bin] per column]}
Each column gets the plainest answer computed from its own decay: a log-linear Stejskal-Tanner fit
ln I = ln A - b*D over its positive points, A placed in the D bin nearest the fitted D (zero weights when
there are fewer than two positive points, no positive slope, or D falls outside the grid).
Standard library only. It is NOT the scientific core's algorithm.
"""
import json
import math
import sys


def fit(b, y):
    pts = [(bi, math.log(yi)) for bi, yi in zip(b, y) if yi > 0]
    if len(pts) < 2:
        return None
    n = len(pts)
    mb = sum(p[0] for p in pts) / n
    ml = sum(p[1] for p in pts) / n
    sxx = sum((p[0] - mb) ** 2 for p in pts)
    if sxx <= 0:
        return None
    slope = sum((p[0] - mb) * (p[1] - ml) for p in pts) / sxx
    if slope >= 0:
        return None
    return -slope, math.exp(ml - slope * mb)


def main(request_path, reply_path):
    with open(request_path, encoding="utf-8") as f:
        request = json.load(f)
    b = request["b_s_m2"]
    grid = request["d_1e9_m2_s"]
    weights = []
    for column in request["columns"]:
        if len(column) != len(b):
            raise ValueError("each column needs one value per b")
        w = [0.0] * len(grid)
        result = fit(b, column)
        if result is not None:
            d, amplitude = result[0] * 1e9, result[1]
            if grid[0] * 0.999 <= d <= grid[-1] * 1.001:
                k = min(range(len(grid)), key=lambda i: abs(math.log(grid[i] / d)))
                w[k] = amplitude
        weights.append(w)
    with open(reply_path, "w", encoding="utf-8") as f:
        json.dump({"method": "log-linear Stejskal-Tanner (stand-in)", "status": "stand_in", "weights": weights}, f)


if __name__ == "__main__":
    if len(sys.argv) != 3:
        sys.exit("usage: dosy_map.py request.json reply.json")
    main(sys.argv[1], sys.argv[2])

"""Stand-in for the Garsaza drawing reader that DrawingAnalyzer runs.

stdin: the bytes of an ASCII DXF; stdout: one JSON analysis, exit 0. It reads the header's
$INSUNITS and the ENTITIES section (LINE, LWPOLYLINE, DIMENSION, TEXT, MTEXT) and answers from
those alone: every entity as an anchor (handle, layout, measured value), the extents of the lines
as scene bounds and outline, and a question for each thing the drawing does not say (unit,
thickness, outline). canBuild is always false: an analysis only feeds the review.
A drawing that is no DXF is refused with exit 2 and {"error": "DXF_INVALID"}.
"""
import hashlib, json, math, re, sys

UNITS = {1: "in", 4: "mm", 5: "cm", 6: "m"}
NUMBER = re.compile(r"\d+(?:\.\d+)?")
THICKNESS = re.compile(r"(?:\bt|THK|厚)\s*[=:：]?\s*\d", re.IGNORECASE)


def fail(code):
    print(json.dumps({"error": code}))
    sys.exit(2)


def read_pairs(text):
    lines = text.splitlines()
    return [(int(lines[i]), lines[i + 1].strip()) for i in range(0, len(lines) - 1, 2)]


def anchor(index, kind, codes):
    first = {}
    for code, value in codes:
        first.setdefault(code, value)
    num = lambda code: float(first.get(code, 0))
    layout = first.get(410) or ("Paper" if first.get(67) == "1" else "Model")
    item = {"sourceRef": {"entityId": first.get(5) or "e%d" % index, "layout": layout}, "type": kind, "layer": first.get(8, "0")}
    if kind == "LINE":
        item["points"] = [[num(10), num(20)], [num(11), num(21)]]
        item["value"] = math.dist(*item["points"])
    elif kind == "LWPOLYLINE":
        item["points"] = [list(p) for p in zip([float(v) for c, v in codes if c == 10], [float(v) for c, v in codes if c == 20])]
    elif kind == "DIMENSION":
        item["value"] = num(42) if 42 in first else math.dist((num(13), num(23)), (num(14), num(24)))
    elif kind in ("TEXT", "MTEXT"):
        item["text"] = first.get(1, "")
        found = NUMBER.search(item["text"])
        if found:
            item["value"] = float(found.group())
    return item


data = sys.stdin.buffer.read()
try:
    pairs = read_pairs(data.decode("utf-8-sig", errors="replace"))
except ValueError:
    fail("DXF_INVALID")
if (0, "SECTION") not in pairs:
    fail("DXF_INVALID")
unit, entities, section, current = None, [], None, None
for i, (code, value) in enumerate(pairs):
    if code == 0:
        current = None
        if value == "SECTION":
            section = pairs[i + 1][1] if i + 1 < len(pairs) else None
        elif value == "ENDSEC":
            section = None
        elif section == "ENTITIES":
            current = (value, [])
            entities.append(current)
    elif current is not None:
        current[1].append((code, value))
    elif section == "HEADER" and (code, value) == (9, "$INSUNITS") and i + 1 < len(pairs):
        unit = UNITS.get(int(pairs[i + 1][1]))

anchors = [anchor(i, kind, codes) for i, (kind, codes) in enumerate(entities)]
points = [p for a in anchors for p in a.get("points", [])]
bounds = outline = None
if points:
    xs, ys = [p[0] for p in points], [p[1] for p in points]
    bounds = {"minX": min(xs), "minY": min(ys), "maxX": max(xs), "maxY": max(ys)}
    dx, dy = max(xs) - min(xs), max(ys) - min(ys)
    outline = {"length": max(dx, dy), "width": min(dx, dy), "entityIds": [a["sourceRef"]["entityId"] for a in anchors if "points" in a]}


def question(id, text, keys):
    return {"id": id, "text": text, "requiredFor": ["create_blank_plate"], "parameterKeys": keys, "status": "open"}


questions = []
if unit is None:
    questions.append(question("q-unit", "图纸未声明单位，请确认图纸单位", []))
if not any(THICKNESS.search(a.get("text", "")) for a in anchors):
    questions.append(question("q-thickness", "图纸未标注板厚，请填写板厚", ["thickness"]))
if outline is None:
    questions.append(question("q-outline", "图纸中没有可读的轮廓线，请填写板长和板宽", ["length", "width"]))

json.dump({
    "version": 1, "kind": "dxf", "domain": "mechanical", "category": "plate" if outline else "unknown",
    "sourceSha256": hashlib.sha256(data).hexdigest(), "canBuild": False, "unit": unit,
    "scene": {"bounds": bounds, "anchors": anchors}, "outline": outline, "questions": questions,
}, sys.stdout)

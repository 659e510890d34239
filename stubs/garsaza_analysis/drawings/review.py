"""Stand-in for the Garsaza drawing reviewer that IsolatedAnalysisProcess runs.

stdin: {operation, source, analysis, input}; stdout: the review after the operation, exit 0:
{operation, source, questions, mapping, parameters, reconstructionPlan, executionAuthorized:false}.
The client hands back only `source` on the next step, so the whole review state (scope, unit,
answers, mapping, parameter rows, saved reconstruction) travels in source.review; questions and
the reconstruction plan are worked out from it and the analysis on every call. Operations: detail,
scope, answer, mapping, confirm_part, parameters, confirm_parameter, reconstruction_preview,
reconstruction_detail, reconstruction_save. A refusal is exit 1 with {"error": "CODE"}.
"""
import hashlib, json, sys

FACTORS = {"mm": 1.0, "cm": 10.0, "m": 1000.0, "in": 25.4}
KEYS = ("length", "width", "thickness")


def refuse(code):
    print(json.dumps({"error": code}))
    sys.exit(1)


def mm(value, unit):
    return value * FACTORS[unit] if unit in FACTORS else refuse("UNIT_UNSUPPORTED")


request = json.load(sys.stdin.buffer)
op, source, analysis, given = request["operation"], request["source"], request["analysis"], request["input"]
if source["sourceHash"] != analysis["sourceSha256"]:
    refuse("SOURCE_ANALYSIS_MISMATCH")
source["analysis"] = {key: analysis[key] for key in ("version", "kind", "domain", "category")}
review = source["review"]
anchors = {a["sourceRef"]["entityId"]: a for a in analysis["scene"]["anchors"]}
review.setdefault("mapping", {"parts": [], "regions": []})
review.setdefault("parameters", {"rows": []})
review.setdefault("answers", {})


def part(part_id):
    return next((p for p in review["mapping"]["parts"] if p["id"] == part_id), None)


def questions():
    known = {r["key"] for r in review["parameters"]["rows"] if r.get("value") is not None}
    def answered(q):
        return q["id"] in review["answers"] or (q["id"] == "q-unit" and "unit" in review) or bool(q["parameterKeys"]) and set(q["parameterKeys"]) <= known
    return [dict(q, status="answered" if answered(q) else "open") for q in analysis["questions"]]


def reconstruction(part_id):
    """The rectangular plate of one mapped part, from its rows; blockers say what keeps it from being ready."""
    mapped, rows = part(part_id), review["parameters"]["rows"]
    dims = {}
    for key in KEYS:
        row = next((r for r in rows if r["partId"] == part_id and r["key"] == key and r.get("value") is not None), None)
        dims[key] = mm(row["value"], row["unit"]) if row else None
    blockers = [] if review.get("scope") and review.get("unit") else ["DRAWING_PURPOSE_REQUIRED"]
    blockers += [] if mapped else ["PART_NOT_MAPPED"]
    blockers += ["DIMENSION_MISSING:" + key for key in KEYS if dims[key] is None]
    blockers += ["QUESTION_OPEN:" + q["id"] for q in questions() if q["status"] == "open"]
    outline = analysis.get("outline")
    if outline and review.get("unit") and None not in (dims["length"], dims["width"]):
        drawn = sorted(mm(outline[key], review["unit"]) for key in ("length", "width"))
        if any(abs(a - b) > 0.01 for a, b in zip(drawn, sorted([dims["length"], dims["width"]]))):
            blockers.append("OUTLINE_MISMATCH")
    context = json.dumps([source["sourceHash"], source["analysisHash"], part_id, mapped and mapped["sourceEntityIds"],
                          review.get("scope"), review.get("unit"), dims], sort_keys=True)
    context = hashlib.sha256(context.encode()).hexdigest()
    saved = review.get("reconstruction") or {}
    return {"partId": part_id, "sourceId": source["id"], "scope": "plate_geometry", "profile": "rectangular_plate",
            "status": "saved_draft" if saved.get("partId") == part_id and saved.get("contextHash") == context else "draft",
            "engineeringReady": not blockers, "blockers": blockers, "manufacturingApproved": False,
            "contextHash": context, "proposal": {"dimensionsMm": dims}}


if op == "scope":
    unit = given.get("unit") or analysis.get("unit")
    if not given.get("scope"):
        refuse("SCOPE_REQUIRED")
    mm(0, unit)
    review.update(scope=given["scope"], unit=unit)
elif op == "answer":
    if given["questionId"] not in [q["id"] for q in analysis["questions"]] or not given.get("answer"):
        refuse("QUESTION_UNKNOWN")
    review["answers"][given["questionId"]] = given["answer"]
elif op == "mapping":
    if any(e not in anchors for p in given["parts"] for e in p["sourceEntityIds"]):
        refuse("SOURCE_ENTITY_UNKNOWN")
    review["mapping"] = {"parts": given["parts"], "regions": given["regions"]}
elif op == "confirm_part":
    (part(given["partId"]) or refuse("PART_NOT_MAPPED"))["confirmed"] = True
elif op == "parameters":
    for row in given["rows"]:
        if part(row["partId"]) is None:
            refuse("PART_NOT_MAPPED")
        for entity in row["sourceEntityIds"] if row["origin"] == "drawing" and row["value"] is not None else []:
            drawn = anchors.get(entity) or refuse("SOURCE_ENTITY_UNKNOWN")
            if "value" in drawn and abs(mm(drawn["value"], review.get("unit")) - mm(row["value"], row["unit"])) > 0.01:
                refuse("PARAMETER_EVIDENCE_MISMATCH")
    review["parameters"] = {"rows": given["rows"]}
elif op == "confirm_parameter":
    (next((r for r in review["parameters"]["rows"] if r["id"] == given["rowId"]), None) or refuse("PARAMETER_UNKNOWN"))["confirmed"] = True
elif op == "reconstruction_save":
    plan = reconstruction(given["partId"])
    if given["kind"] != "plate_geometry":
        refuse("RECONSTRUCTION_SCOPE_UNSUPPORTED")
    if plan["contextHash"] != given["contextHash"]:
        refuse("RECONSTRUCTION_CONTEXT_CHANGED")
    if plan["blockers"]:
        refuse("RECONSTRUCTION_BLOCKED")
    review["reconstruction"] = {"partId": given["partId"], "kind": given["kind"], "contextHash": plan["contextHash"], "rationale": given.get("rationale", "")}
elif op == "reconstruction_preview":
    if given["scope"] != "plate_geometry":
        refuse("RECONSTRUCTION_SCOPE_UNSUPPORTED")
elif op not in ("detail", "reconstruction_detail"):
    refuse("REVIEW_OPERATION_UNKNOWN")

part_id = given.get("partId") if op.startswith("reconstruction") else (review.get("reconstruction") or {}).get("partId")
json.dump({"operation": op, "source": source, "questions": questions(), "mapping": review["mapping"],
           "parameters": review["parameters"], "reconstructionPlan": reconstruction(part_id) if part_id else None,
           "executionAuthorized": False}, sys.stdout)

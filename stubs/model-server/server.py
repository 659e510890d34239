#!/usr/bin/env python3
"""Stand-in for the AI model behind codex: the OpenAI-style Responses API (POST …/responses,
streamed as server-sent events) over HTTPS with the local test CA. Each reply is computed from the
request's last user message by the first matching rule in RULES.
Usage: server.py [PORT]  (0 or none: a free port; the port is the first line on stdout)."""
import http.server, json, os, re, sys, time, uuid
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
import https_stub

def user_message(body):
    """The last user message's own text and the images in it, each named by the file that codex
    tags it with (`<image name=… path="…">`), else by its media type and place."""
    users = [i for i in body.get("input", []) if i.get("type") == "message" and i.get("role") == "user"]
    texts, images, tag = [], [], None
    for part in users[-1]["content"] if users else []:
        value = part.get("text", "")
        if part.get("type") == "input_image":
            media = re.match(r"data:([^;,]+)", part.get("image_url", ""))
            images.append(tag or f"图片{len(images) + 1}({media.group(1) if media else 'image'})")
        elif (opened := re.fullmatch(r'<image name=[^>]*?path="([^"]*)">', value)): tag = os.path.basename(opened.group(1))
        elif value == "</image>": tag = None
        elif part.get("type") == "input_text": texts.append(value)
    return "\n".join(texts), images

def fail(match, text, images):
    status = int(match.group(1) or 400)
    return status, {"error": {"type": "invalid_request_error", "code": "stub_failure", "message": f"stub failure {status}"}}

def echo(match, text, images):
    return f"收到：{text}" + ("\n图片：" + "、".join(images) if images else ""), 0

def slow(match, text, images):
    return echo(match, text, images)[0], float(match.group(1))

def run(match, text, images):
    """Asks codex to run the command through its exec_command tool; its output is the answer (Handler.do_POST)."""
    return {"type": "function_call", "name": "exec_command", "arguments": json.dumps({"cmd": match.group(1)})}, 0

def tool(match, text, images):
    """Calls the engine's tool NAME with the JSON ARGUMENTS; its output is the answer (Handler.do_POST)."""
    return {"type": "function_call", "name": match.group(1), "arguments": match.group(2)}, 0

def tool_output(body):
    """The text of a tool's output that ends the request's input, else None."""
    last = (body.get("input") or [{}])[-1]
    if last.get("type") != "function_call_output": return None
    output = last.get("output")
    return output if isinstance(output, str) else "".join(part.get("text", "") for part in output or [])

# (pattern on the last user text, handler). A handler returns (reply text or tool call, seconds to
# stream it) or (HTTP status, error body) to refuse the request.
RULES = [
    (re.compile(r"stub:fail(?: (\d{3}))?"), fail),
    (re.compile(r"stub:slow (\d+(?:\.\d+)?)"), slow),
    (re.compile(r"stub:run (.+)"), run),
    (re.compile(r"stub:tool ([A-Za-z0-9_-]+) (\{.*\})", re.S), tool),
    (re.compile(r"(?s).*"), echo),
]

class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        if not self.path.rstrip("/").endswith("/responses"): return self.json(404, {"error": {"message": "not found"}})
        # After a stub:run or stub:tool call, the tool's output that codex sends back is the answer.
        if (output := tool_output(body)) is not None: return self.stream(output, 0)
        text, images = user_message(body)
        pattern, handler = next((p, h) for p, h in RULES if p.search(text))
        first, second = handler(pattern.search(text), text, images)
        if isinstance(first, int): return self.json(first, second)
        self.stream(first, second)

    def json(self, status, value):
        data = json.dumps(value).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def stream(self, reply, seconds):
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream")
        self.send_header("Connection", "close")
        self.end_headers()
        response, item = "resp_" + uuid.uuid4().hex, "msg_" + uuid.uuid4().hex
        def event(kind, **fields):
            self.wfile.write(f"event: {kind}\ndata: {json.dumps({'type': kind, **fields})}\n\n".encode())
            self.wfile.flush()
        event("response.created", response={"id": response})
        if isinstance(reply, dict):
            event("response.output_item.done", output_index=0, item={**reply, "id": "fc_" + uuid.uuid4().hex, "call_id": "call_" + uuid.uuid4().hex})
        else:
            event("response.output_item.added", output_index=0, item={"type": "message", "id": item, "role": "assistant", "content": []})
            parts = [reply[i:i + 8] for i in range(0, len(reply), 8)]
            for part in parts:
                time.sleep(seconds / len(parts))
                event("response.output_text.delta", item_id=item, output_index=0, content_index=0, delta=part)
            event("response.output_item.done", output_index=0, item={"type": "message", "id": item, "role": "assistant",
                "content": [{"type": "output_text", "text": reply, "annotations": []}]})
        event("response.completed", response={"id": response, "usage": {"input_tokens": 0, "input_tokens_details": {"cached_tokens": 0},
            "output_tokens": 0, "output_tokens_details": {"reasoning_tokens": 0}, "total_tokens": 0}})
        self.close_connection = True

    def log_message(self, *args): pass

https_stub.serve(Handler, int(sys.argv[1]) if len(sys.argv) > 1 else 0)

#!/usr/bin/env python3
"""Stand-in for the local Ollama model server that the Beatrix station talks to.

What it is: a small HTTP listener on 127.0.0.1 (python3 standard library only) that answers the one
route the station's clients call, POST /api/chat (non-streaming), in Ollama's reply shape
{"model", "message": {"role", "content"}, "done"}. There is no model here: every reply is computed
from the request itself.
  - evidence selection (format "json", system turn asking for fragment_ids): the context passages
    whose words overlap the question's words, most overlap first -> {"fragment_ids": [...]};
  - Jev suggestion (format "json", system turn asking for action/probability/note): the passage that
    overlaps the question most, and the share of question words it covers -> {action, probability, note};
  - an image (images: [base64]): its format and pixel size read from the PNG/JPEG/GIF header;
  - any other question (the runtime probe): echoes the model name and the question's word count.
Unknown paths give 404, unreadable JSON or a missing model 400, a model outside --models 404.

Start it:  python3 stubs/ollama/beatrix_server.py 11434 [--models text-model,vision-model]
then set the station's endpoint (Settings tab, or %LOCALAPPDATA%/PelbeTor/Station/settings.json
"localEndpoint") to http://127.0.0.1:11434. It prints "ready <port>" once listening.
"""
import base64
import json
import re
import struct
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MODELS = None  # None: any model name is served


def words(text):
    return {w for w in re.findall(r"\w+", text.lower()) if len(w) > 3}


def split_question(content):
    """The station's user turn is 'Question: ...\\n\\nContext:\\n<json>'."""
    question, _, context = content.partition("\n\nContext:\n")
    if question.startswith("Question: "):
        question = question[len("Question: "):]
    try:
        evidence = json.loads(context).get("evidence", []) if context else []
    except (ValueError, AttributeError):
        evidence = []
    return question, evidence


def ranked(question, evidence):
    asked = words(question)
    scored = [(len(asked & words(e.get("title", "") + " " + e.get("text", ""))), i, e) for i, e in enumerate(evidence)]
    return asked, [(s, e) for s, i, e in sorted(scored, key=lambda t: (-t[0], t[1])) if s > 0]


def image_size(data):
    if data[:8] == b"\x89PNG\r\n\x1a\n" and len(data) >= 24:
        return "PNG", struct.unpack(">II", data[16:24])
    if data[:6] in (b"GIF87a", b"GIF89a") and len(data) >= 10:
        return "GIF", struct.unpack("<HH", data[6:10])
    if data[:2] == b"\xff\xd8":
        i = 2
        while i + 9 < len(data):
            if data[i] != 0xFF:
                i += 1
                continue
            marker = data[i + 1]
            length = struct.unpack(">H", data[i + 2:i + 4])[0]
            if marker in (0xC0, 0xC1, 0xC2, 0xC3):
                height, width = struct.unpack(">HH", data[i + 5:i + 9])
                return "JPEG", (width, height)
            i += 2 + length
    return None, None


def answer(request):
    model = request.get("model")
    messages = request.get("messages") or []
    system = " ".join(m.get("content", "") for m in messages if m.get("role") == "system")
    user = [m for m in messages if m.get("role") == "user"]
    content = user[-1].get("content", "") if user else ""
    images = [img for m in messages for img in (m.get("images") or [])]
    if images:
        data = base64.b64decode(images[0])
        kind, size = image_size(data)
        if kind is None:
            return f"Image of {len(data)} bytes in a format whose header this stand-in cannot read; no description."
        return (f"{kind} image, {size[0]} x {size[1]} pixels, {len(data)} bytes. This stand-in reads only the file header; "
                f"it does not see the picture. Question received ({len(content.split())} words).")
    if request.get("format") == "json" and "fragment_ids" in system:
        question, evidence = split_question(content)
        _, hits = ranked(question, evidence)
        return json.dumps({"fragment_ids": [e.get("fragment_id") for _, e in hits[:3]]})
    if request.get("format") == "json" and "probability" in system:
        question, evidence = split_question(content)
        asked, hits = ranked(question, evidence)
        if not hits:
            return json.dumps({"action": "Rephrase the question: no passage shares its words", "probability": 0.0,
                               "note": f"{len(asked)} question words, no overlap with {len(evidence)} passages"})
        score, best = hits[0]
        return json.dumps({"action": "Review " + best.get("title", best.get("fragment_id", "")),
                           "probability": round(score / max(1, len(asked)), 3),
                           "note": f"{score} of {len(asked)} question words found in {best.get('fragment_id')}"})
    return f"Model {model} is answering on 127.0.0.1 (stand-in); the question had {len(content.split())} words."


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.send(404, {"error": "not found"})

    def do_POST(self):
        if self.path.rstrip("/") != "/api/chat":
            return self.send(404, {"error": "not found"})
        try:
            request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            if not isinstance(request, dict):
                raise ValueError("not an object")
        except ValueError:
            return self.send(400, {"error": "invalid JSON"})
        model = request.get("model")
        if not model:
            return self.send(400, {"error": "model is required"})
        if MODELS is not None and model not in MODELS:
            return self.send(404, {"error": f"model '{model}' not found"})
        self.send(200, {"model": model, "message": {"role": "assistant", "content": answer(request)}, "done": True})

    def log_message(self, *args):
        pass


def main():
    global MODELS
    args = sys.argv[1:]
    if "--models" in args:
        i = args.index("--models")
        MODELS = set(args[i + 1].split(","))
        del args[i:i + 2]
    port = int(args[0]) if args else 11434
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"ready {server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

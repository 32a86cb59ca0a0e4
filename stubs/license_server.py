# Stand-in for the vendor's license server: it holds no keys and always refuses.
# python3 stubs/license_server.py PORT SECRET  (127.0.0.1; POST /validate, HMAC-SHA256 X-Signature both ways)
import hashlib, hmac, json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

SECRET = sys.argv[2].encode()

def sign(data):
    return hmac.new(SECRET, data, hashlib.sha256).hexdigest()

class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if not hmac.compare_digest(self.headers.get("X-Signature", ""), sign(body)):
            answer = {"valid": False, "reason": "bad_signature", "message": "Request signature is wrong."}
        else:
            answer = {"valid": False, "reason": "unknown_key", "message": "This license key is not known."}
        data = json.dumps({"product": "", "expiresAt": None, **answer}).encode()
        self.send_response(200 if self.path == "/validate" else 404)
        self.send_header("Content-Type", "application/json")
        self.send_header("X-Signature", sign(data))
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()

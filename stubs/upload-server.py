# Stand-in for the add-on site's upload endpoint, which can't be had here.
# python3 stubs/upload-server.py FOLDER: serves 127.0.0.1:8000, saves each posted file into FOLDER.
import email, email.policy, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    # HTTP/1.1 answers the "Expect: 100-continue" that WebClient.UploadFile sends.
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        body = self.rfile.read(int(self.headers["Content-Length"]))
        head = "Content-Type: " + self.headers["Content-Type"] + "\r\n\r\n"
        for part in email.message_from_bytes(head.encode() + body, policy=email.policy.HTTP).iter_parts():
            data = part.get_payload(decode=True)
            with open(os.path.join(sys.argv[1], os.path.basename(part.get_filename())), "wb") as saved:
                saved.write(data)
            print(part.get_filename(), len(data), flush=True)
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()


HTTPServer(("127.0.0.1", 8000), Handler).serve_forever()

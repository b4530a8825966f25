#!/usr/bin/env python3
# Stand-in for the account portal (the PHP sign-in service the client calls) and for the outside
# services a run reaches: the public-IP echo, the internet probe target and the update manifest.
# A plain stand-in for running the program on a machine without internet; answers from a data file.
#   python3 stubs/portal.py --port <port> [--data <file>]      (serves on 127.0.0.1)
# POST /app/api_login.php                      form username, password -> the account's login answer
# GET  /app/api_get_wireguard_configs.php?username=...  -> {"success", "configs": [...]}
# GET  /ip                                     -> the caller's address, plain text
# GET  /updates/vpnclient.xml                  -> <update><version/><url/><notes/></update>
# GET  <the data's update url>                 -> the installer stand-in (stubs/installer), built with Mono's mcs
# Any TCP connection is accepted, so the port also serves as the internet probe target; the VLESS
# servers' ports (from the data file) accept TCP too, so the ping tile and game mode can measure them.
import argparse, json, os, socket, subprocess, sys, tempfile, threading
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, urlparse
from xml.sax.saxutils import escape

DATA = {}
INSTALLER_SOURCE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "installer", "VPNClient-Setup.cs")


def account(name):
    return next((a for a in DATA.get("accounts", []) if a["username"] == name), None)


def vless_link(server, acc):
    # The portal's link fragment: REMARK TAB NAME TAB LOCATION TAB PROVIDER TAB START_DATE TAB EXPIRE_DATE
    fragment = "\t".join([server["name"], acc["username"], server.get("location", ""), server.get("provider", ""),
                          acc.get("start_date", ""), acc["expiry_date"]])
    return server["link"] + "#" + quote(fragment, safe="")


def wireguard_entries(acc):
    return [dict(s, expiry_date=acc["expiry_date"], package_name=acc["package_name"])
            for s in DATA.get("wireguard_servers", [])]


def login_answer(username, password):
    if not username or not password:
        return {"success": False, "error": "missing_fields", "message": "Vui lòng nhập tên đăng nhập và mật khẩu."}
    acc = account(username)
    if acc is None or acc["password"] != password:
        return {"success": False, "error": "invalid_credentials", "message": "Sai tên đăng nhập hoặc mật khẩu."}
    expired = datetime.strptime(acc["expiry_date"], "%Y-%m-%d %H:%M:%S") <= datetime.now()
    vless = [{"name": s["name"], "server_name": s["server_name"], "config": vless_link(s, acc),
              "expiry_date": acc["expiry_date"], "package_name": acc["package_name"]}
             for s in DATA.get("vless_servers", [])]
    wireguard = wireguard_entries(acc)
    return {
        "success": True,
        "message": "Gói dịch vụ đã hết hạn." if expired else "Đăng nhập thành công.",
        "username": acc["username"],
        "vless_config": vless[0]["config"] if vless else "",
        "wireguard_config": wireguard[0]["config"] if wireguard else "",
        "vless_servers": vless,
        "wireguard_servers": wireguard,
        "expiry_date": acc["expiry_date"],
        "package_name": acc["package_name"],
        "packages": [{"package_name": acc["package_name"], "server_name": s["name"], "expiry_date": acc["expiry_date"]}
                     for s in vless + wireguard],
    }


def installer():
    with tempfile.TemporaryDirectory() as tmp:
        out = os.path.join(tmp, "VPNClient-Setup.exe")
        subprocess.run(["mcs", "-out:" + out, INSTALLER_SOURCE], check=True, stdout=sys.stderr)
        with open(out, "rb") as f:
            return f.read()


class Handler(BaseHTTPRequestHandler):
    def send(self, body, ctype="application/json; charset=utf-8", status=200):
        data = body if isinstance(body, bytes) else \
            (json.dumps(body, ensure_ascii=False) if isinstance(body, dict) else body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode("utf-8")).items()}
        if urlparse(self.path).path == "/app/api_login.php":
            self.send(login_answer(form.get("username", ""), form.get("password", "")))
        else:
            self.send({"success": False, "message": "Not found"}, status=404)

    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/app/api_get_wireguard_configs.php":
            acc = account(query.get("username", ""))
            if acc is None:
                self.send({"success": False, "message": "Không tìm thấy tài khoản."})
            else:
                self.send({"success": True, "configs": wireguard_entries(acc)})
        elif url.path == "/ip":
            self.send(self.client_address[0] + "\n", "text/plain")
        elif url.path == "/updates/vpnclient.xml":
            u = DATA.get("update", {})
            download = u.get("url", "")
            if download.startswith("/"):
                download = "http://%s:%d%s" % (self.server.server_address[0], self.server.server_address[1], download)
            self.send("<update><version>%s</version><url>%s</url><notes>%s</notes></update>"
                      % (escape(u.get("version", "")), escape(download), escape(u.get("notes", ""))), "application/xml")
        elif url.path == DATA.get("update", {}).get("url"):
            self.send(installer(), "application/octet-stream")
        else:
            self.send({"success": False, "message": "Not found"}, status=404)

    def log_message(self, fmt, *args):
        sys.stderr.write("[portal] %s %s\n" % (self.address_string(), fmt % args))


def accept_forever(sock):
    while True:
        sock.accept()[0].close()


def serve_vless_ports():
    for s in DATA.get("vless_servers", []):
        link = urlparse(s["link"])
        try:
            sock = socket.create_server((link.hostname, link.port))
        except OSError as e:  # e.g. another run of the stand-in already serves it
            print("VLESS server port %s:%s not served: %s" % (link.hostname, link.port, e), file=sys.stderr)
            continue
        threading.Thread(target=accept_forever, args=(sock,), daemon=True).start()


def main():
    parser = argparse.ArgumentParser(description="Account portal stand-in")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "portal-data.json"))
    args = parser.parse_args()
    with open(args.data, encoding="utf-8") as f:
        DATA.update(json.load(f))
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    serve_vless_ports()
    print("portal stand-in on http://127.0.0.1:%d" % args.port, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()

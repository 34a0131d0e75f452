#!/usr/bin/env python3
"""Stand-in for the support broker (not the real service): HTTPS on 127.0.0.1:8443 with the
support.example certificate that stubs/setup makes. JSON in and out; every reply carries `ok`,
refusals an `error`. Each call is printed as one line: path, body, status, reply.

Customer API (/v1/customer/...; every body carries `ver`): ping, request, code, status, ready,
decline, close, event. Agent API (/v1/agent/..., called by stubs/agent): claim, reject (a pending
request only), proof, reapprove, close.  Options: --ver (accepted customer version), --seats
(agents on duty), --ttl (request lifetime in seconds; a code lives --code-ttl)."""
import argparse, json, secrets, ssl, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LIVE = ("claimed", "ready", "delivered", "in_session")


class Broker:
    def __init__(self, ver, seats, ttl, code_ttl):
        self.ver, self.seats, self.ttl, self.code_ttl = ver, seats, ttl, code_ttl
        self.requests, self.recent, self.lock = {}, {}, threading.Lock()

    def limited(self, rd_id):
        now = time.time()
        times = [t for t in self.recent.get(rd_id, []) if now - t < 60]
        limited = len(times) >= 5
        if not limited:
            times.append(now)
        self.recent[rd_id] = times
        return limited

    def new_request(self, rd_id, **extra):
        req = dict(req_id=secrets.token_hex(8), poll_token=secrets.token_urlsafe(16), rd_id=str(rd_id),
                   state="pending", round=0, at=time.time(), **extra)
        self.requests[req["req_id"]] = req
        return req

    def expire(self, req):
        if req["state"] == "pending" and time.time() - req["at"] > req["expires_in"]:
            req["state"] = "expired"

    def customer(self, op, b):
        if b.get("ver") != self.ver:
            return 426, {"ok": False, "error": "upgrade_required"}
        if op == "ping":
            return 200, {"ok": True}
        if op in ("request", "code"):
            rd_id = str(b.get("rd_id", ""))
            if op == "request" and b.get("seat_no") not in self.seats:
                return 404, {"ok": False, "error": "no_agent_on_duty"}
            if self.limited(rd_id):
                return 429, {"ok": False, "error": "too_many_requests"}
            if op == "request":
                req = self.new_request(rd_id, seat_no=b["seat_no"], check="%04d" % secrets.randbelow(10000), expires_in=self.ttl)
            else:
                req = self.new_request(rd_id, code="%06d" % secrets.randbelow(1000000), expires_in=self.code_ttl)
            reply = {k: req[k] for k in ("req_id", "poll_token", "expires_in", "check", "code") if k in req}
            return 200, dict(reply, ok=True)
        req = self.requests.get(b.get("req_id"))
        if req is None:
            return 404, {"ok": False, "error": "no_request"}
        if b.get("poll_token") != req["poll_token"]:
            return 403, {"ok": False, "error": "bad_token"}
        self.expire(req)
        if op == "status":
            reply = {"ok": True, "state": req["state"], "round": req["round"], "expires_in": req["expires_in"]}
            if "agent_no" in req:
                reply.update({k: req[k] for k in ("agent_no", "agent_engine", "display_name")})
            return 200, reply
        if op == "ready":
            if req["state"] != "claimed" or b.get("round") != req["round"]:
                return 409, {"ok": False, "error": "not_claimed_in_round"}
            req.update(state="ready", proof=b.get("session_proof"))
            return 200, {"ok": True}
        if op in ("decline", "close"):
            req.update(state="closed", reason=b.get("reason", "customer_decline" if op == "decline" else "other"))
            return 200, {"ok": True}
        if op == "event":
            req.setdefault("events", []).append((b.get("round"), b.get("seq"), b.get("kind")))
            if b.get("kind") == "session_start" and req["state"] in LIVE:
                req["state"] = "in_session"
            return 200, {"ok": True}
        return 404, {"ok": False, "error": "unknown_call"}

    def agent(self, op, b):
        if op == "claim" or (op == "reject" and "req_id" not in b):
            # by check number or code alone: the agent_no is what the claiming agent says it is
            for req in self.requests.values():
                self.expire(req)
                if req["state"] != "pending":
                    continue
                if ("code" in b and req.get("code") == str(b["code"])) or \
                   ("check" in b and "check" in req and req["check"] == str(b["check"])):
                    break
            else:
                return 404, {"ok": False, "error": "no_pending_request"}
            if op == "claim":
                req.update(state="claimed", round=1, agent_no=b.get("agent_no", 0),
                           agent_engine=str(b.get("agent_engine", "")), display_name=b.get("display_name"))
                return 200, {"ok": True, "req_id": req["req_id"], "rd_id": req["rd_id"]}
        else:
            req = self.requests.get(b.get("req_id"))
        if req is None:
            return 404, {"ok": False, "error": "no_request"}
        if op == "reject":
            # an agent rejects instead of claiming: a pending request only
            self.expire(req)
            if req["state"] != "pending":
                return 409, {"ok": False, "error": "not_pending"}
            req["state"] = "rejected"
        elif op == "proof":
            if req["state"] != "ready":
                return 409, {"ok": False, "error": "not_ready"}
            req["state"] = "delivered"
            return 200, {"ok": True, "session_proof": req["proof"]}
        elif op == "reapprove":
            if req["state"] not in LIVE:
                return 409, {"ok": False, "error": "not_live"}
            req.update(state="claimed", round=2)
        elif op == "close":
            req.update(state="closed", reason="agent_close")
        else:
            return 404, {"ok": False, "error": "unknown_call"}
        return 200, {"ok": True, "state": req["state"]}


def handler_for(broker):
    class Handler(BaseHTTPRequestHandler):
        def do_POST(self):
            parts = self.path.strip("/").split("/")
            try:
                body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
            except ValueError:
                body = None
            if not isinstance(body, dict) or len(parts) != 3 or parts[0] != "v1" or parts[1] not in ("customer", "agent"):
                status, reply = 400, {"ok": False, "error": "bad_request"}
            else:
                with broker.lock:
                    status, reply = getattr(broker, parts[1])(parts[2], body)
            print(self.path, json.dumps(body, ensure_ascii=False), status, json.dumps(reply, ensure_ascii=False), flush=True)
            data = json.dumps(reply).encode()
            self.send_response(status)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def log_message(self, *args):
            pass
    return Handler


def main():
    p = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    p.add_argument("--ver", default="customer-v24")
    p.add_argument("--seats", default="1,2,3")
    p.add_argument("--ttl", type=int, default=180)
    p.add_argument("--code-ttl", type=int, default=300)
    p.add_argument("--port", type=int, default=8443)
    p.add_argument("--cert", default="/var/lib/quarevik-broker/support.example.pem")
    p.add_argument("--key", default="/var/lib/quarevik-broker/support.example.key")
    a = p.parse_args()
    seats = [int(s) for s in a.seats.split(",") if s.strip()]
    server = ThreadingHTTPServer(("127.0.0.1", a.port), handler_for(Broker(a.ver, seats, a.ttl, a.code_ttl)))
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(a.cert, a.key)
    server.socket = ctx.wrap_socket(server.socket, server_side=True)
    print("broker stand-in on https://127.0.0.1:%d (ver %s, seats %s)" % (a.port, a.ver, a.seats), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    sys.exit(main())

#!/usr/bin/env python3
"""Stand-in for the store server that the cashier desk talks to (the store's own host program is
not rebuilt here). It keeps its own state, starting from stubs/store.json, and serves only
127.0.0.1: plain HTTP POST /api/OP for local profiles and https POST /api/OP for paired cashiers,
with a self-signed certificate made by the openssl command whose SHA-256 is the pin.

    python3 stubs/store.py [--data DIR] [--http PORT] [--https PORT]

Operator commands on standard input: `allow [NUMBER]` (the store's 核对接入 button, for a
request of the last two minutes, as long as the connect dialog waits),
`bind [PLAYER]` (a player finished the WeChat sign-in, which is not rebuilt either), `unbind`,
`quit`. The AI of the idea window is not rebuilt: `ask` answers from the player's own text."""
import argparse, datetime, hashlib, json, os, secrets, ssl, subprocess, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
LOCK = threading.RLock()
ACTIVE = ("pending", "submitted", "review")
ORDER_STEPS = {"submit": (("pending",), "submitted"), "paid": (("submitted", "review"), "paid"),
               "reject": (("pending",), "rejected"), "failed": (("submitted", "review"), "failed"),
               "review": (("submitted",), "review"), "refund": (("paid",), "refunded")}
AWARD_STEPS = {"approve": ("pending",), "take": ("approved",), "issued": ("issuing",),
               "review": ("approved", "issuing"), "correct": ("review", "issued"),
               "void": ("pending", "approved", "review")}
AWARD_TO = {"approve": "approved", "take": "issuing", "issued": "issued", "review": "review", "void": "void"}


class Refused(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


def sha(text):
    return hashlib.sha256(text.encode()).hexdigest()


def now():
    return int(time.time())


def iso(seconds=None):
    return datetime.datetime.fromtimestamp(seconds or time.time(), datetime.timezone.utc).isoformat()


def check_code(pin, keyhash, number):
    return "%06d" % (int(sha("%s|%s|%s" % (pin, keyhash, number))[:8], 16) % 1000000)


class Store:
    def __init__(self, folder, http_port):
        self.folder = folder
        os.makedirs(folder, exist_ok=True)
        self.file = os.path.join(folder, "state.json")
        source = self.file if os.path.exists(self.file) else os.path.join(HERE, "store.json")
        with open(source, encoding="utf-8") as f:
            self.state = json.load(f)
        s = self.state
        s.setdefault("localToken", secrets.token_hex(32))
        for key in ("cashiers", "players", "bindings"):
            s.setdefault(key, {})
        for key in ("usageRows", "usageCloses", "projects"):
            s.setdefault(key, [])
        s.setdefault("seq", 0)
        for row in s["orders"] + s["awards"]:
            self.stamp(row)
        self.pending, self.management, self.unbound = {}, {}, []
        self.save()
        cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
        if not os.path.exists(cert):
            subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", cert,
                            "-days", "3650", "-subj", "/CN=store"], check=True, capture_output=True)
        self.cert, self.key = cert, key
        with open(cert) as f:
            self.pin = hashlib.sha256(ssl.PEM_cert_to_DER_cert(f.read())).hexdigest()
        self.profile = os.path.join(folder, "local.json")
        with open(self.profile, "w", encoding="utf-8") as f:
            json.dump({"token": s["localToken"], "store": s["shop"]["store"],
                       "endpoint": "http://127.0.0.1:%d/" % http_port, "number": 0}, f, ensure_ascii=False)

    def stamp(self, row):
        if "seq" not in row:
            self.state["seq"] += 1
            row["seq"] = row["cursor"] = self.state["seq"]
            row.setdefault("created", now())
            row.setdefault("history", [{"created": row["created"], "state": row.get("status", ""), "actor": "门店", "detail": ""}])
        return row

    def save(self):
        with open(self.file, "w", encoding="utf-8") as f:
            json.dump(self.state, f, ensure_ascii=False)

    # ---- requests
    def handle(self, op, body, headers):
        if op == "cashier-pair":
            return self.pair(body)
        token = (headers.get("Authorization") or "").replace("Bearer ", "", 1)
        number = self.cashier(token)
        if number is None:
            raise Refused(401, "收银台未获授权，请重新连接门店。")
        session = headers.get("X-Management-Session") or ""
        scope = self.management.get(session)
        if op == "lock":
            self.management.pop(session, None)
            return {}
        who = "收银台 %02d" % number if number else "本机收银台"
        if op in ("idea", "idea-desk", "idea-session"):
            return self.idea(op, body, headers.get("X-Cashier-Session") or "")
        policy = self.state["settings"]["policies"].get(str(number))
        if op in ("journal", "history") and policy and policy.get("journal") != 1:
            raise Refused(403, "当前收银台没有日志查询权限。")
        if op in ("summary", "settings", "usage", "usage-close", "backup") and scope != "owner":
            raise Refused(403, "请先进入业主管理。")
        method = getattr(self, "op_" + op.replace("-", "_"), None)
        if method is None:
            raise Refused(404, "门店服务不支持该操作。")
        reply = method(body, scope, who, policy)
        self.save()
        return reply

    def cashier(self, token):
        if token == self.state["localToken"]:
            return 0
        for number, keyhash in self.state["cashiers"].items():
            if token and keyhash == sha(token):
                return int(number)
        return None

    def pair(self, body):
        number, keyhash = int(body.get("number") or 0), str(body.get("keyhash") or "")
        if number < 1 or len(keyhash) != 64:
            raise Refused(400, "接入申请无效。")
        if body.get("withdraw"):
            self.pending.pop((number, keyhash), None)
            print("收银台 %02d 撤回了接入申请" % number, flush=True)
            return {"state": "withdrawn", "pin": self.pin}
        if self.state["cashiers"].get(str(number)) == keyhash:
            return {"state": "allowed", "pin": self.pin, "store": self.state["shop"]["store"]}
        if (number, keyhash) not in self.pending:
            self.pending[(number, keyhash)] = now()
            print("收银台 %02d 申请接入，核对码 %s（输入 allow %d 允许）" % (number, check_code(self.pin, keyhash, number), number), flush=True)
        return {"state": "pending", "pin": self.pin}

    def allow(self, number=None):
        for key in reversed(list(self.pending)):
            if (number is None or key[0] == number) and now() - self.pending[key] < 120:
                del self.pending[key]
                self.state["cashiers"][str(key[0])] = key[1]
                self.save()
                return "已允许收银台 %02d 接入，原授权失效" % key[0]
        return "没有等待核对的接入申请"

    # ---- desk
    def order(self, order_id):
        for row in self.state["orders"]:
            if row["id"] == order_id:
                return row
        raise Refused(404, "订单不存在。")

    def op_desk(self, body, scope, who, policy):
        reply = {"shop": self.state["shop"], "admin": scope == "owner", "rewardOwner": scope == "reward",
                 "rewards": self.state["settings"]["rewards"],
                 "orders": [r for r in self.state["orders"] if r["status"] in ACTIVE or r.get("undelivered") == "1"],
                 "seats": self.state["seats"]}
        if policy:
            reply["policy"] = policy
        return reply

    def op_action(self, body, scope, who, policy):
        row, action, detail = self.order(body.get("id")), body.get("action"), str(body.get("detail") or "").strip()
        if action not in ORDER_STEPS:
            raise Refused(400, "未知的订单操作。")
        if action == "refund" and scope != "owner":
            raise Refused(403, "登记退款需要先进入业主管理。")
        allowed, target = ORDER_STEPS[action]
        if row["status"] not in allowed:
            raise Refused(409, "订单状态已变化，请刷新后核对。")
        cash = row["product"].startswith("AI互动·现金/")
        if action in ("failed", "review", "refund") or (action == "paid" and cash):
            if not detail:
                raise Refused(400, "请填写流水或核对依据。")
        if action == "submit":
            row["card"] = str(body.get("card") or "")
        if action == "paid":
            row["receipt"] = detail if cash else "SY%s%04d" % (time.strftime("%Y%m%d"), row["seq"])
            self.grant(row)
        if action == "refund":
            row["refundReceipt"] = detail
        row["status"] = target
        row["history"].append({"created": now(), "state": target, "actor": who, "detail": detail or row.get("card", "")})
        return {"id": row["id"], "status": target, "receipt": row.get("receipt", "")}

    def op_history(self, body, scope, who, policy):
        return self.order(body.get("id"))["history"]

    def op_journal(self, body, scope, who, policy):
        q, state = str(body.get("q") or ""), str(body.get("state") or "")
        start, until, before = int(body.get("from") or 0), int(body.get("until") or 0), int(body.get("before") or 0)
        rows = [r for r in self.state["orders"] if start <= r["created"] < until and r["cursor"] < before
                and (not state or r["status"] == state)
                and (not q or any(q in str(r.get(k, "")) for k in ("receipt", "refundReceipt", "nickname", "paymentCode", "gameTitle", "product", "id")))]
        return sorted(rows, key=lambda r: -r["cursor"])[:100]

    def seat(self, body):
        for row in self.state["seats"]:
            if row["seat"] == body.get("seat"):
                return row
        raise Refused(404, "机位不存在。")

    def op_assign(self, body, scope, who, policy):
        row, member = self.seat(body), str(body.get("member") or "").strip()
        if not member:
            raise Refused(400, "请填写会员标识。")
        row["member"] = member
        return row

    def op_checkout(self, body, scope, who, policy):
        row = self.seat(body)
        row["member"] = row["nickname"] = ""
        return row

    def unlock(self, body, key, scope):
        if body.get("password") != self.state["settings"][key]:
            raise Refused(403, "密码不正确。")
        session = secrets.token_hex(24)
        self.management[session] = scope
        return {"management": session}

    def op_unlock(self, body, scope, who, policy):
        if policy:
            raise Refused(403, "当前收银台不能进入业主管理。")
        return self.unlock(body, "password", "owner")

    def op_award_unlock(self, body, scope, who, policy):
        return self.unlock(body, "awardPassword", "reward")

    def op_awards(self, body, scope, who, policy):
        if not self.state["settings"]["rewards"]:
            raise Refused(403, "本店未开通奖励。")
        search, before = str(body.get("search") or ""), int(body.get("before") or 0)
        def day(r):
            return (datetime.datetime.utcfromtimestamp(r["period"]) + datetime.timedelta(hours=8)).strftime("%Y-%m-%d")
        rows = [r for r in self.state["awards"] if r["seq"] < before and (not search or search == r["status"] or any(
            search in str(v) for v in (r["title"], day(r), r["nickname"], r["player"], r["game"])))]
        return sorted(rows, key=lambda r: -r["seq"])[:100]

    def op_award_action(self, body, scope, who, policy):
        action, detail = body.get("action"), str(body.get("detail") or "").strip()
        row = next((r for r in self.state["awards"] if r["id"] == body.get("id")), None)
        if row is None:
            raise Refused(404, "奖励记录不存在。")
        if action not in AWARD_STEPS:
            raise Refused(400, "未知的奖励操作。")
        if action == "approve" and scope != "reward":
            raise Refused(403, "请先进行奖励复核。")
        if row["status"] not in AWARD_STEPS[action]:
            raise Refused(409, "奖励状态已变化，请刷新后核对。")
        if action != "approve" and not detail:
            raise Refused(400, "请填写核对内容。")
        if action == "take":
            row["card"] = str(body.get("card") or "")
        if action == "issued":
            row["receipt"] = detail
        row["status"] = AWARD_TO.get(action, "approved" if row["status"] == "review" else row["status"])
        row.setdefault("notes", []).append({"created": now(), "action": action, "actor": who, "detail": detail})
        return row

    def op_summary(self, body, scope, who, policy):
        orders = self.state["orders"]
        return {"orders": len(orders), "net": sum(r["amount"] for r in orders if r["status"] == "paid"),
                "uncertain": sum(1 for r in orders if r["status"] in ("submitted", "review")),
                "usageEnabled": self.state["settings"]["usageEnabled"], "bills": self.state["bills"],
                "invoices": self.state["invoices"], "usageRows": self.state["usageRows"], "usageCloses": self.state["usageCloses"]}

    def op_settings(self, body, scope, who, policy):
        if body.get("listed") not in (0, 1) or not str(body.get("version") or "").strip():
            raise Refused(400, "版本不能为空，上架只能填 1 或 0。")
        self.state["shop"].update(version=str(body["version"]).strip(), listed=body["listed"])
        return self.state["shop"]

    def op_usage(self, body, scope, who, policy):
        reference = str(body.get("reference") or "").strip()
        if not reference or any(r["reference"] == reference for r in self.state["usageRows"]):
            raise Refused(409, "流水号为空或已登记。")
        row = dict(body, reference=reference, sent=0, created=now())
        self.state["usageRows"].append(row)
        return row

    def op_usage_close(self, body, scope, who, policy):
        try:
            datetime.datetime.strptime(str(body.get("cutoff")), "%Y-%m-%d")
        except ValueError:
            raise Refused(400, "截止日期格式应为 yyyy-MM-dd。")
        row = {"cutoff": body["cutoff"], "sent": 0, "created": now()}
        self.state["usageCloses"].append(row)
        return row

    def op_backup(self, body, scope, who, policy):
        name = "store-%s.json" % time.strftime("%Y%m%d-%H%M%S")
        os.makedirs(os.path.join(self.folder, "backups"), exist_ok=True)
        with open(os.path.join(self.folder, "backups", name), "w", encoding="utf-8") as f:
            json.dump(self.state, f, ensure_ascii=False)
        return {"file": name}

    # ---- ideas
    def grant(self, row):
        sale = row.get("sale")
        if sale and sale["binding"] in self.state["players"]:
            player = self.state["players"][sale["binding"]]
            days = {"day": 1, "month": 30}.get(sale["pack"])
            player.update(pack=sale["pack"], limit=sale["quota"], remaining=sale["quota"],
                          expires=iso(time.time() + days * 86400) if days else "")

    def bind(self, name=None):
        if not self.unbound:
            return "没有等待扫码的玩家"
        session = self.unbound.pop()
        name = name or "wx-%04d" % (len(self.state["bindings"]) + 1)
        self.state["bindings"][session] = name
        self.state["players"].setdefault(name, {"pack": "free", "limit": self.state["settings"]["freeQuota"],
                                                "remaining": self.state["settings"]["freeQuota"], "expires": "", "drafts": {}, "sale": ""})
        self.save()
        return "玩家 %s 已登录" % name

    def idea(self, op, body, session):
        if op == "idea-session":
            binding = self.state["bindings"].get(session, "")
            if not binding and not body.get("peek") and session not in self.unbound:
                self.unbound.append(session)
                print("玩家等待扫码登录（输入 bind 完成登录）", flush=True)
            return {"session": session, "binding": binding}
        desk, kind = op == "idea-desk", body.get("op")
        binding = ""
        if not desk:
            binding = self.state["bindings"].get(body.get("session"), "")
            if not binding or binding != body.get("binding"):
                raise Refused(403, "登录已失效，请重新扫码。")
        method = getattr(self, "idea_" + str(kind), None)
        if method is None:
            raise Refused(404, "门店服务不支持该操作。")
        reply = method(body, binding)
        self.save()
        return reply

    def view(self, body, binding, history):
        player = self.state["players"][binding]
        drafts = [{"draft": k, "title": v["title"]} for k, v in player["drafts"].items()]
        sale = next((r for r in self.state["orders"] if r["id"] == player["sale"]), None)
        return {"drafts": drafts, "history": history, "remaining": player["remaining"], "limit": player["limit"],
                "ready": self.state["settings"]["aiReady"], "pack": player["pack"], "method": self.state["settings"]["method"],
                "sale": sale and {"state": sale["status"], "method": self.state["settings"]["method"], "retail": sale["amount"]},
                "active": {"expires": player["expires"]} if player["expires"] else None, "plans": self.state["settings"]["plans"]}

    def idea_home(self, body, binding):
        return self.view(body, binding, [])

    def idea_chat(self, body, binding):
        draft = self.state["players"][binding]["drafts"].get(body.get("draft"), {"history": []})
        return self.view(body, binding, draft["history"])

    def idea_ask(self, body, binding):
        player, text = self.state["players"][binding], str(body.get("text") or "").strip()
        draft = player["drafts"].setdefault(str(body.get("draft")), {"title": text[:12], "history": []})
        for item in draft["history"]:
            if item["request"] == body.get("request"):
                return {"id": item["id"]}
        if not text:
            raise Refused(400, "请先输入内容。")
        if player["remaining"] <= 0:
            raise Refused(409, "次数已用完。")
        ideas = [i["prompt"] for i in draft["history"] if not i["plan"]] + ([] if body.get("plan") else [text])
        if body.get("plan"):
            answer = "游戏方案\n" + "\n".join("%d. %s" % (n + 1, line) for n, line in enumerate(ideas or [text]))
        else:
            answer = "你想到的是「%s」。这一条里谁是主角？玩家的目标是什么？每一步能做哪些事？" % text
        item = {"id": secrets.token_hex(8), "request": body.get("request"), "prompt": text, "answer": answer,
                "state": "done", "plan": bool(body.get("plan")), "created": iso()}
        draft["history"].append(item)
        player["remaining"] -= 1
        return {"id": item["id"]}

    def idea_buy(self, body, binding):
        plan = next((p for p in self.state["settings"]["plans"] if p["pack"] == body.get("pack")), None)
        if plan is None or plan["price"] != body.get("amount") or plan["quota"] != body.get("quota"):
            raise Refused(409, "套餐已变化，请刷新后重新选择。")
        cash = self.state["settings"]["method"] == "cash"
        row = self.stamp({"id": "AI%s%04d" % (time.strftime("%Y%m%d"), self.state["seq"] + 1), "seat": "-", "nickname": binding,
                          "member": "", "player": binding, "card": "", "amount": plan["price"], "status": "pending",
                          "product": ("AI互动·现金/" if cash else "AI互动/") + plan["pack"], "gameTitle": "",
                          "paymentCode": "", "undelivered": "0", "sale": {"binding": binding, "pack": plan["pack"], "quota": plan["quota"]}})
        self.state["orders"].append(row)
        self.state["players"][binding]["sale"] = row["id"]
        return {"id": row["id"]}

    def idea_submit(self, body, binding):
        for p in self.state["projects"]:
            if p["request"] == body.get("request"):
                return {"id": p["id"]}
        fields = [str(body.get(k) or "").strip() for k in ("title", "creator", "plan")]
        if not all(fields):
            raise Refused(400, "请填写游戏名称、游戏创作者署名和完整文字方案")
        project = {"id": "IDEA-%04d" % (len(self.state["projects"]) + 1), "request": body.get("request"), "owner": binding,
                   "title": fields[0], "creator": fields[1], "plan": fields[2], "status": "talk", "waiting": "store",
                   "deadline": iso(time.time() + 86400), "updated": iso(), "revision": 1, "messages": []}
        self.state["projects"].append(project)
        return {"id": project["id"]}

    def mine(self, binding):
        return [p for p in self.state["projects"] if not binding or p["owner"] == binding]

    def idea_list(self, body, binding):
        page = int(body.get("page") or 0)
        rows = sorted(self.mine(binding), key=lambda p: p["updated"], reverse=True)[page * 30:page * 30 + 31]
        return {"rows": [{k: p[k] for k in ("id", "title", "waiting", "status", "updated")} for p in rows], "view": True}

    def idea_notice(self, body, binding):
        return {"count": sum(1 for p in self.mine(binding) if p["status"] == "talk" and p["waiting"] == ("player" if binding else "store"))}

    def project(self, body, binding):
        for p in self.mine(binding):
            if p["id"] == body.get("id"):
                return p
        raise Refused(404, "创意不存在。")

    def idea_detail(self, body, binding):
        p = self.project(body, binding)
        side = "player" if binding else "store"
        actions = [] if p["status"] != "talk" or p["waiting"] != side else ["reply"] if binding else ["reply", "approve", "forward", "reject"]
        return {"item": {k: v for k, v in p.items() if k not in ("messages", "request", "owner")}, "messages": p["messages"], "actions": actions}

    def idea_act(self, body, binding):
        p, action, text = self.project(body, binding), body.get("action"), str(body.get("text") or "").strip()
        if body.get("revision") != p["revision"]:
            raise Refused(409, "方案已更新，请刷新后查看。")
        if action not in self.idea_detail(body, binding)["actions"]:
            raise Refused(409, "当前状态无法办理该操作。")
        if action == "reply" and not text:
            raise Refused(400, "请先填写回复内容。")
        nxt = {"reply": ("talk", "store" if binding else "player"), "approve": ("accepted", "vendor"),
               "forward": ("talk", "vendor"), "reject": ("store_rejected", "")}[action]
        p["status"], p["waiting"] = nxt
        p["deadline"] = iso(time.time() + (86400 if nxt[1] == "store" else 172800))
        p["updated"], p["revision"] = iso(), p["revision"] + 1
        p["messages"].append({"actor": "player" if binding else "store", "event": action, "body": text, "created": iso()})
        return {"id": p["id"], "revision": p["revision"]}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            if not self.path.startswith("/api/"):
                raise Refused(404, "未知的请求。")
            text = self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}"
            try:
                body = json.loads(text)
            except ValueError:
                raise Refused(400, "请求格式错误。")
            op = self.path[5:]
            if op == "cashier-pair" and not self.server.secure:
                raise Refused(404, "请通过加密端口申请接入。")
            with LOCK:
                status, reply = 200, STORE.handle(op, body if isinstance(body, dict) else {}, self.headers)
        except Refused as refused:
            status, reply = refused.status, {"error": str(refused)}
        data = json.dumps(reply, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


def serve(port, secure):
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.secure = secure
    if secure:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(STORE.cert, STORE.key)
        server.socket = context.wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()


def main():
    global STORE
    settings = json.load(open(os.path.join(HERE, "store.json"), encoding="utf-8"))["settings"]
    parser = argparse.ArgumentParser(description="门店服务端替身")
    parser.add_argument("--data", default=os.path.join(HERE, "data"))
    parser.add_argument("--http", type=int, default=settings["http"])
    parser.add_argument("--https", type=int, default=settings["https"])
    args = parser.parse_args()
    STORE = Store(os.path.abspath(args.data), args.http)
    serve(args.http, False)
    serve(args.https, True)
    print("门店服务 https://127.0.0.1:%d  http://127.0.0.1:%d" % (args.https, args.http), flush=True)
    print("pin " + STORE.pin, flush=True)
    print("本机收银配置 " + STORE.profile, flush=True)
    for line in sys.stdin:
        words = line.split()
        with LOCK:
            if words[:1] == ["allow"]:
                print(STORE.allow(int(words[1]) if len(words) > 1 else None), flush=True)
            elif words[:1] == ["bind"]:
                print(STORE.bind(words[1] if len(words) > 1 else None), flush=True)
            elif words[:1] == ["unbind"]:
                STORE.state["bindings"].clear()
                STORE.save()
                print("已退出所有玩家登录", flush=True)
            elif words[:1] == ["quit"]:
                break
    else:
        threading.Event().wait()


if __name__ == "__main__":
    main()

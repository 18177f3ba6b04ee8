"""Stand-in for the dealer management service, the REST API that SiteManagementClient calls.

A small working replacement on Python's http.server: dealers and feedback are kept in memory, each
distinct bearer token is one user, and feedback attachments go to the S3 bucket through boto3's
pre-signed POST. Usage: python3 dealer_api.py PORT (bucket from DLS_BUCKET, S3 from AWS_ENDPOINT_URL).
"""
import base64
import json
import os
import sys
import uuid
from http.server import BaseHTTPRequestHandler, HTTPServer

import boto3
from botocore.exceptions import ClientError

HERE = os.path.dirname(os.path.abspath(__file__))
BUCKET = os.environ["DLS_BUCKET"]
DEALER_FIELDS = ("dealer_name", "dealer_phone_number", "dealer_email", "dealer_address")
s3 = boto3.client("s3")
dealers = {}   # id -> {fields..., "members": {token: role}, "approve_token": str}
feedbacks = {}  # id -> {"dealer_id", "s3Key", "feedback", "attachments"}


def version_key(version):
    return tuple(int(part) for part in version.split("."))


class ApiError(Exception):
    def __init__(self, status, text):
        super().__init__(text)
        self.status = status


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")

    def do_DELETE(self):
        self.route("DELETE")

    def route(self, method):
        parts = [p for p in self.path.split("?")[0].split("/") if p]
        length = int(self.headers.get("Content-Length") or 0)
        self.body = json.loads(self.rfile.read(length)) if length else {}
        try:
            if method == "POST" and parts == ["dealers", "software-updates", "dls"]:
                return self.send(200, {"data": self.software_updates()})
            self.user = self.headers.get("Authorization", "")[len("Bearer "):].strip()
            if not self.user:
                raise ApiError(401, "missing bearer token")
            shape = tuple("{}" if i in (1, 3) else p for i, p in enumerate(parts))
            handler = {
                ("GET", "dealers"): self.list_dealers,
                ("POST", "dealers"): self.create_dealer,
                ("PUT", "dealers", "{}"): self.update_dealer,
                ("DELETE", "dealers", "{}", "user"): self.leave_dealer,
                ("GET", "dealers", "{}", "dealer-approve-token"): self.approve_token,
                ("POST", "dealers", "{}", "user"): self.join_dealer,
                ("POST", "dealers", "{}", "feedback"): self.initiate_feedback,
                ("PUT", "dealers", "{}", "feedback", "{}"): self.finalize_feedback,
            }.get((method,) + shape)
            if handler is None:
                raise ApiError(404, "no such route")
            self.reply(200, handler(*parts[1::2]))
        except ApiError as e:
            self.reply(e.status, str(e))

    def reply(self, status, data):
        self.send(status, {"status_code": status, "status_text": self.responses[status][0], "data": data})

    def send(self, status, payload):
        raw = json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def dealer(self, dealer_id, member=True):
        if dealer_id not in dealers:
            raise ApiError(404, "unknown dealer")
        dealer = dealers[dealer_id]
        if member and self.user not in dealer["members"]:
            raise ApiError(403, "not a member of this dealer")
        return dealer

    def list_dealers(self):
        items = [dict({f: d[f] for f in DEALER_FIELDS}, dealer_id=i, role=d["members"][self.user], is_invitation=False)
                 for i, d in dealers.items() if self.user in d["members"]]
        return {"items": items}

    def create_dealer(self):
        dealer_id = str(uuid.uuid4())
        dealers[dealer_id] = dict({f: self.body.get(f) for f in DEALER_FIELDS},
                                  members={self.user: 1}, approve_token=uuid.uuid4().hex)
        return {"dealer_id": dealer_id, "dealer_approve_token": dealers[dealer_id]["approve_token"]}

    def update_dealer(self, dealer_id):
        self.dealer(dealer_id).update({f: self.body.get(f) for f in DEALER_FIELDS})
        return "updated"

    def leave_dealer(self, dealer_id):
        dealer = self.dealer(dealer_id, member=False)
        if dealer["members"].pop(self.user, None) is None:
            raise ApiError(404, "not a member of this dealer")
        return "left"

    def approve_token(self, dealer_id):
        dealer = self.dealer(dealer_id)
        dealer["approve_token"] = uuid.uuid4().hex
        return {"dealer_id": dealer_id, "dealer_approve_token": dealer["approve_token"]}

    def join_dealer(self, dealer_id):
        dealer = self.dealer(dealer_id, member=False)
        if self.body.get("dealer_approve_token") != dealer["approve_token"]:
            raise ApiError(403, "wrong approve token")
        dealer["members"].setdefault(self.user, 2)
        return "joined"

    def initiate_feedback(self, dealer_id):
        self.dealer(dealer_id)
        feedback_id = str(uuid.uuid4())
        s3_key = "feedback/%s/%s/" % (dealer_id, feedback_id)
        post = s3.generate_presigned_post(BUCKET, s3_key + "${filename}", ExpiresIn=3600)
        fields = {"bucket": BUCKET}
        for name, value in post["fields"].items():
            if name != "key":
                fields["Policy" if name == "policy" else name.title()] = value
        policy = json.loads(base64.b64decode(post["fields"]["policy"]))
        feedbacks[feedback_id] = {"dealer_id": dealer_id, "s3Key": s3_key}
        return {"feedbackId": feedback_id, "url": post["url"], "s3Key": s3_key,
                "conditions": json.dumps(policy["conditions"]), "fields": fields}

    def finalize_feedback(self, dealer_id, feedback_id):
        self.dealer(dealer_id)
        feedback = feedbacks.get(feedback_id)
        if feedback is None or feedback["dealer_id"] != dealer_id:
            raise ApiError(404, "unknown feedback")
        for name in self.body.get("attachments") or []:
            try:
                s3.head_object(Bucket=BUCKET, Key=feedback["s3Key"] + name)
            except ClientError:
                raise ApiError(400, "attachment %s was not uploaded" % name)
        feedback.update(feedback=self.body.get("feedback"), attachments=self.body.get("attachments"))
        return "feedback recorded"

    def software_updates(self):
        with open(os.path.join(HERE, "software-updates.json")) as f:
            items = json.load(f)
        market, version = self.body.get("market"), self.body.get("version")
        return [i for i in items if i["Market"] == market
                and (not version or version_key(i["Version"]) <= version_key(version))]


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()

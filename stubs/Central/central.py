#!/usr/bin/env python3
"""Stand-in for the central update and report service, which can't be had here.

It serves only what the update jobs call, from the folder given as the first argument:
  GET  /downloads/etc-core/latest.json and its files         <folder>/etc-core/<the four core files>
  GET  /downloads/etc-agent/latest.json and its files        <folder>/etc-agent/ETCLauncher.exe [ETCAgentUpdater.exe]
  GET  /downloads/etc-utilities/manual/<utility>/latest.json <folder>/etc-utilities/<utility>/<its files>
  GET  /updates/etc-utilities/<utility>/<file>
  POST /api/v1/agent/installer-operation-outcomes            -> InstallerReportAck
  POST /api/v1/agent/update-observations                     -> UpdateObservationAck
  POST /api/v2/etc-agent/update-operations/local-candidates  -> LocalCandidateStatus
  GET  /api/v2/etc-agent/update-operations/local-candidates/<operation>
  POST /api/v1/etc-agent/commands/<cmd>/transfer-plan         -> UtilityTransferPlanResponse, signed approval
  GET  /api/v1/etc-agent/commands/<cmd>/transfer-grants/<ref>/state     -> UtilityTransferState
  GET  /api/v1/etc-agent/commands/<cmd>/transfer-grants/<ref>/blocks/<n> -> the block cut from the file
  POST /api/v1/etc-agent/commands/<cmd>/transfer-grants/<ref>/metrics|failures -> BenchmarkUploadResponse
  POST /api/v1/etc-agent/relay/member-discovery-poll|source-bootstrap-poll|prefetch-poll -> signed documents or 204
  GET  /api/v1/etc-agent/relay/sessions/<s>/sources/<device>/status -> RelaySourceState
  POST /api/v1/etc-agent/relay/sessions/<s>/source-reports    -> RelayReportAck
A utility file also lists, as baselines, its hashes in that utility's earlier releases.
A manifest is published the first time it is asked for: it is written as latest.json beside the files, with
their real sizes, SHA-256 and file versions, and served from there until that file is deleted. A file
changed after publication is served as it now is, so the client sees a hash that no longer matches.
Reports need the bearer credential of <folder>/device.json (written by central.sh with central-agent.json);
each ack is computed from the request: the hash of the bytes received and the ids they carry. Received
reports are kept in <folder>/received/.
A local TEST candidate is registered only when its release digest and block manifests match the release sent; it
gets an ETCC- operation id, kept with its status in <folder>/candidates/<operation>.json. Approving it and ending its
command are the central operator's acts: `central.py <folder> candidate <operation> <status>` (central.sh candidate)
sets them, and the candidate query reports what was registered and set.
Block transfer of the core files: a command's first plan for a file of etc-core publishes that file's block
manifest, from its real bytes, in <folder>/transfer-grants/<cmd>/ (a block changed afterwards is served as it now is,
which the client's block verifier refuses); each plan is a grant there with an approval signed RSA-PSS-SHA256 with the
stand-in's transfer key, <folder>/transfer-authority/key.pem (central.sh makes it and pins it for the updater). Each
uploaded segment row is acked with the hash of the bytes received, and kept in <folder>/received/.
The ordered LAN relay serves one session, which `central.py <folder> relay <file> <state folder>...` (central.sh
relay) starts for one file of etc-core and the registered store servers in that order, kept in <folder>/relay/. Each
server asks under its own device credential (central.sh register adds one per server): its member document, the first
server's source bootstrap (its origin grant, a transfer plan whose blocks are cut from the file), each later server's route
from the nearest preceding server that reported its lowest missing block, and the source's status. All are signed
with the transfer key; each server's last report is kept and acked from the bytes received; 204 when nothing is
pending. <folder>/received/relay-<session>.log lists the routes, statuses and reports.
"""
import base64, datetime, hashlib, http.server, ipaddress, json, os, re, ssl, struct, subprocess, sys, urllib.parse, uuid

FOLDER = os.path.abspath(sys.argv[1])
CORE = "https://www.etc-updates.example/downloads/etc-core/"
FILES = "https://api.updates.example/updates/etc-utilities/"


def sha256(data):
    return hashlib.sha256(data).hexdigest().upper()


def file_version(data):
    """The FileVersion of a Windows image, from its VS_FIXEDFILEINFO block."""
    at = data.find(b"\xbd\x04\xef\xfe")
    if at < 0:
        return None
    high, low = struct.unpack_from("<II", data, at + 8)
    return "%d.%d.%d.%d" % (high >> 16, high & 0xFFFF, low >> 16, low & 0xFFFF)


def read(directory, name):
    with open(os.path.join(directory, name), "rb") as f:
        return f.read()


def entry(directory, name, url):
    data = read(directory, name)
    return {"name": name, "url": url + urllib.parse.quote(name), "sha256": sha256(data), "size": len(data)}


def core_manifest(directory):
    files = [entry(directory, name, CORE) for name in sorted(os.listdir(directory))]
    version = lambda name: file_version(read(directory, name))
    return {"version": version("EtcAgent.exe"), "files": files,
            "updaterVersion": version("EtcAgentUpdater.exe"), "launcherVersion": version("EtcLauncher.exe")}


def launcher_manifest(directory):
    manifest = {"pilotStoreId": None, "expiresAt": None}
    for label, name in (("launcher", "ETCLauncher.exe"), ("finalizer", "ETCAgentUpdater.exe")):
        if os.path.exists(os.path.join(directory, name)):
            data = read(directory, name)
            manifest.update({label + "Version": file_version(data), label + "Url": "/downloads/etc-agent/" + name,
                             label + "Sha256": sha256(data), label + "Size": len(data)})
    return manifest


def utility_manifest(directory, utility):
    """Each file lists as baselines the hashes it had in this utility's earlier releases (kept in .published),
    the builds a store may hold that this release replaces."""
    history_path = os.path.join(directory, ".published")
    history = json.load(open(history_path)) if os.path.exists(history_path) else {}
    files = [entry(directory, name, FILES + utility + "/") for name in sorted(os.listdir(directory)) if name != ".published"]
    for item in files:
        item["baselineSha256"] = [h for h in history.get(item["name"], []) if h != item["sha256"]] or None
        history[item["name"]] = sorted(set(history.get(item["name"], []) + [item["sha256"]]))
    with open(history_path, "w") as f:
        json.dump(history, f)
    release = sha256(json.dumps(files, sort_keys=True).encode())[:32].lower()
    return {"utility": utility, "version": file_version(read(directory, utility + ".exe")), "files": files,
            "releaseId": utility + "-" + release, "schemaVersion": 2, "replacesLegacySha256": None, "channel": "stable"}


CANDIDATES = "/api/v2/etc-agent/update-operations/local-candidates"
# What the operator may set: approving or rejecting a candidate, then the state of the command an approval issued.
CANDIDATE_STATES = ("approved", "rejected")
COMMAND_STATES = ("queued", "running", "awaiting-report", "completed", "failed", "cancelled", "expired")


def canonical(value):
    """The bytes CoreTransferContract.Canonical hashes: object keys in ordinal order at every depth, no spaces, and
    strings escaped as System.Text.Json's default encoder writes them."""
    if isinstance(value, dict):
        return "{" + ",".join(canonical(k) + ":" + canonical(value[k]) for k in sorted(value)) + "}"
    if isinstance(value, list):
        return "[" + ",".join(canonical(v) for v in value) + "]"
    if isinstance(value, str):
        short = {"\\": "\\\\", "\b": "\\b", "\f": "\\f", "\n": "\\n", "\r": "\\r", "\t": "\\t"}
        text = value.encode("utf-16-le")
        units = struct.unpack("<%dH" % (len(text) // 2), text)
        return '"' + "".join(short.get(chr(u), chr(u) if 0x20 <= u < 0x7F and chr(u) not in "\"&'<>+`" else "\\u%04X" % u)
                             for u in units) + '"'
    return json.dumps(value)


def release_digest(release):
    """UtilityUpdateOperation.ReleaseDigest for a utility release, Digest of the whole release for the core."""
    if release.get("product") == "core":
        bound = release
    else:
        bound = {k: release[k] for k in ("schemaVersion", "utility", "version", "releaseId", "channel", "replacesLegacySha256")}
        bound["files"] = [{k: f[k] for k in ("name", "url", "sha256", "size", "baselineSha256")} for f in release["files"]]
    return sha256(canonical(bound).encode())


def candidate_problem(request):
    """Why a registration is refused, or None: the digests sent must be those of the release sent."""
    sha = lambda v: isinstance(v, str) and re.fullmatch(r"[0-9A-Fa-f]{64}", v) is not None
    release, blocks = request["release"], request["blockManifests"]
    if request["schemaVersion"] != 2 or not request["candidateRequestId"] or not sha(request["sourceFreezeSha256"]):
        return "candidate-request-invalid"
    if release["channel"] != "test" or release_digest(release) != request["releaseSha256"]:
        return "candidate-release-digest-conflict"
    if sorted(blocks) != sorted(f["name"] for f in release["files"]) or any(
            blocks[f["name"]]["sha256"] != f["sha256"] or blocks[f["name"]]["length"] != f["size"] for f in release["files"]):
        return "candidate-block-manifest-conflict"
    return None


def read_candidate(operation):
    path = os.path.join(FOLDER, "candidates", operation + ".json")
    return json.load(open(path)) if os.path.isfile(path) else None


def write_candidate(status):
    path = os.path.join(FOLDER, "candidates", status["operationId"] + ".json")
    with open(path + ".tmp", "w") as f:
        json.dump(status, f, ensure_ascii=False)
    os.replace(path + ".tmp", path)


def candidate_answer(status):
    return json.dumps({k: status[k] for k in ("operationId", "status", "releaseSha256", "message", "commandStatus",
                                              "outcome", "failureCode")}).encode()


def set_candidate(operation, state):
    """The operator's act: approve or reject a registered candidate, or move the command its approval issued."""
    status = read_candidate(operation)
    if status is None:
        sys.exit("no candidate operation " + operation)
    if state in CANDIDATE_STATES and status["commandStatus"] is None:
        status["status"] = state
        status["commandStatus"] = "queued" if state == "approved" else None
    elif state in COMMAND_STATES and status["status"] == "approved":
        status["commandStatus"] = state
    else:
        sys.exit("%s: %s/%s can't become %s" % (operation, status["status"], status["commandStatus"], state))
    write_candidate(status)
    print(candidate_answer(status).decode())
TRANSFER = "/api/v1/etc-agent/commands/"
STORE = "stand-in-store"  # the OrganizationId central.sh registers in central-agent.json
BLOCK_BYTES = 1024 * 1024
GRANT_MINUTES = 30


def utc(moment):
    return moment.strftime("%Y-%m-%dT%H:%M:%SZ")


def transfer_authority():
    """The pin of the stand-in's transfer key (KeyId, PublicKeyPem, PublicKeySha256, ConfigurationReference)."""
    with open(os.path.join(FOLDER, "transfer-authority", "pin.json")) as f:
        return json.load(f)


def transfer_sign(message):
    """RSA-PSS-SHA256 over message (the salt as long as the hash) with the stand-in's transfer key."""
    key = os.path.join(FOLDER, "transfer-authority", "key.pem")
    return subprocess.run(["openssl", "dgst", "-sha256", "-sign", key, "-sigopt", "rsa_padding_mode:pss",
                           "-sigopt", "rsa_pss_saltlen:32"], input=message, capture_output=True, check=True).stdout


def block_manifest(data, block_bytes=BLOCK_BYTES):
    blocks = [{"index": i, "offset": offset, "length": len(data[offset:offset + block_bytes]),
               "sha256": sha256(data[offset:offset + block_bytes])}
              for i, offset in enumerate(range(0, len(data), block_bytes))]
    return {"length": len(data), "blockBytes": block_bytes, "sha256": sha256(data), "blocks": blocks}


def grant_path(command, reference):
    if any(part in ("", ".", "..") or "/" in part or "\0" in part for part in (command, reference)):
        return None
    return os.path.join(FOLDER, "transfer-grants", command, reference + ".json")


def transfer_plan(command, request, device, origin):
    """The transfer plan: a grant for this attempt on one file of etc-core, with the approval the client's verifier reads."""
    name = request["fileName"]
    if os.path.basename(name) != name or not os.path.isfile(os.path.join(FOLDER, "etc-core", name)):
        return 404, None
    frozen = os.path.join(FOLDER, "transfer-grants", command, name + ".manifest.json")
    if not os.path.exists(frozen):
        os.makedirs(os.path.dirname(frozen), exist_ok=True)
        with open(frozen, "w") as f:
            json.dump(block_manifest(read(os.path.join(FOLDER, "etc-core"), name)), f)
    with open(frozen, "rb") as f:
        manifest_bytes = f.read()
    manifest = json.loads(manifest_bytes)
    if manifest["sha256"] != request["expectedSha256"].upper():
        return 409, None
    attempt = request["transferAttemptId"]
    reference = "TA-" + sha256("\n".join((command, attempt, name)).encode())[:32]
    path = grant_path(command, reference)
    now = datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0)
    if os.path.exists(path):
        with open(path) as f:
            grant = json.load(f)
        if grant["expiresAt"] > utc(now):
            return 200, grant["plan"]
    authority, expires = transfer_authority(), utc(now + datetime.timedelta(minutes=GRANT_MINUTES))
    approval = json.dumps({
        "schemaVersion": 1, "productId": "Utility", "operationId": command, "approvalReference": reference,
        "wholeSha256": manifest["sha256"], "blockManifestSha256": sha256(manifest_bytes),
        "issuedAt": utc(now), "expiresAt": expires, "networkMode": 0,
        "targets": [{"storeId": STORE, "nodeId": request["nodeId"], "existingDeviceId": device["deviceId"]}]}).encode()
    signature = transfer_sign(b"VELVEVIO.Shared.Updates.RelayPlan/v1\n" + approval)
    base = origin + TRANSFER + urllib.parse.quote(command, safe="") + "/transfer-grants/" + reference
    plan = {"schemaVersion": 1, "operationId": command, "approvalReference": reference, "registeredAttemptId": attempt,
            "manifestBytesBase64": base64.b64encode(manifest_bytes).decode(),
            "approvalBytesBase64": base64.b64encode(approval).decode(),
            "signatureBase64": base64.b64encode(signature).decode(), "issuerKeyId": authority["KeyId"],
            "algorithm": "RSA-PSS-SHA256", "publicKeySha256": authority["PublicKeySha256"],
            "blockUrls": [base + "/blocks/%d" % block["index"] for block in manifest["blocks"]],
            "stateRevision": 1, "expiresAt": expires,
            "trustConfigurationReference": authority["ConfigurationReference"]}
    with open(path, "w") as f:
        json.dump({"fileName": name, "manifest": frozen, "stateRevision": 1, "expiresAt": expires, "plan": plan}, f)
    return 200, plan


def transfer_state(grant):
    """The grant's state with its revision and this stand-in's clock."""
    now = utc(datetime.datetime.now(datetime.timezone.utc))
    plan = grant["plan"]
    return {"schemaVersion": 1, "operationId": plan["operationId"], "approvalReference": plan["approvalReference"],
            "registeredAttemptId": plan["registeredAttemptId"], "stateRevision": grant["stateRevision"],
            "active": now < grant["expiresAt"], "reason": "approved" if now < grant["expiresAt"] else "expired",
            "serverObservedAt": now, "expiresAt": grant["expiresAt"]}


def transfer_block(grant, index):
    """Block <index> of the published manifest, cut from the file as it is now."""
    with open(grant["manifest"]) as f:
        blocks = json.load(f)["blocks"]
    if not index.isdigit() or int(index) >= len(blocks):
        return None
    block = blocks[int(index)]
    with open(os.path.join(FOLDER, "etc-core", grant["fileName"]), "rb") as f:
        f.seek(block["offset"])
        return f.read(block["length"])


def transfer_segments(grant, kind, batch):
    """Metrics and failures: each sample is acked with the SHA-256 of the bytes received, when they are a row of this grant's
    attempt under the id it names; any other is rejected. The rows are kept in <folder>/received/."""
    accepted, rejected, rows = [], [], []
    plan = grant["plan"]
    for sample in batch["samples"]:
        original = base64.b64decode(sample.get("originalJsonBase64") or "")
        try:
            row = json.loads(original)
        except ValueError:
            row = {}
        scope = row.get("context", row) if isinstance(row, dict) else {}
        if sha256(original) != sample["payloadSha256"] or row.get("sampleId") != sample["sampleId"]:
            rejected.append({"sampleId": sample["sampleId"], "reasonCode": "payload-mismatch"})
        elif scope.get("operationId") != plan["operationId"] or scope.get("attemptId") != plan["registeredAttemptId"]:
            rejected.append({"sampleId": sample["sampleId"], "reasonCode": "grant-scope-mismatch"})
        else:
            accepted.append({"sampleId": sample["sampleId"], "payloadSha256": sha256(original)})
            rows.append(original)
    os.makedirs(os.path.join(FOLDER, "received"), exist_ok=True)
    with open(os.path.join(FOLDER, "received", "transfer-%s-%s.jsonl" % (kind, plan["approvalReference"])), "ab") as f:
        f.write(b"".join(row + b"\n" for row in rows))
    return {"accepted": accepted, "rejected": rejected}


RELAY = "/api/v1/etc-agent/relay/"
RELAY_PROTOCOL = "su-ordered-relay-v1"
RELAY_SECONDS = 15  # a member document's and a route's lifetime: the client's verifiers take up to 15 s
RELAY_BOOTSTRAP_SECONDS = 30
RELAY_SESSION_MINUTES = 60


def registered_devices():
    """Each device registration central.sh wrote: <folder>/device.json (start) and <folder>/devices/ (register)."""
    directory = os.path.join(FOLDER, "devices")
    names = sorted(os.listdir(directory)) if os.path.isdir(directory) else []
    devices = []
    for path in [os.path.join(FOLDER, "device.json")] + [os.path.join(directory, name) for name in names]:
        if os.path.exists(path):
            with open(path) as f:
                devices.append(json.load(f))
    return devices


def relay_session():
    path = os.path.join(FOLDER, "relay", "session.json")
    if not os.path.exists(path):
        return None
    with open(path) as f:
        return json.load(f)


def relay_start(name, states):
    """central.sh relay: one session for <folder>/etc-core/<name> over the registered servers whose state folders
    (%ProgramData%\\TorvaRix\\ETCAgent) are given, in that order. Each server is taken as it registered and as its
    store's roster has it: the device (central-agent.json), the server id (server-identity.json), and the address and
    certificate pin of its entry in the roster of its ETC root (server-ready.json names the root). The first server's
    origin grant is the transfer plan for its own command."""
    path = os.path.join(FOLDER, "etc-core", name)
    if os.path.basename(name) != name or not os.path.isfile(path):
        sys.exit("no file %s in %s/etc-core" % (name, FOLDER))
    nodes, origin = [], None
    for state in states:
        with open(os.path.join(state, "central-agent.json")) as f:
            agent = json.load(f)
        if agent["DeviceId"] not in [device["deviceId"] for device in registered_devices()]:
            sys.exit("%s is not registered with this stand-in (central.sh register)" % state)
        with open(os.path.join(state, "management-security", "server-identity.json")) as f:
            server = json.load(f)["serverId"]
        with open(os.path.join(state, "server-ready.json")) as f:
            root = json.load(f)["etcRoot"]
        with open(os.path.join(root, "Settings", "Controller", "local-network.json")) as f:
            entry = next(node for node in json.load(f)["nodes"] if node["serverId"] == server)
        # As ServerTopology.Candidates orders this server's own addresses: allowed ones, by priority, then address.
        allowed = [a for a in entry["addresses"] if a["enabled"] and (not a["external"] or a["allowExternal"])]
        order = lambda a: (a["priority"], int(ipaddress.IPv4Address(a["host"])) if a["host"].count(".") == 3 else 2 ** 32)
        address = sorted(allowed, key=order)[0]
        nodes.append({"organizationId": agent["OrganizationId"], "serverId": server, "deviceId": agent["DeviceId"],
                      "commandId": "ETCR-" + os.urandom(8).hex(), "transferAttemptId": os.urandom(16).hex(),
                      "sourceUrl": "https://%s:%d/api/v1/etc-relay/" % (address["host"], address["port"]),
                      "certificateSha256": entry["certificateSha256"]})
        origin = origin or "https://" + urllib.parse.urlsplit(agent.get("ApiBaseUrl", "https://agent-api.example")).netloc
    request = {"fileName": name, "expectedSha256": sha256(read(os.path.join(FOLDER, "etc-core"), name)),
               "transferAttemptId": nodes[0]["transferAttemptId"], "nodeId": nodes[0]["serverId"]}
    _, plan = transfer_plan(nodes[0]["commandId"], request, {"deviceId": nodes[0]["deviceId"]}, origin)
    session_id = os.urandom(16).hex()
    now = datetime.datetime.now(datetime.timezone.utc)
    manifest = json.loads(base64.b64decode(plan["manifestBytesBase64"]))
    session = {"relaySessionId": session_id, "fileName": name, "origin": origin, "request": request, "nodes": nodes,
               "approvals": [plan["approvalReference"]] + ["RA-" + sha256((session_id + node["commandId"]).encode())[:32]
                                                           for node in nodes[1:]],
               "packageSha256": manifest["sha256"], "manifestSha256": sha256(base64.b64decode(plan["manifestBytesBase64"])),
               "manifestBytesBase64": plan["manifestBytesBase64"], "blocks": len(manifest["blocks"]),
               "createdAt": utc(now), "expiresAt": utc(now + datetime.timedelta(minutes=RELAY_SESSION_MINUTES))}
    os.makedirs(os.path.join(FOLDER, "relay", session_id), exist_ok=True)
    with open(os.path.join(FOLDER, "relay", "session.json"), "w") as f:
        json.dump(session, f, indent=1)
    print("relay session %s: %s in %d blocks, %s" % (session_id, name, session["blocks"],
                                                     " -> ".join(node["sourceUrl"] for node in nodes)))


def relay_signed(document):
    """A RelaySignedEnvelope: the document's bytes signed RSA-PSS-SHA256 with the transfer key, as
    RelayApprovalVerifier.SignatureInput frames them."""
    data = json.dumps(document).encode()
    authority = transfer_authority()
    return {"envelopeBytesBase64": base64.b64encode(data).decode(),
            "signatureBase64": base64.b64encode(transfer_sign(b"VELVEVIO.Shared.Updates.RelayPlan/v1\n" + data)).decode(),
            "issuerKeyId": authority["KeyId"], "algorithm": "RSA-PSS-SHA256", "publicKeySha256": authority["PublicKeySha256"]}


def relay_document(session, now, seconds):
    """The fields every signed relay document carries."""
    return {"schemaVersion": 1, "protocol": RELAY_PROTOCOL, "product": "Utility", "relaySessionId": session["relaySessionId"],
            "approvedOrderRevision": 1, "orderedNodes": session["nodes"], "scope": "store-lan",
            "packageSha256": session["packageSha256"], "manifestSha256": session["manifestSha256"],
            "manifestBytesBase64": session["manifestBytesBase64"], "stateRevision": 1, "issuedAt": utc(now),
            "expiresAt": utc(now + datetime.timedelta(seconds=seconds)), "issuerKeyId": transfer_authority()["KeyId"]}


def relay_report(session, index):
    """The last source report the server at index sent: {report, receivedAt, payloadSha256}, or None."""
    path = os.path.join(FOLDER, "relay", session["relaySessionId"], session["nodes"][index]["deviceId"] + ".json")
    if not os.path.exists(path):
        return None
    with open(path) as f:
        return json.load(f)


def relay_log(session, line):
    os.makedirs(os.path.join(FOLDER, "received"), exist_ok=True)
    with open(os.path.join(FOLDER, "received", "relay-%s.log" % session["relaySessionId"]), "a") as f:
        f.write("%s %s\n" % (utc(datetime.datetime.now(datetime.timezone.utc)), line))


def relay_member(session, index, now):
    """The member document of the server at index, its receive state computed from its last report."""
    last = relay_report(session, index)
    report = last["report"] if last else None
    if index == 0:
        state, satisfied = "origin-source", True
    elif report and report["wholeHashVerified"]:
        observed = datetime.datetime.fromisoformat(report["observedAt"])
        received = datetime.datetime.fromisoformat(last["receivedAt"].replace("Z", "+00:00"))
        satisfied = abs((now - observed).total_seconds()) <= RELAY_SECONDS and (now - received).total_seconds() <= RELAY_SECONDS
        state = "prefetch-complete" if satisfied else "prefetch-stale"
    else:
        state, satisfied = "receiving" if report and report["durableIndexes"] else "prefetch-required", False
    document = relay_document(session, now, RELAY_SECONDS)
    document.update({"purpose": "member-session-discovery-only", "orderIndex": index, "role": "recipient" if index else "source",
                     "ownNode": session["nodes"][index], "ownApprovalReference": session["approvals"][index],
                     "fileName": session["fileName"], "prefetchRequired": index > 0, "prefetchSatisfied": satisfied,
                     "receiveState": state, "controlState": "active", "reason": "relay-" + state, "ownReport": report,
                     "ownReportReceivedAt": last["receivedAt"] if last else None, "sessionExpiresAt": session["expiresAt"]})
    return relay_signed(document)


def relay_bootstrap(session, now):
    """The first server's source bootstrap: its origin grant's plan, whose blocks it fetches from the block endpoint."""
    _, plan = transfer_plan(session["nodes"][0]["commandId"], session["request"],
                            {"deviceId": session["nodes"][0]["deviceId"]}, session["origin"])
    document = relay_document(session, now, RELAY_BOOTSTRAP_SECONDS)
    document.update({"purpose": "source-bootstrap-only", "source": session["nodes"][0], "sourceGrantId": plan["approvalReference"],
                     "fileName": session["fileName"], "originTransferPlan": plan, "cacheOnly": False,
                     "expiresAt": min(document["expiresAt"], plan["expiresAt"])})
    return relay_signed(document)


def relay_route(session, index, now):
    """The route of the server at index for its lowest missing block: from the nearest preceding server whose last
    report holds that block. None when it holds every block or no preceding server has that block yet."""
    def held(j):
        last = relay_report(session, j)
        return set(last["report"]["durableIndexes"]) if last else set()
    missing = [block for block in range(session["blocks"]) if block not in held(index)]
    source = next((j for j in range(index - 1, -1, -1) if missing and missing[0] in held(j)), None)
    if source is None:
        return None, None
    document = relay_document(session, now, RELAY_SECONDS)
    document.update({"selectionPolicy": "nearest-preceding-ready-with-catch-up", "source": session["nodes"][source],
                     "sourceGrantId": session["approvals"][source], "recipient": session["nodes"][index],
                     "approvalReference": session["approvals"][index], "skippedOrderIndexes": list(range(index - 1, source, -1)),
                     "operationId": session["nodes"][index]["commandId"], "transferAttemptId": session["nodes"][index]["transferAttemptId"]})
    return relay_signed(document), (source, missing[0])


def relay_status(session, recipient, source, now):
    """A source's status as the server asking sees it, that server as the recipient (the source itself asks with its
    own node there, StateAsync names only the source). The report is the source's last one."""
    last = relay_report(session, source)
    nodes = session["nodes"]
    return {"schemaVersion": 1, "protocol": RELAY_PROTOCOL, "relaySessionId": session["relaySessionId"], "stateRevision": 1,
            "controlState": "active", "reason": "relay-active", "serverObservedAt": utc(now), "expiresAt": session["expiresAt"],
            "source": nodes[source], "sourceGrantId": session["approvals"][source], "packageSha256": session["packageSha256"],
            "manifestSha256": session["manifestSha256"], "report": last["report"] if last else None,
            "recipient": nodes[recipient], "approvalReference": session["approvals"][recipient],
            "operationId": nodes[recipient]["commandId"], "transferAttemptId": nodes[recipient]["transferAttemptId"],
            "active": True, "paused": False, "revoked": False}


def relay_source_report(session, index, body, now):
    """Stores the report of the server at index when its sequence is above the last stored (an older one is not
    stored, the same one again is a duplicate); the ack names what was received, its sequence and the SHA-256 of its
    bytes. None for a report of another attempt than the server's in the session."""
    report = json.loads(body)
    node = session["nodes"][index]
    last = relay_report(session, index)
    ack = {"accepted": True, "duplicate": False, "relaySessionId": session["relaySessionId"], "sourceDeviceId": node["deviceId"],
           "sequence": report["sequence"], "payloadSha256": sha256(body), "stateRevision": 1, "serverRecordedAt": utc(now),
           "controlState": "active", "reason": "relay-source-report-stored"}
    if report.get("transferAttemptId") != node["transferAttemptId"]:
        return None
    if last and report["sequence"] == last["report"]["sequence"] and last["payloadSha256"] == ack["payloadSha256"]:
        ack.update(duplicate=True, serverRecordedAt=last["receivedAt"], reason="relay-source-report-duplicate")
    elif last and report["sequence"] <= last["report"]["sequence"]:
        ack.update(accepted=False, serverRecordedAt=None, reason="relay-source-report-stale-not-stored")
    else:
        with open(os.path.join(FOLDER, "relay", session["relaySessionId"], node["deviceId"] + ".json"), "w") as f:
            json.dump({"report": report, "receivedAt": utc(now), "payloadSha256": ack["payloadSha256"]}, f)
    return ack


class Central(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body=b"", kind="application/octet-stream"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def transfer(self, method):
        """The block transfer, under the bearer credential of <folder>/device.json."""
        body = self.body() if method == "POST" else None
        device = self.device()
        if device is None:
            return self.reply(401)
        parts = [urllib.parse.unquote(part) for part in urllib.parse.urlsplit(self.path).path[len(TRANSFER):].split("/")]
        if method == "POST" and parts[1:] == ["transfer-plan"]:
            status, plan = transfer_plan(parts[0], json.loads(body), device, "https://" + self.headers["Host"])
            return self.reply(status, json.dumps(plan).encode() if plan else b"", "application/json")
        path = grant_path(parts[0], parts[2]) if len(parts) >= 4 and parts[1] == "transfer-grants" else None
        if path is None or not os.path.isfile(path):
            return self.reply(404)
        with open(path) as f:
            grant = json.load(f)
        if method == "GET" and parts[3:] == ["state"]:
            return self.reply(200, json.dumps(transfer_state(grant)).encode(), "application/json")
        if method == "GET" and parts[3] == "blocks" and len(parts) == 5:
            block = transfer_block(grant, parts[4])
            return self.reply(404) if block is None else self.reply(200, block)
        if method == "POST" and parts[3:] in (["metrics"], ["failures"]):
            return self.reply(200, json.dumps(transfer_segments(grant, parts[3], json.loads(body))).encode(), "application/json")
        self.reply(404)

    def relay(self, method):
        """The relay, for the servers of the session central.sh relay started, each under its own device credential: 204
        when nothing is pending for the caller."""
        body = self.body() if method == "POST" else b""
        device = self.device()
        if device is None:
            return self.reply(401)
        session = relay_session()
        now = datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0)
        order = [node["deviceId"] for node in session["nodes"]] if session and utc(now) < session["expiresAt"] else []
        parts = urllib.parse.urlsplit(self.path).path[len(RELAY):].split("/")
        polls = method == "POST" and len(parts) == 1
        if device["deviceId"] not in order:
            return self.reply(204 if polls else 404)
        index, answer = order.index(device["deviceId"]), None
        if polls and parts == ["member-discovery-poll"]:
            answer = {"schemaVersion": 1, "protocol": RELAY_PROTOCOL, "items": [relay_member(session, index, now)]}
        elif polls and parts == ["source-bootstrap-poll"]:
            last = relay_report(session, 0)
            if index == 0 and not (last and last["report"]["wholeHashVerified"]):
                answer = {"schemaVersion": 1, "protocol": RELAY_PROTOCOL, "items": [relay_bootstrap(session, now)]}
        elif polls and parts == ["prefetch-poll"]:
            answer, chosen = relay_route(session, index, now)
            if answer:
                relay_log(session, "route %s <- %s block %d" % (order[index], order[chosen[0]], chosen[1]))
        elif parts[:2] != ["sessions", session["relaySessionId"]]:
            return self.reply(404)
        elif method == "GET" and len(parts) == 5 and parts[2] == "sources" and parts[4] == "status" and parts[3] in order:
            answer = relay_status(session, index, order.index(parts[3]), now)
            relay_log(session, "status %s of source %s" % (order[index], parts[3]))
        elif method == "POST" and parts[2:] == ["source-reports"]:
            answer = relay_source_report(session, index, body, now)
            if answer is None:
                return self.reply(409)
            report = json.loads(body)
            relay_log(session, "report %s sequence %d blocks %s%s" % (order[index], report["sequence"], report["durableIndexes"],
                                                                   " whole" if report["wholeHashVerified"] else ""))
        else:
            return self.reply(404)
        if answer is None:
            return self.reply(204)
        self.reply(200, json.dumps(answer).encode(), "application/json")

    def do_GET(self):
        if self.path.startswith(RELAY):
            return self.relay("GET")
        if self.path.startswith(CANDIDATES + "/"):
            return self.candidate_status()
        if self.path.startswith(TRANSFER):
            return self.transfer("GET")
        parts = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path).split("/")[1:]
        if ".." in parts or "" in parts or "latest.json" in parts[:-1]:
            return self.reply(404)
        if parts[:2] == ["downloads", "etc-core"] and len(parts) == 3:
            directory, build = os.path.join(FOLDER, "etc-core"), core_manifest
        elif parts[:2] == ["downloads", "etc-agent"] and len(parts) == 3:
            directory, build = os.path.join(FOLDER, "etc-agent"), launcher_manifest
        elif parts[:3] == ["downloads", "etc-utilities", "manual"] and parts[4:] == ["latest.json"]:
            directory = os.path.join(FOLDER, "etc-utilities", parts[3])
            build = lambda d: utility_manifest(d, parts[3])
        elif parts[:2] == ["updates", "etc-utilities"] and len(parts) == 4:
            directory, build = os.path.join(FOLDER, "etc-utilities", parts[2]), None
        else:
            return self.reply(404)
        path = os.path.join(directory, parts[-1])
        if parts[-1] == "latest.json" and os.path.isdir(directory) and not os.path.exists(path):
            published = json.dumps(build(directory), ensure_ascii=False).encode()
            with open(path, "wb") as f:
                f.write(published)
        if not os.path.isfile(path):
            return self.reply(404)
        self.reply(200, read(directory, parts[-1]), "application/json" if parts[-1] == "latest.json" else "application/octet-stream")

    def do_POST(self):
        if self.path == CANDIDATES:
            return self.register_candidate()
        if self.path.startswith(RELAY):
            return self.relay("POST")
        if self.path.startswith(TRANSFER):
            return self.transfer("POST")
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        with open(os.path.join(FOLDER, "device.json")) as f:
            device = json.load(f)
        if self.headers.get("Authorization") != "Bearer " + device["credential"]:
            return self.reply(401)
        try:
            report = json.loads(body)
        except ValueError:
            return self.reply(400)
        recorded = datetime.datetime.now(datetime.timezone.utc).isoformat()
        if self.path == "/api/v1/agent/installer-operation-outcomes":
            if report.get("actorDeviceId") != device["deviceId"]:
                return self.reply(403)
            key, ack = report["operationId"], {"operationId": report["operationId"]}
        elif self.path == "/api/v1/agent/update-observations":
            key, ack = report["eventId"], {"eventId": report["eventId"], "operationId": report["operationId"]}
        else:
            return self.reply(404)
        os.makedirs(os.path.join(FOLDER, "received"), exist_ok=True)
        with open(os.path.join(FOLDER, "received", self.path.rsplit("/", 1)[1] + "-" + os.path.basename(key) + ".json"), "wb") as f:
            f.write(body)
        ack.update({"schemaVersion": 1, "accepted": True, "actorDeviceId": device["deviceId"],
                    "payloadSha256": sha256(body), "serverRecordedAt": recorded})
        self.reply(200, json.dumps(ack).encode(), "application/json")

    def device(self):
        """The registered device whose bearer credential the request carries, else None."""
        return next((device for device in registered_devices()
                     if self.headers.get("Authorization") == "Bearer " + device["credential"]), None)

    def body(self):
        """The request body, sent with a length or chunked (as PostAsJsonAsync sends it)."""
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", "0")))
        body = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            body += self.rfile.read(size)
            self.rfile.readline()
            if size == 0:
                return body

    def register_candidate(self):
        body = self.body()
        device = self.device()
        if device is None:
            return self.reply(401)
        try:
            request = json.loads(body)
            problem = candidate_problem(request)
        except (ValueError, KeyError, TypeError, AttributeError):
            problem = "candidate-request-invalid"
        if problem:
            return self.reply(422, json.dumps({"reasonCode": problem}).encode(), "application/json")
        os.makedirs(os.path.join(FOLDER, "candidates"), exist_ok=True)
        for name in sorted(n for n in os.listdir(os.path.join(FOLDER, "candidates")) if n.endswith(".json")):
            status = read_candidate(name[:-5])
            # A request id this device already registered (the client lost the answer) gets its own operation back.
            if status["candidateRequestId"] == request["candidateRequestId"] and status["actorDeviceId"] == device["deviceId"]:
                if status["releaseSha256"] != request["releaseSha256"]:
                    return self.reply(409)
                return self.reply(200, candidate_answer(status), "application/json")
        status = {"operationId": "ETCC-" + uuid.uuid4().hex, "status": "registered", "releaseSha256": request["releaseSha256"],
                  "message": None, "commandStatus": None, "outcome": None, "failureCode": None,
                  "candidateRequestId": request["candidateRequestId"], "actorDeviceId": device["deviceId"],
                  "sourceFreezeSha256": request["sourceFreezeSha256"], "release": request["release"],
                  "registeredAt": datetime.datetime.now(datetime.timezone.utc).isoformat()}
        write_candidate(status)
        self.reply(200, candidate_answer(status), "application/json")

    def candidate_status(self):
        device = self.device()
        if device is None:
            return self.reply(401)
        operation = urllib.parse.unquote(self.path[len(CANDIDATES) + 1:])
        status = read_candidate(operation) if re.fullmatch(r"ETCC-[0-9a-f]{32}", operation) else None
        if status is None or status["actorDeviceId"] != device["deviceId"]:
            return self.reply(404)
        self.reply(200, candidate_answer(status), "application/json")


if __name__ == "__main__":
    if sys.argv[2:3] == ["candidate"]:
        sys.exit(set_candidate(sys.argv[3], sys.argv[4]))
    if sys.argv[2:3] == ["relay"]:
        sys.exit(relay_start(sys.argv[3], sys.argv[4:]))
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 443), Central)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(FOLDER, "tls", "server.pem"), os.path.join(FOLDER, "tls", "server.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()

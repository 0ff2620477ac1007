#!/usr/bin/env python3
"""Stand-in for ipatool, the App Store client bundled as tools/ipatool.exe.

Apple's servers can't be reached here, so this keeps the signed-in Apple ID and its download counters
in the stand-ins' state folder ($VOZVRAT_STUB_STATE, by default vozvrat-stubs in the user's data
folder) and serves the free apps of store.json beside it as real IPAs: a zip with
Payload/<Name>.app/Info.plist (binary) and iTunesMetadata.plist. Replies are JSON lines.
"""
import argparse, json, os, plistlib, sys, zipfile

STATE = os.environ.get("VOZVRAT_STUB_STATE") or os.path.join(
    os.environ.get("XDG_DATA_HOME") or os.path.expanduser("~/.local/share"), "vozvrat-stubs")
ACCOUNT = os.path.join(STATE, "account.json")
COUNTERS = os.path.join(STATE, "downloads.json")


def reply(**fields):
    print(json.dumps(fields, ensure_ascii=False), flush=True)


def fail(message):
    print(json.dumps({"error": message, "success": False}), file=sys.stderr)
    sys.exit(1)


def load(path, default):
    if not os.path.exists(path):
        return default
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def save(path, value):
    os.makedirs(STATE, exist_ok=True)
    with open(path, "w", encoding="utf-8") as f:
        json.dump(value, f, ensure_ascii=False)


def login(args):
    email = input("Apple ID e-mail: ").strip()
    password = input("Password: ").strip()
    if not email or not password:
        fail("login failed: an e-mail and a password are required")
    save(ACCOUNT, {"email": email})
    reply(email=email, success=True)


def info(args):
    account = load(ACCOUNT, None) or fail("failed to get account: no Apple ID login in the keychain")
    reply(email=account["email"], success=True)


def revoke(args):
    if os.path.exists(ACCOUNT):
        os.remove(ACCOUNT)
    reply(success=True)


def download(args):
    load(ACCOUNT, None) or fail("failed to get account: no Apple ID login in the keychain; run auth login")
    store = load(os.path.join(os.path.dirname(os.path.realpath(__file__)), "store.json"), {})
    app = store.get(args.app_id) or fail(f"no license was granted for app {args.app_id}: the store does not hold it")
    counters = load(COUNTERS, {})
    counters[args.app_id] = counters.get(args.app_id, 0) + 1
    save(COUNTERS, counters)
    if counters[args.app_id] <= app.get("drops", 0):
        with open(args.output, "wb") as f:
            f.write(b"PK\x03\x04 partial")
        fail("download interrupted: read tcp: connection reset by peer")
    bundle = {"CFBundleIdentifier": app["bundleID"], "CFBundleVersion": app["build"],
              "CFBundleShortVersionString": app["version"], "CFBundleDisplayName": app["name"]}
    metadata = {"itemId": int(args.app_id), "bundleDisplayName": app["name"], "softwareVersionBundleId": app["bundleID"]}
    with zipfile.ZipFile(args.output, "w", zipfile.ZIP_DEFLATED) as ipa:
        ipa.writestr(f"Payload/{app['name']}.app/Info.plist", plistlib.dumps(bundle, fmt=plistlib.FMT_BINARY))
        ipa.writestr("iTunesMetadata.plist", plistlib.dumps(metadata))
    reply(output=args.output, success=True)


parser = argparse.ArgumentParser(prog="ipatool")
parser.add_argument("--non-interactive", action="store_true")
parser.add_argument("--format", default="text")
commands = parser.add_subparsers(dest="command", required=True)
auth = commands.add_parser("auth").add_subparsers(dest="action", required=True)
auth.add_parser("login").set_defaults(run=login)
auth.add_parser("info").set_defaults(run=info)
auth.add_parser("revoke").set_defaults(run=revoke)
get = commands.add_parser("download")
get.add_argument("--app-id", required=True)
get.add_argument("--purchase", action="store_true")
get.add_argument("--output", required=True)
get.set_defaults(run=download)
arguments = parser.parse_args()
arguments.run(arguments)

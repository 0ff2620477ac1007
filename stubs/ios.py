#!/usr/bin/env python3
"""Stand-in for go-ios, bundled as tools/ios.exe, and for the iPhones on the cable.

A connected iPhone is one file in iphones/ of the stand-ins' state folder ($VOZVRAT_STUB_STATE, by
default vozvrat-stubs in the user's data folder), named by its UDID and holding the JSON list of
the apps installed on it (an empty file is an iPhone with no apps). Removing the file unplugs it.
"""
import json, os, plistlib, re, sys, zipfile

STATE = os.environ.get("VOZVRAT_STUB_STATE") or os.path.join(
    os.environ.get("XDG_DATA_HOME") or os.path.expanduser("~/.local/share"), "vozvrat-stubs")
IPHONES = os.path.join(STATE, "iphones")


def fail(message):
    print(json.dumps({"level": "error", "msg": message}), file=sys.stderr)
    sys.exit(1)


def connected():
    return sorted(os.listdir(IPHONES)) if os.path.isdir(IPHONES) else []


def installed(udid):
    if udid not in connected():
        fail(f"device {udid} not found")
    with open(os.path.join(IPHONES, udid), encoding="utf-8") as f:
        return json.loads(f.read() or "[]")


def install(udid, path):
    apps = installed(udid)
    try:
        with zipfile.ZipFile(path) as ipa:
            plist = next(n for n in ipa.namelist() if re.fullmatch(r"Payload/[^/]+\.app/Info\.plist", n))
            info = plistlib.loads(ipa.read(plist))
    except (OSError, zipfile.BadZipFile, StopIteration, plistlib.InvalidFileException):
        fail(f"{path} is not an IPA")
    app = {"CFBundleIdentifier": info["CFBundleIdentifier"], "CFBundleVersion": info["CFBundleVersion"],
           "CFBundleShortVersionString": info.get("CFBundleShortVersionString", ""),
           "CFBundleName": info.get("CFBundleDisplayName") or info.get("CFBundleName", "")}
    apps = [a for a in apps if a["CFBundleIdentifier"] != app["CFBundleIdentifier"]] + [app]
    with open(os.path.join(IPHONES, udid), "w", encoding="utf-8") as f:
        json.dump(apps, f, ensure_ascii=False)
    print(json.dumps({"msg": "installation successful", "bundleID": app["CFBundleIdentifier"]}))


options = dict(a[2:].split("=", 1) for a in sys.argv[1:] if a.startswith("--") and "=" in a)
command = [a for a in sys.argv[1:] if not a.startswith("--")]
if command == ["list"]:
    print(json.dumps({"deviceList": connected()}))
elif command == ["apps"] and "udid" in options:
    print(json.dumps(installed(options["udid"]), ensure_ascii=False))
elif command == ["install"] and "udid" in options and "path" in options:
    install(options["udid"], options["path"])
else:
    fail("usage: ios list | ios --udid=UDID apps | ios --udid=UDID install --path=IPA")

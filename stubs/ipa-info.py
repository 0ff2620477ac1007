#!/usr/bin/env python3
"""Stand-in for ipa-info, bundled as tools/ipa-info.exe: prints an IPA's identity as one JSON object.

bundleID, build, name and version come from Payload/<Name>.app/Info.plist (binary or XML), appStoreID
from iTunesMetadata.plist's itemId, or null when the IPA has none. A file that is not an IPA fails.
"""
import json, plistlib, re, sys, zipfile

try:
    with zipfile.ZipFile(sys.argv[1]) as ipa:
        names = ipa.namelist()
        info = plistlib.loads(ipa.read(next(n for n in names if re.fullmatch(r"Payload/[^/]+\.app/Info\.plist", n))))
        metadata = plistlib.loads(ipa.read("iTunesMetadata.plist")) if "iTunesMetadata.plist" in names else {}
except (IndexError, OSError, zipfile.BadZipFile, StopIteration, plistlib.InvalidFileException):
    print("ipa-info: not an IPA: " + " ".join(sys.argv[1:]))
    sys.exit(1)
print(json.dumps({
    "bundleID": info["CFBundleIdentifier"],
    "build": info["CFBundleVersion"],
    "name": info.get("CFBundleDisplayName") or info.get("CFBundleName", ""),
    "version": info.get("CFBundleShortVersionString", ""),
    "appStoreID": str(metadata["itemId"]) if "itemId" in metadata else None,
}, ensure_ascii=False))

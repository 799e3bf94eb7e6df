#!/usr/bin/env python3
"""Stand-in for the download server's publishing side (the real server is outside this project).

Publishes a folder of game files into a site folder laid out as the launcher expects:
manifest.json (sizes and SHA-256 computed from the files), files/<sha256>, and, when a launcher
build is given, launcher.json; status.json and news.json are copied beside them. Serve the site with
    python3 -m http.server --bind 127.0.0.1 PORT --directory SITE

usage: publish.py GAME_DIR SITE_DIR [--version V] [--exe PATH] [--launcher FILE --launcher-version V]
"""
import argparse, datetime, hashlib, json, os, shutil

here = os.path.dirname(os.path.abspath(__file__))
ap = argparse.ArgumentParser()
ap.add_argument("game"); ap.add_argument("site")
ap.add_argument("--version", default="1.0.0"); ap.add_argument("--exe", default="zalvotia.sh")
ap.add_argument("--notes", default="Stand-in release published from local files.")
ap.add_argument("--launcher"); ap.add_argument("--launcher-version")
a = ap.parse_args()

os.makedirs(os.path.join(a.site, "files"), exist_ok=True)
files = []
for root, _, names in os.walk(a.game):
    for name in sorted(names):
        full = os.path.join(root, name)
        data = open(full, "rb").read()
        sha = hashlib.sha256(data).hexdigest()
        shutil.copyfile(full, os.path.join(a.site, "files", sha))
        files.append({"path": os.path.relpath(full, a.game).replace(os.sep, "/"), "size": len(data), "sha256": sha})
manifest = {"version": a.version, "build": a.version, "date": datetime.date.today().isoformat(), "notes": a.notes,
            "exe": a.exe, "totalSize": sum(f["size"] for f in files), "files": files}
json.dump(manifest, open(os.path.join(a.site, "manifest.json"), "w"), indent=1)
if a.launcher:
    data = open(a.launcher, "rb").read()
    shutil.copyfile(a.launcher, os.path.join(a.site, "ObteVio-new"))
    json.dump({"version": a.launcher_version, "size": len(data), "sha256": hashlib.sha256(data).hexdigest(), "url": "ObteVio-new"},
              open(os.path.join(a.site, "launcher.json"), "w"))
for side in ("status.json", "news.json"):
    shutil.copyfile(os.path.join(here, side), os.path.join(a.site, side))
print(f"published {len(files)} files, {manifest['totalSize']} bytes, version {a.version} into {a.site}")

# Replacement of the team's web service (GARSATO.CoDesign) for local runs and tests.
# Python 3 standard library only. All state is kept in memory, seeded at start from data.json;
# what one call changes is what the next call sees. At start the seed files named by the file
# versions (drawings, references, marks) are copied from data/files/ into the FTP root.
#   /usr/bin/python3 stubs/webservice/server.py --port 18080 --ftp-root DIR
import argparse
import datetime
import json
import os
import re
import shutil
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit, unquote

HERE = os.path.dirname(os.path.abspath(__file__))
DATA_DIR = os.path.join(HERE, "data")
NEWEST = 2147483647          # int.MaxValue from the plug-in: "the newest version"
BAD_CHARS = set('\\/:*?"<>|')
LOCK = threading.RLock()
DB = {}
ROUTES = {}


class Refused(Exception):
    """A refusal; its text goes back as "msg" and the callers show it."""


# ---------------------------------------------------------------- state
def load(path):
    with open(path, encoding="utf-8") as f:
        d = json.load(f)
    DB.clear()
    DB.update(users=d["users"], projects={p["id"]: p for p in d["projects"]},
              wbs={w["id"]: w for w in d["wbs"]}, secs={s["id"]: s for s in d["secfolders"]},
              dirs={x["DirId"]: x for x in d["dirs"]}, files={x["FileId"]: x for x in d["files"]},
              groups=d["menuGroups"], menus=d["menus"], forms={f["FormId"]: f for f in d["forms"]},
              marks=d["markContents"])
    DB["tokens"] = {u["token"]: uid for uid, u in DB["users"].items()}
    DB["next"] = max(list(DB["dirs"]) + list(DB["files"]) + [0]) + 1


def ftp_local(root, ftppath):
    parts = [p for p in ftppath.replace("\\", "/").split("/") if p]
    if not parts or any(p in (".", "..") for p in parts):
        raise ValueError("bad FTP path: " + ftppath)
    return os.path.join(root, *parts)


def seed_ftp(root):
    """Copies every file a seed version names (main file, references, marks) into the FTP root."""
    n = 0
    for f in DB["files"].values():
        for v in f["versions"]:
            paths = [v["FilePath"]] + [r["FtpPath"] for r in v.get("Refs", [])] + \
                    [m["FilePath"] for m in v.get("Marks", [])]
            for p in paths:
                dst = ftp_local(root, p)
                os.makedirs(os.path.dirname(dst), exist_ok=True)
                shutil.copyfile(os.path.join(DATA_DIR, "files", os.path.basename(p)), dst)
                n += 1
    return n


def new_id():
    DB["next"] += 1
    return DB["next"] - 1


def now():
    return datetime.datetime.now().strftime("%Y-%m-%d %H:%M:%S")


def user_name(uid):
    return DB["users"].get(uid, {}).get("name", "")


def is_super(uid):
    return bool(DB["users"].get(uid, {}).get("superManager"))


def is_pm(uid, pid):
    return uid in DB["projects"].get(pid, {}).get("managers", [])


# ---------------------------------------------------------------- lookups and paths
def arg(ctx, key, default=None):
    v = ctx["form"].get(key.lower())
    if v is None or v == "":
        if default is None:
            raise Refused("缺少参数 " + key)
        return default
    return v


def int_arg(ctx, key, default=None):
    v = arg(ctx, key, None if default is None else str(default))
    try:
        return int(v)
    except ValueError:
        raise Refused("参数 %s 不是整数：%s" % (key, v))


def get_wbs(wid):
    w = DB["wbs"].get(wid)
    if w is None:
        raise Refused("WBS节点不存在：%s" % wid)
    return w


def get_dir(did):
    d = DB["dirs"].get(did)
    if d is None:
        raise Refused("目录不存在：%s" % did)
    return d


def get_file(fid):
    f = DB["files"].get(fid)
    if f is None:
        raise Refused("文件不存在：%s" % fid)
    return f


def wbs_chain(wid):
    chain = []
    while wid:
        w = get_wbs(wid)
        chain.insert(0, w)
        wid = w.get("parent")
    return chain


def dir_chain(did):
    chain = []
    while did:
        d = get_dir(did)
        chain.insert(0, d)
        did = d["ParentId"]
    return chain


def dir_sec(d):
    return DB["secs"][d["SecFolder"]]


def dir_wbs(d):
    return DB["wbs"][dir_sec(d)["wbs"]]


def node_path(pathtype, wid, sec=None, did=None):
    """Windows-style relative path: names when pathtype is 0, ids otherwise."""
    by_name = pathtype == 0
    chain = wbs_chain(wid)
    p = DB["projects"][chain[0]["project"]]
    parts = [p["name"] if by_name else p["id"]]
    parts += [w["name"] if by_name else w["id"] for w in chain]
    if sec:
        parts.append(sec["name"] if by_name else str(sec["n"]))
    if did:
        parts += [d["DirName"] if by_name else str(d["DirId"]) for d in dir_chain(did)]
    return "\\" + "\\".join(parts)


def dir_path(d, pathtype):
    return node_path(pathtype, dir_wbs(d)["id"], dir_sec(d), d["DirId"])


def resolve_wbs(key):
    """A wbs id, a special folder id "<wbsid>_<n>" or a dir id, to its wbs node."""
    if key in DB["wbs"]:
        return DB["wbs"][key]
    if key in DB["secs"]:
        return DB["wbs"][DB["secs"][key]["wbs"]]
    if key.isdigit() and int(key) in DB["dirs"]:
        return dir_wbs(DB["dirs"][int(key)])
    raise Refused("WBS节点不存在：%s" % key)


def check_name(name):
    name = (name or "").strip()
    if not name or name in (".", "..") or any(c in BAD_CHARS for c in name):
        raise Refused("名称无效：%s" % name)
    return name


def name_taken(parent_dir, name, sec_id=None, skip=None):
    low = name.lower()
    for d in DB["dirs"].values():
        if d["ParentId"] == parent_dir and (parent_dir or d["SecFolder"] == sec_id) and \
                d["DirName"].lower() == low and d["DirId"] != skip:
            return True
    return bool(parent_dir) and any(f["DirId"] == parent_dir and f["FileName"].lower() == low and f["FileId"] != skip
                                    for f in DB["files"].values())


def sorted_versions(f):
    return sorted(f["versions"], key=lambda v: (v["Year"], v["Version"]), reverse=True)


def file_project(f):
    return dir_wbs(DB["dirs"][f["DirId"]])["project"]


def may_manage_file(uid, f):
    vs = sorted_versions(f)
    owners = {f["CreateUser"]} | ({vs[0]["CommitUser"]} if vs else set())
    return uid in owners or is_pm(uid, file_project(f)) or is_super(uid)


def may_manage_dir(uid, d):
    return d["CreateUser"] == uid or is_pm(uid, dir_wbs(d)["project"]) or is_super(uid)


def file_json(f, v):
    ext = os.path.splitext(f["FileName"])[1]
    return {"FileId": f["FileId"], "FileName": f["FileName"], "FileType": ext, "Guid": v["GuidName"] if v else "",
            "CreateUser": f["CreateUser"], "CreateUserName": user_name(f["CreateUser"]),
            "CreateTime": f["CreateTime"], "DirId": f["DirId"], "TypeId": DB["dirs"][f["DirId"]]["TypeId"],
            "State": "checkout" if f.get("CheckoutUser") else "", "CheckoutUser": f.get("CheckoutUser") or ""}


def version_json(v):
    return {"Year": v["Year"], "Version": v["Version"], "CommitUser": v["CommitUser"],
            "CommitUserName": user_name(v["CommitUser"]), "CommitTime": v["CommitTime"], "Content": v["Content"],
            "FilePath": v["FilePath"], "GuidName": v["GuidName"]}


def file_info_reply(f, v, pathtype):
    r = {"state": "1", "file": file_json(f, v), "detail": version_json(v),
         "path": dir_path(DB["dirs"][f["DirId"]], pathtype)}
    if v.get("Refs"):
        r["refs"] = [dict(x) for x in v["Refs"]]
    return r


def find_version(f, year, number):
    for v in f["versions"]:
        if v["Year"] == year and v["Version"] == number:
            return v
    raise Refused("版本不存在：%s年 第%s版" % (year, number))


def parse_files(ctx):
    try:
        files = json.loads(arg(ctx, "files"))
    except ValueError:
        raise Refused("files 不是有效的 JSON")
    if not isinstance(files, dict) or not files:
        raise Refused("没有要上传的文件")
    out = []
    for key, e in files.items():
        if not isinstance(e, dict):
            raise Refused("文件数据无效：%s" % key)
        out.append({k.lower(): val for k, val in e.items()})
    return out


def make_version(e, uid, pid, wid, year, number, content):
    base = "/%s/%s/%s/" % (pid, wid, uid)
    guid = e.get("guidname") or os.path.basename(e.get("ftppath") or "")
    if not guid:
        raise Refused("缺少 guidname")
    refs = []
    for r in e.get("filerefs") or []:
        r = {k.lower(): val for k, val in r.items()}
        refs.append({"RefName": r.get("refname") or r.get("filename"), "FileName": r.get("filename"),
                     "FtpPath": r.get("ftppath") or base + r.get("filename", "")})
    return {"Year": year, "Version": number, "CommitUser": uid, "CommitTime": now(), "Content": content,
            "FilePath": e.get("ftppath") or base + guid, "GuidName": guid, "FileSize": e.get("filesize") or 0,
            "Refs": refs, "Marks": []}


# ---------------------------------------------------------------- routes
def route(path, text=False):
    def reg(fn):
        ROUTES[path.lower()] = (fn, text)
        return fn
    return reg


@route("/Menu/Data")
def menu_data(ctx):
    return {"state": "1", "groups": DB["groups"], "menus": DB["menus"]}


@route("/Project/GetWbsParas")
def wbs_paras(ctx):
    chain = wbs_chain(resolve_wbs(arg(ctx, "wbsid"))["id"])
    kinds = {w["kind"]: w["wnid"] for w in chain}
    return {"state": "1", "PrjWNID": kinds.get("phase", ""), "SPrjWNID": kinds.get("subproject", ""),
            "SpeWNID": kinds.get("specialty", ""), "ProjectId": chain[0]["project"]}


@route("/Project/GetProjectName", text=True)
def project_name(ctx):
    p = DB["projects"].get(ctx["form"].get("projectid", ""))
    return p["name"] if p else ""


@route("/Project/GetWbsnodePath")
def wbsnode_path(ctx):
    wid = get_wbs(arg(ctx, "wbsid"))["id"]
    return {"state": "1", "path": node_path(int_arg(ctx, "pathType", 0), wid)}


@route("/Project/GetDirPath")
def get_dir_path(ctx):
    return {"state": "1", "path": dir_path(get_dir(int_arg(ctx, "dirId")), int_arg(ctx, "pathType", 0))}


@route("/Project/GetSecFolderPath")
def secfolder_path(ctx):
    wid = get_wbs(arg(ctx, "wbsid"))["id"]
    sec = DB["secs"].get("%s_%d" % (wid, int_arg(ctx, "secfolderid")))
    if sec is None:
        raise Refused("专用目录不存在")
    return {"state": "1", "path": node_path(int_arg(ctx, "pathType", 0), wid, sec)}


@route("/Project/DirDelete")
def dir_delete(ctx):
    d = get_dir(int_arg(ctx, "dirId"))
    if not may_manage_dir(ctx["user"], d):
        raise Refused("没有删除该目录的权限")
    if any(x["ParentId"] == d["DirId"] for x in DB["dirs"].values()) or \
            any(f["DirId"] == d["DirId"] for f in DB["files"].values()):
        raise Refused("目录不为空，不能删除")
    del DB["dirs"][d["DirId"]]
    return {"state": "1", "parent": parent_node(d)}


def parent_node(d):
    return {"id": d["ParentId"], "nodetype": 3} if d["ParentId"] else {"id": d["SecFolder"], "nodetype": 6}


def dir_key(d):
    """A dir's place among its siblings: its id until a sort gives it another."""
    return d.get("ShowIndex", d["DirId"])


def sec_dirs(sec_id, parent=0):
    """The dirs of a special folder in tree order: each dir, then its sub-dirs, siblings in their sort order."""
    out = []
    for d in sorted((x for x in DB["dirs"].values() if x["SecFolder"] == sec_id and x["ParentId"] == parent), key=dir_key):
        out += [d] + sec_dirs(sec_id, d["DirId"])
    return out


@route("/Project/GetDirList")
def dir_list(ctx):
    sec = dir_sec(get_dir(int_arg(ctx, "dirId")))
    return {"state": "1", "secfolder": {"id": sec["id"], "name": sec["name"]},
            "dirs": [{"DirId": d["DirId"], "DirName": d["DirName"], "ParentId": d["ParentId"]} for d in sec_dirs(sec["id"])]}


@route("/Project/DirSort")
def dir_sort(ctx):
    d = get_dir(int_arg(ctx, "dirId"))
    if not may_manage_dir(ctx["user"], d):
        raise Refused("没有排序该目录的权限")
    subs = [x for x in DB["dirs"].values() if x["ParentId"] == d["DirId"]]
    try:
        order = [DB["dirs"][int(i)] for i in arg(ctx, "ids", "").split(",")]
    except (KeyError, ValueError):
        order = []
    if sorted(x["DirId"] for x in order) != sorted(x["DirId"] for x in subs):
        raise Refused("子目录已变动，请刷新后再排序")
    for key, x in zip(sorted(map(dir_key, subs)), order):
        x["ShowIndex"] = key
    return {"state": "1"}


@route("/Project/DirMove")
def dir_move(ctx):
    d, target = get_dir(int_arg(ctx, "dirId")), int_arg(ctx, "parentId")
    if not may_manage_dir(ctx["user"], d):
        raise Refused("没有移动该目录的权限")
    if target and (get_dir(target)["SecFolder"] != d["SecFolder"] or d in dir_chain(target)):
        raise Refused("不能移动到该目录")
    if name_taken(target, d["DirName"], d["SecFolder"], skip=d["DirId"]):
        raise Refused("名称已存在：%s" % d["DirName"])
    old = parent_node(d)
    d["ParentId"] = target
    return {"state": "1", "parent": old, "target": parent_node(d)}


@route("/Project/DirRename")
def dir_rename(ctx):
    d, name = get_dir(int_arg(ctx, "id")), check_name(arg(ctx, "dirname"))
    if not may_manage_dir(ctx["user"], d):
        raise Refused("没有重命名该目录的权限")
    if name_taken(d["ParentId"], name, d["SecFolder"], skip=d["DirId"]):
        raise Refused("名称已存在：%s" % name)
    d["DirName"] = name
    return {"state": "1", "parent": parent_node(d)}


@route("/Project/IsManager")
def is_manager(ctx):
    pid = arg(ctx, "projectId")
    if pid not in DB["projects"]:
        raise Refused("项目不存在：%s" % pid)
    uid = arg(ctx, "userId", ctx["user"])
    return {"state": "1", "isSuperManager": is_super(uid), "isProjectManager": is_pm(uid, pid)}


@route("/Project/GetDirInfo")
def dir_info(ctx):
    d = get_dir(int_arg(ctx, "dirId"))
    w = dir_wbs(d)
    return {"state": "1", "dir": {"DirId": d["DirId"], "DirName": d["DirName"], "ProjectId": w["project"],
                                  "WbsId": w["id"], "CreateUser": d["CreateUser"], "TypeId": d["TypeId"],
                                  "ParentId": d["ParentId"], "SecFolderId": d["SecFolder"]}}


@route("/Project/createDir")
def create_dir(ctx):
    nodetype, node, uid = int_arg(ctx, "nodetype"), arg(ctx, "id"), ctx["user"]
    name = check_name(arg(ctx, "dirname"))
    if nodetype == 6:
        sec = DB["secs"].get(node)
        if sec is None:
            raise Refused("专用目录不存在：%s" % node)
        parent, typeid = 0, sec["typeid"]
    elif nodetype == 3:
        pd = get_dir(int_arg(ctx, "parentid", node))
        if not may_manage_dir(uid, pd):
            raise Refused("没有在该目录下添加目录的权限")
        sec, parent, typeid = dir_sec(pd), pd["DirId"], pd["TypeId"]
    else:
        raise Refused("该节点下不能添加目录")
    if name_taken(parent, name, sec["id"]):
        raise Refused("名称已存在：%s" % name)
    did = new_id()
    DB["dirs"][did] = {"DirId": did, "DirName": name, "SecFolder": sec["id"], "ParentId": parent,
                       "CreateUser": uid, "TypeId": typeid, "CreateTime": now()}
    return {"state": "1", "msg": "添加成功", "dirId": did}


@route("/Api/GetFormInfo")
def form_info(ctx):
    f = DB["forms"].get(int_arg(ctx, "formId"))
    if f is None:
        raise Refused("表单不存在")
    # The form's address comes filled for the signed-in user, on this service's own host.
    fill = {"FlowServer2": ctx["host"], "UserCode": ctx["user"], "SessionKey": ctx["token"], "id": str(f["FormId"])}
    return {"state": "1", "form": dict(f, Url=re.sub(r"\{\$(.*?)\$\}", lambda m: fill.get(m.group(1), ""), f["Url"]))}


@route("/file/GetFileVersions")
def file_versions(ctx):
    f = get_file(int_arg(ctx, "fileId"))
    return {"state": "1", "versions": [version_json(v) for v in sorted_versions(f)]}


@route("/file/UploadFiles")
def upload_files(ctx):
    d, uid = get_dir(int_arg(ctx, "dirId")), ctx["user"]
    w = dir_wbs(d)
    entries, names = parse_files(ctx), set()
    for e in entries:
        name = check_name(e.get("filename"))
        if name.lower() in names or name_taken(d["DirId"], name):
            raise Refused("文件已存在：%s" % name)
        names.add(name.lower())
    year, made = datetime.date.today().year, []
    versions = [make_version(e, uid, w["project"], w["id"], year, 1, "") for e in entries]
    for e, v in zip(entries, versions):
        fid = new_id()
        DB["files"][fid] = {"FileId": fid, "FileName": e["filename"].strip(), "DirId": d["DirId"],
                            "CreateUser": uid, "CreateTime": v["CommitTime"], "CheckoutUser": None, "versions": [v]}
        made.append({"FileId": fid, "FileName": e["filename"].strip()})
    return {"state": "1", "files": made}


@route("/file/GetMarkContent")
def mark_content(ctx):
    return list(DB["marks"])


@route("/file/FileCheckout")
def checkout(ctx):
    f, uid = get_file(int_arg(ctx, "fileid")), ctx["user"]
    if f.get("CheckoutUser"):
        raise Refused("该文件已被%s签出" % user_name(f["CheckoutUser"]))
    if not may_manage_file(uid, f):
        raise Refused("没有签出该文件的权限")
    f["CheckoutUser"], f["CheckoutTime"] = uid, now()
    d = DB["dirs"][f["DirId"]]
    w = dir_wbs(d)
    return {"state": "1", "localpath": dir_path(d, int_arg(ctx, "pathtype", 0)) + "\\" + f["FileName"],
            "projectId": w["project"], "wbsId": w["id"]}


@route("/file/FileCheckcancel")
def checkcancel(ctx):
    f = get_file(int_arg(ctx, "fileid"))
    if f.get("CheckoutUser") != ctx["user"]:
        raise Refused("该文件没有被您签出")
    f["CheckoutUser"] = None
    return {"state": "1"}


@route("/file/FileCheckin")
def checkin(ctx):
    f, uid = get_file(int_arg(ctx, "fileid")), ctx["user"]
    if f.get("CheckoutUser") != uid:
        raise Refused("该文件没有被您签出，不能发布版本")
    entries = parse_files(ctx)
    if len(entries) != 1:
        raise Refused("发布版本只能提交一个文件")
    year = datetime.date.today().year
    number = max([v["Version"] for v in f["versions"] if v["Year"] == year] + [0]) + 1
    w = dir_wbs(DB["dirs"][f["DirId"]])
    v = make_version(entries[0], uid, w["project"], w["id"], year, number, ctx["form"].get("commitcontent", ""))
    f["versions"].append(v)
    f["CheckoutUser"] = None
    return {"state": "1", "version": version_json(v)}


@route("/file/FileMarkSave")
def mark_save(ctx):
    f = get_file(int_arg(ctx, "fileId"))
    v = find_version(f, int_arg(ctx, "year"), int_arg(ctx, "fileVersion"))
    v.setdefault("Marks", []).append({"MarkUser": ctx["user"], "MarkTime": now(), "FilePath": arg(ctx, "ftppath"),
                                      "GuidName": arg(ctx, "guidname"), "Content": ctx["form"].get("content", "")})
    return {"state": "1"}


@route("/file/GetFileMarks")
def file_marks(ctx):
    f = get_file(int_arg(ctx, "fileId"))
    v = find_version(f, int_arg(ctx, "year"), int_arg(ctx, "fileVersion"))
    return {"state": "1", "marks": [dict(m, MarkUserName=user_name(m["MarkUser"])) for m in v.get("Marks", [])]}


@route("/file/GetSecFolderFiles")
def secfolder_files(ctx):
    wid = get_wbs(arg(ctx, "wbsId"))["id"]
    sec_id = "%s_%d" % (wid, int_arg(ctx, "secfolderid", 2))
    if sec_id not in DB["secs"]:
        raise Refused("专用目录不存在")
    pathtype, out = int_arg(ctx, "pathtype", 0), []
    for f in sorted(DB["files"].values(), key=lambda x: x["FileId"]):
        d = DB["dirs"][f["DirId"]]
        vs = sorted_versions(f)
        if d["SecFolder"] == sec_id and vs:
            out.append({"FileId": f["FileId"], "FileName": f["FileName"], "GuidName": vs[0]["GuidName"],
                        "FtpPath": vs[0]["FilePath"], "Path": dir_path(d, pathtype),
                        "Year": vs[0]["Year"], "Version": vs[0]["Version"]})
    return {"state": "1", "files": out}


@route("/file/GetFileMainInfo")
def file_main_info(ctx):
    f = get_file(int_arg(ctx, "fileId"))
    w = dir_wbs(DB["dirs"][f["DirId"]])
    vs = sorted_versions(f)
    return {"state": "1", "projectId": w["project"], "wbsId": w["id"], "file": file_json(f, vs[0] if vs else None)}


@route("/file/FileDelete")
def file_delete(ctx):
    f = get_file(int_arg(ctx, "fileid"))
    if f.get("CheckoutUser"):
        raise Refused("该文件已被签出，不能删除")
    if not may_manage_file(ctx["user"], f):
        raise Refused("没有删除该文件的权限")
    del DB["files"][f["FileId"]]
    return {"state": "1"}


@route("/file/FileInfo")
def file_info(ctx):
    f = get_file(int_arg(ctx, "fileid"))
    number, vs = int_arg(ctx, "fileversion", NEWEST), sorted_versions(f)
    v = vs[0] if vs and number == NEWEST else next((x for x in vs if x["Version"] == number), None)
    if v is None:
        raise Refused("版本不存在：第%s版" % number)
    return file_info_reply(f, v, int_arg(ctx, "pathtype", 0))


@route("/File/FileVersionInfo")
def file_version_info(ctx):
    f = get_file(int_arg(ctx, "fileid"))
    v = find_version(f, int_arg(ctx, "fileyear"), int_arg(ctx, "version"))
    return file_info_reply(f, v, int_arg(ctx, "pathType", 0))


@route("/file/Rename")
def file_rename(ctx):
    f = get_file(int_arg(ctx, "fileId"))
    name = check_name(arg(ctx, "filename"))
    if f.get("CheckoutUser"):
        raise Refused("该文件已被签出，不能重命名")
    if not may_manage_file(ctx["user"], f):
        raise Refused("没有重命名该文件的权限")
    if name_taken(f["DirId"], name, skip=f["FileId"]):
        raise Refused("名称已存在：%s" % name)
    f["FileName"] = name
    return {"state": "1"}


# ---------------------------------------------------------------- HTTP
class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, code, body, ctype):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def send_json(self, obj, code=200):
        self.send(code, json.dumps(obj, ensure_ascii=False).encode("utf-8"), "application/json; charset=utf-8")

    def do_GET(self):
        url = urlsplit(self.path)
        parts = [unquote(p) for p in url.path.split("/") if p]
        if len(parts) == 3 and [p.lower() for p in parts[:2]] == ["user", "getuserdwg"]:
            uid = parts[2]
            sign = os.path.join(DATA_DIR, "sign", uid + ".dwg")
            if uid in DB["users"] and os.path.isfile(sign):
                with open(sign, "rb") as f:
                    return self.send(200, f.read(), "application/octet-stream")
            return self.send_json({"state": "0", "msg": "用户不存在：%s" % uid}, 404)
        self.dispatch(url.path, url.query)

    def do_POST(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            raw = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                raw += self.rfile.read(size)
                self.rfile.readline()
                if size == 0:
                    break
        else:
            raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = raw.decode("utf-8", "replace")
        url = urlsplit(self.path)
        self.dispatch(url.path, url.query + "&" + body)

    def dispatch(self, path, query):
        entry = ROUTES.get(path.rstrip("/").lower())
        if entry is None:
            return self.send_json({"state": "0", "msg": "接口不存在：%s" % path}, 404)
        fn, text = entry
        form = {k.lower(): v[0] for k, v in parse_qs(query, keep_blank_values=True).items()}
        token = self.headers.get("token") or form.get("token", "")
        with LOCK:
            user = DB["tokens"].get(token)
            try:
                if user is None:
                    raise Refused("未登录或登录已过期")
                result = fn({"form": form, "user": user, "token": token, "host": self.headers.get("Host", "")})
            except Refused as e:
                result = "" if text else {"state": "0", "msg": str(e)}
            except Exception as e:  # a bug or a malformed request: still answer in the callers' shape
                self.log_error("error in %s: %r", path, e)
                result = "" if text else {"state": "0", "msg": "服务错误：%s" % e}
        if text:
            self.send(200, result.encode("utf-8"), "text/plain; charset=utf-8")
        else:
            self.send_json(result)


def main():
    ap = argparse.ArgumentParser(description="Replacement of the CoDesign web service for local runs.")
    ap.add_argument("--port", type=int, default=18080)
    ap.add_argument("--ftp-root", help="FTP root folder; the seed files are copied into it")
    ap.add_argument("--data", default=os.path.join(HERE, "data.json"), help="seed data (JSON)")
    a = ap.parse_args()
    load(a.data)
    if a.ftp_root:
        print("copied %d seed files into %s" % (seed_ftp(a.ftp_root), a.ftp_root), flush=True)
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.daemon_threads = True
    print("web service listening on http://127.0.0.1:%d" % a.port, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    server.server_close()


if __name__ == "__main__":
    sys.exit(main())

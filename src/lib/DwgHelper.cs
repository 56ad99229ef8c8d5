/*
 * Moves drawings between AutoCAD, an FTP file store and an HTTP service for review markups and
 * signatures. Markups on the remark layer of the active drawing are cloned into a new drawing,
 * saved, uploaded and committed. OpenDwgRemark saves a local mark record and clones every
 * downloaded mark drawing back into a freshly opened drawing. DwgAutoSign fills placeholder texts
 * on a signature layer of a side database with blocks built from each user's signature drawing;
 * downloadUserSign fetches that drawing and insertDwgFile places the blocks. DwgHandSign lets a
 * user place, undo and clear such blocks through a form's events, DwgSignCheck reports missing
 * placeholders, and GetDwgRef copies a drawing's external references for upload; most methods
 * share the temp folder and layer names taken from config.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using RestSharp;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using GARSATO.Lib;
using GARSATO.CoDesign.forms;

namespace GARSATO.CoDesign.lib
{
    /// <summary>
    /// All members are static and the class keeps no fields, so state passes between methods only
    /// through files on disk, the local mark record and the open AutoCAD documents.
    /// </summary>
    public class DwgHelper
    {
        /// <summary>
        /// 保存本地更新到服务端
        /// </summary>
        internal static void SaveRemark()
        {
            // Works on the active document, whose file name is the key for the local mark record;
            // without a record the method writes a message and stops before any transaction or
            // selection.
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Editor ed = null;
            if (doc != null) ed = doc.Editor;
            Database db = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            string currentFilename = db.Filename;

            // The record supplies the project and work-package ids for the upload path and the
            // file id, year and version for the commit; OpenDwgRemark is the method here that
            // saves such a record.
            FileMarkRecord mr = FileHelper.GetFileMarkRecord(currentFilename);
            if (mr == null)
            {
                ed.WriteMessage("该文件没有进入批阅状态，无法保存。\r\n");
                return;
            }

            string pid = mr.ProjectId;
            string wbs = mr.WbsId;
            string userid = UserHelper.GetUserId();

            // content is never filled in, so MarkCommit always receives an empty string for it.
            string content = "";

            // This transaction is used only to open the selected entities for read; the new
            // document below gets its own transaction.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The filter is on layer name only, so every entity type on the remark layer is
                // selected; if nothing matches, the status is not OK and no drawing is created or
                // uploaded.
                TypedValue[] filterList = new TypedValue[1] { new TypedValue((int)DxfCode.LayerName, config.RemarkLayerName) };
                SelectionFilter filter = new SelectionFilter(filterList);
                PromptSelectionResult psr = ed.SelectAll(filter);
                if (psr.Status == PromptStatus.OK)
                {
                    ObjectIdCollection acObjId2 = new ObjectIdCollection(psr.Value.GetObjectIds().Reverse().ToArray());
           
                    // Each id is opened for read inside the transaction and collected into entids,
                    // which is what gets cloned; the opened entity itself is not used further.
                    ObjectIdCollection entids = new ObjectIdCollection();
                    foreach (ObjectId acObjIdTemp in acObjId2)
                    {
                        Entity acEntTemp = tr.GetObject(acObjIdTemp, OpenMode.ForRead) as Entity;
                        entids.Add(acObjIdTemp);
                    }
                    //新建文件，避免克隆图元是选择保存的文件
                    string path = Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("LOCALROOTPREFIX") as string;
                    // The new drawing starts from the acad.dwt template under the user's local
                    // root folder, so the exported file holds the template content plus the cloned
                    // markups.
                    string tempFileName = path + "Template\\acad.dwt";
            
                    // DocumentManager.Add opens a second document; it is locked below because its
                    // database is written from code running outside that document's own command
                    // context.
                    Document oDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.Add(tempFileName);
                    Database tDb = oDoc.Database;

                    using (DocumentLock dl = oDoc.LockDocument())
                    {
                        Database destDb = oDoc.Database;
                        using (Transaction tr2 = tDb.TransactionManager.StartTransaction())
                        {
                            if (entids.Count > 0)
                            {
                                //copt
                                IdMapping id = new IdMapping();
                                // WblockCloneObjects copies the entities together with the records
                                // they depend on, such as layers and blocks; Ignore keeps any
                                // same-named record already in the template, so clones take the
                                // template's definition.
                                db.WblockCloneObjects(entids, destDb.CurrentSpaceId, id, DuplicateRecordCloning.Ignore, false);
                            }

                            tr2.Commit();

                        }
                    }

                    //save

                    string temp = Path.GetTempPath() + config.TempFolderName + "\\";
                    if (!Directory.Exists(temp))
                    {
                        Directory.CreateDirectory(temp);
                    }

                    // One fresh GUID names both the local file and the remote file, so each save
                    // uploads a new file instead of replacing an earlier one, and the same name
                    // goes to MarkCommit.
                    string guidname = Guid.NewGuid().ToString() + ".dwg";

                    // The drawing is written to disk before CloseAndDiscard drops the document
                    // without a prompt, so nothing is lost by discarding it.
                    oDoc.Database.SaveAs(temp + guidname, DwgVersion.AC1027);

                    oDoc.CloseAndDiscard();

                    //upload

                    FtpHelper ftp = new FtpHelper();

                    // Example: project p1, work package w2 and user u3 give /p1/w2/u3/<guid>.dwg.
                    string ftppath = @"/" + pid + "/" + wbs + "/" + UserHelper.GetUserId() + "/" + guidname;

                    // The mark is committed to the server only after the upload completes. The
                    // reviewed document is then closed without saving, since its markups already
                    // live in the uploaded file; a refused commit is shown and the document stays.
                    ftp.Upload(ftppath, temp + guidname, () =>
                    {
                        string msg = "";
                        FileHelper.MarkCommit(mr.FileId, mr.FileYear, mr.FileVersion, guidname, ftppath, currentFilename, content, out msg);
                        if (msg != "")
                        {
                            ed.WriteMessage(msg + "\r\n");
                            return;
                        }

                        ed.WriteMessage("批阅保存成功\r\n");

                        doc.CloseAndDiscard();
                    });
                }
            }
        }

        //
        // 下载用户签名图片
        public static string downloadUserSign(string userid)
        {
            // The file is named after the user id and kept in a temp folder beside the running
            // assembly, so each user's signature drawing has one fixed local path that every call
            // replaces.
            string name = userid + ".dwg";
            string path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\temp\\";
            string localname = path + name;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // The URL is the configured service host plus /User/GetUserDwg/ and the user id; for
            // example, user 42 gives <host>/User/GetUserDwg/42.
            byte[] bytes = GetUserDwgBytes(config.Instance().ServiceHost+"/User/GetUserDwg/" + userid);

            FileInfo info = new FileInfo(localname);
            // The old file is removed even when the download failed, so a stale signature is never
            // read in place of a missing one.
            if (info.Exists)
            {
                info.Delete();
            }

            // A failed download leaves no file, so reading the signature fails as for any
            // unreadable drawing.
            if (bytes != null)
            {
                using (FileStream stream = info.Create())
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }
            }
            // The path is returned whether or not a file was written; callers find out only when
            // ReadDwgFile fails on it.
            return localname;
        }

        public static byte[] GetUserDwgBytes(string url)
        {
            // A new client is built for every call and sends a plain GET with no extra headers or
            // parameters; the whole response body is returned as bytes.
            var client = new RestClient(url);
            var request = new RestRequest();
            var response = client.Get(request);
            // null when the request failed or the server answered an error page.
            return response.IsSuccessful ? response.RawBytes : null;
        }


        // 
        // 电子签名
        internal static string DwgAutoSign(string filename, Dictionary<string, string> dict, Dictionary<string, string> signParas)
        {
            // dict carries the instructions: SignLayerName optionally overrides the configured
            // layer, SignSpecial lists joint signers and SignRoleUser lists single signers. The
            // method returns an empty string on success or a message, and writes its result as
            // <filename>.sign without saving over the input.
            string signLayerName = "";
            if (dict.ContainsKey("SignLayerName"))
            {
                signLayerName = dict["SignLayerName"];
            }
            else
            {
                signLayerName = config.SignLayerName;
            }

            string msg = "";
            // A side database with no document; disposing it at the end of the using also releases
            // the file opened below.
            using (Database db = new Database(false, true))
            {
                // The active document stays locked for the whole edit; a read failure returns the
                // exception message and nothing is written.
                using (Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.LockDocument())
                {

                    try
                    {
                        // NoShare keeps other processes from opening the drawing while it is read
                        // and edited here.
                        db.ReadDwgFile(filename, FileOpenMode.OpenForReadAndWriteNoShare, true, null);
                    }
                    catch (System.Exception ex)
                    {
                        msg = ex.Message;
                        return msg;
                    }

                    // Any return inside this transaction disposes it uncommitted, so every change
                    // made so far is rolled back and no .sign file is saved.
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // Read into a list at once, so the open-close transaction that scans the
                        // layer has closed every text before the passes below open them for write.
                        var textEntities = GetTextEntitiesOnLayer(db, signLayerName).ToList();

                        /// 电子会签
                        if (dict.ContainsKey("SignSpecial"))
                        {
                            // huiqiandict maps each role to its distinct users. Example:
                            // "A@u1#A@u2#A@u1#B@u3" gives A -> [u1, u2] and B -> [u3]; empty items
                            // between '#' are skipped, and an item without '@' throws on kv[1].
                            Dictionary<string, List<string>> huiqiandict = new Dictionary<string, List<string>>();
                            var huiqian = dict["SignSpecial"];
                            if (!string.IsNullOrEmpty(huiqian))
                            {
                                var m = huiqian.Split('#');
                                foreach (var item in m)
                                {
                                    if (string.IsNullOrEmpty(item)) continue;
                                    var kv = item.Split('@');
                                    if (huiqiandict.ContainsKey(kv[0]))
                                    {
                                        if (!huiqiandict[kv[0]].Contains(kv[1]))
                                        {
                                            huiqiandict[kv[0]].Add(kv[1]);
                                        }
                                    }
                                    else
                                    {
                                        huiqiandict.Add(kv[0], new List<string>());
                                        huiqiandict[kv[0]].Add(kv[1]);
                                    }
                                }
                            }
                            
                            //匹配，然后插入图片，记录objid为下一次使用
                            if (huiqiandict.Count > 0)
                            {
                                // There is one slot per role, indexed like roleList: the i-th role
                                // signs at the text holding {Sigu<i+1>}, and slots that stay
                                // ObjectId.Null are skipped later.
                                var objids = new ObjectId[huiqiandict.Count];

                                List<string> roleList = new List<string>();
                                foreach (var item in huiqiandict.Keys)
                                {
                                    roleList.Add(item);
                                }

                                // Each text is tested against three numbered forms in turn,
                                // counting from 1: {DispN} becomes the N-th role name, {DateN}
                                // becomes today's date as yyyy-MM-dd, and {SiguN} marks the N-th
                                // role's signing spot. Example with roles [A, B]: {Disp2} becomes
                                // B, and {Sigu1} stores its id in objids[0].
                                foreach (var id in textEntities)
                                {
                                    var entity = tr.GetObject(id, OpenMode.ForWrite) as DBText;
                                    Regex rx = new Regex(@"{Disp(?<index>\d+?)}");
                                    var match = rx.Match(entity.TextString);
                                    if (match != null)
                                    {
                                        try
                                        {
                                            // When the text does not match, the index group is
                                            // empty and Convert.ToInt32 throws; the empty catch
                                            // then drops through to the next form. A number beyond
                                            // roleList's count throws the same way.
                                            var index = Convert.ToInt32(match.Groups["index"].Value) - 1;
                                            entity.TextString = roleList[index];
                                            continue;
                                        }
                                        catch { }
                                    }
                                    Regex rx1 = new Regex(@"{Date(?<index>\d+?)}");
                                    match = rx1.Match(entity.TextString);
                                    if (match != null)
                                    {
                                        try
                                        {
                                            var index = Convert.ToInt32(match.Groups["index"].Value) - 1;
                                            // The number N is parsed but not used, so every
                                            // {DateN} text gets the same date.
                                            entity.TextString = DateTime.Now.ToString("yyyy-MM-dd");
                                            continue;
                                        }
                                        catch { }
                                    }

                                    Regex rx2 = new Regex(@"{Sigu(?<index>\d+?)}");
                                    match = rx2.Match(entity.TextString);
                                    if (match != null)
                                    {
                                        try
                                        {
                                            var index = Convert.ToInt32(match.Groups["index"].Value) - 1;
                                            // Only the id is recorded here, and the text keeps its
                                            // placeholder until the loop below signs it. If
                                            // {SiguN} appears twice, the text visited last wins.
                                            objids[index] = entity.Id;
                                        }
                                        catch { }
                                    }

                                }

                                for (int i = 0; i < objids.Length; i++)
                                {
                                    // A role with no "{Sigu<i+1>}" placeholder in the drawing has no
                                    // slot to sign.
                                    if (objids[i].IsNull) continue;
                                    var entity = tr.GetObject(objids[i], OpenMode.ForWrite) as DBText;
                                    // All users of one role go into one call with isHuiqian set,
                                    // so their blocks are rotated and laid side by side from the
                                    // text's position. A null result means at least one signature
                                    // could not be read.
                                    if (insertDwgFile(db, objids[i], roleList[i], huiqiandict[roleList[i]].ToArray(), entity.Position, signParas, true).IsNull)
                                    {
                                        msg = "无法读取签名：" + string.Join(",", huiqiandict[roleList[i]]);
                                        return msg;
                                    }
                                    //将文本清空，留位置
                                    entity.TextString = "";
                                }

                            }
                        }
                        //所有需要插入的
                        var map = new Dictionary<string, string[]>();
                        // SignRoleUser is required. It has the form "role@user#role@user", and
                        // each role maps to the placeholder text "{role}" with a single user. Empty
                        // entries are skipped; a repeated role makes Dictionary.Add throw.
                        var data = dict["SignRoleUser"].ToString();

                        // An empty list returns a message; the transaction is left uncommitted, so
                        // joint signatures placed above are rolled back too.
                        if (string.IsNullOrEmpty(data))
                        {
                            msg = "没有指定签名人员";
                            return msg;
                        }
                        foreach (var item in data.Split('#'))
                        {
                            if (string.IsNullOrEmpty(item)) continue;
                            var kv = item.Split('@');
                            // Example: "A@u1#B@u2" gives the keys "{A}" and "{B}", each mapped to
                            // a single user.
                            map.Add("{" + kv[0] + "}", new string[] { kv[1] });
                        }
                        // In this second pass over the same texts, a text whose whole string
                        // equals a key is signed, and any other text containing a brace pair, such
                        // as a leftover {Sigu3}, is blanked. Texts the first pass turned into role
                        // names or dates stay unless they contain braces.
                        foreach (var id in textEntities)
                        {
                            using (DBObject obj = tr.GetObject(id, OpenMode.ForWrite))
                            {
                                // This is an exact type check, so texts of derived classes are
                                // skipped; GetTextEntitiesOnLayer only returns plain DBText ids
                                // anyway.
                                if (obj.GetType() == typeof(DBText))
                                {
                                    var entity = obj as DBText;

                                    var key = entity.TextString;
                                    if (map.ContainsKey(key))
                                    {
                                        // The block name passed is the key without braces, e.g.
                                        // {A} -> A, and insertDwgFile appends the user id, giving
                                        // A_u1.
                                        if (insertDwgFile(db, obj.Id, key.Replace("{", "").Replace("}", ""), map[key], entity.Position, signParas).IsNull)
                                        {
                                            msg = "无法读取签名：" + string.Join(",", map[key]);
                                            return msg;
                                        }
                                        entity.TextString = "";
                                        continue;
                                    }
                                    else
                                    {
                                        // The pattern is greedy and unanchored, so "x{y}z" is
                                        // blanked as well as "{y}".
                                        Regex rx = new Regex(@"{.*}");
                                        if (rx.IsMatch(key))
                                        {
                                            entity.TextString = "";
                                            continue;
                                        }

                                    }

                                }
                            }
                        }
                        // The commit comes only after both passes succeed, so a failure in either
                        // pass leaves nothing half-signed.
                        tr.Commit();
                    }
                }

                // The save runs after the lock is released and uses the input name plus .sign,
                // e.g. a.dwg becomes a.dwg.sign, in the AC1027 format.
                db.SaveAs(filename + ".sign", DwgVersion.AC1027);
                return msg;
            }
        }
        //手动签名
        internal static string DwgHandSign(string ftppath, string filename, string signLayerName)
        {
            // Downloads the drawing into the temp folder, opens it as a document and hands control
            // to the dwgHandSign form. The form's event handlers do all the work, so the method
            // returns an empty msg as soon as the form is shown.
            string msg = "";
            var temp = Path.GetTempPath() + config.TempFolderName;
            if (string.IsNullOrEmpty(signLayerName))
            {
                signLayerName = config.SignLayerName;
            }
            FtpHelper ftp = new FtpHelper();

            if (!Directory.Exists(temp))
            {
                Directory.CreateDirectory(temp);
            }
            var TempFilePath = temp + "\\" + filename;
            ftp.Download(ftppath, TempFilePath);
            // The document is opened writable. db is read from whichever document is active after
            // Open, and the insert and clear handlers use its tables.
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.Open(TempFilePath, false);
            Database db = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            Editor ed = null;
            if (doc != null) ed = doc.Editor;
            //form

            dwgHandSign form = new dwgHandSign(ftppath, TempFilePath);
            // insertedIds holds the signature blocks placed in this session, newest on top.
            // SignBack pops from it, SignClear empties it, and SignClose uses its count to decide
            // whether to ask before discarding.
            Stack<ObjectId> insertedIds = new Stack<ObjectId>();
            form.SignInsert += new dwgHandSign.delegateEvent(() =>
            {
                var userid = form.SelectUserId;
                var angle = form.SelectUserAngle;

                // The first point is the box's top-left corner and the second, picked as a
                // rubber-band rectangle from it, is the opposite corner; cancelling either pick
                // places nothing.
                var P1 = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.GetPoint("\n请选择左上顶点");
                if (P1.Status == PromptStatus.OK)
                {
                    var leftp = P1.Value;
                    ed.WriteMessage(leftp.ToString() + "\r\n ");
                    var P2 = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.GetCorner("\n请选择右下顶点", leftp);
                    if (P2.Status == PromptStatus.OK)
                    {
                        var rightp = P2.Value;
                        ed.WriteMessage(rightp.ToString() + "\r\n ");
                        using (Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.LockDocument())
                        {
                            using (Transaction tr = doc.TransactionManager.StartTransaction())
                            {//将图块写入签名图层，图层不存在即创建
                                // The block layer is created on first use; the table is upgraded
                                // to write only for the Add and downgraded right after.
                                LayerTable blockLayer = (LayerTable)db.LayerTableId.GetObject(OpenMode.ForRead);
                                if (!blockLayer.Has(config.SignBlockLayerName))
                                {
                                    using (LayerTableRecord layerRecord = new LayerTableRecord())
                                    {
                                        layerRecord.Name = config.SignBlockLayerName;
                                        blockLayer.UpgradeOpen();
                                        blockLayer.Add(layerRecord);
                                        tr.AddNewlyCreatedDBObject(layerRecord, true);
                                        blockLayer.DowngradeOpen();
                                    }

                                }
                                // The user's signature drawing is fetched afresh for every
                                // placement and deleted once it has been inserted.
                                var signFilePath = downloadUserSign(userid);

                                BlockTable acBlkTbl;
                                acBlkTbl = tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
                                BlockTableRecord acBlkTblRec;
                                acBlkTblRec = tr.GetObject(acBlkTbl[BlockTableRecord.ModelSpace],
                                                                OpenMode.ForWrite) as BlockTableRecord;
                                using (Database tmpdb = new Database(false, false))
                                {
                                    try
                                    {
                                        // On a read failure the message is shown, the file deleted
                                        // and the form reshown. The transaction is left
                                        // uncommitted, so a layer created above is rolled back.
                                        tmpdb.ReadDwgFile(signFilePath, FileOpenMode.OpenForReadAndReadShare, true, null);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        MessageBox.Show(ex.Message);
                                        File.Delete(signFilePath);
                                        form.Show();
                                        return;
                                    }
                                    
                                    DBObject obj = tr.GetObject(blockLayer[config.SignBlockLayerName], OpenMode.ForWrite);
                                    // Insert turns tmpdb's content into a block definition named
                                    // after the user id, and the reference starts at the first
                                    // picked point.
                                    ObjectId blockid = obj.Database.Insert(userid, tmpdb, false);
                                    using (BlockReference blockReference = new BlockReference(leftp, blockid))
                                    {
                                        blockReference.Layer = config.SignBlockLayerName;
                                        // The two angle choices from the form each set a quarter
                                        // turn, one in each direction; any other choice leaves the
                                        // rotation at 0.
                                        if (angle == "顺时针90°")
                                        {
                                            blockReference.Rotation = Math.PI / 2;
                                        }
                                        if (angle == "逆时针90°")
                                        {
                                            blockReference.Rotation = -Math.PI / 2;
                                        }
                                        // A uniform scale fits the block inside the picked box by
                                        // taking the smaller of the width ratio and the height
                                        // ratio. Example: a 10 by 4 box and a block 200 wide and
                                        // 50 high give min(0.05, 0.08) = 0.05. Bounds are measured
                                        // after rotation, at scale 1.
                                        double factor = Math.Min(Math.Abs(rightp.X - leftp.X) / (blockReference.Bounds.Value.MaxPoint.X - blockReference.Bounds.Value.MinPoint.X), Math.Abs(rightp.Y - leftp.Y) / (blockReference.Bounds.Value.MaxPoint.Y - blockReference.Bounds.Value.MinPoint.Y));
                                        blockReference.ScaleFactors = new Scale3d(factor, factor, factor);
                                        // Grip 0 of a block reference is its insertion point, so
                                        // this moves the whole reference down by its scaled
                                        // height, bringing its top edge to the picked corner when
                                        // the block lies above its base point.
                                        blockReference.MoveStretchPointsAt(new IntegerCollection(0), new Vector3d(0, blockReference.Bounds.Value.MinPoint.Y - blockReference.Bounds.Value.MaxPoint.Y, 0));
                                        ObjectId curId = acBlkTblRec.AppendEntity(blockReference);
                                        tr.AddNewlyCreatedDBObject(blockReference, true);
                                        // The id is pushed only after the reference is in model
                                        // space, so SignBack never pops an id that was not
                                        // appended.
                                        insertedIds.Push(curId);
                                    }
                                }
                                try
                                {
                                    // Failure to delete the downloaded signature is ignored; the
                                    // next download of the same user deletes it anyway.
                                    File.Delete(signFilePath);
                                }
                                catch
                                { }

                                tr.Commit();
                            }
                        }

                    }
                    else
                    {
                        form.Show();
                    }
                }

                // The form is shown again after every pick, including cancelled ones.
                form.Show();
            });

            form.SignBack += new dwgHandSign.delegateEvent(() =>
            {
                // Each click undoes only the most recent placement, newest first; with an empty
                // stack nothing happens.
                if (insertedIds.Count > 0)
                {
                    using (Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.LockDocument())
                    {
                        using (Transaction tr = doc.TransactionManager.StartTransaction())
                        {
                            var id = insertedIds.Pop();
                            var entity = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                            if (entity != null)
                                entity.Erase();
                            tr.Commit();
                        }
                        
                    }
                    ed.UpdateScreen();
                }
            });

            form.SignClear += new dwgHandSign.delegateEvent(() =>
            {
                // Every entity on the signature-block layer is erased in model space and in every
                // layout, including any placed before this session. The stack is emptied too, so
                // closing afterwards no longer asks for confirmation.
                insertedIds.Clear();
                using (Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.LockDocument())
                {
                    using (Transaction tr = doc.TransactionManager.StartTransaction())
                    {

                        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);

                        foreach (ObjectId id in bt)
                        {//包含块块对应的空间

                            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForWrite);

                            //这里添加所有空间的实体
                            if (btr.IsLayout)
                            {
                                foreach (ObjectId btrId in btr)
                                {
                                    // Opened for write only when on the signature layer: entities
                                    // on locked layers stay.
                                    Entity ent = (Entity)tr.GetObject(btrId, OpenMode.ForRead);
                                    // The layer name comparison ignores case under the current
                                    // culture.
                                    if (ent.Layer.Equals(config.SignBlockLayerName, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        ent.UpgradeOpen();
                                        ent.Erase();
                                    }
                                }
                            }
                        }
                        tr.Commit();
                    }
                }
                ed.UpdateScreen();

            });

            form.SignClose += new dwgHandSign.delegateEvent(() =>
            {
                // With no placements left, the copy is discarded without a prompt; otherwise the
                // user must confirm, and answering No keeps both the document and the form open.
                if (insertedIds.Count == 0)
                {
                    doc.CloseAndDiscard();
                    form.Close();
                }
                else
                {
                    if (MessageBox.Show("放弃之前的签名操作？", "", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        doc.CloseAndDiscard();
                        form.Close();
                    }

                }




            });
            form.SignSave += new dwgHandSign.delegateEvent(() =>
            {
                // The document is saved over the downloaded temp file and closed, then that file
                // is uploaded back to the path it came from. The message appears only when the
                // upload callback runs.
                doc.CloseAndSave(TempFilePath);
                ftp.Upload(ftppath, TempFilePath, () =>
                {
                    MessageBox.Show("签名保存成功");
                });

            });
            form.Show();
            return msg;
        }

        /// <summary>
        /// Returns null for a file that is not .dwg (compared case-insensitively). Otherwise
        /// returns one entry per external-reference block whose file can be found, after copying
        /// each such file into the temp folder under a new GUID name. The temp folder must already
        /// exist, since File.Copy does not create it.
        /// </summary>
        public static List<UploadFile> GetDwgRef(string filename)
        {
            FileInfo info = new FileInfo(filename);
            if (info.Extension.ToLower() != ".dwg")
            {
                return null;
            }
            else
            {
                using (Database db = new Database(false, true))
                {
                    // The drawing is opened read-shared and without a document, because it is only
                    // inspected.
                    db.ReadDwgFile(filename, FileShare.Read, false, null);

                    List<UploadFile> list = new List<UploadFile>();
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        BlockTable blockTable;
                        blockTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                        foreach (ObjectId btrid in blockTable)
                        {
                            BlockTableRecord btr = tr.GetObject(btrid, OpenMode.ForRead) as BlockTableRecord;
                            if (btr.IsFromExternalReference)
                            {
                                DirectoryInfo currentDir = new FileInfo(filename).Directory;
                                string relativepath = btr.PathName;
                                // A path without a colon counts as relative to the drawing's
                                // folder. Example: drawing C:\p\a.dwg and xref ..\x\b.dwg resolve
                                // to C:\p\..\x\b.dwg, while an absolute D:\x\b.dwg is used as it
                                // is.
                                if (relativepath.IndexOf(":") < 0)
                                {
                                    relativepath = currentDir.FullName + "\\" + btr.PathName;
                                }
                                FileInfo fileinfo = new FileInfo(relativepath);
                                if (fileinfo.Exists) //存在这个文件
                                {
                                    string guid = Guid.NewGuid().ToString();
                                    var tempPath = Path.GetTempPath() + config.TempFolderName + "\\" + guid + fileinfo.Extension;
                                    File.Copy(fileinfo.FullName, tempPath, true);

                                    UploadFile file = new UploadFile();
                                    file.refname = fileinfo.Name;
                                    // filename is the GUID copy's name, refname the found file's
                                    // own name, and originalpath the path exactly as stored in the
                                    // drawing.
                                    file.filename = guid + fileinfo.Extension;
                                    file.filerefs = null;
                                    file.filesize = fileinfo.Length;
                                    file.filetype = fileinfo.Extension;
                                    file.guidname = "";
                                    file.filelocalpath = tempPath;
                                    file.originalpath = btr.PathName;
                                    list.Add(file);
                                }
                                else
                                {
                                    //可能文件在相同目录下
                                    fileinfo = new FileInfo(currentDir.FullName + "\\" + fileinfo.Name);
                                    if (fileinfo.Exists)
                                    {
                                        string guid = Guid.NewGuid().ToString();
                                        var tempPath = Path.GetTempPath() + config.TempFolderName + "\\" + guid + fileinfo.Extension;
                                        File.Copy(fileinfo.FullName, tempPath, true);

                                        UploadFile file = new UploadFile();
                                        file.refname = fileinfo.Name;
                                        file.filename = guid + fileinfo.Extension;
                                        file.filerefs = null;
                                        file.filesize = fileinfo.Length;
                                        file.filetype = fileinfo.Extension;
                                        file.guidname = "";
                                        file.filelocalpath = tempPath;
                                        file.originalpath = btr.PathName;
                                        list.Add(file);
                                    }
                                }
                            }

                        }
                    }
                    return list;
                }
            }
        }


        /// <summary>
        /// 打开待批阅的Dwg文件,将添加记录至LocalDB中
        /// </summary>
        /// <param name="fileid">文件ID</param>
        /// <param name="year">年份</param>
        /// <param name="fileversion">文件版本</param>
        /// <param name="savePath">批注文件保存至的路径</param>
        internal static void OpenDwgRemark(int fileid,int year,int fileversion,string savePath)
        {
            // Opens the drawing at savePath, saves a local mark record for it, then fetches the
            // marks for this file version and merges each downloaded mark drawing into the open
            // drawing. SaveRemark looks up a record by the active drawing's file name.
            string tempFolder = Path.GetTempPath() + config.TempFolderName + "\\";
            string LayerName = config.RemarkLayerName;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.Open(savePath);
            Database db = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            Editor ed = null;
            if (doc != null) ed = doc.Editor;

            //获取文件相关信息：项目、工作包
            string fileInfoStr = FileHelper.GetFileInfo(fileid);
            string pid = "";
            string wbs = "";
            // If state is anything other than "1", the project and work package stay empty and the
            // record is still saved with them empty.
            JObject resF = JsonConvert.DeserializeObject<JObject>(fileInfoStr);
            if (resF["state"].ToString() == "1")
            {//成功，提取数据

                pid = resF["projectId"].ToString();
                wbs = resF["wbsId"].ToString();
            }

            FileMarkRecord record = new FileMarkRecord();
            record.FileId = fileid;
            record.ProjectId = pid;
            record.WbsId = wbs;
            record.FileName = new FileInfo(savePath).Name;
            record.FileVersion = fileversion;
            record.FileYear = year;
            record.LocalPath = savePath;
            record.MarkTime = DateTime.Now;
            record.MarkUserId = UserHelper.GetUserId();

            FileHelper.MarkRecordSave(record);//添加记录

            string markJsonStr = FileHelper.GetFileMark(fileid, year, fileversion);
            JObject res = JsonConvert.DeserializeObject<JObject>(markJsonStr);
            if (res["state"].ToString() == "1")
            { //成功
                // Each mark supplies FilePath, the remote file, and GuidName, its local name in
                // the temp folder.
                JToken[] arr = res["marks"].ToArray();

                foreach (var item in arr)
                {
                    // One client a mark: the downloads run at the same time, and one FTP client
                    // carries one transfer at a time.
                    FtpHelper ftp = new FtpHelper();
                    string remotePath = item["FilePath"].ToString();
                    // Both paths are made absolute before comparing. Example: a GuidName of
                    // ..\x.dwg resolves outside the temp folder and an empty one resolves to the
                    // folder itself, and both are skipped.
                    string tempRoot = Path.GetFullPath(tempFolder);
                    string localname = Path.GetFullPath(Path.Combine(tempFolder, item["GuidName"].ToString()));
                    if (!localname.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase) || localname.Length <= tempRoot.Length)
                    {
                        continue;
                    }
                    // The merge runs in each download's completion callback, against the document
                    // and database opened above.
                    ftp.Download(remotePath, localname, () =>
                    {
                        using (Transaction tr = doc.TransactionManager.StartTransaction())
                        {
                            using (Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.LockDocument())
                            {
                                //图层
                                LayerTable blockLayer = (LayerTable)db.LayerTableId.GetObject(OpenMode.ForRead);
                                // The remark layer is created in the target drawing if missing,
                                // inside the same transaction as the clone.
                                if (!blockLayer.Has(LayerName))
                                {
                                    using (LayerTableRecord layerRecord = new LayerTableRecord())
                                    {
                                        layerRecord.Name = LayerName;
                                        blockLayer.UpgradeOpen();
                                        blockLayer.Add(layerRecord);
                                        tr.AddNewlyCreatedDBObject(layerRecord, true);
                                        blockLayer.DowngradeOpen();
                                    }

                                }

                                using (Database tmpDb = new Database(false, false))
                                {
                                    // The mark file is read without a document, and all its
                                    // model-space objects are collected and cloned into the
                                    // current space of the opened drawing.
                                    tmpDb.ReadDwgFile(localname, FileOpenMode.OpenForReadAndReadShare, true, null);

                                    var objIds = new ObjectIdCollection();
                                    LayerTable tmpLayerTable;
                                    tmpLayerTable = tr.GetObject(tmpDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                                    BlockTable tmpBlockTable; //获取模型空间中的所有图元
                                    tmpBlockTable = tr.GetObject(tmpDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                                    BlockTableRecord tmpBtr;
                                    tmpBtr = tr.GetObject(tmpBlockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                                    foreach (ObjectId id in tmpBtr)
                                    {
                                        objIds.Add(id);
                                    }



                                    if (objIds.Count > 0) //判断图元数量
                                    {
                                        IdMapping id = new IdMapping();
                                        // With Ignore, layers and blocks that already exist in the
                                        // drawing under the same name keep their definitions.
                                        tmpDb.WblockCloneObjects(objIds, db.CurrentSpaceId, id, DuplicateRecordCloning.Ignore, false);
                                    }
                                    // The commit happens before tmpDb is disposed, while the
                                    // clone's source is still open.
                                    tr.Commit();
                                }


                            }
                        }
                    });
                   

                }

            }
        }
        /// <summary>
        /// DWG签名检查
        /// </summary>
        /// <param name="ftppath">FPT路径</param>
        /// <param name="filename">文件名</param>
        /// <param name="signLayerName">签名图层名</param>
        /// <param name="signs">签名角色，不需要花括号</param>
        public static string DwgSignCheck(string ftppath, string filename, string signLayerName, string[] signs)
        {
            // Downloads the drawing and reports which roles in signs have no exact {role} text on
            // the signature layer. Returns an empty string when all are present, or a message when
            // the layer or some roles are missing.
            var msg = "";
            var temp = Path.GetTempPath() + config.TempFolderName;
            if (string.IsNullOrEmpty(signLayerName))
            {
                signLayerName = config.SignLayerName;
            }
            FtpHelper ftp = new FtpHelper();

            if (!Directory.Exists(temp))
            {
                Directory.CreateDirectory(temp);
            }
            var TempFilePath = temp + "\\" + filename;
            ftp.Download(ftppath, TempFilePath);
            using (Database db = new Database(false, true))
            {
                db.ReadDwgFile(TempFilePath, FileShare.Read, false, null);
                // The enumerable is lazy, so the layer is only scanned when the foreach below
                // runs, inside the transaction and after the layer check.
                var textEntities = GetTextEntitiesOnLayer(db, signLayerName);

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var blockLayer = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

                    if (!blockLayer.Has(signLayerName))
                    {
                        msg = "指定签名图层不存在";
                        return msg;
                    }

                    var signlist = new List<string>();
                    foreach (var id in textEntities)
                    {
                        var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        // Only exact DBText objects are collected; derived text classes are
                        // skipped.
                        if (entity.GetType() == typeof(DBText))
                        {
                            var ent = entity as DBText;
                            signlist.Add(ent.TextString);
                        }
                    }


                    var notexist = "";
                    foreach (var sign in signs)
                    {
                        // The match is on the whole string, so "{A}" counts for role A but " {A}"
                        // or "{A} x" do not. Example: signs [A, B] with only {A} present give
                        // notexist "B,", trailing comma included.
                        bool contain = signlist.Exists(x => { return "{" + sign + "}" == x; });
                        if (!contain)
                        {
                            notexist = notexist + sign + ",";
                        }
                    }
                    if (notexist != "")
                    {
                        msg = "指定签名图层不存在" + notexist + "标记";
                        return msg;
                    }
                }


            }
            return msg;
        }

        /// <summary>
        /// 插入DWG文件，并缩放成0.05
        /// </summary>
        public static ObjectId insertDwgFile(Database db, ObjectId objid, string blockName, string[] userids, Point3d insertPnt, Dictionary<string, string> paras, bool isHuiqian = false)
        {
            // Places one signature block per user id, side by side from insertPnt in the model
            // space of db, and returns the id of the last reference placed. ObjectId.Null comes
            // back when userids is empty or any signature cannot be read.
            ObjectId blockReferenceId = ObjectId.Null;
            // When called from DwgAutoSign this transaction is nested in the caller's, so a return
            // before Commit disposes it uncommitted and undoes the blocks this call already
            // placed.
            using (Transaction tr = db.TransactionManager.StartTransaction()) //开启事务处理
            {
                Point3d inpoint = insertPnt;
                foreach (var id in userids)
                {
                    // The placeholder text is opened only to reach its database for Insert.
                    DBObject obj = tr.GetObject(objid, OpenMode.ForWrite);
                    var signFilePath = downloadUserSign(id);

                    BlockTable acBlkTbl;
                    acBlkTbl = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord acBlkTblRec;
                    acBlkTblRec = tr.GetObject(acBlkTbl[BlockTableRecord.ModelSpace],
                                                    OpenMode.ForWrite) as BlockTableRecord;
                    using (Database tmpdb = new Database(false, false))
                    {
                        try
                        {
                            tmpdb.ReadDwgFile(signFilePath, FileOpenMode.OpenForReadAndReadShare, true, null);
                        }
                        catch
                        {
                            // A signature that cannot be read signs nothing: the caller reports it.
                            return ObjectId.Null;
                        }

                        // Block names combine the role and the user, e.g. role A and user u1 give
                        // A_u1, so each pair gets its own definition.
                        ObjectId blockid = obj.Database.Insert(blockName + "_" + id, tmpdb, false);
                        using (BlockReference blockReference = new BlockReference(inpoint, blockid))
                        {
                            // Every signature is scaled to 0.05 and moved 1 unit down from its
                            // point; joint signatures are also rotated a quarter turn clockwise
                            // (-π/2).
                            if (!isHuiqian)
                            {
                                blockReference.ScaleFactors = new Scale3d(0.05, 0.05, 0.05);
                                blockReference.MoveStretchPointsAt(new IntegerCollection(0), new Vector3d(0, -1, 0));
                            }
                            else
                            {//会签，旋转90度
                                blockReference.Rotation = -Math.PI / 2;
                                blockReference.ScaleFactors = new Scale3d(0.05, 0.05, 0.05);
                                blockReference.MoveStretchPointsAt(new IntegerCollection(0), new Vector3d(0, -1, 0));
                            }
                            blockReferenceId = acBlkTblRec.AppendEntity(blockReference);
                            // The next user's block starts at this block's right edge, on the
                            // original Y. Example: point (100,50) and a block whose bounds end at
                            // x=112 put the next block at (112,50).
                            inpoint = new Point3d(blockReference.Bounds.Value.MaxPoint.X, insertPnt.Y, insertPnt.Z);
                            tr.AddNewlyCreatedDBObject(blockReference, true);
                        }
                    }
                }
                tr.Commit();//提交事务处理
            }
            return blockReferenceId;
        }



        /// <summary>
        /// Yields ids of plain DBText objects on the named layer, compared case-insensitively, from
        /// model space and every layout but not from block definitions; attribute definitions and
        /// MText are left out. As an iterator it reads nothing until enumerated, and its open-close
        /// transaction stays open until enumeration ends or the enumerator is disposed.
        /// </summary>
        private static IEnumerable<ObjectId> GetTextEntitiesOnLayer(Database db, string layerName)
        {
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

                foreach (ObjectId btrId in blockTable)
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);

                    // Comparing ObjectClass lets non-text objects be skipped without opening them.
                    RXClass textClass = RXObject.GetClass(typeof(DBText));
                    if (btr.IsLayout)
                    {
                        foreach (ObjectId objId in btr)
                        {
                            if (objId.ObjectClass == textClass)
                            {
                                DBText text = (DBText)tr.GetObject(objId, OpenMode.ForRead);
                                if (text.Layer.Equals(layerName, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    yield return objId;
                                }
                            }
                        }
                    }
                }
            }
        }


        public static void test()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                using (Database tmpDb = new Database(false, false))
                {
                    tmpDb.ReadDwgFile(@"D:\test.dwg",
                               FileOpenMode.OpenForReadAndReadShare, true, "");
                    ObjectIdCollection objIds = GetDbModelSpaceEntities(tmpDb);
                    if (objIds.Count > 0) //判断图元数量
                    {
                        IdMapping id = new IdMapping();
                        tmpDb.WblockCloneObjects(objIds, db.CurrentSpaceId, id, DuplicateRecordCloning.Ignore, false);
                    }
                    tmpDb.SaveAs(@"D:\test22.dwg", DwgVersion.AC1027);
                }
                tr.Commit();
            }
        
        }


        public static void test2()
        {
            string path = Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("LOCALROOTPREFIX") as string;
            string tempFileName = path + "Template\\acad.dwt";

            Autodesk.AutoCAD.ApplicationServices.Document oDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.Add(tempFileName);

            using (DocumentLock lock1 = oDoc.LockDocument())
            {
                Database destDb = oDoc.Database;
                using (Transaction tr = destDb.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                    // The active document's database is only read here; the document keeps it.
                    Database db = doc.Database;
                    ObjectIdCollection objIds = GetDbModelSpaceEntities(db);
                    if (objIds.Count > 0) //判断图元数量
                    {
                        IdMapping id = new IdMapping();
                        db.WblockCloneObjects(objIds, destDb.CurrentSpaceId, id, DuplicateRecordCloning.Ignore, false);
                    }
                    tr.Commit();

                }
            }
            oDoc.Database.SaveAs(@"D:\test22.dwg", DwgVersion.AC1027);
        }




        /// <summary>
        /// 获取模型空间内的所有实体
        /// </summary>
        private static ObjectIdCollection GetDbModelSpaceEntities(Database db)
        {
            // Collects the ids of model-space entities only, in the block record's order; paper
            // space and block definitions are not read. The transaction only reads and is never
            // committed, so the database is left unchanged.
            var objIds = new ObjectIdCollection();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable blockTable; //获取块表
                blockTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr;
                btr = tr.GetObject(blockTable[BlockTableRecord.ModelSpace],
                    OpenMode.ForRead) as BlockTableRecord;
                foreach (ObjectId id in btr)
                {
                   
                    DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                    if (obj is Entity)
                    {
                        objIds.Add(id);
                    }
                    
                }
            

            }
            return objIds;
        }
    }
}

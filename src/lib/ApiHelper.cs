/*
 * Connects the client to a file-management web service and keeps local records in a LiteDB file.
 * ApiHelper.Post is the only path to the service: each FileHelper method fills a field dictionary,
 * posts it to an endpoint and blocks on .Result. It then returns the raw reply or parses it as
 * JSON, where a "state" of "1" means success and "msg" holds the error text. Check-out and mark
 * records go to UserData.db beside the running assembly, opened and closed within each call. Local
 * paths built from server replies are tested with IsUnderFolder before FileHelper downloads into
 * them or opens them, and FtpHelper handles file transfer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using FluentFTP;
using Newtonsoft.Json;
using GARSATO.Lib;
using RestSharp;
using Newtonsoft.Json.Linq;
using System.IO;

using System.Security.Cryptography;
using GARSATO.CoDesign.forms;
using System.Drawing.Imaging;

namespace GARSATO.CoDesign.lib
{
    /// <summary>
    /// Posts form fields to the web service (ServiceHost + path) with the signed-in user's token
    /// and gives back the reply text. The request runs on a pool thread, so callers may wait on
    /// .Result from the UI thread.
    /// </summary>
    public class ApiHelper
    {
        /// <summary>
        /// Each entry of fields becomes a form parameter on a POST to path, relative to the
        /// configured ServiceHost. Only the response Content is returned and the status code is
        /// never examined, so callers learn of a failure only through what the body holds.
        /// </summary>
        public System.Threading.Tasks.Task<string> Post(string path, Dictionary<string, string> fields)
        {
            // The token is read here, before Task.Run, so it comes from the calling thread and the
            // closure captures it.
            string token = UserHelper.GetUserToken();
            return System.Threading.Tasks.Task.Run(() =>
            {
                // A new client and request are built for every call, so requests share nothing.
                var client = new RestClient(config.Instance().ServiceHost);
                var request = new RestRequest(path, Method.POST);
                request.AddHeader("token", token);
                foreach (var field in fields)
                {
                    // Null values are sent as empty strings: a field "content" set to null posts
                    // content with an empty value.
                    request.AddParameter(field.Key, field.Value ?? "");
                }
                // Execute is synchronous inside the pool task, which completes when the reply has
                // arrived.
                return client.Execute(request).Content;
            });
        }
    }

    /// <summary>
    /// Static operations on server files. Each is a blocking round trip through ApiHelper.Post, and
    /// the state/msg reply shape is read here.
    /// </summary>
    public class FileHelper
    {

        /// <summary>
        /// Returns the unparsed JSON reply that lists the versions of fileId.
        /// </summary>
        internal static string GetFileVersions(int fileId)
        {
            ApiHelper apiClient = new ApiHelper();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add("fileId", fileId.ToString());
            // .Result blocks the caller until the pool-thread request has finished.
            return apiClient.Post("/file/GetFileVersions", dictionary).Result;
        }

        /// <summary>
        /// Sends file descriptions to the service for a project, WBS node and directory. Any empty
        /// ftppath is first filled in as /projectId/wbsId/userId/guidname. For example, "P1", "W2",
        /// "U3" and guidname "a.dwg" give "/P1/W2/U3/a.dwg". The UploadFile objects are changed in
        /// place, so the caller's dictionary afterwards holds the filled paths.
        /// </summary>
        internal static string Upload(string projectId, string wbsId, string userId, int dirId, Dictionary<string, UploadFile> files)
        {
            foreach (var file in files)
            {
                // Only empty paths are filled; a path set earlier is kept as it is.
                if (file.Value.ftppath == "")
                {
                    file.Value.ftppath = $"/{projectId}/{wbsId}/{userId}/{file.Value.guidname}";
                }
            }
            ApiHelper apiClient = new ApiHelper();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            // Newtonsoft writes the dictionary as a JSON object keyed by its keys (the original
            // local paths from GetTempFiles). Each value uses UploadFile's property names as
            // written.
            dictionary.Add("files", JsonConvert.SerializeObject(files));

            dictionary.Add("projectId", projectId);
            dictionary.Add("wbsId", wbsId);
            dictionary.Add("dirId", dirId.ToString());

            return apiClient.Post("/file/UploadFiles", dictionary).Result;
        }

        /// <summary>
        /// Fetches the preset mark texts and puts an empty string in front of them, so index 0 is a
        /// blank choice. A reply of ["A","B"] returns ["", "A", "B"].
        /// </summary>
        internal static string[] GetFIleMarkContents()
        {
            List<string> final = new List<string>();
            final.Add("");

            ApiHelper apiClient = new ApiHelper();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            string result = apiClient.Post("/file/GetMarkContent", dictionary).Result;
            List<string> contents = JsonConvert.DeserializeObject<List<string>>(result);
            final.AddRange(contents);
            return final.ToArray();
        }

        /// <summary>
        /// Finds the newest locally stored mark record for a local file path, or null if none
        /// matches. The user id comes from the first LoginUser document. If there is no login,
        /// userid stays empty and the filter accepts records from every user.
        /// </summary>
        internal static FileMarkRecord GetFileMarkRecord(string currentFilename)
        {
            using (var db = new LiteDB.LiteDatabase(System.IO.Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\UserData.db"))
            {
                var uec = db.GetCollection<UserModel>("LoginUser");

                // Only the first stored login is used; its UserId filters the records.
                var userModel = uec.Query().FirstOrDefault();
                string userid = "";
                if (userModel != null)
                {
                    userid = userModel.UserId;
                }
                // With BsonAutoId.ObjectId, LiteDB assigns ObjectId keys to inserted records; the
                // same collection name is used by MarkCommit and MarkRecordSave.
                var col = db.GetCollection<FileMarkRecord>("MarkRecords", LiteDB.BsonAutoId.ObjectId);
                // EnsureIndex runs on every open; LiteDB creates the unique index only when it is
                // absent.
                col.EnsureIndex(x => x.Id, true);
                // Sorting by MarkTime descending means the latest of several records for the same
                // path wins.
                return col.Query().Where(r => r.LocalPath == currentFilename && (r.MarkUserId == userid || userid == "")).OrderByDescending(r => r.MarkTime).FirstOrDefault();

            }
        }

        /// <summary>
        /// Asks the service to rename fileId to name and returns the raw reply.
        /// </summary>
        internal static string FileRename(int fileId, string name)
        {
            ApiHelper apiClient = new ApiHelper();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add("fileId", fileId.ToString());
            dictionary.Add("filename", name);


            return apiClient.Post("/file/Rename", dictionary).Result;

        }

        /// <summary>
        /// Uploads the files by FTP, then checks in a new version on the service with the commit
        /// text and the file list. ReturnMsg is empty when the reply state is "1" and holds the
        /// service's msg otherwise.
        /// </summary>
        internal static void FileCommit(FileCheckOutRecord fileCheckoutRecord, string content, Dictionary<string, UploadFile> files, System.Threading.CancellationTokenSource cts, System.Progress<FtpProgress> ftpProgress, out string ReturnMsg)
        {
            ReturnMsg = "";
            FtpHelper fh = new FtpHelper();
            // Waited for on a pool thread, so the check-in below follows the upload.
            var result = System.Threading.Tasks.Task.Run(() => fh.Upload(fileCheckoutRecord.ProjectId, fileCheckoutRecord.WbsId, UserHelper.GetUserId(), files, cts, ftpProgress)).Result;
            // Entries still without an ftppath after the upload are given the same
            // /project/wbs/user/guidname layout as Upload, so every file in the check-in list
            // carries a path.
            foreach (var file in files)
            {
                if (file.Value.ftppath == "")
                {
                    file.Value.ftppath = $"/{fileCheckoutRecord.ProjectId}/{fileCheckoutRecord.WbsId}/{UserHelper.GetUserId()}/{file.Value.guidname}";
                }
            }

            ApiHelper apiClient = new ApiHelper();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            // The service receives the key exactly as spelled, here "fileid" in lower case, while
            // other calls use "fileId".
            dictionary.Add("fileid", fileCheckoutRecord.FileId.ToString());
            dictionary.Add("commitContent", content);
            dictionary.Add("files", JsonConvert.SerializeObject(files));

            string res = apiClient.Post("/file/FileCheckin", dictionary).Result;
            JObject jo = JsonConvert.DeserializeObject<JObject>(res);
            // Success is recognised only when the state token prints as "1"; the reply must
            // contain a state field for this line to run.
            if (jo["state"].ToString() == "1")
            {
                ReturnMsg = "";
            }
            else
            {
                ReturnMsg = jo["msg"].ToString();
            }
        }

        /// <summary>
        /// Signs a drawing version automatically, named by dict["FileID"] and dict["FileVer"]. It
        /// fetches the version info and downloads the DWG into the temp work folder under its Guid
        /// name. It then calls DwgHelper.DwgAutoSign and uploads the file localfilename + ".sign"
        /// to the same FTP path. On success it returns true with msg set to the file name. A
        /// non-DWG file returns true with an empty msg and no work done. Any non-empty signing or
        /// upload message returns false with that text.
        /// </summary>
        internal static bool FileAutoSign(Dictionary<string, string> dict, Dictionary<string, string> signParas, out string msg)
        {
            // Convert.ToInt32 throws for non-numeric text, and the dictionary indexer throws if
            // either key is missing.
            int fileId = Convert.ToInt32(dict["FileID"]);
            int fileVer = Convert.ToInt32(dict["FileVer"]);
            string fileInfoRes = GetFileInfo(fileId, fileVer);
            JObject jo = JsonConvert.DeserializeObject<JObject>(fileInfoRes);
            if (jo["state"].ToString() == "1")
            {
                var file = jo["file"];
                string filename = file["FileName"].ToString();
                string ftppath = jo["detail"]["FilePath"].ToString();
                string path = jo["path"].ToString();

                string fileType = file["FileType"].ToString();
                string guidn = file["Guid"].ToString();

                // FileType is tested on its ending, case-insensitively, so "DWG" and ".dwg" both
                // match.
                if (fileType.ToLower().EndsWith("dwg"))
                {
                    // GetTempPath ends with a separator, so plain concatenation gives a valid
                    // folder path.
                    string filelocalpath = System.IO.Path.GetTempPath() + config.TempFolderName;
                    if (!Directory.Exists(filelocalpath))
                    {
                        Directory.CreateDirectory(filelocalpath);
                    }
                    string localfilename = filelocalpath + "\\" + guidn;
                    // A Guid that would resolve outside the temp folder, such as one containing
                    // "..\", stops the method before any download.
                    if (!IsUnderFolder(filelocalpath, localfilename))
                    {
                        msg = "文件路径无效。";
                        return false;
                    }
                    FtpHelper fh = new FtpHelper();
                    fh.Download(ftppath, localfilename);
                    msg = DwgHelper.DwgAutoSign(localfilename, dict, signParas);
                    // Upload and cleanup run only when signing returned an empty message.
                    // Otherwise the downloaded copy stays in the temp folder.
                    if (msg == "")
                    {
                        try
                        {
                            // An upload exception becomes msg, which turns the result below into
                            // false.
                            fh.Upload(ftppath, localfilename + ".sign");
                        }
                        catch (Exception e)
                        {
                            msg = e.Message;

                        }
                        // Delete errors are swallowed, so cleanup cannot change the outcome.
                        try
                        {

                            File.Delete(localfilename);
                            File.Delete(localfilename + ".sign");
                        }
                        catch { }
                    }
                    if (msg == "")
                    {
                        msg = filename;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    msg = "";
                    return true;
                }
            }
            else
            {
                msg = jo["msg"].ToString();
                return false;
            }
        }

        /// <summary>
        /// Uses the same version lookup as FileAutoSign, then passes the FTP path, the Guid and a
        /// layer name to DwgHelper.DwgHandSign. It succeeds when that call returns an empty string.
        /// A non-DWG file succeeds with an empty msg.
        /// </summary>
        internal static bool FileHandSign(Dictionary<string, string> dict, out string msg)
        {
            int fileId = Convert.ToInt32(dict["FileID"]);
            int fileVer = Convert.ToInt32(dict["FileVer"]);
            string fileInfoRes = GetFileInfo(fileId, fileVer);
            JObject jo = JsonConvert.DeserializeObject<JObject>(fileInfoRes);
            if (jo["state"].ToString() == "1")
            {
                var file = jo["file"];
                string filename = file["FileName"].ToString();
                string ftppath = jo["detail"]["FilePath"].ToString();
                string path = jo["path"].ToString();

                string fileType = file["FileType"].ToString();
                string guidn = file["Guid"].ToString();

                if (fileType.ToLower().EndsWith("dwg"))
                {
                    // dict["SignLayerName"] is used if present; otherwise the configured default
                    // layer applies.
                    string layerName = "";
                    if (dict.ContainsKey("SignLayerName"))
                    {
                        layerName = dict["SignLayerName"];
                    }
                    else
                    {
                        layerName = config.SignLayerName;
                    }
                    msg = DwgHelper.DwgHandSign(ftppath, guidn, layerName);
                    return msg == "";
                }
                else
                {
                    msg = "";
                    return true;
                }
            }
            else
            {
                msg = jo["msg"].ToString();
                return false;
            }
        }

        /// <summary>
        /// Passes the DWG's FTP path and Guid, the layer dict["SignLayerName"] and the roles from
        /// dict["SignRole"] to DwgHelper.DwgSignCheck. An empty reply means the check passed.
        /// Unlike FileHandSign, both keys are required here, and a missing one throws.
        /// </summary>
        internal static bool FileCheckSignConfig(Dictionary<string, string> dict, out string msg)
        {
            int fileId = Convert.ToInt32(dict["FileID"]);
            int fileVer = Convert.ToInt32(dict["FileVer"]);
            string fileInfoRes = GetFileInfo(fileId, fileVer);
            JObject jo = JsonConvert.DeserializeObject<JObject>(fileInfoRes);
            if (jo["state"].ToString() == "1")
            {
                var file = jo["file"];
                string filename = file["FileName"].ToString();
                string ftppath = jo["detail"]["FilePath"].ToString();
                string path = jo["path"].ToString();

                string fileType = file["FileType"].ToString();
                string guidn = file["Guid"].ToString();

                if (fileType.ToLower().EndsWith("dwg"))
                {

                    // The split does no trimming: "A, B" gives "A" and " B".
                    string[] roles = dict["SignRole"].Split(',');
                    msg = DwgHelper.DwgSignCheck(ftppath, guidn, dict["SignLayerName"], roles);
                    return msg == "";
                }
                else
                {
                    msg = "";
                    return true;
                }
            }
            else
            {
                msg = jo["msg"].ToString();
                return false;
            }
        }

        /// <summary>
        /// Copies each queued local file into the temp work folder under a new GUID name that keeps
        /// its extension, and describes the copy as an UploadFile keyed by the original path. The
        /// bool decides whether DWG references are collected through DwgHelper.GetDwgRef; when
        /// false, filerefs is null. ftppath starts empty so that Upload or FileCommit can fill it
        /// later. Example: C:\work\a.dwg becomes a GUID-named .dwg in the temp folder, with
        /// filename "a.dwg" and guidname set to the GUID name.
        /// </summary>
        public static Dictionary<string, UploadFile> GetTempFiles(Dictionary<string, bool> filequeue)
        {
            Dictionary<string, UploadFile> files = new Dictionary<string, UploadFile>();

            // The temp work folder is created on first use, so the File.Copy below has a target.
            if (!Directory.Exists(Path.GetTempPath() + config.TempFolderName))
            {
                Directory.CreateDirectory(Path.GetTempPath() + config.TempFolderName);
            }
            foreach (KeyValuePair<string, bool> f in filequeue)
            {
                FileInfo fileInfo = new FileInfo(f.Key);

                string tempfileName = System.IO.Path.GetTempPath() + config.TempFolderName + "\\" + System.Guid.NewGuid().ToString() + fileInfo.Extension;
                // Overwrite is allowed; a fresh GUID name makes an existing target unlikely
                // anyway.
                File.Copy(f.Key, tempfileName, true);

                // filesize and guidname are read from the copy; filename and filetype come from
                // the original.
                FileInfo guidfileinfo = new FileInfo(tempfileName);
                UploadFile file = new UploadFile
                {
                    filename = fileInfo.Name,
                    originalpath = f.Key,
                    filesize = guidfileinfo.Length,
                    filetype = fileInfo.Extension,
                    filerefs = f.Value ? (DwgHelper.GetDwgRef(f.Key)) : null,
                    filelocalpath = guidfileinfo.FullName,
                    ftppath = "",
                    guidname = guidfileinfo.Name
                };
                // Add would throw on a repeated key, but the keys of filequeue are already
                // distinct.
                files.Add(f.Key, file);
            }

            return files;

        }

        /// <summary>
        /// Saves mark content for one file version on the service. Only after a "1" state does it
        /// remove this user's newest local mark record for currentFilename. msg is empty on success
        /// and holds the service's msg otherwise.
        /// </summary>
        internal static void MarkCommit(int fileId, int fileYear, int fileVersion, string guidname, string ftppath, string currentFilename, string content, out string msg)
        {
            ApiHelper apiClient = new ApiHelper();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add("fileId", fileId.ToString());
            dictionary.Add("year", fileYear.ToString());
            dictionary.Add("fileVersion", fileVersion.ToString());
            dictionary.Add("guidname", guidname);
            dictionary.Add("ftppath", ftppath);
            dictionary.Add("content", content);



            string res = apiClient.Post("/file/FileMarkSave", dictionary).Result;
            JObject jo = JsonConvert.DeserializeObject<JObject>(res);
            if (jo["state"].ToString() == "1")
            {

                msg = "";

                using (var db = new LiteDB.LiteDatabase(System.IO.Path.GetDirectoryName(
                          System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\UserData.db"))
                {
                    var uec = db.GetCollection<UserModel>("LoginUser");

                    var userModel = uec.Query().FirstOrDefault();
                    string userid = "";
                    if (userModel != null)
                    {
                        userid = userModel.UserId;
                    }
                    var col = db.GetCollection<FileMarkRecord>("MarkRecords", LiteDB.BsonAutoId.ObjectId);
                    col.EnsureIndex(x => x.Id, true);
                    // Unlike GetFileMarkRecord, an empty user id here matches only records whose
                    // MarkUserId is also empty.
                    var record = col.Query().Where(r => r.LocalPath == currentFilename && r.MarkUserId == userid).OrderByDescending(r => r.MarkTime).FirstOrDefault();

                    // Only one record, the latest by MarkTime, is removed.
                    if (record != null)
                    {
                        col.Delete(record.Id);
                    }
                }
            }
            else
            {
                msg = jo["msg"].ToString();


            }
        }

        /// <summary>
        /// Returns the raw reply that holds the marks for one file version.
        /// </summary>
        internal static string GetFileMark(int fileid, int year, int fileversion)
        {
            ApiHelper apiClient = new ApiHelper();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add("fileId", fileid.ToString());
            dictionary.Add("year", year.ToString());
            dictionary.Add("fileVersion", fileversion.ToString());

            return apiClient.Post("/file/GetFileMarks", dictionary).Result;
        }




        /// <summary>
        /// Lists the files of a secondary folder under a WBS node; secfolderid defaults to 2. The
        /// token and user id are sent as form fields as well as the token header set by Post, along
        /// with the configured PathType.
        /// </summary>
        internal static string GetDownloadFiles(string wbsId, int typeId, int secfolderid = 2)
        {
            ApiHelper apiClient = new ApiHelper();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add("wbsId", wbsId);
            dictionary.Add("token", UserHelper.GetUserToken());
            dictionary.Add("userId", UserHelper.GetUserId());
            dictionary.Add("typeId", typeId.ToString());
            dictionary.Add("secfolderid", secfolderid.ToString());

            dictionary.Add("pathtype", config.Instance().PathType.ToString());

            return apiClient.Post("/file/GetSecFolderFiles", dictionary).Result;
        }

        /// <summary>
        /// Checks out fileId on the service. On success it stores locally where the file lives: the
        /// reply's localpath is added to RootFolder, checked to stay under it, and saved as a
        /// FileCheckOutRecord with project, WBS and user. Example: RootFolder "D:\Work\" and
        /// localpath "\P1\a.dwg" give "D:\Work\P1\a.dwg".
        /// </summary>
        internal static void FileCheckout(int fileId, out string msg)
        {
            ApiHelper apiClient = new ApiHelper();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add("fileid", fileId.ToString());
            msg = "";

            string res = apiClient.Post("/file/FileCheckout", dictionary).Result;
            JObject jo = JsonConvert.DeserializeObject<JObject>(res);
            if (jo["state"].ToString() == "1")
            {

                string rootpath = config.Instance().RootFolder;
                // TrimEnd removes every trailing backslash, so a root ending in "\\" still joins
                // with a single separator.
                if (rootpath.EndsWith("\\"))
                {
                    rootpath = rootpath.TrimEnd('\\');
                }
                string localname = rootpath + jo["localpath"].ToString();
                // If the check fails, no local record is saved; the service call above has already
                // been made.
                if (!IsUnderFolder(config.Instance().RootFolder, localname))
                {
                    msg = "文件路径无效。";
                    return;
                }
                FileInfo fi = new FileInfo(localname);
                FileCheckOutRecord record = new FileCheckOutRecord();
                record.ProjectId = jo["projectId"].ToString();
                record.WbsId = jo["wbsId"].ToString();
                record.CheckOutTime = System.DateTime.Now;
                record.CheckOutUserId = UserHelper.GetUserId();
                record.FileId = fileId;
                record.FileName = fi.Name;
                record.LocalPath = localname;
                // Replaces any earlier record for the same file and user.
                CheckOutRecordSave(record);
                msg = "";
            }
            else
            {
                msg = jo["msg"].ToString();
            }

        }

        /// <summary>
        /// Cancels the checkout on the service only; local checkout records are not changed here.
        /// </summary>
        internal static void FileCheckcancel(int fileId, out string msg)
        {
            ApiHelper apiClient = new ApiHelper();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add("fileid", fileId.ToString());
            msg = "";

            string res = apiClient.Post("/file/FileCheckcancel", dictionary).Result;
            JObject jo = JsonConvert.DeserializeObject<JObject>(res);
            if (jo["state"].ToString() == "1")
            {

                msg = "";
            }
            else
            {
                msg = jo["msg"].ToString();
            }

        }

        /// <summary>
        /// Begins a check-in for a file this user checked out on this computer. It takes the newest
        /// local checkout record and checks that the local file can be opened. It then shows the
        /// FileCommit dialog and copies the dialog's ReturnMsg into msg. With no record, it returns
        /// a message asking whether the file was checked out here.
        /// </summary>
        internal static void FileCheckin(int fileId, out string msg)
        {
            msg = "";
            // CheckOutRecords sorts newest first, so FirstOrDefault picks the latest checkout.
            FileCheckOutRecord fileCheckoutRecord = FileHelper.CheckOutRecords(UserHelper.GetUserId(), fileId).FirstOrDefault();
            if (fileCheckoutRecord == null)
            {
                msg = "没有该文件的签出记录，请确认该文件是否在此电脑上签出？";
                return;
            }
            FileInfo fileinfo = new FileInfo(fileCheckoutRecord.LocalPath);
            if (fileinfo.Extension.ToLower() == ".dwg")
            {
                // A DWG is tested by reading it into an AutoCAD database that has no document
                // attached. Any read failure is taken to mean the drawing must be saved and
                // closed, and the check-in stops.
                using (Autodesk.AutoCAD.DatabaseServices.Database db = new Autodesk.AutoCAD.DatabaseServices.Database(false, true))
                {
                    try
                    {
                        db.ReadDwgFile(fileCheckoutRecord.LocalPath, System.IO.FileShare.Read, false, null);
                    }
                    catch
                    {
                        msg = "请先保存并关闭该文件，然后再发布新版本。";
                        return;
                    }
                }
            }
            else
            {
                try
                {
                    // Other files are tested by opening them. Any failure, including one from
                    // another process holding the file or from a missing file, gives the same
                    // save-and-close message.
                    FileStream fs = File.Open(fileCheckoutRecord.LocalPath, FileMode.Open);
                    fs.Close();
                }
                catch
                {
                    msg = "请先保存并关闭该文件，然后再发布新版本。";
                    return;
                }
            }
            // ShowDialog blocks until the form closes, so ReturnMsg is read only after the commit
            // dialog has finished.
            forms.FileCommit fileCommit = new forms.FileCommit(fileCheckoutRecord);
            fileCommit.ShowDialog();

            msg = fileCommit.ReturnMsg;

        }

        /// <summary>
        /// Returns the raw main-info reply for a file, with no version given.
        /// </summary>
        internal static string GetFileInfo(int fileid)
        {
            ApiHelper apiClient = new ApiHelper();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add("fileId", fileid.ToString());


            return apiClient.Post("/file/GetFileMainInfo", dictionary).Result;

        }

        /// <summary>
        /// Deletes a file on the service. The token and user id also go as form fields; msg is
        /// empty on a "1" state and holds the service's msg otherwise.
        /// </summary>
        internal static void FileDelete(int fileId, out string msg)
        {
            ApiHelper apiClient = new ApiHelper();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add("fileid", fileId.ToString());

            dictionary.Add("token", UserHelper.GetUserToken());
            dictionary.Add("userId", UserHelper.GetUserId());
            msg = "";

            string res = apiClient.Post("/file/FileDelete", dictionary).Result;
            JObject jo = JsonConvert.DeserializeObject<JObject>(res);
            if (jo["state"].ToString() == "1")
            {

                msg = "";
            }
            else
            {
                msg = jo["msg"].ToString();
            }

        }

        /// <summary>
        /// The version reply read by the sign, open and download methods, which take state, file,
        /// detail, path and refs from it. FileOpen and FileDownload pass int.MaxValue when no
        /// version is given.
        /// </summary>
        internal static string GetFileInfo(int fileId, int version)
        {
            ApiHelper apiClient = new ApiHelper();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add("fileid", fileId.ToString());
            dictionary.Add("fileversion", version.ToString());
            dictionary.Add("pathtype", config.Instance().PathType.ToString());

            return apiClient.Post("/file/FileInfo", dictionary).Result;
        }

        /// <summary>
        /// 获取文件指定版本的信息
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="fileYear"></param>
        /// <param name="fileVersion"></param>
        /// <param name="pathType"></param>
        /// <returns></returns>
        public static string GetFileInfo(int fileId, int fileYear, int fileVersion, int pathType = 0)
        {
            ApiHelper apiClient = new ApiHelper();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add("fileid", fileId.ToString());
            dictionary.Add("fileyear", fileYear.ToString());
            dictionary.Add("version", fileVersion.ToString());
            // pathType defaults to 0 here, while other calls send the configured PathType.
            dictionary.Add("pathType", pathType.ToString());

            return apiClient.Post("/File/FileVersionInfo", dictionary).Result;
        }

        /// <summary>
        /// Keeps one local record per FileId and CheckOutUserId by deleting an existing match
        /// before inserting the new one. Every exception, including failure to open the database,
        /// is swallowed, so the caller cannot tell whether anything was saved.
        /// </summary>
        public static void CheckOutRecordSave(FileCheckOutRecord record)
        {
            try
            {
                using (var db = new LiteDB.LiteDatabase(System.IO.Path.GetDirectoryName(
                          System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\UserData.db"))
                {
                    var col = db.GetCollection<FileCheckOutRecord>("CheckOutRecords", LiteDB.BsonAutoId.ObjectId);
                    col.EnsureIndex(x => x.Id, true);
                    var tempRecord = col.Query().Where(r => r.FileId == record.FileId && r.CheckOutUserId == record.CheckOutUserId).FirstOrDefault();
                    if (tempRecord != null)
                    {
                        col.Delete(tempRecord.Id);
                    }
                    // With BsonAutoId.ObjectId, LiteDB gives the inserted record a new ObjectId.
                    col.Insert(record);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns this user's local checkout records for the file, newest CheckOutTime first, or
        /// an empty list. Exceptions here are not caught.
        /// </summary>
        public static List<FileCheckOutRecord> CheckOutRecords(string userid, int fileid)
        {
            using (var db = new LiteDB.LiteDatabase(System.IO.Path.GetDirectoryName(
                        System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\UserData.db"))
            {
                var col = db.GetCollection<FileCheckOutRecord>("CheckOutRecords", LiteDB.BsonAutoId.ObjectId);
                return col.Query().Where(d => d.CheckOutUserId == userid && d.FileId == fileid).OrderByDescending(d => d.CheckOutTime).ToList();
            }
        }

        /// <summary>
        /// Opens a file version in the local workspace at RootFolder + reply path + file name. If
        /// the file exists and is not locked, the user is asked whether to download it again; a
        /// locked file makes the method return at once. Declining opens the folder instead. When
        /// downloading, a file with refs has the references and the main file fetched under their
        /// stored names, renamed, and the main file launched. A file without refs is downloaded
        /// straight to its name.
        /// </summary>
        internal static void FileOpen(int fileId, out string msg, int version = int.MaxValue)
        {
            msg = "";
            string fileInfoRes = GetFileInfo(fileId, version);
            JObject jo = JsonConvert.DeserializeObject<JObject>(fileInfoRes);
            if (jo["state"].ToString() == "1")
            {
                var file = jo["file"];
                string filename = file["FileName"].ToString();
                string ftppath = jo["detail"]["FilePath"].ToString();
                string path = jo["path"].ToString();



                // Root and path are joined with one separator and a trailing one is added:
                // "D:\Work\" and "\P1" give "D:\Work\P1\".
                string localpath = config.Instance().RootFolder;
                if (localpath.EndsWith("\\"))
                {
                    localpath = localpath.TrimEnd('\\');
                }
                localpath += path;
                if (!localpath.EndsWith("\\"))
                {
                    localpath += "\\";
                }

                // Both the folder and the file must resolve inside their parent; a file name such
                // as "..\x" fails the second test.
                if (!IsUnderFolder(config.Instance().RootFolder, localpath) || !IsUnderFolder(localpath, localpath + filename))
                {
                    msg = "文件路径无效。";
                    return;
                }

                FileInfo fileInfo = new FileInfo(localpath + filename);

                bool fileInUse = false;
                bool download = false;
                if (fileInfo.Exists)
                {
                    try
                    {

                        // An exclusive read-write open with FileShare.None fails while any other
                        // process holds the file, which is how an in-use file is detected.
                        FileStream fs = File.Open(localpath + filename, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

                        fs.Close();
                        fileInUse = false;
                    }
                    catch
                    {
                        fileInUse = true;
                    }
                    if (fileInUse)
                    {
                        // Returns quietly: msg stays empty and nothing is opened.
                        return;
                    }
                    DialogResult msgResult = MessageBox.Show("该文件在工作区已存在，是否需要重新下载该文件？", "", MessageBoxButtons.YesNo);
                    if (msgResult == DialogResult.Yes)
                    {
                        download = true;
                    }


                }
                else
                {
                    download = true;
                }

                if (download)
                {

                    FtpHelper fh = new FtpHelper();
                    // A refs entry in the reply switches to the multi-file download with renaming.
                    if (jo["refs"] != null)
                    {
                        //参照文件
                        JToken[] refs = jo["refs"].ToArray();
                        // GuidName and every RefName and FileName are checked before any download
                        // starts, so one bad name cancels the whole operation.
                        if (!IsUnderFolder(localpath, localpath + jo["detail"]["GuidName"].ToString()))
                        {
                            msg = "文件路径无效。";
                            return;
                        }
                        for (int i = 0; i < refs.Length; i++)
                        {
                            if (!IsUnderFolder(localpath, localpath + refs[i]["RefName"].ToString())
                                || !IsUnderFolder(localpath, localpath + refs[i]["FileName"].ToString()))
                            {
                                msg = "文件路径无效。";
                                return;
                            }
                        }
                        List<string> paths = new List<string>();
                        for (int i = 0; i < refs.Count(); i++)
                        {
                            paths.Add(refs[i]["FtpPath"].ToString());
                        }
                        // The main file's FTP path is the last entry in the list.
                        paths.Add(ftppath);
                        // The callback passed to FtpHelper renames the stored names to the real
                        // ones: the main file from GuidName to filename, and each reference from
                        // FileName to RefName. Each existing target is deleted first because
                        // File.Move throws when the destination exists.
                        fh.Download(paths, localpath, () =>
                        {
                            if (File.Exists(localpath + filename))
                            {
                                File.Delete(localpath + filename);
                            }
                            File.Move(localpath + jo["detail"]["GuidName"].ToString(), localpath + filename);

                            for (int i = 0; i < refs.Length; i++)
                            {
                                if (File.Exists(localpath + refs[i]["RefName"].ToString()))
                                {
                                    File.Delete(localpath + refs[i]["RefName"].ToString());
                                }
                                File.Move(localpath + refs[i]["FileName"].ToString(), localpath + refs[i]["RefName"].ToString());
                            }

                            // Process.Start on a file path opens it with its associated
                            // application.
                            System.Diagnostics.Process.Start(localpath + filename);
                        }
                        );
                    }
                    else
                    {
                        fh.Download(ftppath, localpath + filename, () => System.Diagnostics.Process.Start(localpath + filename));
                    }
                }
                else
                {
                    // Starting the folder path opens the folder in the shell's file browser.
                    System.Diagnostics.Process.Start(localpath);
                }
            }
            else
            {
                msg = jo["msg"].ToString();
            }
        }
        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="msg"></param>
        /// <param name="version"></param>
        internal static void FileDownload(int fileId, out string msg, int version = int.MaxValue, System.Action action = null)
        {
            msg = "";
            string fileInfoRes = GetFileInfo(fileId, version);
            JObject jo = JsonConvert.DeserializeObject<JObject>(fileInfoRes);
            if (jo["state"].ToString() == "1")
            {
                var file = jo["file"];
                string filename = file["FileName"].ToString();
                string ftppath = jo["detail"]["FilePath"].ToString();
                string path = jo["path"].ToString();

                string localpath = config.Instance().RootFolder;
                if (localpath.EndsWith("\\"))
                {
                    localpath = localpath.TrimEnd('\\');
                }
                localpath += path;
                if (!localpath.EndsWith("\\"))
                {
                    localpath += "\\";
                }
                // Unlike FileOpen, the file name is added before the check, so the whole file path
                // must resolve under RootFolder.
                localpath += filename;

                if (!IsUnderFolder(config.Instance().RootFolder, localpath))
                {
                    msg = "文件路径无效。";
                    return;
                }

                // The computed path only seeds the save dialog. The user may pick any location,
                // and the file is downloaded to the chosen name.
                SaveFileDialog sfd = new SaveFileDialog();
                FileInfo fileInfo = new FileInfo(localpath);

                DirectoryInfo di = new DirectoryInfo(fileInfo.DirectoryName);
                if (!di.Exists)
                {
                    // The suggested folder is created so that the dialog can open in it.
                    Directory.CreateDirectory(fileInfo.DirectoryName);
                }
                sfd.InitialDirectory = fileInfo.DirectoryName;
                sfd.FileName = fileInfo.Name;
                sfd.DefaultExt = fileInfo.Extension;
                DialogResult result = sfd.ShowDialog();
                // Cancelling leaves msg empty and downloads nothing.
                if (result == DialogResult.OK)
                {
                    string saveFilename = sfd.FileName;

                    FtpHelper fh = new FtpHelper();
                    // action is passed to FtpHelper.Download unchanged and may be null.
                    fh.Download(ftppath, saveFilename, action);
                }

            }
            else
            {
                msg = jo["msg"].ToString();
            }
        }

        /// <summary>
        /// Decides whether path resolves inside folder. Both are made absolute with
        /// Path.GetFullPath, the folder gets a trailing backslash, and the target must start with
        /// it, ignoring case. The backslash stops "D:\Work2\a" from passing as under "D:\Work". A
        /// null folder becomes "\", the root of the current drive. Any exception from GetFullPath,
        /// such as one for illegal characters, gives false.
        /// </summary>
        private static bool IsUnderFolder(string folder, string path)
        {
            try
            {
                string baseFull = Path.GetFullPath((folder ?? "").EndsWith("\\") ? (folder ?? "") : (folder ?? "") + "\\");
                string target = Path.GetFullPath(path);
                return target.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stores a mark record locally after deleting an existing one with the same FileId and
        /// MarkUserId, so each user keeps one per file. As in CheckOutRecordSave, every exception
        /// is swallowed.
        /// </summary>
        public static void MarkRecordSave(FileMarkRecord record)
        {
            try
            {
                using (var db = new LiteDB.LiteDatabase(System.IO.Path.GetDirectoryName(
                                          System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\UserData.db"))
                {
                    var col = db.GetCollection<FileMarkRecord>("MarkRecords", LiteDB.BsonAutoId.ObjectId);
                    col.EnsureIndex(x => x.Id, true);
                    var tempRecord = col.Query().Where(r => r.FileId == record.FileId && r.MarkUserId == record.MarkUserId).FirstOrDefault();
                    if (tempRecord != null)
                    {
                        col.Delete(tempRecord.Id);
                    }
                    col.Insert(record);
                }
            }
            catch
            {
            }
        }

    }
    /// <summary>
    /// Describes one file for upload and check-in and is serialised to JSON with these property
    /// names. GetTempFiles sets every property except refname, and leaves ftppath empty for Upload
    /// or FileCommit to fill.
    /// </summary>
    public class UploadFile
    {
        public string filename
        {
            get; set;
        }
        public string originalpath
        {
            get; set;
        }
        public string filetype
        {
            get; set;
        }
        public long filesize
        {
            get; set;
        }

        public string guidname
        {
            get; set;
        }

        /// <summary>
        /// Reference files returned by DwgHelper.GetDwgRef, or null when references were not
        /// requested.
        /// </summary>
        public List<UploadFile> filerefs
        {
            get; set;
        }
        /// <summary>
        /// Full path of the GUID-named temp copy, not of the original file.
        /// </summary>
        public string filelocalpath
        {
            get; internal set;
        }
        /// <summary>
        /// Remote path; empty until Upload or FileCommit assigns it, and only code in this assembly
        /// can set it.
        /// </summary>
        public string ftppath
        {
            get; internal set;
        }
        public string refname
        {
            get; set;
        }


    }
    /// <summary>
    /// Local LiteDB record of one checkout, stored in the CheckOutRecords collection.
    /// CheckOutRecordSave replaces any existing record with the same FileId and CheckOutUserId.
    /// </summary>
    public class FileCheckOutRecord
    {
        /// <summary>
        /// Assigned by LiteDB on insert and used as the key when a record is deleted.
        /// </summary>
        public LiteDB.ObjectId Id { get; set; }
        public int FileId { get; set; }

        public string FileName { get; set; }

        public string LocalPath { get; set; }

        public DateTime CheckOutTime { get; set; }

        public string CheckOutUserId { get; set; }

        /// <summary>
        /// Set from the checkout reply and used by FileCommit to build the
        /// /project/wbs/user/guidname upload path.
        /// </summary>
        public string ProjectId { get; internal set; }

        public string WbsId { get; internal set; }
    }
    /// <summary>
    /// Local record of a mark stored in the MarkRecords collection. GetFileMarkRecord and
    /// MarkCommit read it back by LocalPath and user, newest MarkTime first.
    /// </summary>
    public class FileMarkRecord
    {
        public LiteDB.ObjectId Id { get; set; }
        public int FileId { get; set; }

        public string FileName { get; set; }

        public string LocalPath { get; set; }

        /// <summary>
        /// The sort key that decides which record counts as the latest for a path.
        /// </summary>
        public DateTime MarkTime { get; set; }

        public string MarkUserId { get; set; }

        public string ProjectId { get; set; }
        public string WbsId { get; set; }

        public int FileYear { get; internal set; }
        public int FileVersion { get; internal set; }
    }
}

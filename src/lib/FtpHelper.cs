/*
 * Wraps one FluentFTP client, built from the config singleton's host, port and credentials, that
 * every instance method reuses for uploads and downloads. Batch uploads place files under a remote
 * folder made from the project, WBS and user ids. Downloads come in sync, async,
 * token-and-progress and callback forms, over single files or lists. Every call on an instance
 * goes through that one client object.
 */
using FluentFTP;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GARSATO.CoDesign.lib
{
    public class FtpHelper
    {
        private FtpClient client;

        public FtpHelper()
        {
            config c = config.Instance();
            client = new FtpClient(c.FtpHost, c.FtpPort, c.FtpUser, c.FtpPassword);
            // The connection is opened once here, before any transfer method runs, so the methods
            // below use the client without connecting again.
            client.AutoConnect();
        }

        /// <summary>
        /// Gathers each entry's local file plus its referenced files into one flat list and uploads
        /// them all into /projectId/wbsId/userId/, overwriting existing remote files and creating
        /// the folder when needed. Only the referenced files get their ftppath set; for example
        /// projectId P1, wbsId W2, userId U3 and filename a.dwg give /P1/W2/U3/a.dwg.
        /// </summary>
        public async Task<int> Upload(string projectId, string wbsId, string userId, Dictionary<string, UploadFile> dict, System.Threading.CancellationTokenSource cts, IProgress<FtpProgress> progress)
        {
            List<string> files = new List<string>();
            foreach(var file in dict)
            {
                files.Add(file.Value.filelocalpath);
                if (file.Value.filerefs != null && file.Value.filerefs.Count > 0)
                {
                    foreach(UploadFile fileref in file.Value.filerefs)
                    {
                        files.Add(fileref.filelocalpath);
                        fileref.ftppath = string.Format("/{0}/{1}/{2}/", projectId, wbsId, userId) + fileref.filename;
                    }
                }
            }

            return await client.UploadFilesAsync(files, string.Format("/{0}/{1}/{2}/", projectId, wbsId, userId), FtpRemoteExists.Overwrite, true, FtpVerify.None, FtpError.None, cts.Token, progress);
        }

        /// <summary>
        /// Passes its arguments straight to the batch Upload, so committed files land in the same
        /// remote folder layout.
        /// </summary>
        internal async Task<int> Commit(string projectId, string wbsId, int fileId, string userId, Dictionary<string, UploadFile> files, System.Threading.CancellationTokenSource cts, Progress<FtpProgress> ftpProgress)
        {
            return await Upload(projectId, wbsId, userId, files, cts, ftpProgress);
        }

        /// <summary>
        /// A failure ends the returned task, where the caller may await or catch it; action runs
        /// when the download ends without an exception.
        /// </summary>
        internal async Task Download(string filepath, string localpath, Action action)
        {
            await client.DownloadFileAsync(localpath, filepath);
            action?.Invoke();
        }

        /// <summary>
        /// Same pattern as Download: a failure ends the returned task and action is skipped.
        /// </summary>
        public async Task Upload(string filepath, string localpath ,Action action)
        {
            await client.UploadFileAsync(localpath, filepath);
            action?.Invoke();
        }

        public void Upload(string filepath, string localpath)
        {
            client.UploadFile(localpath, filepath, FtpRemoteExists.Overwrite, true);
        }

        internal async Task<FtpStatus> Download(string filepath, string localpath , System.Threading.CancellationTokenSource cts, IProgress<FtpProgress> progress)
        {
            // Append keeps an existing partial local file and continues it rather than starting
            // again.
            return await client.DownloadFileAsync(localpath, filepath, FtpLocalExists.Append, FtpVerify.None, progress, cts.Token);
        }

        internal async Task<int> Download(List<string> files, string localpath, System.Threading.CancellationTokenSource cts, IProgress<FtpProgress> progress)
        {
            return await client.DownloadFilesAsync(localpath, files, FtpLocalExists.Append, FtpVerify.None, FtpError.None, cts.Token, progress);
        }

        internal async Task Download(List<string> files, string localpath, Action action)
        {
            await client.DownloadFilesAsync(localpath, files, FtpLocalExists.Append, FtpVerify.None, FtpError.None);
            action?.Invoke();
        }


        internal void Download(string ftppath, string tempFilePath)
        {
            client.DownloadFile(tempFilePath, ftppath);
        }
    }
}

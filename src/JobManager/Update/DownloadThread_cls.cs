/*
 * Downloads one zip file asynchronously with a WebClient and fetches the remote zip list, passing
 * each result to delegate fields the caller assigns. DownloadZipFile starts a transfer. Its
 * progress and completion events pass through two private relays to DownloadProgressChangedHandler
 * and DownloadFileCompletedHandler, and the completion relay records a cancellation in the shared
 * downloadWasCancled flag. DownloadZipFileList asks Http_cls for the list and hands it to
 * DownloadFileListCompletedHandler. Errors go to the output box of the shared Main object.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using VALSALOR.Tools;

namespace JobManager.Update
{
    public class DownloadThread_cls
    {                              
        /// <summary>
        /// Holds the client of the most recent DownloadZipFile call, and each call replaces it with
        /// a new instance.
        /// </summary>
        WebClient _downloadWebClient;
        public delegate void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e);
        public delegate void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e);
        public delegate void DownloadFileListCompleted(List<ZipFile_cls> fileList);
        public delegate void UpdateOutputTextBox(string str_p);
        public DownloadProgressChanged DownloadProgressChangedHandler;
        public DownloadFileCompleted DownloadFileCompletedHandler;
        public DownloadFileListCompleted DownloadFileListCompletedHandler;
        public UpdateOutputTextBox UpdateOutputTextBoxHandler;
        private ZipFile_cls _actZipFile;

        public DownloadThread_cls()
        {
        }

        public WebClient downloadWebClient
        {
            get { return _downloadWebClient; }
            set { _downloadWebClient = value; }
        }

        private ZipFile_cls actZipFile
        {
            get { return _actZipFile; }
            set { _actZipFile = value; }
        }

        public void DownloadZipFile(ZipFile_cls zipFile_p)
        {
            try
            {
                actZipFile = zipFile_p;
                
                downloadWebClient = new WebClient();
                downloadWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(this.DownloadFileCompletedSub);
                downloadWebClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(this.DownloadProgressChangedSub);
                // Cleared before the transfer starts, so a cancellation left from an earlier
                // download is not read as belonging to this one. DownloadFileCompletedSub sets it
                // again only if this transfer is cancelled.
                Shared_cls.GetSharedObj().downloadWasCancled = false;

                downloadWebClient.Proxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                // Returns at once. The file is written to zipFile_DPNE and completion arrives
                // later through the event, so the file may not exist yet when this method returns.
                downloadWebClient.DownloadFileAsync(new Uri(zipFile_p.httpAdress), zipFile_p.zipFile_DPNE);
            }
            catch (Exception ex)
            {
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler.Invoke("+++ EXCEPTION +++\r\n" + ex.Message);
            }
        }

        private void DownloadFileCompletedSub(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                Shared_cls.GetSharedObj().downloadWasCancled = true;
            }
            // Called for cancelled, failed and successful transfers alike, so the handler must
            // inspect e itself. If the handler is not assigned, this call throws.
            DownloadFileCompletedHandler(sender, e);
        }

        private void DownloadProgressChangedSub(object sender, DownloadProgressChangedEventArgs e)
        {
            DownloadProgressChangedHandler(sender, e);
        }

        public void DownloadZipFileList()
        {
            try
            {
                Http_cls http = new Http_cls();
                List<ZipFile_cls> zipFileList = http.GetZipFileListFromHttp();

                // Runs on the thread that called this method, which Main starts for this purpose.
                // A null handler throws here and ends up in the catch below.
                DownloadFileListCompletedHandler(zipFileList);
            }
            catch (Exception ex)
            {
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler.Invoke(System.Drawing.Color.Red);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler.Invoke("+++ EXCEPTION +++\r\n" + ex.Message);
                // Keeps the red background visible for half a second. The next line then restores
                // the default colour kept in Shared_cls.
                Thread.Sleep(500);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler.Invoke(((System.Drawing.Color?)Shared_cls.GetSharedObj().outputTextBoxDefaultBackColor).GetValueOrDefault());
            }
        }
    }
}

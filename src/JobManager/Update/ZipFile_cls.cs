/*
 * Models one update zip, either a local file or an HTTP address, and carries it through download,
 * extraction into a fresh temporary folder, moving the extracted files under the shared root
 * folder, and archiving or deleting the zip. The constructor decides the source. DownloadZipFile
 * fills zipFile_DPNE for HTTP sources, ExtractZip sets extractFolder_DP, and CopyFiles reads it,
 * so calls must follow that order. Each step writes progress lines through threadMainObj on the
 * shared object. Failures in extract, copy and archive are caught: they turn the output box red
 * and set errorOnUpdate there rather than propagating.
 */
using System;
using VALSALOR.Tools;


namespace JobManager.Update {
    /// <summary>
    /// One instance per zip. The local path, the HTTP address and the extract folder are filled in
    /// at different stages, so which fields hold values depends on which methods have already run.
    /// </summary>
    public class ZipFile_cls {
        private string _zipFileName_NE;
        public string zipFileName_NE {
            get { return _zipFileName_NE; }
            set { _zipFileName_NE = value; }
        }
        /// <summary>
        /// Path of the zip on disk. Set only for local sources at construction; for HTTP sources it
        /// stays null until DownloadZipFile sets it to the temp download path.
        /// </summary>
        private string _zipFile_DPNE;
        public string zipFile_DPNE {
            get { return _zipFile_DPNE; }
            set { _zipFile_DPNE = value; }
        }
        /// <summary>
        /// Taken from ParsePath_N of the source. It names both the subfolder created inside the
        /// temporary extract location and the target subfolder under root_DP in CopyFiles.
        /// </summary>
        private string _folderName;
        public string folderName {
            get { return _folderName; }
            set { _folderName = value; }
        }
        /// <summary>
        /// Stays false unless PerformeExtract runs to its end, so callers can test it after
        /// ExtractZip.
        /// </summary>
        private bool _extractedSuccessfully;
        public bool extractedSuccessfully {
            get { return _extractedSuccessfully; }
            set { _extractedSuccessfully = value; }
        }
        /// <summary>
        /// Fixed to the Archiv.ZipSave folder under the application base directory;
        /// moveZipToArchive creates it if it is absent.
        /// </summary>
        private string _zipFileArchive_DP;
        private string zipFileArchive_DP {
            get { return _zipFileArchive_DP; }
            set { _zipFileArchive_DP = value; }
        }
        private bool _fromHttpServer;
        public bool fromHttpServer {
            get { return _fromHttpServer; }
            set { _fromHttpServer = value; }
        }
        private string _httpAdress;
        public string httpAdress {
            get { return _httpAdress; }
            set { _httpAdress = value; }
        }
        private string _version;
        public string version {
            get { return _version; }
            set { _version = value; }
        }
        /// <summary>
        /// Empty until PerformeExtract sets it. CopyFiles does nothing while this is empty, because
        /// Directory.Exists returns false for an empty path.
        /// </summary>
        private string _extractFolder_DP;
        public string extractFolder_DP {
            get { return _extractFolder_DP; }
            set { _extractFolder_DP = value; }
        }
        /// <summary>
        /// Sets all defaults before parsing, so version and extractFolder_DP are never null after
        /// construction.
        /// </summary>
        public ZipFile_cls(string zipFile_DPNE_p) {
            this.extractedSuccessfully = false;
            this.zipFileArchive_DP = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Archiv.ZipSave");
            this.fromHttpServer = false;
            this.version = "";
            this.extractFolder_DP = "";

            zipFileName_NE = VALSALOR.Tools.JF_ToolsFile.ParsePath_NE(zipFile_DPNE_p);
            folderName = VALSALOR.Tools.JF_ToolsFile.ParsePath_N(zipFile_DPNE_p);
            if(zipFile_DPNE_p.ToUpper().StartsWith("http".ToUpper())) {
                fromHttpServer = true;
                httpAdress = zipFile_DPNE_p;
            } else {
                zipFile_DPNE = zipFile_DPNE_p;
            }
        }

        public void ExtractZip() {
            PerformeExtract();
        }

        /// <summary>
        /// Downloads the zip into the temp folder, then moves it into the application base
        /// directory and refreshes the list of local zips.
        /// </summary>
        public void DownloadZipFile() {
            string tempZipFile_DPNE = System.IO.Path.Combine(System.IO.Path.GetTempPath(), zipFileName_NE);
            // Deletes a leftover copy first, so the later File.Exists check cannot be satisfied by
            // an earlier download.
            if(System.IO.File.Exists(tempZipFile_DPNE)) {
                System.IO.File.Delete(tempZipFile_DPNE);
            }
            // Assigned before the download starts, because the Http_cls call receives this object
            // and the existence check below looks at this path.
            zipFile_DPNE = tempZipFile_DPNE;
            // The reset comes before the download is started. WaitOne below then blocks this
            // thread until _WaitHandle_DownloadSuccessfully is signalled.
            Shared_cls.Reset_WaitHandle_DownloadSuccessfully();
            Http_cls http = new Http_cls();
            Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("From", 11, ".", ": ") + httpAdress);
            http.DownloadZipFromHttpToTempDir(this);
            Shared_cls._WaitHandle_DownloadSuccessfully.WaitOne();
            // If no file exists at the temp path after the wait, the method returns without any
            // further output.
            if(System.IO.File.Exists(zipFile_DPNE)) {
                try {
                    string to_DP = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, this.zipFileName_NE);
                    // File.Move throws when the target exists, so an older zip of the same name in
                    // the base directory is removed first.
                    if(System.IO.File.Exists(to_DP)) {
                        System.IO.File.Delete(to_DP);
                    }
                    Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("To", 11, ".", ": ") + to_DP);
                    System.IO.File.Move(zipFile_DPNE, to_DP);
                    Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Result", 11, ".", ": ") + "OK");
                    ZipFiles_cls zipFiles = new ZipFiles_cls();
                    // The list is rebuilt from the base directory, which now holds the moved zip.
                    Shared_cls.GetSharedObj().threadMainObj.SetZipFilesToLocalCheckBoxList(zipFiles.GetZipFileListFromApplicationPath());
                } catch(Exception ex) {
                    Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler(System.Drawing.Color.Red);
                    Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Result", 11, ".", ": ") + "ERR Msg: " + ex.Message);
                    // The 500 ms pause keeps the red background visible before the default colour
                    // is restored. A null default colour falls back to default(Color).
                    System.Threading.Thread.Sleep(500);
                    Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler((System.Drawing.Color)(Shared_cls.GetSharedObj().outputTextBoxDefaultBackColor ?? default(System.Drawing.Color)));
                }
            }
        }

        private void PerformeExtract() {
            try {
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler("");
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Extract", 11, ".", ": ")   + "Content [" + DateTime.Now.ToString("dd.MM.yyy HH:mm:ss") + "]");
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("From", 11, ".", ": ") + zipFile_DPNE);
                // Each call uses a new random temp name, so separate extractions get separate
                // locations. folderName is then appended below it.
                this.extractFolder_DP = System.IO.Path.Combine(VALSALOR.Tools.JF_ToolsFile.ParsePath_DPN(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName())), folderName);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("To", 11, ".", ": ") + extractFolder_DP);
                // Removing and recreating the folder means the extraction always starts from an
                // empty directory.
                if(System.IO.Directory.Exists(extractFolder_DP)) {
                    System.IO.Directory.Delete(extractFolder_DP, true);
                }
                System.IO.Directory.CreateDirectory(extractFolder_DP);

                Xceed.Zip.Licenser.LicenseKey = @"YOUR-XCEED-ZIP-LICENSE-KEY";
                Xceed.FileSystem.DiskFile diskFile = new Xceed.FileSystem.DiskFile(zipFile_DPNE);
                Xceed.FileSystem.AbstractFolder zipArchive = new Xceed.Zip.ZipArchive(diskFile);
                Xceed.FileSystem.DiskFolder rootFolder = new Xceed.FileSystem.DiskFolder(extractFolder_DP);
                // Copies the whole archive, subfolders included, into the extract folder and
                // replaces existing files.
                zipArchive.CopyFilesTo(rootFolder, true, true);

                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Result", 11, ".", ": ") + "OK");
                this.extractedSuccessfully = true;
            } catch(Exception ex) {
                // On failure, extractedSuccessfully stays false and errorOnUpdate is set. The
                // output box stays red for 500 ms, then returns to its default colour.
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler(System.Drawing.Color.Red);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Result", 11, ".", ": ") + "ERR Msg: " + ex.Message);
                    Shared_cls.GetSharedObj().errorOnUpdate = true;
                System.Threading.Thread.Sleep(500);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler((System.Drawing.Color)(Shared_cls.GetSharedObj().outputTextBoxDefaultBackColor ?? default(System.Drawing.Color)));
            }
        }

        /// <summary>
        /// Needs ExtractZip to have set extractFolder_DP. Every extracted file is moved to the same
        /// relative path under root_DP\folderName, overwriting files already there.
        /// </summary>
        public void CopyFiles() {
            try {
                if(System.IO.Directory.Exists(extractFolder_DP)) {
                    // The log sits inside the extract folder. It is only written when a file
                    // fails, and in that case the folder is kept.
                    string logDP_p = System.IO.Path.Combine(extractFolder_DP, "CopyErrorFiles.log");
                    bool alleFilesUpdatedSuccessfull = true;
                    string toPath_DP = System.IO.Path.Combine(Shared_cls.GetSharedObj().root_DP, folderName);

                    Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler("");
                    Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Update", 11, ".", ": ") + folderName + "[" + DateTime.Now.ToString("dd.MM.yyy HH:mm:ss") + "]");
                    Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("From", 11, ".", ": ") + extractFolder_DP);
                    Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("To", 11, ".", ": ") + toPath_DP);

                    // Full paths of all files at every depth. Each one gets its own try below, so
                    // one failing file does not stop the rest.
                    string[] files = System.IO.Directory.GetFiles(extractFolder_DP, "*.*", System.IO.SearchOption.AllDirectories);
                    Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Files", 11, ".", ": "));
                    foreach(string fromFile_DPN in files) {
                        // Swaps the extract folder prefix for the target. For example, with
                        // extract folder T\X\App, target R\App and file T\X\App\sub\a.dll, the
                        // result is R\App\sub\a.dll.
                        string toFile_DPN = fromFile_DPN.Replace(extractFolder_DP, toPath_DP);
                        if(!System.IO.Directory.Exists(VALSALOR.Tools.JF_ToolsFile.ParsePath_DP(toFile_DPN))) {
                            // Creates the missing target subfolders one file at a time, so nested
                            // structures are rebuilt as they are met.
                            System.IO.Directory.CreateDirectory(VALSALOR.Tools.JF_ToolsFile.ParsePath_DP(toFile_DPN));
                        }
                        try {
                            Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("From", 11, ".", ": ") + fromFile_DPN);
                            Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("To", 11, ".", ": ") + toFile_DPN);
                            // The third argument allows overwriting an existing target file.
                            My.MyProject.Computer.FileSystem.MoveFile(fromFile_DPN, toFile_DPN, true);
                            Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Result", 11, ".", ": ") + "OK");

                        } catch(Exception Ex) {
                            alleFilesUpdatedSuccessfull = false;
                            Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Result", 11, ".", ": ") + "ERR Msg: " + Ex.Message);
                            try {
                                // Failing to write the log is ignored, so logging cannot abort the
                                // copy loop.
                                System.IO.File.AppendAllText(logDP_p, toFile_DPN + System.Environment.NewLine);
                            } catch(Exception) {
                            }
                        }
                    }
                    if(alleFilesUpdatedSuccessfull) {
                        Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Result", 11, ".", ": ") + "OK (all files are updated)");
                        try {
                            // The temp folder is deleted only when every file moved. Any deletion
                            // error is ignored.
                            System.IO.Directory.Delete(extractFolder_DP, true);
                        } catch(Exception) {
                        }
                    } else {
                        Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler(System.Drawing.Color.Red);
                        Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler("Error: copying files, check log: " + logDP_p);
                        // The message box blocks this thread until the user answers. Only OK opens
                        // the log through Process.Start.
                        if(Microsoft.VisualBasic.Interaction.MsgBox("Please check the files in the following log file: " + logDP_p, Microsoft.VisualBasic.MsgBoxStyle.OkCancel, null) == Microsoft.VisualBasic.MsgBoxResult.Ok) {
                            try {
                                System.Diagnostics.Process.Start(logDP_p);
                            } catch(Exception) {
                            }
                        }
                        Shared_cls.GetSharedObj().errorOnUpdate = true;
                        System.Threading.Thread.Sleep(500);
                        Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler((System.Drawing.Color)(Shared_cls.GetSharedObj().outputTextBoxDefaultBackColor ?? default(System.Drawing.Color)));
                    }
                }
            } catch(Exception Ex) {
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler(System.Drawing.Color.Red);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Result", 11, ".", ": ") + "ERR Msg: " + Ex.Message);
                Shared_cls.GetSharedObj().errorOnUpdate = true;
                System.Threading.Thread.Sleep(500);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler((System.Drawing.Color)(Shared_cls.GetSharedObj().outputTextBoxDefaultBackColor ?? default(System.Drawing.Color)));
            }
        }

        /// <summary>
        /// Moves the zip at zipFile_DPNE into the archive folder under its zipFileName_NE name,
        /// replacing an archived zip of that name.
        /// </summary>
        public void moveZipToArchive() {
            try {
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler("");
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Archiv", 11, ".", ": ") + zipFileName_NE + "[" + DateTime.Now.ToString("dd.MM.yyy HH:mm:ss") + "]");
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("From", 11, ".", ": ") + zipFile_DPNE);
                if(!System.IO.Directory.Exists(zipFileArchive_DP)) {
                    System.IO.Directory.CreateDirectory(zipFileArchive_DP);
                }
                string path_DPN = System.IO.Path.Combine(zipFileArchive_DP, zipFileName_NE);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("To", 11, ".", ": ") + path_DPN);
                My.MyProject.Computer.FileSystem.MoveFile(zipFile_DPNE, path_DPN, true);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Result", 11, ".", ": ") + "OK");
            } catch(Exception Ex) {
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler(System.Drawing.Color.Red);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Result", 11, ".", ": ") + "ERR Msg: " + Ex.Message);
                Shared_cls.GetSharedObj().errorOnUpdate = true;
                System.Threading.Thread.Sleep(500);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler((System.Drawing.Color)(Shared_cls.GetSharedObj().outputTextBoxDefaultBackColor ?? default(System.Drawing.Color)));
            }
        }

        /// <summary>
        /// Errors here are only written as text: no red colour and no errorOnUpdate. "Done" is
        /// reported even when no file existed.
        /// </summary>
        public void DeleteZipFile() {
            try {
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler("Start: delete " + zipFile_DPNE);
                if(System.IO.File.Exists(zipFile_DPNE)) {
                    System.IO.File.Delete(zipFile_DPNE);
                }
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler("Done: " + zipFile_DPNE + " was deleted successfully");
            }catch(Exception ex) {
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(ex.Message);
            }
        }

        /// <summary>
        /// Appends the version only when it is non-empty. For example, a name "A" with version
        /// "1.2" gives "A (V.1.2)".
        /// </summary>
        public override string ToString() {
            string str = this.zipFileName_NE;
            if(this.version != null && !this.version.Equals("")) {
                str += " (V." + this.version + ")";
            }
            return str;
        }
    }
}

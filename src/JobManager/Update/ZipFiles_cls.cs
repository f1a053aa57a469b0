/*
 * Collects ZipFile_cls objects, either from command-line arguments that name existing .zip files
 * or from the zips in the application base directory merged with those arguments.
 */
using System;
using System.Collections.Generic;
using VALSALOR.Tools;

namespace JobManager.Update {
    public class ZipFiles_cls {
        private List<ZipFile_cls> _zipFileList;
        public List<ZipFile_cls> zipFileList {
            get { return _zipFileList; }
            set { _zipFileList = value; }
        }        
        
        public ZipFiles_cls() {
            this.zipFileList = new List<ZipFile_cls>();
        }

        /// <summary>
        /// Keeps the passed list itself, not a copy, so outside changes to it show here.
        /// </summary>
        public ZipFiles_cls(List<ZipFile_cls> zipFileList_p) {
            zipFileList = zipFileList_p;
        }

        public void GetZipFilesFromCommandLineArguments() {
            // Only arguments that pass ArgumentIsZipFile are added. Because that check needs an
            // existing file, HTTP addresses given as arguments are skipped.
            foreach(string argument in My.MyProject.Application.CommandLineArgs) {
                if(ArgumentIsZipFile(argument)) {
                    ZipFile_cls zipFile = new ZipFile_cls(argument);
                    this.zipFileList.Add(zipFile);
                }
            }
        }

        private bool ArgumentIsZipFile(string argument_p) {
            if(System.IO.File.Exists(argument_p)) {
                // The extension from ParsePath_E is compared with ".ZIP" ignoring case, so ".Zip"
                // also passes.
                if(JF_ToolsFile.ParsePath_E(argument_p).ToUpper().Equals(".zip".ToUpper())) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds and returns a new list; the local zipFileList hides the property, which this
        /// method does not change.
        /// </summary>
        public List<ZipFile_cls> GetZipFileListFromApplicationPath() {
            List<ZipFile_cls> zipFileList = new List<ZipFile_cls>();
            // Only the base directory itself is searched, not its subfolders.
            string[] files = System.IO.Directory.GetFiles(System.AppDomain.CurrentDomain.BaseDirectory, "*.zip", System.IO.SearchOption.TopDirectoryOnly);
            foreach(string file_DPNE in files) {
                ZipFile_cls zipFile = new ZipFile_cls(file_DPNE);
                zipFileList.Add(zipFile);
            }
            // The zips named on the command line stay in the list while they exist.
            ZipFiles_cls commandLineZipFiles = new ZipFiles_cls();
            commandLineZipFiles.GetZipFilesFromCommandLineArguments();
            foreach(ZipFile_cls zipFile in commandLineZipFiles.zipFileList) {
                // GetFullPath turns a relative argument into an absolute path, so it can be
                // matched against the full paths that GetFiles returned. A zip found both ways is
                // listed once.
                if(!zipFileList.Exists(listed => listed.zipFile_DPNE.Equals(System.IO.Path.GetFullPath(zipFile.zipFile_DPNE)))) {
                    zipFileList.Add(zipFile);
                }
            }
            return zipFileList;
        }
    }
}

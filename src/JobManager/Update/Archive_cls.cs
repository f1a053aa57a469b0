/*
 * Moves the installed copy of a zip's folder under an archive folder before an update replaces it,
 * and writes each step to the main thread's output box. The destination is the shared archive
 * folder when one is set, and otherwise a folder named after the current time. A failure is
 * reported, flagged on the shared object and swallowed rather than thrown.
 */
using System;
using System.IO;
using VALSALOR.Tools;

namespace JobManager.Update
{
    /// <summary>
    /// Keeps the installed version of a zip's folder: before the new files are copied,
    /// <root>\<folder> is moved into this session's archive folder, <root>\Archiv\<start time>.
    /// </summary>
    public class Archive_cls
    {
        private ZipFile_cls _zipFile;
        private string _root_DP;

        public Archive_cls(ZipFile_cls zipFile_p, string root_DP_p)
        {
            zipFile = zipFile_p;
            root_DP = root_DP_p;
        }

        private ZipFile_cls zipFile
        {
            get { return _zipFile; }
            set { _zipFile = value; }
        }

        private string root_DP
        {
            get { return _root_DP; }
            set { _root_DP = value; }
        }

        public string GetArchiveFolder()
        {
            // Each call reads the current time to the second, so two calls made a second apart
            // give different folders.
            return Path.Combine(Path.Combine(root_DP, "Archiv"), DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
        }

        /// <summary>
        /// Only a zip that was extracted replaces its folder, and a folder not installed yet has
        /// nothing to keep.
        /// </summary>
        public void MoveOldFolderToArchive()
        {
            string oldFolder_DP = Path.Combine(root_DP, zipFile.folderName);
            // Returns quietly when there is nothing to replace, so no archive folder is created
            // for this zip.
            if (!zipFile.extractedSuccessfully || !Directory.Exists(oldFolder_DP))
            {
                return;
            }
            try
            {
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler("");
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Archiv", 11, ".", ": ") + zipFile.folderName + "[" + DateTime.Now.ToString("dd.MM.yyy HH:mm:ss") + "]");
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("From", 11, ".", ": ") + oldFolder_DP);
                string archiveFolder_DP = Shared_cls.GetSharedObj().archiveFolder_DP ?? GetArchiveFolder();
                string toFolder_DP = Path.Combine(archiveFolder_DP, zipFile.folderName);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("To", 11, ".", ": ") + toFolder_DP);
                // Creates the archive folder and any missing parents first, because Directory.Move
                // does not create the destination's parent; the move still fails if toFolder_DP
                // already exists.
                Directory.CreateDirectory(archiveFolder_DP);
                Directory.Move(oldFolder_DP, toFolder_DP);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Result", 11, ".", ": ") + "OK");
            }
            catch (Exception ex)
            {
                // Shows the output box red for half a second, then restores its stored default
                // colour, or default(Color) when none is stored; errorOnUpdate records the failure
                // on the shared object.
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler(System.Drawing.Color.Red);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Result", 11, ".", ": ") + "ERR Msg: " + ex.Message);
                Shared_cls.GetSharedObj().errorOnUpdate = true;
                System.Threading.Thread.Sleep(500);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler((System.Drawing.Color)(Shared_cls.GetSharedObj().outputTextBoxDefaultBackColor ?? default(System.Drawing.Color)));
            }
        }
    }
}

/*
 * Runs the work behind the update form: choosing the starting source, filling the local and web
 * checked lists, downloading the selected zips and applying them. Every change to the UI goes
 * through delegate fields that the form assigns. Several steps reach the handlers through
 * Shared_cls.GetSharedObj().threadMainObj, so that shared reference must be set for the log lines
 * to appear. ChooseInitialUpdateType stores the root folder in the shared state, where the list
 * filters and PerformUpdate later read it. DownloadThread_cls fetches the web list on a new
 * thread, and its callback SetZipFilesToHttpCheckBoxList fills that list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Threading;
using VALSALOR.Tools;

namespace JobManager.Update
{
    public class Main
    {   
        public delegate void UpdateOutputTextBox(string str_p);
        /// <summary>
        /// The arguments name the target list, the item, its checked state and whether to clear the
        /// list. The calls below pass a null item with the clear flag set to empty a list.
        /// </summary>
        public delegate void UpdateCheckedListBox(UpdateType checkedListBox_p, object item_p, bool checked_p, bool clearList_p);
        public delegate void UpdateProgressLabel(string str_p);
        public delegate void UpdateProgressBarText(string str_p);
        public delegate void UpdateProgressBarValue(int value_p);
        public delegate void UpdateOutputTextBoxBackgroundColor(Color color_p);
        public delegate void DownloadZipFile(ZipFile_cls zipFile_p);
        public delegate void SetButtonAfterUpdate();
        public delegate void SetButtonAfterDownload();
        public delegate void SetRadioButton(UpdateType radioButtonType);

        public UpdateCheckedListBox UpdateCheckedListBoxHandler;
        public UpdateOutputTextBox UpdateOutputTextBoxHandler;
        public UpdateProgressBarText UpdateProgressBarTextHandler;
        public UpdateProgressBarValue UpdateProgressBarValueHandler;
        public UpdateProgressLabel UpdateProgressLabelHandler;
        public UpdateOutputTextBoxBackgroundColor UpdateOutputTextBoxBackgroundColorHandler;
        public DownloadZipFile DownloadZipFileHandler;
        public SetButtonAfterUpdate SetButtonAfterUpdateHandler;
        public SetButtonAfterDownload SetButtonAfterDownloadHandler;
        public SetRadioButton SetRadioButtonHandler;


        public void ChooseInitialUpdateType()
        {
            // Turns off the WinForms cross-thread check for the whole process. The delegates can
            // then touch controls directly when invoked from worker threads, such as the one
            // started in SetZipFilesToCheckBoxListThreadStart.
            System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = false;

            UpdateProgressBarTextHandler("");

            Root_DP_cls root_DP = new Root_DP_cls();

            // Kept in the shared state because PerformUpdate and both list fillers combine it with
            // folder names.
            Shared_cls.GetSharedObj().root_DP = root_DP.GetRootDP();

            // Without an existing root folder, nothing is listed, no source is chosen and the user
            // only sees the red message.
            if (Shared_cls.GetSharedObj().root_DP != null
                    && Directory.Exists(Shared_cls.GetSharedObj().root_DP))
            {
                ZipFiles_cls zipFiles = new ZipFiles_cls();
                SetZipFilesToLocalCheckBoxList(zipFiles.GetZipFileListFromApplicationPath());
                // The starting source is chosen by looking at the form's local list after it is
                // filled. Any listed local zip, checked or not, selects local; an empty list
                // selects web.
                if (My.MyProject.Forms.UpdateForm.localCheckedListBox.Items.Count > 0)
                {
                    My.MyProject.Forms.UpdateForm.SetRadioButton(UpdateType.local);
                }
                else
                {
                    My.MyProject.Forms.UpdateForm.SetRadioButton(UpdateType.web);
                }
            }
            else
            {
                UpdateOutputTextBoxBackgroundColorHandler(Color.Red);
                UpdateOutputTextBoxHandler("JobManager root dir couldn't be found!");
            }
        }

        /// <summary>
        /// Handles the zips one after another on the calling thread. Only zips marked
        /// fromHttpServer are fetched, and every zip gets start and end lines in the output box.
        /// </summary>
        public void DownloadZipFiles(ZipFiles_cls zipFiles_obj_p)
        {
            foreach (ZipFile_cls zipFile in zipFiles_obj_p.zipFileList)
            {
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler("");
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(GetDateStrForOutput());
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Start", 11, ".", ": ") + "Download " + zipFile.zipFileName_NE);

                if (zipFile.fromHttpServer)
                {
                    zipFile.DownloadZipFile();
                }

                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("End", 11, ".", ": ") + "Download " + zipFile.zipFileName_NE);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(GetDateStrForOutput());
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler("");
            }

            UpdateOutputTextBoxHandler("");
            // Reached after the last zip. The output box turns green, and the form's buttons are
            // then reset through SetButtonAfterDownloadHandler.
            UpdateOutputTextBoxBackgroundColorHandler(Color.Green);
            UpdateOutputTextBoxHandler("Downloads done!");

            SetButtonAfterDownloadHandler();

        }              
      
        /// <summary>
        /// For each zip in order, extracts it, moves the old folder to the archive, copies the
        /// files, and moves the zip to the archive only when extraction succeeded. The shared
        /// errorOnUpdate flag then decides whether the final result is shown in red or green.
        /// </summary>
        public void PerformUpdate(ZipFiles_cls zipFiles_obj_p)
        {
            UpdateProgressLabelHandler("");
            UpdateProgressBarTextHandler("");
            UpdateProgressBarValueHandler(0);
            // outputTextBoxDefaultBackColor is stored as an object. Casting it to Color? gives
            // null when nothing was stored, and GetValueOrDefault then yields the default Color.
            UpdateOutputTextBoxBackgroundColorHandler(((Color?)Shared_cls.GetSharedObj().outputTextBoxDefaultBackColor).GetValueOrDefault());

            // Cleared before the loop, so an error from an earlier run in the same process does
            // not turn this result red.
            Shared_cls.GetSharedObj().errorOnUpdate = false;
            foreach (ZipFile_cls zipFile in zipFiles_obj_p.zipFileList)
            {
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler("");
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(GetDateStrForOutput());
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Start", 11, ".", ": ") + "Processing " + zipFile.folderName);
               
                Archive_cls archive = new Archive_cls(zipFile, Shared_cls.GetSharedObj().root_DP);

                // Resolved only once, from the first zip's Archive_cls. Because it stays in the
                // shared state, later zips and later calls reuse the same archive folder.
                if (Shared_cls.GetSharedObj().archiveFolder_DP == null)
                {                    
                    Shared_cls.GetSharedObj().archiveFolder_DP = archive.GetArchiveFolder();
                }
                
                zipFile.ExtractZip();
                archive.MoveOldFolderToArchive();

                zipFile.CopyFiles();

                // A zip whose extraction failed is not moved to the archive.
                if (zipFile.extractedSuccessfully)
                {
                    zipFile.moveZipToArchive();
                }

                // Rebuilds the local list after each zip, so the form shows the state of the
                // application folder as processing goes on.
                SetZipFilesToLocalCheckBoxList(zipFiles_obj_p.GetZipFileListFromApplicationPath());

                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler("");
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("End", 11, ".", ": ") + "Processing " + zipFile.folderName);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(GetDateStrForOutput());
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler("");
            }
            
            if (Shared_cls.GetSharedObj().errorOnUpdate)
            {
                UpdateOutputTextBoxBackgroundColorHandler(Color.Red);
                UpdateOutputTextBoxHandler("Update done with errors!");
            }
            else
            {
                UpdateOutputTextBoxBackgroundColorHandler(Color.Green);
                UpdateOutputTextBoxHandler("Update sucessfully done!");
            }

            SetButtonAfterUpdateHandler();
        }

        /// <summary>
        /// Builds a separator line that ends with the current time in brackets. yyy prints at least
        /// three year digits, so a four-digit year appears in full.
        /// </summary>
        private string GetDateStrForOutput()
        {
            return "-----------------------------------------------------------------[" + DateTime.Now.ToString("dd.MM.yyy HH:mm:ss") + "]----";
        }

        /// <summary>
        /// Clears the web list on the calling thread before the worker starts, so entries from an
        /// earlier fetch are not mixed with the new ones. The callback that fills the list then
        /// runs on the worker thread.
        /// </summary>
        public void SetZipFilesToCheckBoxListThreadStart()
        {
            try
            {
                DownloadThread_cls download = new DownloadThread_cls();
                download.DownloadFileListCompletedHandler = new DownloadThread_cls.DownloadFileListCompleted(this.SetZipFilesToHttpCheckBoxList);
                
                ThreadStart threadStart = new ThreadStart(download.DownloadZipFileList);
                Thread thread = new Thread(threadStart);
                UpdateCheckedListBoxHandler(UpdateType.web, null, true, true);
                thread.Start();
            }
            catch (Exception ex)
            {
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Error", 11, ".", ": ") + "Msg " + ex.Message);
            }           
        }

        public void SetZipFilesToLocalCheckBoxList(List<ZipFile_cls> zipFiles_p)
        {
            UpdateCheckedListBoxHandler(UpdateType.local, null, true, true);            
            
            foreach (ZipFile_cls zipFile in zipFiles_p)
            {
                // Matching uses ToString and ignores case. The 92-Update.zip entry is listed but
                // left unchecked. The 11-Documentation.Custom.zip entry is hidden once its folder
                // already exists under the root. Every other zip is added checked.
                if (zipFile.ToString().ToUpper().Equals("92-Update.zip".ToUpper()))
                {
                    UpdateCheckedListBoxHandler(UpdateType.local, zipFile, false, false);
                    continue;
                }
                else if (zipFile.ToString().ToUpper().Equals("11-Documentation.Custom.zip".ToUpper()) 
                    && Directory.Exists(Path.Combine(Shared_cls.GetSharedObj().root_DP, zipFile.folderName)))
                {
                    continue;
                }
                else
                {
                    UpdateCheckedListBoxHandler(UpdateType.local, zipFile, true, false);
                }
            }
                
        }

        /// <summary>
        /// Every web entry is added unchecked. The documentation zip is skipped under the same
        /// folder test as in the local list, and names are matched through zipFileName_NE instead
        /// of ToString.
        /// </summary>
        public void SetZipFilesToHttpCheckBoxList(List<ZipFile_cls> zipFileList_p)
        {
            try
            {
                foreach (ZipFile_cls zipFile in zipFileList_p)
                {
                    if (zipFile.zipFileName_NE.ToUpper().Equals("92-Update.zip".ToUpper()))
                    {
                        UpdateCheckedListBoxHandler(UpdateType.web, zipFile, false, false);
                        continue;
                    }
                    else if (zipFile.zipFileName_NE.ToUpper().Equals("11-Documentation.Custom.zip".ToUpper()) 
                        && Directory.Exists(Path.Combine(Shared_cls.GetSharedObj().root_DP, zipFile.folderName)))
                    {
                        continue;
                    }
                    else
                    {
                        UpdateCheckedListBoxHandler(UpdateType.web, zipFile, false, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler(JF_ToolsString.StringFillToLengthR("Error", 11, ".", ": ") + "Msg " + ex.Message);
            }
        }
    }
}

/*
 * Drives the update program end to end through its form. Each test writes zips beside the program
 * or serves them from a local HttpListener, then starts the form as Main would. It clicks buttons
 * and pumps the message loop with WaitFor until the worker threads kept in the shared object end,
 * then checks controls, output text and files under a per-test root. Shared_cls.GetSharedObj
 * returns one object for the whole test run, so StartProgram clears its thread and archive folder
 * first and sets root_DP after the form is shown. Dispose closes the form and the server, then
 * removes every zip and the Archiv.ZipSave folder from the program folder, and finally the root.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JobManager.Update.Tests
{
    // The program's jobs, run through its form under Xvfb. The program's folder is the test's own
    // folder, so the zips of each test are put there and removed again.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The program lists the zips in the test's base directory, so what a test writes here is
        /// what the form shows; the folder is shared by all tests, which is why Dispose empties it.
        /// </summary>
        private static readonly string programDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new Guid per test instance keeps each test's installed folders and its Archiv folder
        /// apart from the others.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "root-" + Guid.NewGuid());
        private UpdateForm form;
        private HttpListener server;

        public ProgramTests()
        {
            Directory.CreateDirectory(root);
        }

        /// <summary>
        /// xUnit makes a new instance for each test and calls Dispose after it. Every *.zip in the
        /// program folder is deleted, including zips a test downloaded.
        /// </summary>
        public void Dispose()
        {
            if (form != null)
            {
                form.Close();
                form.Dispose();
            }
            if (server != null)
            {
                server.Close();
            }
            foreach (string zip in Directory.GetFiles(programDir, "*.zip"))
            {
                File.Delete(zip);
            }
            if (Directory.Exists(Path.Combine(programDir, "Archiv.ZipSave")))
            {
                Directory.Delete(Path.Combine(programDir, "Archiv.ZipSave"), true);
            }
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Builds a zip with one text entry in memory. The archive is disposed before ToArray
        /// because ZipArchive writes its central directory only on dispose; ToArray still works on
        /// the MemoryStream that the archive closed.
        /// </summary>
        private static byte[] MakeZip(string name, string text)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(memory, ZipArchiveMode.Create))
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open()))
                {
                    writer.Write(text);
                }
                return memory.ToArray();
            }
        }

        // Starts the program as Main does: the default form instance, shown; then its jobs work
        // under root.
        private void StartProgram()
        {
            // The shared object outlives each form, so a thread or archive folder left by an
            // earlier test is cleared before the new form starts.
            Shared_cls.GetSharedObj().threadMainObj = null;
            Shared_cls.GetSharedObj().archiveFolder_DP = null;
            form = My.MyProject.Forms.UpdateForm;
            form.Show();
            Application.DoEvents();
            // root_DP is set only after the form is shown, so its startup work runs before it is
            // set and the jobs started later by clicks use it.
            Shared_cls.GetSharedObj().root_DP = root;
        }

        /// <summary>
        /// Polls done every 20 ms while pumping the message loop, so form events and worker updates
        /// keep being handled during the wait. It fails with "timed out" after 30 seconds, and a
        /// final DoEvents handles what was queued just before done became true.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Application.DoEvents();
        }

        /// <summary>
        /// A thread that was never created counts as not running.
        /// </summary>
        private static bool Running(Thread thread)
        {
            return thread != null && thread.IsAlive;
        }

        // A server for the web jobs; a file whose content is null is sent slowly, without end.
        private void Serve(params object[] pathAndContent)
        {
            // The port is picked at random in 20000–40000 and not checked first, so a port already
            // in use makes Start throw.
            int port = new Random().Next(20000, 40000);
            server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            // Points the program's web jobs at this server.
            Http_cls.adress = "http://127.0.0.1:" + port + "/";
            new Thread(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, and that ends this
                    // background thread.
                    try { context = server.GetContext(); } catch (Exception) { return; }
                    // The arguments alternate path and content, so the content sits right after
                    // its path. For Serve("/slow.zip", null), i is 0 and body is null.
                    int i = Array.IndexOf(pathAndContent, context.Request.Url.AbsolutePath);
                    byte[] body = i < 0 ? null : pathAndContent[i + 1] as byte[];
                    try
                    {
                        if (i < 0) { context.Response.StatusCode = 404; }
                        else if (body == null)
                        {
                            // Declares 100,000,000 bytes but sends 1000 zero bytes every 50 ms
                            // without end. The loop is left only when the write throws after the
                            // client goes, and then the next request is taken.
                            context.Response.ContentLength64 = 100000000;
                            while (true) { context.Response.OutputStream.Write(new byte[1000], 0, 1000); Thread.Sleep(50); }
                        }
                        else { context.Response.OutputStream.Write(body, 0, body.Length); }
                        context.Response.Close();
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void StartListsTheProgramFolderZipsInLocalMode()
        {
            File.WriteAllBytes(Path.Combine(programDir, "01-App.zip"), MakeZip("a.txt", "a"));
            File.WriteAllBytes(Path.Combine(programDir, "92-Update.zip"), MakeZip("u.txt", "u"));
            File.WriteAllBytes(Path.Combine(programDir, "11-Documentation.Custom.zip"), MakeZip("d.txt", "d"));
            // A folder named like the documentation zip, beside the program folder. It exists only
            // while the form starts up, and the test then expects two of the three zips in the
            // list.
            string customDocs = Path.Combine(Directory.GetParent(programDir.TrimEnd('/', '\\')).FullName, "11-Documentation.Custom");
            Directory.CreateDirectory(customDocs);
            try
            {
                StartProgram();
            }
            finally
            {
                Directory.Delete(customDocs);
            }

            Assert.Equal("JobManager Update", form.Text);
            Assert.True(form.localRadioButton.Checked);
            Assert.True(form.UpdateButton.Enabled);
            Assert.False(form.DownloadButton.Enabled);
            Assert.Equal(2, form.localCheckedListBox.Items.Count);
            // The list order isn't fixed, so the index of 92-Update.zip is looked up. With two
            // items, 1 - update is the other one, which must be checked while the update zip is
            // not.
            int update = form.localCheckedListBox.Items.IndexOf(form.localCheckedListBox.Items.Cast<ZipFile_cls>().First(z => z.zipFileName_NE == "92-Update.zip"));
            Assert.False(form.localCheckedListBox.GetItemChecked(update));
            Assert.True(form.localCheckedListBox.GetItemChecked(1 - update));
        }

        // <root>/01-App holds old.txt, and 01-App.zip with the new file lies beside the program.
        private string InstallAppAndPutItsZip(string newFile)
        {
            // newFile may hold a subfolder, such as "bin/new.txt", which must then be created
            // under the install folder.
            string zip = Path.Combine(programDir, "01-App.zip");
            File.WriteAllBytes(zip, MakeZip(newFile, "new"));
            Directory.CreateDirectory(Path.Combine(root, "01-App"));
            File.WriteAllText(Path.Combine(root, "01-App", "old.txt"), "old");
            StartProgram();
            return zip;
        }

        [Fact]
        public void UpdateWithThePlaceholderKeyIsRefusedAndChangesNothing()
        {
            string zip = InstallAppAndPutItsZip("new.txt");

            // Clicking Update starts updateThread, and the test waits for that thread to end.
            form.UpdateButton.PerformClick();
            WaitFor(() => !Running(Shared_cls.GetSharedObj().updateThread));

            Assert.Contains("Result.....: ERR Msg: The license key could not be verified.", form.outputTextBox.Text);
            Assert.EndsWith("Update done with errors!" + Environment.NewLine, form.outputTextBox.Text);
            Assert.Equal(Color.Red, form.outputTextBox.BackColor);
            // The refused key leaves everything as it was: old.txt stays, nothing new is copied,
            // no Archiv folder is made and the zip stays in place.
            Assert.True(File.Exists(Path.Combine(root, "01-App", "old.txt")));
            Assert.False(File.Exists(Path.Combine(root, "01-App", "new.txt")));
            Assert.False(Directory.Exists(Path.Combine(root, "Archiv")));
            Assert.True(File.Exists(zip));
            Assert.True(form.UpdateButton.Enabled);
            // The log file named by ActLog_DPNE must contain the whole output text.
            Assert.Contains(form.outputTextBox.Text, File.ReadAllText(Shared_cls.GetSharedObj().ActLog_DPNE));
        }

        [Fact]
        public void UpdateBehindTheCheckArchivesCopiesAndKeepsTheZip()
        {
            string zip = InstallAppAndPutItsZip("bin/new.txt");
            ZipFile_cls zipFile = new ZipFile_cls(zip);
            Archive_cls archive = new Archive_cls(zipFile, root);
            // The archive folder is stored in the shared object before the copy starts, and the
            // assert further down reads it back from there.
            Shared_cls.GetSharedObj().archiveFolder_DP = archive.GetArchiveFolder();
            // ZipFile_cls.PerformeExtract's calls, less its licence key line.
            zipFile.extractFolder_DP = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), zipFile.folderName);
            new Xceed.Zip.ZipArchive(new Xceed.FileSystem.DiskFile(zip)).CopyFilesTo(new Xceed.FileSystem.DiskFolder(zipFile.extractFolder_DP), true, true);
            zipFile.extractedSuccessfully = true;

            // The old install folder is archived first, then the extracted files are copied in,
            // then the zip moves to Archiv.ZipSave. Because old.txt ends up gone, the folder is
            // replaced, not merged.
            archive.MoveOldFolderToArchive();
            zipFile.CopyFiles();
            zipFile.moveZipToArchive();

            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "01-App", "bin", "new.txt")));
            Assert.False(File.Exists(Path.Combine(root, "01-App", "old.txt")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(Shared_cls.GetSharedObj().archiveFolder_DP, "01-App", "old.txt")));
            Assert.StartsWith(Path.Combine(root, "Archiv"), Shared_cls.GetSharedObj().archiveFolder_DP);
            Assert.False(File.Exists(zip));
            Assert.True(File.Exists(Path.Combine(programDir, "Archiv.ZipSave", "01-App.zip")));
            Assert.DoesNotContain("ERR", form.outputTextBox.Text);

            // A file stands where the folder of 02-Docs.zip belongs, so its copy can't make it.
            File.WriteAllText(Path.Combine(root, "02-Docs"), "file");
            ZipFile_cls docs = new ZipFile_cls(Path.Combine(programDir, "02-Docs.zip"));
            // The extract folder sits in the same Guid temp folder as the first one, and a.txt is
            // written by hand, so nothing is extracted.
            docs.extractFolder_DP = Path.Combine(Path.GetDirectoryName(zipFile.extractFolder_DP), "02-Docs");
            Directory.CreateDirectory(docs.extractFolder_DP);
            File.WriteAllText(Path.Combine(docs.extractFolder_DP, "a.txt"), "a");
            // Reset so that the assert below sees only the flag set by this copy.
            Shared_cls.GetSharedObj().errorOnUpdate = false;
            docs.CopyFiles();
            Assert.True(Shared_cls.GetSharedObj().errorOnUpdate);
            Assert.Contains("Result.....: ERR Msg: ", form.outputTextBox.Text);
        }

        [Fact]
        public void ListFilesAndDownloadFillBothLists()
        {
            // 300,000 random bytes, seeded with 1 so that every run gets the same zip. Base64
            // keeps the data from compressing much, so the download has a size worth showing.
            byte[] noise = new byte[300000];
            new Random(1).NextBytes(noise);
            byte[] app = MakeZip("a.txt", Convert.ToBase64String(noise));
            // The size in megabytes with two decimals in the current culture. For example,
            // 1,048,576 bytes gives "1.00".
            string megabytes = (app.Length / 1024.0 / 1024.0).ToString("F");
            // An index page with two links, plus one -VerInfo.txt per zip. Its "Version Number"
            // line becomes the "(V.x)" suffix in the web list.
            Serve("/", Encoding.ASCII.GetBytes("<a href=\"01-App.zip\">01-App.zip</a>\n<a href=\"92-Update.zip\">92-Update.zip</a>\n"),
                "/01-App.zip", app, "/01-App.zip-VerInfo.txt", Encoding.ASCII.GetBytes("Version Number...: 2.0.1\r\n"),
                "/92-Update.zip", app, "/92-Update.zip-VerInfo.txt", Encoding.ASCII.GetBytes("Version Number...: 2.0.2\r\n"));
            StartProgram();
            Assert.True(form.httpRadioButton.Checked);

            form.ListFilesButton.PerformClick();
            WaitFor(() => form.httpCheckedListBox.Items.Count == 2);
            Assert.Equal("01-App.zip (V.2.0.1)", form.httpCheckedListBox.Items[0].ToString());
            Assert.Equal("92-Update.zip (V.2.0.2)", form.httpCheckedListBox.Items[1].ToString());

            // Clearing the select box is expected to leave only the first item checked, so only
            // 01-App.zip is downloaded.
            form.httpSelectDeselectCheckBox.Checked = false;
            Assert.True(form.httpCheckedListBox.GetItemChecked(0));
            Assert.False(form.httpCheckedListBox.GetItemChecked(1));

            form.DownloadButton.PerformClick();
            WaitFor(() => !Running(Shared_cls.GetSharedObj().mainDownloadThread));

            CollectionAssertEqual(app, File.ReadAllBytes(Path.Combine(programDir, "01-App.zip")));
            Assert.False(File.Exists(Path.Combine(programDir, "92-Update.zip")));
            Assert.Equal("01-App.zip", form.localCheckedListBox.Items[0].ToString());
            Assert.True(form.localCheckedListBox.GetItemChecked(0));
            Assert.EndsWith("Downloads done!" + Environment.NewLine, form.outputTextBox.Text);
            Assert.Equal(Color.Green, form.outputTextBox.BackColor);
            // When the download is done, both sides of the text show the full size and the bar is
            // at 100.
            Assert.Equal(megabytes + " / " + megabytes + " mb", form.ProgressBar.Text);
            Assert.Equal(100, form.ProgressBar.Value);
            Assert.True(form.DownloadButton.Enabled);

            // A server that sends no length reports -1 bytes to receive.
            form.UpdateProgressbar(null, (DownloadProgressChangedEventArgs)Activator.CreateInstance(typeof(DownloadProgressChangedEventArgs),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { 0, null, 22000000L, -1L }, null));
            Assert.Equal(0, form.ProgressBar.Value);
        }

        /// <summary>
        /// Comparing base64 strings reports a mismatch as one string difference instead of element
        /// by element.
        /// </summary>
        private static void CollectionAssertEqual(byte[] expected, byte[] actual)
        {
            Assert.Equal(Convert.ToBase64String(expected), Convert.ToBase64String(actual));
        }

        [Fact]
        public void ListFilesWithoutAServerShowsTheErrorAndGoesOn()
        {
            StartProgram();
            // Nothing is expected to answer on port 9 of the loopback address, so listing fails.
            Http_cls.adress = "http://127.0.0.1:9/";

            form.ListFilesButton.PerformClick();
            WaitFor(() => form.outputTextBox.Text.Contains("+++ EXCEPTION +++"));
            Assert.Equal(Color.Red, form.outputTextBox.BackColor);
            // The red shown for the exception is expected to go away again on its own, and the
            // form to stay usable.
            WaitFor(() => form.outputTextBox.BackColor != Color.Red);

            Assert.Empty(form.httpCheckedListBox.Items);
            Assert.True(form.ListFilesButton.Enabled);
        }

        [Fact]
        public void StopDownloadCancelAndClosingStopTheRunningWork()
        {
            // A null content makes the server send this file slowly and without end.
            Serve("/slow.zip", null);
            StartProgram();
            form.httpCheckedListBox.Items.Add(new ZipFile_cls(Http_cls.adress + "slow.zip"), true);

            form.DownloadButton.PerformClick();
            // The progress text ends in "mb" only once data arrives, so this waits until the
            // download is really running.
            WaitFor(() => form.ProgressBar.Text.EndsWith("mb"));
            Assert.False(form.DownloadButton.Enabled);
            form.CancleDownloadButton.PerformClick();
            WaitFor(() => !Running(Shared_cls.GetSharedObj().mainDownloadThread));

            Assert.Contains("CANCEL MAIN DOWNLOAD THREAD", form.outputTextBox.Text);
            Assert.True(form.DownloadButton.Enabled);
            Assert.False(form.CancleDownloadButton.Enabled);

            // Puts the buttons in their running-update state. A thread that sleeps 60 seconds is
            // stored as updateThread, so WaitFor's 30 seconds pass only if the cancel button ends
            // it.
            form.SetButtonUpdateStart();
            Shared_cls.GetSharedObj().updateThread = new Thread(() => Thread.Sleep(60000));
            Shared_cls.GetSharedObj().updateThread.Start();
            form.CancelButton1.PerformClick();
            WaitFor(() => !Running(Shared_cls.GetSharedObj().updateThread));
            Assert.Contains("CANCEL UPDATE THREAD", form.outputTextBox.Text);
            Assert.True(form.UpdateButton.Enabled);
            Assert.False(form.CancelButton1.Enabled);

            Shared_cls.GetSharedObj().updateThread = new Thread(() => Thread.Sleep(60000));
            Shared_cls.GetSharedObj().updateThread.Start();
            // Closing the form must also end a running update thread within WaitFor's limit.
            form.Close();
            WaitFor(() => !Running(Shared_cls.GetSharedObj().updateThread));
        }

        [Fact]
        public void TheModeButtonsAndTheLocalSelectBoxSwitchTheirControls()
        {
            File.WriteAllBytes(Path.Combine(programDir, "01-App.zip"), MakeZip("a.txt", "a"));
            StartProgram();

            // Each mode button enables only its own action button.
            form.httpRadioButton.Checked = true;
            Assert.False(form.localRadioButton.Checked);
            Assert.True(form.DownloadButton.Enabled);
            Assert.False(form.UpdateButton.Enabled);

            form.localRadioButton.Checked = true;
            Assert.False(form.httpRadioButton.Checked);
            Assert.True(form.UpdateButton.Enabled);
            Assert.True(form.localCheckedListBox.GetItemChecked(0));

            // Checking the local select box unchecks every zip, and clearing it checks them again.
            form.localSelectDeselectCheckBox.Checked = true;
            Assert.False(form.localCheckedListBox.GetItemChecked(0));
            form.localSelectDeselectCheckBox.Checked = false;
            Assert.True(form.localCheckedListBox.GetItemChecked(0));
        }
    }
}

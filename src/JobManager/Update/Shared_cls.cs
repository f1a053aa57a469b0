/*
 * Holds the update state for the whole process in one instance, created by the static constructor
 * and reached through GetSharedObj. It keeps the root and archive folders, the error and
 * cancellation flags, the active Main and worker objects, and a log file path. The instance
 * constructor reads the back colour of the update form's output box, so that form and its text box
 * must exist before Shared_cls is first used. A static ManualResetEvent starts unsignalled and is
 * reset and set through the two static helpers.
 */
using System;
using System.Threading;
using JobManager.Update.My;
using System.IO;

namespace JobManager.Update
{
    public class Shared_cls
    {
        private bool _errorOnUpdate;
        private bool _updateFormClosed;
        private object _outputTextBoxDefaultBackColor;
        private string _archiveFolder_DP;
        private string _root_DP;

        static Shared_cls _shared_obj;

        Main _threadMainObj;
        Thread _updateThread;
        Thread _downloadThread;
        Thread _mainDownloadThread;
        DownloadThread_cls _threadDownloadObj;
        bool _downloadWasCancled;
        public static ManualResetEvent _WaitHandle_DownloadSuccessfully;

        private string _ActLog_DPNE;

        static Shared_cls()
        {
            // Runs the private constructor exactly once, when the type is first used.
            shared_obj = new Shared_cls();

            _WaitHandle_DownloadSuccessfully = new ManualResetEvent(false);
        }

        public bool errorOnUpdate
        {
            get { return _errorOnUpdate; }
            set { _errorOnUpdate = value; }
        }

        public bool updateFormClosed
        {
            get { return _updateFormClosed; }
            set { _updateFormClosed = value; }
        }

        public object outputTextBoxDefaultBackColor
        {
            get { return _outputTextBoxDefaultBackColor; }
            set { _outputTextBoxDefaultBackColor = value; }
        }

        public string archiveFolder_DP
        {
            get { return _archiveFolder_DP; }
            set { _archiveFolder_DP = value; }
        }

        public string root_DP
        {
            get { return _root_DP; }
            set { _root_DP = value; }
        }

        private Shared_cls()
        {
            errorOnUpdate = false;
            updateFormClosed = false;
            // Stored as an object. PerformUpdate and the error paths cast it back through Color?
            // to restore the box after it has been turned red or green.
            outputTextBoxDefaultBackColor = MyProject.Forms.UpdateForm.outputTextBox.BackColor;
            downloadWasCancled = false;

            // The path is computed once per process, so its name carries the time at which
            // Shared_cls was first used.
            ActLog_DPNE = SetLogFileName();
        }

        private static Shared_cls shared_obj
        {
            get { return Shared_cls._shared_obj; }
            set { Shared_cls._shared_obj = value; }
        }

        public static Shared_cls GetSharedObj()
        {
            return shared_obj;
        }

        public Main threadMainObj
        {
            get { return _threadMainObj; }
            set { _threadMainObj = value; }
        }

        public Thread updateThread
        {
            get { return _updateThread; }
            set { _updateThread = value; }
        }
        public Thread downloadThread
        {
            get { return _downloadThread; }
            set { _downloadThread = value; }
        }

        public Thread mainDownloadThread
        {
            get { return _mainDownloadThread; }
            set { _mainDownloadThread = value; }
        }

        public DownloadThread_cls threadDownloadObj
        {
            get { return _threadDownloadObj; }
            set { _threadDownloadObj = value; }
        }

        public bool downloadWasCancled
        {
            get { return _downloadWasCancled; }
            set { _downloadWasCancled = value; }
        }

        /// <summary>
        /// Returns the event to the unsignalled state. A ManualResetEvent that has been set stays
        /// set, releasing every waiter, until this is called.
        /// </summary>
        public static void Reset_WaitHandle_DownloadSuccessfully()
        {
            _WaitHandle_DownloadSuccessfully.Reset();
        }

        public static void DownloadSuccessfullyDone()
        {
            _WaitHandle_DownloadSuccessfully.Set();
        }

        public string ActLog_DPNE
        {
            get { return _ActLog_DPNE; }
            set { _ActLog_DPNE = value; }
        }

        private string SetLogFileName()
        {
            string logDPN;

            // The log folder sits under the application's base directory, and the folder name is
            // used exactly as spelled.
            logDPN = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UdateLogs");

            logDPN = Path.Combine(logDPN, "UpdateLog-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".log");

            return logDPN;
        }
    }
}

/*
 * Starts the program by running one lazily created UpdateForm as the main form; the Computer and
 * Application objects are made once, when MyProject is first used, and are shared by all callers.
 */
using System;
using Microsoft.VisualBasic.ApplicationServices;
using Microsoft.VisualBasic.Devices;

namespace JobManager.Update.My
{
    /// <summary>
    /// The Visual Basic "My" objects that the program uses.
    /// </summary>
    internal static class MyProject
    {
        private static readonly ServerComputer _Computer = new ServerComputer();
        private static readonly ConsoleApplicationBase _Application = new ConsoleApplicationBase();

        internal static ServerComputer Computer
        {
            get { return _Computer; }
        }

        internal static ConsoleApplicationBase Application
        {
            get { return _Application; }
        }

        internal static class Forms
        {
            private static UpdateForm _UpdateForm;

            /// <summary>
            /// The default instance of the form, made again once it was disposed.
            /// </summary>
            internal static UpdateForm UpdateForm
            {
                get
                {
                    // A closed main form is disposed, so the next read builds a fresh form instead
                    // of returning one that can no longer be shown.
                    if (_UpdateForm == null || _UpdateForm.IsDisposed)
                    {
                        _UpdateForm = new UpdateForm();
                    }
                    return _UpdateForm;
                }
            }
        }
    }

    internal static class MyApplication
    {
        [STAThread]
        private static void Main()
        {
            // Application.Run returns when this form closes, which ends the program.
            System.Windows.Forms.Application.Run(MyProject.Forms.UpdateForm);
        }
    }
}

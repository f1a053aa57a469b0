/*
 * Takes the parent of the running application's base folder as the install root, so a base of
 * C:\Root\Update gives C:\Root. GetRootDP works it out again on each call.
 */
using System;
using System.IO;

namespace JobManager.Update
{
    public class Root_DP_cls
    {
        private const string rootDirName = "JobManagerV2";
        private string _root_DP;

        public Root_DP_cls()
        {
            root_DP = "";
        }

        private string root_DP
        {
            get { return _root_DP; }
            set { _root_DP = value; }
        }

        public string GetRootDP()
        {
            GetRootDPByRelativePath();

            return root_DP;
        }

        private void GetRootDPByRelativePath()
        {
            DirectoryInfo directoryInfoRunnig = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            root_DP = directoryInfoRunnig.Parent.FullName;
        }
    }
}

/*
 * Finds the update zips listed on a web directory page and reads a version number for each one
 * from a companion text file. GetZipFileListFromHttp downloads the page at adress and pulls out
 * every href that ends in .zip. It sorts the names, then fetches adress + name + versionExtention
 * for each and parses its version line into a ZipFile_cls. Both address parts are static, so
 * changing them affects every instance. DownloadZipFromHttpToTempDir only forwards a zip to the
 * download delegate of the shared Main object.
 */
using System;
using System.Net;
using VALSALOR.Tools;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;

namespace JobManager.Update
{
    public class Http_cls
    {
        private static string _adress;
        private static string _versionExtention;
        
        static Http_cls()
        {
            // Base address of the listing. It must end with a slash because file names are
            // appended to it by plain concatenation below.
            adress = "http://download.updates.example/JobManagerV2/V2-0001-LatestVersion/";
            
            // Appended to the full zip name, so a link to A.zip gives the version file
            // A.zip-VerInfo.txt.
            versionExtention = "-VerInfo.txt";
        }

        public static string adress
        {
            get { return Http_cls._adress; }
            set { Http_cls._adress = value; }
        }

        public static string versionExtention
        {
            get { return Http_cls._versionExtention; }
            set { Http_cls._versionExtention = value; }
        }

        public List<ZipFile_cls> GetZipFileListFromHttp()
        {
            List<ZipFile_cls> downloadList = new List<ZipFile_cls>();

            try
            {                
                string strHtml = "";

                using (WebClient seitenQuellcode = new WebClient())
                {
                    seitenQuellcode.Proxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                    strHtml = seitenQuellcode.DownloadString(adress);
                }

                // The pattern is greedy and cannot cross a line break. On a line with several
                // quoted attributes, a match therefore runs to the last quote on that line.
                MatchCollection matchLink = Regex.Matches(strHtml, "href=\".*\"");

                List<string> fileList = new List<string>();

                foreach (Match httpLine in matchLink)
                {
                    // Both sides are upper-cased, so a link ending in .ZIP counts as well as one
                    // ending in .zip.
                    if (httpLine.Value.ToUpper().EndsWith(".zip\"".ToUpper()) & httpLine.Value.StartsWith("href="))
                    {
                        string fileName = httpLine.Value;
                        // Removing the five characters of href= and then trimming the quotes turns
                        // href="B.zip" into B.zip.
                        fileName = fileName.Substring(5);
                        fileName = fileName.Trim('\"');

                        fileList.Add(fileName);
                    }
                }

                // Sorted, so the returned list follows file-name order and not the order of the
                // links on the page.
                fileList.Sort();

                foreach (string fileName in fileList)
                {
                    string zipFileForGetVersion = adress + fileName + versionExtention;
                    string fileNameVerInfo = "";
                    // If the version file is missing or cannot be read, the error is swallowed.
                    // fileNameVerInfo stays empty and the version is blank, but the zip is still
                    // listed.
                    try
                    {
                        using (WebClient wb = new WebClient())
                        {
                            wb.Proxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                            fileNameVerInfo = wb.DownloadString(zipFileForGetVersion);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    
                    string versionNumber = "";
                    // Matching ignores case, and if several lines carry the label, the last one
                    // wins.
                    foreach (string line in fileNameVerInfo.Split(Environment.NewLine[0]))
                    {
                        if (line.ToUpper().Contains("Version Number...:".ToUpper()))
                        {
                            // For the line Version Number...: 2.1.0, the text after the first
                            // colon is trimmed to 2.1.0. A value that contains another colon keeps
                            // only the text before it.
                            versionNumber = line.Split(':')[1].Trim();
                        }
                    }
                    ZipFile_cls zipFile = new ZipFile_cls(Path.Combine(adress, fileName));
                    zipFile.version = versionNumber;
                    downloadList.Add(zipFile);
                }

            }
            catch (Exception ex)
            {
                // A failure while downloading or parsing the listing stops the loop. The zips
                // collected so far are returned, possibly none, after the output box flashes red.
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler.Invoke(System.Drawing.Color.Red);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler.Invoke("+++ EXCEPTION +++\r\n" + ex.Message);
                Thread.Sleep(500);
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler.Invoke(((System.Drawing.Color?)Shared_cls.GetSharedObj().outputTextBoxDefaultBackColor).GetValueOrDefault());
            }

            return downloadList;

        }
        
        public void DownloadZipFromHttpToTempDir(ZipFile_cls zipFile_p)
        {
            // Only forwards to the DownloadZipFileHandler delegate of the shared Main object,
            // which must already be assigned.
            Shared_cls.GetSharedObj().threadMainObj.DownloadZipFileHandler(zipFile_p);
        }
            
    }
}

/*
 * Installs or patches a desktop application and then launches it, choosing a path by how many
 * command-line arguments it gets. With fewer than three arguments it runs the cached installer
 * package of any installed product captioned RetailGraph found through WMI, then runs the
 * Retailgraph.msi installer passively into a target folder and starts RetailGraph.exe. With three
 * or more it collects patch files, either from an FTP directory listing or by copying a local
 * folder. It extracts the last zip among them into the target folder and starts the named
 * application if its executable exists. GetFtpFileList and DownloadFile report failures in a
 * message box and return null or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using C1.C1Zip;
using System.Windows.Forms;
using System.Threading;
using System.Management;
namespace UpdateVersion
{
    class Program
    {
       static void Main(string[] args)
        {        
           if (args.Length < 3)
            {              
                string startuppath="";
                string targetdir= "";
                if(args.Length>0)
                {
                   // The first argument is the folder holding Retailgraph.msi and the second is
                   // the install folder; both are joined to file names by plain concatenation, so
                   // they need a trailing separator.
                   startuppath = args[0];
                   targetdir = args[1];
                  
                }
                else
                {
                    startuppath = Application.StartupPath + Path.DirectorySeparatorChar;
                    targetdir = Application.StartupPath + Path.DirectorySeparatorChar;
                }

                #region For HQ Version
                ManagementObjectSearcher mSearcher = new ManagementObjectSearcher("select PackageCache from Win32_Product where Caption='RetailGraph'");
                ManagementObjectCollection collection = mSearcher.Get();
                // obj[0] holds the first matching product and stays null when WMI finds none,
                // which skips the cached-package step.
                ManagementBaseObject[] obj = new ManagementBaseObject[2];

                collection.CopyTo(obj, 0);
                if(obj[0] != null)
                {
                    if (obj[0]["PackageCache"] != null)
                    {
                        string execpath = obj[0]["PackageCache"].ToString();
                        Process pr = Process.Start(execpath);
                        // Polls every 250 ms while pumping messages, so the msi below starts only
                        // after this installer has exited.
                        while (!pr.HasExited)
                        {
                            Application.DoEvents();
                            Thread.Sleep(250);
                        }
                    }
                }
           
                 #endregion

                #region For All Version
                // TARGETDIR is quoted so a folder containing spaces reaches the installer as one
                // property value.
                string arg1 = "/passive TARGETDIR=\"" + targetdir + "\"";
                Process p = Process.Start(startuppath + "Retailgraph.msi", arg1);
                while (!p.HasExited)
                {
                    Application.DoEvents();
                    Thread.Sleep(250);
                }
                // Launched without waiting, after the passive install has exited.
                Process.Start(targetdir + "RetailGraph.exe");
                #endregion

                
            }
            else
            {
                string startuppath = "";
                string targetdir = "";
                string appname = "";
                string ftppath = "";
                bool isFtp = false;
                bool isZipFound=false;
                bool isDownloaded = true;
                String zipFile = "";
                if (args.Length > 0)
                {
                    startuppath = args[0];
                    targetdir = args[1];
                    appname = args[2];

                    ftppath = args[3];
                    // The fifth argument must parse as a boolean such as "true" or "false"; it
                    // picks FTP or local-folder mode.
                    isFtp = Convert.ToBoolean(args[4]);

                }
                if (isFtp)
                {
                    // Anonymous-style empty credentials are passed for both the listing and each
                    // download.
                    string[] fileList = GetFtpFileList(ftppath, "", "");
                    if (fileList != null)
                    {
                        foreach (string synfile in fileList)
                        {
                            // The non-short-circuit &= still calls DownloadFile for every file
                            // after a failure, and the flag stays true only if every download
                            // succeeded.
                            isDownloaded &= DownloadFile(synfile, targetdir, "", "", ftppath);
                            if (synfile.ToUpper().EndsWith(".ZIP"))
                            {
                                isZipFound = true;
                                // If several zips are listed, the last one wins; it is read from
                                // the target folder where it was just downloaded.
                                zipFile = targetdir + synfile;
                            }
                        }
                        if (isZipFound)
                        {
                            C1ZipFile c1zipfile = new C1ZipFile(zipFile);
                            // Dropping these two entries keeps the extract from writing over
                            // UpdateVersion.exe and C1.C1Zip.4.dll in the target folder.
                            c1zipfile.Entries.Remove("UpdateVersion.exe");
                            c1zipfile.Entries.Remove("C1.C1Zip.4.dll");
                            c1zipfile.Entries.ExtractFolder(targetdir);                          

                        }
                        // The zip is extracted even when a download failed; only this success
                        // message depends on the flag.
                        if (isDownloaded)
                            MessageBox.Show("Patch Downloaded and Installed Successfully");
                    }
                   
                }
                else
                {
                    string[] fileList = Directory.GetFiles(startuppath);
                    if (fileList != null)
                    {
                        foreach (string synfile in fileList)
                        {
                            // Existing files in the target folder are overwritten; here zipFile
                            // keeps the source path rather than the copy.
                            File.Copy(synfile, Path.Combine(targetdir, Path.GetFileName(synfile)), true);
                            if (synfile.ToUpper().EndsWith(".ZIP"))
                            {
                                isZipFound = true;
                                zipFile = synfile;
                            }
                        }
                        if (isZipFound)
                        {
                            C1ZipFile c1zipfile = new C1ZipFile(zipFile);
                            c1zipfile.Entries.Remove("UpdateVersion.exe");
                            c1zipfile.Entries.Remove("C1.C1Zip.4.dll");
                            c1zipfile.Entries.ExtractFolder(targetdir);
                            MessageBox.Show("Patch Installed Successfully");

                        }
                    }
                  
                }
                // Runs in both modes, so the application restarts even when no zip was found.
                if (File.Exists(targetdir + appname + ".exe"))
                {
                    Process.Start(targetdir + appname + ".exe");
                }
            }
        }
       public static string[] GetFtpFileList(string path, string UserName, string Password)
        {
            try
            { 
              StringBuilder result = new StringBuilder();
               // The path must be a full ftp URI naming a directory; a malformed one throws and is
               // reported by the catch below.
               FtpWebRequest ftp = (FtpWebRequest)WebRequest.Create( new Uri(path));
                ftp.UseBinary = true;
               ftp.Credentials = new NetworkCredential(UserName, Password);
                ftp.Method = WebRequestMethods.Ftp.ListDirectory;
                WebResponse response = ftp.GetResponse();
               StreamReader reader = new StreamReader(response.GetResponseStream());
               string line = reader.ReadLine();
                while (line != null)
                {
                    result.Append(line);
                    result.Append("\n");
                    line = reader.ReadLine();
                 }
                 // to remove the trailing '\n'
                 if (result.Length != 0)
                     result.Remove(result.ToString().LastIndexOf('\n'), 1);
                 reader.Close();
                 response.Close();
                 return result.ToString().Split('\n');
             }
            catch (Exception ex)
            {
               // Any failure, including a network or login error, returns null, which makes Main
               // skip the FTP patch step.
               MessageBox.Show(ex.Message,
                                 "Problem occurred during Download.");
                return null;
             }
         }

        public static bool DownloadFile(String FileName, String DestPath,String UserName,String Password, String FtpPath)
        {
            try
            {
                // Keeps only the text after the last backslash, so "sub\\a.zip" becomes "a.zip"; a
                // backslash at position 0 is left in place.
                int index = FileName.LastIndexOf("\\");
                if (index > 0)
                {
                    FileName = FileName.Substring(index + 1);
                }
                System.Net.WebClient Client = new System.Net.WebClient();
                Client.Credentials = new NetworkCredential(UserName, Password);
                // The source is FtpPath plus "/" plus the name, and the destination is DestPath
                // concatenated with the name, so DestPath needs a trailing separator.
                Client.DownloadFile(FtpPath + "/" + FileName, DestPath + FileName);
            }
            catch (WebException ex)
            {
                FtpWebResponse response = ex.Response as FtpWebResponse;
                // A file-unavailable FTP status gets its own hint about the ftp path; other web
                // errors show their message.
                if (response != null && response.StatusCode ==
                  FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                    MessageBox.Show("File not found, Please check ftp path",
                                    "Problem occurred during Download.");
                }
                else
                {
                    MessageBox.Show(ex.Message,
                                    "Problem occurred during Download.");
                }
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,
                               "Problem occurred during Download.");
                return false;
            }
            // Reached only when the download completed without an exception.
            return true;

        }

    }
}

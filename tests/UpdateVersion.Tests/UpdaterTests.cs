/*
 * Three end-to-end tests start UpdateVersion.exe as its own process and check what it leaves on
 * disk and prints. Each test makes fresh temporary folders with NewFolder, then calls Run, which
 * waits for the updater to exit, pressing Return on every visible window named OK. NewPatch builds
 * a patch source and AssertPatched checks that a target received it, except the two entries the
 * updater leaves out, and that RetailGraph was started there. Parallel runs are turned off because
 * the window search covers the whole display, so one test could press another test's boxes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateVersion.Tests
{
    // Each test runs the built UpdateVersion.exe with mono, as a user does, under the display that xvfb-run gives.
    public class UpdaterTests
    {
        /// <summary>
        /// TrimEnd removes any trailing slashes and exactly one is added back, so Bin plus a file
        /// name is always a valid path.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";

        static string NewFolder(bool withRetailGraph = false)
        {
            // The GUID in "N" format has no hyphens, so each call gives a new empty folder; the
            // trailing slash lets callers append names directly.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(folder);
            // The target needs a RetailGraph.exe taken from the build output so that the updater
            // has an app to start there.
            if (withRetailGraph)
                File.Copy(Bin + "RetailGraph.exe", folder + "RetailGraph.exe");
            return folder;
        }

        static bool Xdotool(string arguments)
        {
            // xdotool search exits nonzero when no window matches, and Run uses that to tell
            // whether a box is showing.
            Process xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            xdotool.WaitForExit();
            return xdotool.ExitCode == 0;
        }

        // Runs the updater from workingDirectory, pressing OK on each box. Returns what it and the programs
        // it started printed, whether the box "Problem occurred during Download." showed, and whether another box did.
        static Tuple<string, bool, bool> Run(string workingDirectory, string arguments, string wmiRepository = "")
        {
            // The quotes keep the path as one argument even if Bin contains spaces.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Bin + "UpdateVersion.exe\" " + arguments)
            { WorkingDirectory = workingDirectory, UseShellExecute = false, RedirectStandardOutput = true };
            // With the default empty value, the stub searcher finds no instances at all.
            start.EnvironmentVariables["WMI_REPOSITORY"] = wmiRepository;
            Process updater = Process.Start(start);
            // Reading the output in the background while waiting keeps the updater from blocking
            // on a full output pipe.
            var output = updater.StandardOutput.ReadToEndAsync();
            bool problemShown = false, otherShown = false;
            // The loop polls every 500 ms, so after 120 polls, about 60 seconds, the assert fails
            // the test.
            for (int i = 0; !updater.WaitForExit(500); i++)
            {
                Assert.True(i < 120, "UpdateVersion did not end");
                if (!Xdotool("search --onlyvisible --name ^OK$"))
                    continue;
                // A box counts as the problem box when a window with that title is visible at the
                // same time; otherwise it counts as another box.
                bool problem = Xdotool("search --onlyvisible --name \"Problem occurred during Download.\"");
                problemShown |= problem;
                otherShown |= !problem;
                Xdotool("key Return");
            }
            return Tuple.Create(output.Result, problemShown, otherShown);
        }

        // A loose file, and a zip with a file in a subfolder and the two files that a patch leaves out.
        static string NewPatch()
        {
            string patch = NewFolder();
            File.WriteAllText(patch + "loose.txt", "");
            // The entries are created empty; the two names after sub/new.txt are the ones
            // AssertPatched expects to be missing from the target.
            using (ZipArchive zip = ZipFile.Open(patch + "patch.zip", ZipArchiveMode.Create))
                foreach (string name in new[] { "sub/new.txt", "UpdateVersion.exe", "C1.C1Zip.4.dll" })
                    zip.CreateEntry(name);
            return patch;
        }

        static void AssertPatched(string target, string output)
        {
            // The loose file is copied, patch.zip itself remains in the target, and sub/new.txt is
            // extracted into its subfolder.
            Assert.True(File.Exists(target + "loose.txt") && File.Exists(target + "patch.zip") && File.Exists(target + "sub/new.txt"));
            Assert.False(File.Exists(target + "UpdateVersion.exe") || File.Exists(target + "C1.C1Zip.4.dll"));
            // The started app reports its folder without a trailing slash, hence the TrimEnd.
            Assert.Contains("RetailGraph started in " + target.TrimEnd('/'), output);
        }

        [Fact]
        public void FolderPatchCopiesAndExtractsThenStartsTheApp()
        {
            string target = NewFolder(true);
            AssertPatched(target, Run(target, NewPatch() + " " + target + " RetailGraph \"\" false").Item1);
        }

        [Fact]
        public void FtpPatchDownloadsAndExtractsThenStartsTheApp_OrShowsTheProblemWhenNoServerListens()
        {
            string patch = NewPatch();
            // Port 0 lets the system choose a free port, and the server serves the patch folder.
            Process server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p 0 -d " + patch)
            { UseShellExecute = false, RedirectStandardError = true });
            Match started;
            // The chosen port is read from the server's startup line on stderr; if python exits
            // first, ReadLine gives null and Regex.Match throws instead of looping.
            while (!(started = Regex.Match(server.StandardError.ReadLine(), @"starting FTP server on 127\.0\.0\.1:(\d+)")).Success) { }
            string url = "ftp://127.0.0.1:" + started.Groups[1].Value;
            string target = NewFolder(true);
            Tuple<string, bool, bool> run = Run(NewFolder(), "x " + target + " RetailGraph " + url + " true");
            // A listed subfolder can't be downloaded: the problem shows, and no success after it.
            Directory.CreateDirectory(patch + "sub");
            Tuple<string, bool, bool> withSubfolder = Run(NewFolder(), "x " + NewFolder() + " RetailGraph " + url + " true");
            // The server is stopped before any assert runs, so a failing assert does not leave it
            // running.
            server.Kill();
            server.WaitForExit();
            AssertPatched(target, run.Item1);
            // The successful run must show no problem box but at least one other box.
            Assert.True(!run.Item2 && run.Item3);
            Assert.True(withSubfolder.Item2 && !withSubfolder.Item3);

            // Nothing listens on the port once the server is killed, so the problem box must show
            // and the target must stay empty.
            string empty = NewFolder();
            Assert.True(Run(empty, "x " + empty + " RetailGraph " + url + " true").Item2);
            Assert.Empty(Directory.GetFileSystemEntries(empty));
        }

        [Fact]
        public void InstallRunsTheInstalledProductsCachedPackageFirst_ThenInstallsAndStartsRetailGraph()
        {
            string wmiRepository = NewFolder();
            Directory.CreateDirectory(wmiRepository + "Win32_Product");
            // ReadAllLines splits on the \n, giving the stub instance two properties, Caption and
            // PackageCache.
            File.WriteAllText(wmiRepository + "Win32_Product/RetailGraph", "Caption=RetailGraph\nPackageCache=" + Bin + "Retailgraph.msi\n");
            string target = NewFolder();
            string output = Run(target, "\"" + Bin + "\" " + target, wmiRepository).Item1;
            Assert.Matches("maintenance mode\n.*installed RetailGraph.exe into " + target + "\nRetailGraph started in ", output);

            // An empty repository folder has no Win32_Product subfolder, so no installed product
            // is found and the msi's install line comes first.
            Assert.StartsWith("Retailgraph.msi: installed", Run(target, "\"" + Bin + "\" " + target, NewFolder()).Item1);
        }
    }
}

/*
 * Tests the About page's update handling: parsing the update text into version, address and
 * release-note sections, deciding whether an update is offered, and the installer download in
 * UpdateSoftWareWithoutStepByStep. The parsing tests call ParseUpdateInfo directly, or reach the
 * private ParseVersionInfo by reflection on a page built without running its constructor. The
 * download tests use real files in the temp folder. The cancel test runs a one-connection loopback
 * TCP server that sends part of a body and then waits for the cancel, with two events keeping the
 * server and the test in step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DockManger.Model;
using DockManger.ViewModel;
using Xunit;

namespace Window.Tests
{
    /// <summary>The About page's update text file (never fetched here: the tests give its text).</summary>
    public class AboutPageTests
    {
        /// <summary>
        /// Lines are CRLF-separated: the version, download address and release date come first,
        /// then bracketed headers, each followed by its text, which the parse test expects as that
        /// section's value.
        /// </summary>
        private const string UpdateFile = "1.0.2.5\r\nhttps://127.0.0.1/dockmanager_1.0.2.5.exe\r\n2026-11-30\r\n" +
            "[Important updates]\r\nNone\r\n[New functions or enhancements]\r\n- Update history\r\n[Problems fixed]\r\n- Release date\r\n";

        public AboutPageTests()
        {
            WpfStandIn.Use();
        }

        [Fact]
        public void ParseUpdateInfo_ReadsVersionLinkAndSections()
        {
            var info = AboutPageViewModel.ParseUpdateInfo(UpdateFile);

            // Comparing two arrays reports all five fields in one failure instead of stopping at
            // the first mismatch.
            Assert.Equal(new[] { "1.0.2.5", "https://127.0.0.1/dockmanager_1.0.2.5.exe", "None", "- Update history", "- Release date" },
                new[] { info.NewVision, info.DownloadLink, info.ImportantUpdates, info.NewFunctionsOrEnhancements, info.ProblemsFixed });
        }

        // ParseVersionInfo: newest version, link and release date from the first three lines, the
        // update offered when the newest is above this window's Version (1.0.0.0 in the settings);
        // a file too short to hold them offers nothing. The page is made without its constructor,
        // which would fetch the file from its internet host.
        [Theory]
        [InlineData(UpdateFile, "1.0.2.5", "2026-11-30", true)]
        [InlineData("1.0.0.0\nhttps://127.0.0.1/dockmanager.exe\n--\n", "1.0.0.0", "--", false)]
        [InlineData("1.0.2.5\n", "--", "--", false)]
        public void ParseVersionInfo_SetsTheNewestVersionAndWhetherToUpdate(string content, string newest, string releaseDate, bool updateEnabled)
        {
            // GetUninitializedObject skips every constructor and field initializer, so
            // SoftwareVersionModel has to be assigned by hand before the private method writes
            // into it.
            var page = (AboutPageViewModel)FormatterServices.GetUninitializedObject(typeof(AboutPageViewModel));
            var model = new SoftwareVersionModel();
            page.SoftwareVersionModel = model;

            // The method is private, so reflection is used; any exception it throws comes back
            // wrapped in TargetInvocationException.
            typeof(AboutPageViewModel).GetMethod("ParseVersionInfo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(page, new object[] { content });

            Assert.Equal(new[] { newest, releaseDate }, new[] { model.NewestVersion, model.ReleaseDate });
            Assert.Equal(updateEnabled, model.UpdateEnabled);
        }

        // Update's installer: a file of its name left in the temp folder (a partial download, or one
        // put there) is not run unsigned, and the installer is downloaded again over it.
        [Fact]
        public void InstallerLeftInTemp_IsNotRunButDownloadedAgain()
        {
            // A fresh GUID-named folder holds the real installer, and the folder's name is reused
            // in the file name so the copy in the temp folder belongs only to this run.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            string name = "dockmanager_" + Path.GetFileName(dir) + ".exe", left = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(Path.Combine(dir, name), "the installer");
            // The planted file is a shell script that writes a .ran marker beside itself if
            // executed; chmod makes it runnable, so a run would leave that marker.
            File.WriteAllText(left, "#!/bin/sh\necho > \"$0.ran\"\n");
            Process.Start("chmod", "+x " + left).WaitForExit();

            // The click gets a file URI to the real installer and downloads in the background, so
            // the test polls for the result.
            new UpdateSoftWareWithoutStepByStep().Download_Click(new Uri(Path.Combine(dir, name)).AbsoluteUri);
            // Polls up to 50 × 100 ms = 5 s until the temp file has the real installer's length of
            // 13 bytes, which shows the download overwrote it.
            for (int i = 0; i < 50 && new FileInfo(left).Length != "the installer".Length; i++)
            {
                Thread.Sleep(100);
            }
            // The extra half second gives any run of the planted script time to write its marker
            // before the asserts.
            Thread.Sleep(500);

            // No marker means the leftover file never ran, and installer text means it was
            // replaced.
            Assert.False(File.Exists(left + ".ran"));
            Assert.Equal("the installer", File.ReadAllText(left));
            File.Delete(left);
            File.Delete(left + ".ran");
            Directory.Delete(dir, true);
        }

        // Cancel while the update downloads its installer stops the download.
        [Fact]
        public void CancelledUpdate_StopsItsDownload()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint to build
            // the download address.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var sent = new ManualResetEventSlim();
            var cancelled = new ManualResetEventSlim();
            var server = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    stream.Read(new byte[4096], 0, 4096);
                    // The reply advertises 300000 bytes but sends only the first 100000 before
                    // signalling sent.
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 300000\r\n\r\n"), part = new byte[100000];
                    stream.Write(head, 0, head.Length);
                    stream.Write(part, 0, part.Length);
                    sent.Set();
                    // The rest is held until the test cancels or 5 s pass; then the remaining
                    // 200000 bytes are tried with a pause between them, and an IOException from a
                    // closed connection is swallowed.
                    cancelled.Wait(5000);
                    try
                    {
                        stream.Write(part, 0, part.Length);
                        Thread.Sleep(1000);
                        stream.Write(part, 0, part.Length);
                    }
                    catch (IOException)
                    {
                    }
                }
            });
            string name = "dockmanager_" + Guid.NewGuid().ToString("N") + ".exe", saved = Path.Combine(Path.GetTempPath(), name);
            // downloadUrl is a static property, set by reflection so the update fetches from the
            // local server under a unique installer name.
            typeof(AboutPageViewModel).GetProperty("downloadUrl").SetValue(null, "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/" + name);
            var update = new UpdateSoftWareWithoutStepByStep();

            update.UpdateSoftwareStart();
            update.UpdateSoftwareing();
            Assert.True(sent.Wait(5000));
            // Cancel comes only after the server has written the first part, so the download is
            // already under way.
            update.UpdateSoftwareCancel();
            cancelled.Set();
            // Waiting for the server and then sleeping gives a download that ignored the cancel
            // time to finish writing the file.
            server.Wait();
            listener.Stop();
            Thread.Sleep(500);

            // A missing file counts as length 0; any length other than the full 300000 shows the
            // download stopped.
            Assert.NotEqual(300000, File.Exists(saved) ? new FileInfo(saved).Length : 0);
            File.Delete(saved);
        }
    }
}

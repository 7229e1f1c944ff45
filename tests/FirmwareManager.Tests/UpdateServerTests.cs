/*
 * Drives the real wizard through WizardHarness against a local update server that StandIn runs
 * from a temporary copy of the sample site, so each test may rewrite version.txt or packages
 * before or during the run. The helpers below walk the pages and read or set the firmware version
 * choice; Refusing and Answer add a second server that fails downloads. Tests first wait for a
 * page, then act through Ui on the shared UI thread, then assert on page texts, recorded dialogs,
 * Engine fields and the log file. The last two tests call Utils.CompareVersions and
 * Engine.ReadProducts directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Ionic.Zip;
using Xunit;

namespace Alvotra.FirmwareManager.Tests
{
    /// <summary>
    /// The update server jobs against the stand-in on 127.0.0.1: start online, manager update,
    /// firmware versions and downloads, release notes, and the rules they rest on.
    /// The stand-in runs as the entry assembly, version 1.0.0.0 (see StandIn).
    /// </summary>
    public class UpdateServerTests
    {
        private const string NoUpdate = "1.0";

        /// <summary>
        /// Only valid from the product page with the default action; each WaitForPage also waits
        /// until Next is allowed, so the following Next is never ignored.
        /// </summary>
        private static void ToFirmwareVersion(WizardHarness h, string product)
        {
            h.WaitForPage(PageId.ChooseCurrentProduct);
            WizardShellTests.ChooseProduct(h, product);
            h.WaitForPage(PageId.ChooseAction);
            h.Next();
            h.WaitForPage(PageId.ChooseFirmwareVersion);
        }

        /// <summary>
        /// Cutting at the first space turns "3.0.50 (04.11.2024) TEST" into "3.0.50"; an entry with
        /// no space would make Substring throw.
        /// </summary>
        private static string[] Versions(WizardHarness h)
        {
            // The list of previous versions, shown or not: each entry is "<version> (<date>)[ TEST]".
            return h.Ui(() => h.Form.Pages[PageId.ChooseFirmwareVersion].Controls.OfType<ComboBox>().Single().Items.Cast<string>().Select(v => v.Substring(0, v.IndexOf(' '))).ToArray());
        }

        private static void ChoosePrevious(WizardHarness h, string version)
        {
            h.Ui(() =>
            {
                h.Find<RadioButton>(rb => rb.Text == "Previous").Checked = true;
                var combo = h.Find<ComboBox>();
                // Matching on version plus a space keeps "1.4" from picking "1.4.180"; no match
                // gives -1, which leaves nothing selected.
                combo.SelectedIndex = combo.Items.Cast<string>().ToList().FindIndex(v => v.StartsWith(version + " "));
            });
            h.Next();
        }

        [Fact]
        public void OnlineStartDownloadsProductsAndSkipsTheUpdatePagesWithoutANewerVersion()
        {
            using (var site = new StandIn(NoUpdate))
            using (var h = WizardHarness.Start(null, site.Url))
            {
                h.WaitForPage(PageId.ChooseCurrentProduct);
                Assert.Equal(new[] { "Freedom (dive computer)", "Freedom3 (dive computer)", "CCR Liberty (closed circuit rebreather)" }, h.Texts().ToArray());
                // The stored products file must carry the site's own address in its package URLs,
                // not the template placeholder.
                Assert.Contains(site.Url + "firmware/FD_1.5.210.zip", File.ReadAllText(Path.Combine(Engine.CfgPath, Engine.ProductsFileName)));
                // Suppress on both update pages means the wizard skipped them because version.txt
                // held no newer version.
                Assert.True(h.Form.Pages[PageId.CheckManagerUpdate].Suppress);
                Assert.True(h.Form.Pages[PageId.DownloadManager].Suppress);
                Assert.DoesNotContain("Page: CheckInternet", h.Log);
            }
        }

        /// <summary>A server that has the file (HEAD) but refuses to send it (GET: 503).</summary>
        private static HttpListener Refusing(out string url)
        {
            // Port 0 lets the system pick a free port; the probe is stopped again at once so the
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            listener.BeginGetContext(Answer, listener);
            return listener;
        }

        private static void Answer(IAsyncResult result)
        {
            var listener = (HttpListener)result.AsyncState;
            var context = listener.EndGetContext(result);
            // Waiting for the next request is started before this one is answered, so the listener
            // keeps serving every later request.
            listener.BeginGetContext(Answer, listener);
            // HEAD succeeds so the file looks available, while GET gets 503 and the download
            // itself fails.
            context.Response.StatusCode = context.Request.HttpMethod == "HEAD" ? 200 : 503;
            context.Response.Close();
        }

        [Fact]
        public void NewerManagerIsShownAndTickedDownloadsAndStartsTheSetupThenExits()
        {
            string refusingUrl;
            // The second line of version.txt is the release time; the page shows it as 12.05.2025
            // 10:30:00.
            using (var site = new StandIn("1.1\n2025-05-12 10:30:00\n"))
            using (var refusing = Refusing(out refusingUrl))
            using (var h = WizardHarness.Start(_ => Properties.Settings.Default.fwManagerUrl = refusingUrl + "AlreTecSetup.exe", site.Url))
            using (var setup = new SetupFolder())
            {
                var marker = Path.Combine(h.Root, "setup.ran");
                // The test expects the started setup to write its own path into this marker file.
                Environment.SetEnvironmentVariable("ALRETEC_SETUP_MARKER", marker);
                h.WaitForPage(PageId.CheckManagerUpdate);
                Assert.Contains("New version: 1.1", h.Texts());
                Assert.Contains("Released: 12.05.2025 10:30:00", h.Texts());
                Assert.True(h.Find<CheckBox>().Checked);

                // A download that fails goes back to the update check and starts nothing.
                h.Next();
                h.WaitFor(() => h.Dialogs.Count == 1, "the error");
                // A failed download shows exactly one error and returns to the update check
                // instead of exiting.
                Assert.Equal("Error: The download failed", h.Dialogs[0]);
                h.WaitForPage(PageId.CheckManagerUpdate);
                Assert.DoesNotContain("is starting", h.Log);

                // The URL is changed between the two attempts, so the second Next downloads the
                // real setup from the site.
                Properties.Settings.Default.fwManagerUrl = site.Url + "AlreTecSetup.exe";
                h.Next();
                // The wizard closes through Application.Exit once the setup has been started, so
                // this waits for the form to be disposed.
                StandIn.WaitForExit(h);
                h.WaitFor(() => File.Exists(marker), "the setup stand-in to run");
                Assert.Contains(Path.Combine(setup.Path, "AlreTecSetup.exe"), File.ReadAllText(marker));
                Assert.Equal(File.ReadAllBytes(Path.Combine(site.Folder, "AlreTecSetup.exe")), File.ReadAllBytes(Path.Combine(setup.Path, "AlreTecSetup.exe")));
                Assert.Contains("The application is updating to ver. 1.1", h.Log);
            }
        }

        [Fact]
        public void UntickedUpdateGoesOnWithTheWizard()
        {
            using (var site = new StandIn("1.1"))
            using (var h = WizardHarness.Start(null, site.Url))
            {
                h.WaitForPage(PageId.CheckManagerUpdate);
                // version.txt holds one line only, so no release time is shown.
                Assert.DoesNotContain(h.Texts(), t => t.StartsWith("Released"));
                h.Ui(() => h.Find<CheckBox>().Checked = false);
                h.Next();
                h.WaitForPage(PageId.ChooseCurrentProduct);
                Assert.False(Engine.UpdateApp);
            }
        }

        [Fact]
        public void ChosenVersionIsDownloadedWithProgressAndUnpackedIntoTheSlots()
        {
            using (var site = new StandIn(NoUpdate))
            using (var h = WizardHarness.Start(null, site.Url))
            {
                // The latest package is locked with a password that the user does not know.
                var latest = Path.Combine(site.Folder, "firmware", "FD_3.1.72.zip");
                // The entries are read into memory and added again to a new archive that has a
                // password, then saved over the latest package.
                using (var locked = new ZipFile { Password = "secret" })
                {
                    using (var original = ZipFile.Read(latest))
                        foreach (var entry in original)
                        {
                            var bytes = new MemoryStream();
                            entry.Extract(bytes);
                            locked.AddEntry(entry.FileName, bytes.ToArray());
                        }
                    locked.Save(latest);
                }
                ToFirmwareVersion(h, "Freedom3");
                Assert.StartsWith("The latest (internet download, version 3.1.72, 04.11.2024)", h.Find<RadioButton>(rb => rb.Checked).Text);
                Assert.Equal(new[] { "3.0.50", "3.1.72" }, Versions(h));

                h.Next();
                // Two dialogs are expected, the password prompt and the error; one open form means
                // both are closed and only the wizard remains.
                h.WaitFor(() => h.Dialogs.Count == 2 && h.Ui(() => Application.OpenForms.Count) == 1, "the password and the error");
                Assert.Equal("Error: Bad password", h.Dialogs[1]);
                Assert.Equal(PageId.DownloadFirmware, h.Page);
                // After the error the page must still allow Back, otherwise the user could not
                // pick another version.
                Assert.True(h.Ui(() => h.Form.Wizard.SelectedPage.AllowBack));
                h.Back();
                h.WaitForPage(PageId.ChooseFirmwareVersion);

                ChoosePrevious(h, "3.0.50");
                // Leaving both the version page and the download page means the download and
                // unpacking are finished.
                h.WaitFor(() => h.Page != PageId.ChooseFirmwareVersion && h.Page != PageId.DownloadFirmware, "the download");
                var progress = h.Ui(() => h.Form.Pages[PageId.DownloadFirmware].Controls.OfType<Label>().First().Text);
                var package = File.ReadAllBytes(Path.Combine(site.Folder, "firmware", "FD_3.0.50.zip"));
                // The byte counts use the current culture's N0 format on both sides, so a
                // 12345-byte package reads "100% (12,345 of 12,345 bytes)" under a culture with
                // comma separators.
                Assert.Equal(string.Format("100% ({0:N0} of {0:N0} bytes)", package.Length), progress);
                // The package is kept as a zip beside a folder of the same name that holds the
                // unpacked images.
                var unpacked = Path.Combine(Engine.FirmwarePath, "Firmware", "FD_3.0.50");
                Assert.Equal(package, File.ReadAllBytes(unpacked + ".zip"));
                Assert.Equal(Path.Combine(unpacked, "FD3.bin.enc"), Engine.SelectedFilename);
                Assert.Equal(Path.Combine(unpacked, "FD3_BOOTUPD.bin.enc"), Engine.BootloaderFilename);
            }
        }

        [Fact]
        public void OfflineOnlyDownloadedPackagesAreListedAndUsed()
        {
            using (var h = WizardHarness.Start(_ =>
            {
                // Replacing {base} with the closed-port address makes every package URL in the
                // products file unreachable.
                File.WriteAllText(Path.Combine(Engine.CfgPath, Engine.ProductsFileName), File.ReadAllText(StandIn.SamplePath("products.json")).Replace("{base}", WizardHarness.Offline));
                Directory.CreateDirectory(Path.Combine(Engine.FirmwarePath, "Firmware"));
                File.Copy(StandIn.SamplePath("firmware/FD_1.4.180.zip"), Path.Combine(Engine.FirmwarePath, "Firmware", "FD_1.4.180.zip"));
            }))
            {
                // With no server the CheckInternet page is shown first and must be passed with
                // Next.
                h.WaitForPage(PageId.CheckInternet);
                h.Next();
                ToFirmwareVersion(h, "Freedom (");
                Assert.False(h.Find<RadioButton>(rb => rb.Text.StartsWith("The latest")).Enabled);
                // Only the package already present in the local Firmware folder is offered.
                Assert.Equal(new[] { "1.4.180" }, Versions(h));

                ChoosePrevious(h, "1.4.180");
                h.WaitFor(() => h.Page != PageId.ChooseFirmwareVersion, "the next page");
                Assert.Equal(Path.Combine(Engine.FirmwarePath, "Firmware", "FD_1.4.180", "FD.bin.enc"), Engine.SelectedFilename);
                // The local package is unpacked without any download, so no error dialog appears.
                Assert.Empty(h.Dialogs);
            }
        }

        [Fact]
        public void MissingPackageWhenTheServerIsGoneKeepsTheVersionChoiceAndListsTheLocalOnes()
        {
            using (var site = new StandIn(NoUpdate))
            using (var h = WizardHarness.Start(_ =>
            {
                // Test mode makes the TEST build 1.6.230 the latest choice.
                Properties.Settings.Default.fwManagerMode = "test";
                Directory.CreateDirectory(Path.Combine(Engine.FirmwarePath, "Firmware"));
                File.Copy(StandIn.SamplePath("firmware/FD_1.4.180.zip"), Path.Combine(Engine.FirmwarePath, "Firmware", "FD_1.4.180.zip"));
            }, site.Url))
            {
                ToFirmwareVersion(h, "Freedom (");
                Assert.StartsWith("The latest (internet download, version 1.6.230, 10.02.2025, TEST)", h.Find<RadioButton>(rb => rb.Checked).Text);
                // The server goes away after the list is built, so the download of the latest
                // fails.
                site.Stop();
                h.Next();
                h.WaitFor(() => h.Dialogs.Count == 1, "the error");
                Assert.Equal("Error: Could not find FD_1.6.230.zip", h.Dialogs[0]);
                h.WaitForPage(PageId.ChooseFirmwareVersion);
                // After the failure the list holds only the local packages, and just one error
                // dialog was shown.
                Assert.Equal(new[] { "1.4.180" }, Versions(h));
                Assert.Single(h.Dialogs);
            }
        }

        /// <summary>Picks the file in the "From file" dialog as a user would: types its path and presses Open.</summary>
        private static void PickFile(WizardHarness h, string path)
        {
            // Dialogs without an Open button, such as message boxes, get null here and are
            // answered with OK by the harness.
            h.Answer = dialog =>
            {
                var open = dialog.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Open");
                if (open == null)
                    return null;
                // The first combo box with empty text is the file name field; the path is typed
                // there before Open is pressed.
                dialog.Controls.OfType<ComboBox>().First(c => c.Text == "").Text = path;
                open.PerformClick();
                return DialogResult.OK;
            };
            h.Ui(() => h.Find<Button>(b => b.Text == "File").PerformClick());
        }

        [Fact]
        public void ReleaseNotesButtonShowsForAPackageWithNotesAndOpensThem()
        {
            using (var site = new StandIn(NoUpdate))
            using (var h = WizardHarness.Start(null, site.Url))
            {
                var opened = Path.Combine(h.Root, "opened.txt");
                var bin = h.Dir("bin");
                // A script named xdg-open writes its argument to opened.txt; with its folder put
                // first on PATH it is run instead of any installed one.
                File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > " + opened + "\n");
                System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
                Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
                ToFirmwareVersion(h, "Freedom (");
                h.Ui(() => h.Find<RadioButton>(rb => rb.Text == "From file").Checked = true);

                PickFile(h, Path.Combine(site.Folder, "firmware", "FD_1.4.180.zip"));
                Assert.Contains("File: FD.bin.enc", h.Texts());
                // The 1.4.180 package carries no release notes, so the button is absent.
                Assert.Null(h.Find<Button>(b => b.Text == "&Release notes"));

                PickFile(h, Path.Combine(site.Folder, "firmware", "FD_1.5.210.zip"));
                Assert.Contains("Build: 210", h.Texts());
                h.Ui(() => h.Find<Button>(b => b.Text == "&Release notes").PerformClick());
                h.WaitFor(() => File.Exists(opened), "the release notes to open");
                // The notes are opened from the folder the package was unpacked into.
                Assert.Equal(Path.Combine(site.Folder, "firmware", "FD_1.5.210", "ReleaseNotes.txt"), File.ReadAllText(opened).Trim());

                // Back and forth forgets the unpacked images, not the picked file: Next unpacks it
                // again, and a file damaged meanwhile keeps the wizard on this page.
                h.Back();
                h.WaitForPage(PageId.ChooseAction);
                h.Next();
                h.WaitForPage(PageId.ChooseFirmwareVersion);
                h.Ui(() => h.Find<RadioButton>(rb => rb.Text == "From file").Checked = true);
                // Replacing the picked zip with text makes the second unpacking fail on Next.
                File.WriteAllText(Path.Combine(site.Folder, "firmware", "FD_1.5.210.zip"), "damaged");
                var before = h.Dialogs.Count;
                h.Next();
                h.WaitFor(() => h.Dialogs.Count > before && h.Ui(() => Application.OpenForms.Count) == 1, "the error");
                Assert.Equal("Error: Could not find FD_1.5.210.zip or the file is corrupted or the file is intended for another device", h.Dialogs.Last());
                Assert.Equal(PageId.ChooseFirmwareVersion, h.Page);
            }
        }

        [Theory]
        [InlineData("3.1.0.0", "3.2", true)]
        [InlineData("3.1.0.0", "3.1", false)]
        [InlineData("3.1.0.0", "4", true)]
        [InlineData("3.1.0.0", "3.0.9", false)]
        [InlineData("3.1.0.0", "next", false)]
        public void ManagerVersionIsNewerOnlyWhenItsNumbersAre(string current, string last, bool newer)
        {
            // True only when last is numerically newer than current; a last value that is not a
            // number, such as "next", counts as not newer.
            Assert.Equal(newer, Utils.CompareVersions(current, last));
        }

        [Fact]
        public void ProductsFileReadsUnknownNamesAsUnknownAndTestBuildsOnlyInTestMode()
        {
            using (var h = WizardHarness.Start(_ => File.WriteAllText(Path.Combine(Engine.CfgPath, Engine.ProductsFileName), @"[
 {""id"":""7011"",""name"":""Freedom"",""type"":""FD"",""licence"":true,""colour"":""red"",""communication"":[""Basic"",""Bluetooth""],
  ""firmware"":[{""version"":""1.4.180"",""released"":""2024-03-01"",""mode"":""World""},{""version"":""1.6.230"",""released"":""2025-02-10"",""mode"":""Test""},{""version"":""1.5.210"",""released"":""2024-09-16"",""mode"":""Beta""}]}]")))
            {
                // Reads the products file that prepare wrote, with its unknown names and modes.
                Engine.ReadProducts();
                var product = Engine.products.Single();
                // An unknown communication name becomes Unknown rather than being dropped or
                // failing.
                Assert.Equal(new[] { CommunicationMethod.Basic, CommunicationMethod.Unknown }, product.CommunicationMethodList.ToArray());
                Assert.Equal(FirmwareMode.Unknown, product.Firmware[2].Mode);
                // The Beta entry, read as Unknown mode, still counts in world mode, and the
                // highest version wins, not the last one listed; the Test build is used only in
                // test mode.
                Assert.Equal("1.5.210", product.LatestFirmware("world").VersionString);
                Assert.Equal("1.6.230", product.LatestFirmware("test").VersionString);
            }
        }
    }
}

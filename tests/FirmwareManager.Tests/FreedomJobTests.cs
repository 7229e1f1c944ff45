using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Ionic.Zip;
using Xunit;

namespace Alvotra.FirmwareManager.Tests
{
    /// <summary>
    /// The Freedom jobs through the real wizard, offline, with the device stand-in plugged in; a
    /// failed upload is reported to the update server stand-in.
    /// </summary>
    public class FreedomJobTests
    {
        private const string Products = @"[{""id"":""7011"",""name"":""Freedom"",""type"":""FD"",""licence"":true,""communication"":[""Basic""],
 ""firmware"":[{""version"":""2.3.0"",""released"":""2024-05-01"",""mode"":""World"",""url"":""http://127.0.0.1:1/FD_2.3.0.zip"",""minBootloaderVersion"":""1.2""}]}]";

        /// <summary>
        /// This unit reports firmware 2.1 and bootloader 1.0, which Status reads back as fver
        /// 0x0201 and bver 0x0100: the major number in the high byte and the minor in the low byte.
        /// </summary>
        private const string Freedom = "--unit cable FREEDOM 2.1 1.0";

        /// <summary>Starts offline and goes past the configuration warning.</summary>
        private static WizardHarness Start()
        {
            // The products file is written through the callback given to Start, into
            // Engine.CfgPath under Engine.ProductsFileName.
            var h = WizardHarness.Start(x => File.WriteAllText(Path.Combine(Engine.CfgPath, Engine.ProductsFileName), Products));
            h.WaitForPage(PageId.CheckInternet);
            h.Next();
            return h;
        }

        private static string Image(WizardHarness h, string name, string arguments)
        {
            // Images go into the harness's images folder, and the "firmware" word selects
            // make_image.py's image mode ahead of the caller's options.
            return DeviceFixture.Make(Path.Combine(h.Dir("images"), name), "firmware " + arguments);
        }

        private static void ChooseAction(WizardHarness h, string text)
        {
            h.WaitForPage(PageId.ChooseAction);
            // The radio button is matched on the start of its text, so its label may go on after
            // the words given; it is checked on the UI thread.
            h.Ui(() => h.Find<RadioButton>(rb => rb.Text.StartsWith(text)).Checked = true);
            h.Next();
        }

        /// <summary>What the File button of ChooseFirmwareVersion does once the dialog gave an image.</summary>
        private static void PickImage(WizardHarness h, string fileName)
        {
            h.WaitForPage(PageId.ChooseFirmwareVersion);
            h.Ui(() =>
            {
                var page = h.Form.Pages[PageId.ChooseFirmwareVersion];
                // Engine.SelectedFilename is set before the page's private ShowFwInfo runs, and
                // the page's private fileName field is set after it, all in one UI call.
                Engine.SelectedFilename = fileName;
                page.GetType().GetMethod("ShowFwInfo", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(page, null);
                WizardHarness.SetField(page, "fileName", fileName);
            });
            h.Next();
        }

        private static string Text(WizardHarness h)
        {
            // The texts are joined with " | ", so one assertion can match neighbouring labels,
            // such as "Firmware version: 2.1 | Bootloader version: 1.0".
            return string.Join(" | ", h.Texts());
        }

        [Fact]
        public void PluggedFreedomIsRecognisedAtStart()
        {
            using (var unit = DeviceFixture.Plugged(Freedom))
            using (var h = Start())
            {
                h.WaitForPage(PageId.ChooseAction);
                Assert.Equal("7011", Engine.SelectedProduct.Id);
                // The recognised unit selects product 7011, so the product choice page is
                // suppressed.
                Assert.True(h.Form.Pages[PageId.ChooseCurrentProduct].Suppress);
            }
        }

        [Fact]
        public void FirmwareFromFileIsWrittenAndRun()
        {
            using (var unit = DeviceFixture.Plugged(Freedom))
            using (var h = Start())
            {
                ChooseAction(h, "Freedom firmware update");
                var image = Image(h, "FD.bin.enc", "--type FREEDOM --version 2.3.7 --released 2024-05-01 --size 3001");
                PickImage(h, image);

                h.WaitForPage(PageId.ShowFwVersion);
                // Version 2.3.7 is shown as 2.3 with build 7 as a separate label.
                Assert.Contains("2.3 | Build: 7 | Released: 01.05.2024 00:00:00", Text(h));
                Assert.Contains("FREEDOM: | Firmware version: 2.1 | Bootloader version: 1.0", Text(h));
                h.Next();

                // The upload page is given 30 seconds, as the whole image is written before it
                // settles.
                h.WaitForPage(PageId.UploadFile, 30);
                Assert.Contains("Upload successful.", h.Texts());
                Assert.True(h.Ui(() => h.Form.Wizard.SelectedPage.IsFinishPage));
                h.Next();
                h.WaitFor(() => h.Closed, "the wizard to close");

                // After the upload fver is 0x0203 (2.3); the build number is not part of it.
                Assert.Equal(0x0203, unit.Status("fver"));
                // The unit keeps the image file byte for byte, and its log shows encrypted page
                // writes.
                Assert.Equal(File.ReadAllBytes(image), unit.Held("firmware.bin"));
                Assert.Contains("WRITE_PAGE_ENC", File.ReadAllText(Path.Combine(unit.State, "device.log")));
            }
        }

        /// <summary>
        /// Stores the images as the downloaded package of the previous version (minimum bootloader
        /// 1.2), picks that version and goes on from the bootloader page of the 1.0 unit.
        /// </summary>
        private static void UploadBootloaderFromPackage(WizardHarness h, params string[] images)
        {
            // The package is stored as FD_2.3.0.zip under FirmwarePath/Firmware, matching the file
            // name in the product's url, so no download is made.
            var package = Path.Combine(Engine.FirmwarePath, "Firmware", "FD_2.3.0.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(package));
            using (var zip = new ZipFile())
            {
                // Each image is added at the root of the zip, with no folder.
                foreach (var image in images)
                    zip.AddFile(image, "");
                zip.Save(package);
            }
            ChooseAction(h, "Freedom firmware update");
            h.WaitForPage(PageId.ChooseFirmwareVersion);
            h.Ui(() => h.Find<RadioButton>(rb => rb.Text == "Previous").Checked = true);
            h.Next();

            h.WaitForPage(PageId.ShowBootloaderVersion);
            Assert.Contains("Min. bootloader version: 1.2 | Device | FREEDOM: | Bootloader version: 1.0", Text(h));
            h.Next();
            h.WaitForPage(PageId.UploadBootloader, 30);
        }

        [Fact]
        public void OldBootloaderIsUpdatedFromDownloadedPackageFirst()
        {
            using (var unit = DeviceFixture.Plugged(Freedom))
            using (var h = Start())
            {
                // Only the bootloader is written at this point: bver becomes 0x0102 (1.2) while
                // fver is still 0x0201.
                UploadBootloaderFromPackage(h, Image(h, "FD.bin.enc", "--type FREEDOM --version 2.3.0 --size 2000"),
                    Image(h, "FD_BOOTUPD.bin.enc", "--type FREEDOM --subsystem bootloader --version 1.2 --size 800"));
                Assert.Contains("Upload successful.", h.Texts());
                h.Next();
                h.WaitForPage(PageId.ShowFwVersion);
                Assert.Contains("Bootloader version: 1.2", h.Texts());
                Assert.Equal(0x0102, unit.Status("bver"));
                Assert.Equal(0x0201, unit.Status("fver"));
            }
        }

        [Fact]
        public void OldBootloaderWithoutAnImageInThePackageIsAnErrorToGoOnFrom()
        {
            using (var unit = DeviceFixture.Plugged(Freedom))
            using (var h = Start())
            {
                // Without a bootloader image in the package, the bootloader upload reports an
                // error.
                UploadBootloaderFromPackage(h, Image(h, "FD.bin.enc", "--type FREEDOM --version 2.3.0 --size 2000"));
                Assert.Contains("Error uploading.", h.Texts());
                // The error route goes on by the version page to the firmware upload.
                h.Next();
                h.WaitForPage(PageId.UploadFile, 30);
                Assert.Contains("Upload successful.", h.Texts());
                // The firmware upload still succeeds while the bootloader stays at 0x0100 (1.0).
                Assert.Equal(0x0100, unit.Status("bver"));
            }
        }

        [Fact]
        public void LicenceIsWrittenToTheUnit()
        {
            using (var unit = DeviceFixture.Plugged(Freedom))
            using (var h = Start())
            {
                var licence = DeviceFixture.Make(Path.Combine(h.Dir("user"), "new.lic"), "licence --product Freedom+ --description \"Freedom 2 Trimix\" --serial FD-0042 --owner \"Jane Diver\"");
                ChooseAction(h, "Upgrade the Freedom version");
                // Next is held back on this page until a licence is set, so the test sets fileName
                // and the decoded licence and then allows Next itself.
                h.WaitForPage(PageId.ChooseLicence, nextAllowed: false);
                h.Ui(() =>
                {
                    var page = h.Form.Pages[PageId.ChooseLicence];
                    WizardHarness.SetField(page, "fileName", licence);
                    WizardHarness.SetField(page, "license", h.Form.Uploader.DecodeLicense(licence));
                    page.AllowNext = true;
                });
                h.Next();

                h.WaitForPage(PageId.ShowLicense);
                Assert.Contains("Serial: FD-0042", Text(h));
                // The licence's product "Freedom+" is shown as "Unknown".
                Assert.Contains("Product: Unknown", h.Texts());
                h.Next();
                h.WaitForPage(PageId.UploadLicense, 30);
                Assert.Contains("Upload successful.", h.Texts());
                Assert.Equal(File.ReadAllBytes(licence), unit.Held("licence.lic"));
            }
        }

        [Fact]
        public void LicenceIsReadIntoFile()
        {
            using (var unit = new DeviceFixture())
            {
                var licence = DeviceFixture.Make(Path.Combine(unit.State, "held.lic"), "licence --product Freedom --description \"Freedom 2\" --serial FD-0007 --owner \"John Diver\"");
                unit.Plug(Freedom, "--licence cable " + licence);
                using (var h = Start())
                {
                    var output = Path.Combine(h.Dir("user"), "saved.lic");
                    ChooseAction(h, "Save the current Freedom version licence");
                    h.WaitForPage(PageId.ChooseOutputFile, nextAllowed: false);
                    h.Ui(() => WizardHarness.SetField(h.Form.Pages[PageId.ChooseOutputFile], "fileName", output));
                    h.Next();

                    h.WaitForPage(PageId.ShowLicense2);
                    Assert.Contains("Owner: John Diver", Text(h));
                    h.Next();
                    h.WaitForPage(PageId.ReadLicense);
                    Assert.Contains("Read successful.", h.Texts());
                    // The saved file must equal the licence the unit held, byte for byte.
                    Assert.Equal(File.ReadAllBytes(licence), File.ReadAllBytes(output));
                }
            }
        }

        [Fact]
        public void UnitWithoutLicenceGivesNoLicenseFound()
        {
            using (var unit = DeviceFixture.Plugged(Freedom))
            using (var h = Start())
            {
                ChooseAction(h, "Save the current Freedom version licence");
                h.WaitForPage(PageId.ChooseOutputFile, nextAllowed: false);
                h.Ui(() => WizardHarness.SetField(h.Form.Pages[PageId.ChooseOutputFile], "fileName", Path.Combine(h.Root, "none.lic")));
                h.Next();

                // With no licence on the unit, a single message is shown and no output file is
                // written.
                h.WaitFor(() => h.Dialogs.Count > 0, "the message");
                Assert.Equal("Error: Could not read the license. No license found.", h.Dialogs.Single());
                // The error route restarts the wizard.
                h.WaitForPage(PageId.CheckInternet);
                Assert.False(File.Exists(Path.Combine(h.Root, "none.lic")));
            }
        }

        [Fact]
        public void WithoutUnitCheckSerialPortWaitsUntilItIsPluggedIn()
        {
            // With nothing plugged in, the product must be chosen by hand and the serial port page
            // finds no device.
            using (var unit = new DeviceFixture())
            using (var h = Start())
            {
                h.WaitForPage(PageId.ChooseCurrentProduct);
                WizardShellTests.ChooseProduct(h, "Freedom");
                ChooseAction(h, "Freedom firmware update");
                PickImage(h, Image(h, "FD.bin.enc", "--type FREEDOM --version 2.3.0 --size 2000"));
                h.WaitForPage(PageId.ConnectDevice);
                h.Next();

                h.WaitForPage(PageId.CheckSerialPort);
                Assert.Equal("No device found", h.Ui(() => h.Form.pageName.Text));

                unit.Plug(Freedom);
                // The page shows the override box when it opens with a port present; it is ticked
                // here as it opened before the unit was plugged in.
                h.Ui(() => ((CheckBox)h.Form.Pages[PageId.CheckSerialPort].GetType().GetField("checkBox", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(h.Form.Pages[PageId.CheckSerialPort])).Checked = true);
                h.Ui(() =>
                {
                    // The combo boxes are taken in control order: 0 sets the baud rate, 1 the
                    // Freedom delay and 3 the send size; box 2 is left as it is.
                    var boxes = h.Form.Pages[PageId.CheckSerialPort].Controls.OfType<ComboBox>().ToList();
                    boxes[0].SelectedItem = "38400";
                    boxes[1].SelectedItem = "500";
                    boxes[3].SelectedItem = "32";
                });
                h.Next();

                h.WaitForPage(PageId.ShowFwVersion);
                // The uploader takes the values chosen on the page.
                Assert.Equal(new[] { 38400, 500, 32 }, new[] { h.Form.Uploader.BaudRate, h.Form.Uploader.FdDelayValue, h.Form.Uploader.SendFreedomDataBy });
                Assert.Contains("FREEDOM: | Firmware version: 2.1", Text(h));
            }
        }

        [Fact]
        public void CorruptImageIsRefusedReportedFromThePageAndRetriedSlower()
        {
            using (var site = new StandIn("1.0"))
            using (var unit = DeviceFixture.Plugged(Freedom))
            using (var h = Start())
            {
                Engine.ReportFailureUrl = site.Url + "api/reportFailure";
                ChooseAction(h, "Freedom firmware update");
                var image = Image(h, "FD.bin.enc", "--type FREEDOM --version 2.4.0 --size 3000");
                var bytes = File.ReadAllBytes(image);
                // Inverts a byte in the image body, past offset 64, so the header still decodes
                // and the version page is shown, but the unit refuses the finished write with a
                // firmware CRC error.
                bytes[1000] ^= 0xFF;
                File.WriteAllBytes(image, bytes);
                PickImage(h, image);
                h.WaitForPage(PageId.ShowFwVersion);
                h.Next();

                h.WaitForPage(PageId.UploadFile, 30);
                Assert.Contains("Error uploading.", h.Texts());
                Assert.Contains("The unit refused BPROT_MSG_WRITE_FINISH: BPROT_MSG_FWCRCERROR", h.Log);

                // The page's own button, shown by its worker, must have its window on the UI
                // thread: one made on the worker's thread is never drawn and takes no click.
                h.WaitFor(() => h.Find<Button>(b => b.Text == "Report a problem") != null, "the report button");
                var button = h.Find<Button>(b => b.Text == "Report a problem");
                Assert.False(h.Ui(() => button.InvokeRequired));
                // The report dialog is filled once and Send pressed after this answer, so that the
                // harness can answer Send's message box; None keeps the dialog open till then.
                h.Answer = dialog =>
                {
                    // Dialogs without a Send button get null, which leaves them to the harness;
                    // Tag marks a report dialog already filled, so later calls only return None.
                    var send = dialog.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Send");
                    if (send == null || dialog.Tag != null)
                        return send == null ? (DialogResult?)null : DialogResult.None;
                    dialog.Tag = "filled";
                    var boxes = dialog.Controls.OfType<TextBox>().ToList();
                    boxes[0].Text = "diver@example.com";
                    boxes[1].Text = "A Diver";
                    boxes[2].Text = "It stopped.";
                    // The click is posted so that it runs after this answer returns.
                    dialog.BeginInvoke(new Action(send.PerformClick));
                    return DialogResult.None;
                };
                // The log is read before the click; the server must store exactly these bytes as
                // 1.log and state their length.
                var log = File.ReadAllBytes(Logger.LogFileName);
                // The click is posted to the form's own thread.
                h.Ui(() => h.Form.BeginInvoke(new Action(button.PerformClick)));

                // Waits for the feedback message and for the report dialog to close, leaving one
                // open form.
                h.WaitFor(() => h.Dialogs.Any(d => d.Contains("Feedback id")) && h.Ui(() => Application.OpenForms.Count) == 1, "the answer");
                Assert.Equal("Report a problem: Report 1 received with a log of " + log.Length + " bytes.\nFeedback id: 1", h.Dialogs.Last());
                Assert.Equal(log, File.ReadAllBytes(Path.Combine(site.Folder, "reports", "1.log")));
                var fields = File.ReadAllText(Path.Combine(site.Folder, "reports", "1.json"));
                Assert.Contains("\"email\":\"diver@example.com\"", fields);
                Assert.Contains("\"product\":\"Freedom\"", fields);
                h.Next();

                // Back to the version page, which goes on by itself to a slower try.
                h.WaitFor(() => h.Texts().Contains("An error was detected, data is transmitted at reduced speed."), "the reduced-speed notice");
                h.WaitForPage(PageId.UploadFile, 30);
                Assert.Contains("Error uploading.", h.Texts());
                // The retry runs with a nonzero Freedom delay and fails again, so fver stays at
                // 0x0201.
                Assert.True(h.Form.Uploader.FdDelayValue > 0);
                Assert.Equal(0x0201, unit.Status("fver"));
            }
        }
    }
}

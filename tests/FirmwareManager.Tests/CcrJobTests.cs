/*
 * Runs the CCR Liberty firmware and bootloader jobs through the whole wizard against device
 * fixtures, then checks both the pages shown and what each unit on the fixture logged and now
 * holds. Each test plugs in units first, because Start waits for detection to reach the firmware
 * choice, then PickPackage builds a zip and hands it to ChooseFirmwareVersion. After that the test
 * steps with Next and waits for the expected page. Engine's static state, such as the selected
 * images and the upload mode, is read as the run leaves it. The last test sets that state
 * directly, without the wizard.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Alvotra.FirmwareManager.Core.Communication;
using Ionic.Zip;
using Xunit;

namespace Alvotra.FirmwareManager.Tests
{
    /// <summary>
    /// The CCR Liberty jobs through the real wizard, offline, with the device stand-in playing the
    /// CCR: one side at a time, all at once, bootloaders and the error route.
    /// </summary>
    public class CcrJobTests
    {
        /// <summary>
        /// Each spec reads route, unit type, firmware version and bootloader version: the pages
        /// show "Firmware version: 1.2 | Bootloader version: 1.0" for these. A control unit on the
        /// cable and one handset on route 0 is a single side, so the upload mode is Off.
        /// </summary>
        private static readonly string[] OneSide = { "--unit cable CCR_CU 1.2 1.0", "--unit 0 CCR_HS3 1.2 1.0" };

        /// <summary>
        /// Together with an HS3T handset on route 1.0 these make four units and mode All. Without
        /// that handset they give OneHandset. Cu2 is the unit the pages label "(right)".
        /// </summary>
        private const string Cu15 = "--unit cable CCR_CU15 1.3 1.1", Hs1 = "--unit 0 CCR_HS3 1.3 1.0", Cu2 = "--unit 1 CCR_CU 1.2 1.1";

        /// <summary>Starts offline with the unit plugged in; detection leads to the firmware choice.</summary>
        private static WizardHarness Start()
        {
            // Plugged units must exist before this, since detection after CheckInternet is what
            // leads on to ChooseFirmwareVersion.
            var h = WizardShellTests.StartOffline();
            h.WaitForPage(PageId.CheckInternet);
            h.Next();
            h.WaitForPage(PageId.ChooseFirmwareVersion);
            return h;
        }

        /// <summary>
        /// A liberty_*.zip of images, each "name type subsystem version" (3,000 B images), picked as
        /// the File button of ChooseFirmwareVersion does once the dialog gave it; then Next.
        /// </summary>
        private static void PickPackage(WizardHarness h, params string[] images)
        {
            // Images are made in the harness folder and added at the zip's root (the ""
            // directory). The zip is rebuilt on every call.
            var zip = Path.Combine(h.Dir("images"), "liberty_1.4.2.zip");
            using (var package = new ZipFile())
            {
                // Each spec splits on spaces into file name, type, subsystem and version. For
                // example, "HS3_BOOTUPD.bin.enc CCR_HS3 bootloader 1.1.3" yields a 3,000 B handset
                // bootloader image, version 1.1.3.
                foreach (var image in images.Select(i => i.Split(' ')))
                    package.AddFile(DeviceFixture.Make(Path.Combine(h.Dir("images"), image[0]), string.Format("firmware --type {0} --subsystem {1} --version {2} --released 2024-02-01 --size 3000", image[1], image[2], image[3])), "");
                package.Save(zip);
            }
            h.Ui(() =>
            {
                var page = h.Form.Pages[PageId.ChooseFirmwareVersion];
                // Unzipping, then calling the private ShowFwInfo and setting fileName, repeats the
                // File button's work without opening a dialog. It runs on the UI thread because it
                // touches page controls.
                Assert.Equal(ZipTools.UnzipState.Ok, ZipTools.UnZipFile(zip));
                page.GetType().GetMethod("ShowFwInfo", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(page, null);
                WizardHarness.SetField(page, "fileName", zip);
            });
            h.Next();
        }

        private static string Text(WizardHarness h)
        {
            return string.Join(" | ", h.Texts());
        }

        private static string Title(WizardHarness h)
        {
            return h.Ui(() => h.Form.pageName.Text);
        }

        /// <summary>The units the stand-in took an image from, in order ("0", "cable", ...).</summary>
        private static string[] Written(DeviceFixture unit)
        {
            // Only WRITE_FINISH lines answered 200 match, so an image the unit refused is left
            // out. The order of the lines is the order of the writes.
            return Regex.Matches(File.ReadAllText(Path.Combine(unit.State, "device.log")), @"WRITE_FINISH to (\S+) \(\w+\): 200").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        [Fact]
        public void OneSideAtATimeWritesEachSideAndCloses()
        {
            using (var left = DeviceFixture.Plugged(OneSide))
            using (var h = Start())
            {
                // Detection of the plugged units has already chosen the product before any package
                // is picked.
                Assert.Equal("8000", Engine.SelectedProduct.Id);
                PickPackage(h, "CU.bin.enc CCR_CU main 1.4.2", "HS3O.bin.enc CCR_HS3 main 1.4.1");
                h.WaitForPage(PageId.ShowFwVersionLiberty);
                Assert.Equal(LibertyMultipleUploadType.Off, Engine.LibertyMultipleUpload);
                Assert.Equal("CCR Liberty firmware version (left-hand side)", Title(h));
                // The package's 1.4.2 is shown as version 1.4 with build 2.
                Assert.Contains("CCR Liberty Control unit: | Firmware version: 1.4 | Build: 2", Text(h));
                Assert.Contains("CCR Liberty Handset: | Firmware version: 1.4 | Build: 1", Text(h));
                Assert.Contains("CCR Liberty | CCR_CU: | Firmware version: 1.2 | Bootloader version: 1.0", Text(h));
                Assert.Contains("CCR_HS3: | Firmware version: 1.2", Text(h));
                h.Next();

                h.WaitForPage(PageId.UploadLiberty, 30);
                Assert.Contains("Upload successful.", h.Texts());
                Assert.Equal(new[] { "cable", "0" }, Written(left));
                // 0x0104 is 1.4 in the fixture's status: major version in the high byte, minor in
                // the low byte. The build number is not part of it.
                Assert.Equal(new[] { 0x0104L, 0x0104L }, new[] { left.Status("fver"), left.Status("fver", "0") });
                h.Next();

                h.WaitForPage(PageId.ConnectLiberty2);
                left.Unplug();
                // The right side is plugged only after the left is unplugged, so ConnectLiberty2
                // finds just the new units.
                using (var right = DeviceFixture.Plugged("--unit cable CCR_CU 1.1 1.0", "--unit 0 CCR_HS3 1.1 1.0"))
                {
                    h.Next();
                    h.WaitForPage(PageId.ShowFwVersionLiberty);
                    Assert.Equal("CCR Liberty firmware version (right-hand side)", Title(h));
                    Assert.Contains("CCR_CU: | Firmware version: 1.1", Text(h));
                    h.Next();

                    h.WaitForPage(PageId.UploadLiberty, 30);
                    Assert.Contains("Upload successful.", h.Texts());
                    // The second side's result page is a finish page, so the following Next closes
                    // the wizard instead of moving on.
                    Assert.True(h.Ui(() => h.Form.Wizard.SelectedPage.IsFinishPage));
                    h.Next();
                    h.WaitFor(() => h.Closed, "the wizard to close");
                    Assert.Equal(new[] { "cable", "0" }, Written(right));
                    // The handset on route 0 holds the handset image, and the cable unit holds the
                    // control unit image, byte for byte.
                    Assert.Equal(File.ReadAllBytes(Engine.SelectedHsFilename), right.Held("firmware.bin", "0"));
                    Assert.Equal(File.ReadAllBytes(Engine.SelectedFilename), right.Held("firmware.bin"));
                }
            }
        }

        /// <summary>Whether the page's label with this text is as tall as its font needs: Mono draws nothing in a shorter one.</summary>
        private static bool Fits(WizardHarness h, string text)
        {
            var label = h.Find<Label>(l => l.Text == text);
            return h.Ui(() => label.Height >= label.PreferredHeight);
        }

        [Fact]
        public void AllAtOnceWritesBothHandsetsThenBothControlUnits()
        {
            using (var unit = DeviceFixture.Plugged(Cu15, Hs1, Cu2, "--unit 1.0 CCR_HS3T 1.2 1.0"))
            using (var h = Start())
            {
                PickPackage(h, "CU.bin.enc CCR_CU main 1.4.2", "CU15.bin.enc CCR_CU15 main 1.4.3", "HS3O.bin.enc CCR_HS3 main 1.4.1", "HS3T.bin.enc CCR_HS3T main 1.4.4");
                h.WaitForPage(PageId.ShowFwVersionLiberty);
                Assert.Equal(LibertyMultipleUploadType.All, Engine.LibertyMultipleUpload);
                Assert.Equal("CCR Liberty firmware version", Title(h));
                Assert.Contains("CCR Liberty (right) | CCR_CU: | Firmware version: 1.2 | Bootloader version: 1.1", Text(h));
                Assert.Contains("CCR_HS3T: | Firmware version: 1.2", Text(h));
                h.Next();

                h.WaitForPage(PageId.UploadLibertyAll, 60);
                Assert.Contains("Upload successful.", h.Texts());
                // Handsets come first (route 0, then 1.0) and control units after (route 1, then
                // cable).
                Assert.Equal(new[] { "0", "1.0", "1", "cable" }, Written(unit));
                Assert.Equal(new[] { 0x0104L, 0x0104L, 0x0104L, 0x0104L }, new[] { "cable", "0", "1", "1.0" }.Select(r => unit.Status("fver", r)).ToArray());
                // The TFT handset on route 1.0 receives the HS3T image, not the ordinary handset
                // image.
                Assert.Equal(File.ReadAllBytes(Engine.SelectedHstFilename), unit.Held("firmware.bin", "1.0"));
                h.Next();
                h.WaitFor(() => h.Closed, "the wizard to close");
            }
        }

        [Fact]
        public void AllAtOnceFailureShowsItsResultAndAReportButton()
        {
            // The second control unit's image is damaged: the unit refuses it at WRITE_FINISH.
            using (var unit = DeviceFixture.Plugged(Cu15, Hs1, Cu2, "--unit 1.0 CCR_HS3T 1.2 1.0"))
            using (var h = Start())
            {
                PickPackage(h, "CU.bin.enc CCR_CU main 1.4.2", "CU15.bin.enc CCR_CU15 main 1.4.3", "HS3O.bin.enc CCR_HS3 main 1.4.1", "HS3T.bin.enc CCR_HS3T main 1.4.4");
                var bytes = File.ReadAllBytes(Engine.SelectedFilename);
                // The selected image is changed on disk after unzipping but before the upload
                // reads it.
                bytes[200] ^= 0xFF;
                File.WriteAllBytes(Engine.SelectedFilename, bytes);
                h.WaitForPage(PageId.ShowFwVersionLiberty);
                h.Next();

                // On failure the page keeps Next disabled, so the wait checks for that rather than
                // for an enabled Next.
                h.WaitForPage(PageId.UploadLibertyAll, 60, nextAllowed: false);
                h.WaitFor(() => h.Texts().Contains("Error uploading.") && h.Find<Button>(b => b.Text == "Report a problem") != null, "the error and its report button", 60);
                // Both handsets were accepted. The first control unit's refusal stopped the job,
                // so the cable unit was never written.
                Assert.Equal(new[] { "0", "1.0" }, Written(unit));
                // The worker shows the button; its window must still be made on the UI thread,
                // or it is never drawn and takes no click.
                var button = h.Find<Button>(b => b.Text == "Report a problem");
                // Reading InvokeRequired on the UI thread is false only if the button's handle was
                // made on that thread.
                Assert.False(h.Ui(() => button.InvokeRequired));
                Assert.True(Fits(h, "Error uploading."));
            }
        }

        [Fact]
        public void WithOneHandsetMissingNextWaitsForIKnowIt()
        {
            using (var unit = DeviceFixture.Plugged(Cu15, Hs1, Cu2))
            using (var h = Start())
            {
                PickPackage(h, "CU.bin.enc CCR_CU main 1.4.2", "CU15.bin.enc CCR_CU15 main 1.4.3", "HS3O.bin.enc CCR_HS3 main 1.4.1");
                h.WaitForPage(PageId.ShowFwVersionLiberty, nextAllowed: false);
                // With three units the mode is OneHandset, and Next stays disabled until the user
                // confirms the missing handset.
                Assert.Equal(LibertyMultipleUploadType.OneHandset, Engine.LibertyMultipleUpload);
                Assert.Contains("CCR Liberty (right) | CCR_CU: | Firmware version: 1.2", Text(h));
                Assert.EndsWith("The second handset | is not connected. | I know it", Text(h));
                Assert.False(h.Ui(() => h.Form.Wizard.SelectedPage.AllowNext));
                // OnClick is protected, so it is invoked by reflection to toggle the box as a real
                // click would. The page then allows Next.
                h.Ui(() => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(h.Find<CheckBox>(c => c.Text == "I know it"), new object[] { EventArgs.Empty }));
                Assert.True(h.Ui(() => h.Form.Wizard.SelectedPage.AllowNext));
                h.Next();

                h.WaitForPage(PageId.UploadLibertyAll, 60);
                Assert.Contains("Upload successful.", h.Texts());
                // Only three writes happen: the handset, then both control units, in the same
                // handsets-first order.
                Assert.Equal(new[] { "0", "1", "cable" }, Written(unit));
            }
        }

        [Fact]
        public void OldBootloadersAreWrittenAndEachUnitAnswersAgain()
        {
            using (var unit = DeviceFixture.Plugged(OneSide))
            using (var h = Start())
            {
                PickPackage(h, "CU.bin.enc CCR_CU main 1.4.2", "HS3O.bin.enc CCR_HS3 main 1.4.1",
                    "CU_BOOTUPD.bin.enc CCR_CU bootloader 1.2.5", "HS3_BOOTUPD.bin.enc CCR_HS3 bootloader 1.1.3");
                h.WaitForPage(PageId.ShowBootloaderVersionLiberty);
                // Red marks both the package bootloaders (1.2.5 shown as "1.2 (5)") and each
                // unit's 1.0 bootloader that falls below them.
                var red = h.Ui(() => h.Form.Wizard.SelectedPage.Controls.OfType<GroupBox>().SelectMany(g => g.Controls.OfType<Label>()).Where(l => l.ForeColor == System.Drawing.Color.Red).Select(l => l.Text).ToArray());
                Assert.Equal(new[] { "Version: 1.2 (5)", "Version: 1.1 (3)", "Bootloader version: 1.0", "Bootloader version: 1.0" }, red);
                h.Next();

                h.WaitForPage(PageId.UploadBootloaderLibertyAll, 60);
                Assert.Contains("Bootloader upload successful.", h.Texts());
                Assert.True(Fits(h, "Bootloader upload successful."));
                Assert.Equal(2, h.Texts().Count(t => t == "Success"));
                // The fixture logs RUNFW once per unit after each bootloader write.
                Assert.Equal(2, Regex.Matches(File.ReadAllText(Path.Combine(unit.State, "device.log")), "RUNFW").Count);
                Assert.Equal(new[] { "0", "cable" }, Written(unit));
                h.Next();

                h.WaitForPage(PageId.ShowFwVersionLiberty);
                // After the bootloaders the wizard returns to the firmware page. It shows the
                // units' new bootloaders with firmware still at 1.2.
                Assert.Contains("CCR_CU: | Firmware version: 1.2 | Bootloader version: 1.2", Text(h));
                Assert.Contains("CCR_HS3: | Firmware version: 1.2 | Bootloader version: 1.1", Text(h));
                // 0x0102 and 0x0101 are the 1.2.5 and 1.1.3 bootloaders without their build
                // numbers. Firmware stays at 0x0102, so no main image was written.
                Assert.Equal(new[] { 0x0102L, 0x0101L }, new[] { unit.Status("bver"), unit.Status("bver", "0") });
                Assert.Equal(new[] { 0x0102L, 0x0102L }, new[] { unit.Status("fver"), unit.Status("fver", "0") });
            }
        }

        [Fact]
        public void FailedUploadGoesBackToTheConnectPageOfItsSide()
        {
            // The TFT handset's image is damaged: the unit refuses it at WRITE_FINISH.
            using (var first = DeviceFixture.Plugged("--unit cable CCR_CU 1.2 1.0", "--unit 0 CCR_HS3T 1.2 1.0"))
            using (var h = Start())
            {
                // This side has a TFT handset, so it takes the damaged HS3T image, flipped at
                // offset 1000.
                PickPackage(h, "CU.bin.enc CCR_CU main 1.4.2", "HS3O.bin.enc CCR_HS3 main 1.4.1", "HS3T.bin.enc CCR_HS3T main 1.4.1");
                var bytes = File.ReadAllBytes(Engine.SelectedHstFilename);
                bytes[1000] ^= 0xFF;
                File.WriteAllBytes(Engine.SelectedHstFilename, bytes);
                h.WaitForPage(PageId.ShowFwVersionLiberty);
                h.Next();
                h.WaitForPage(PageId.UploadLiberty, 30);
                Assert.Contains("Error uploading.", h.Texts());
                h.Next();
                // An error on the left side's upload leads back to ConnectLiberty1 rather than on
                // to the right side.
                h.WaitForPage(PageId.ConnectLiberty1);

                first.Unplug();
                // An ordinary handset gets the undamaged HS3O image, so the same package now
                // succeeds on this side.
                using (var left = DeviceFixture.Plugged(OneSide))
                {
                    h.Next();
                    h.WaitForPage(PageId.ShowFwVersionLiberty);
                    h.Next();
                    h.WaitForPage(PageId.UploadLiberty, 30);
                    Assert.Contains("Upload successful.", h.Texts());
                    h.Next();
                    h.WaitForPage(PageId.ConnectLiberty2);
                }
                // The failing units are plugged again as the right side, so the error route is
                // checked from the second connect page too.
                first.Plug("--unit cable CCR_CU 1.2 1.0", "--unit 0 CCR_HS3T 1.2 1.0");
                h.Next();
                h.WaitForPage(PageId.ShowFwVersionLiberty);
                Assert.Equal("CCR Liberty firmware version (right-hand side)", Title(h));
                h.Next();
                h.WaitForPage(PageId.UploadLiberty, 30);
                Assert.Contains("Error uploading.", h.Texts());
                h.Next();
                h.WaitForPage(PageId.ConnectLiberty2);
                // The refused image left the handset at firmware 1.2.
                Assert.Equal(0x0102, first.Status("fver", "0"));
            }
        }

        [Fact]
        public void EachUnitsBootloaderIsCheckedAgainstTheMinimumForItsType()
        {
            // Only the type and bootloader version are set, and they are all the check reads. For
            // example, 0x0101 stands for 1.1.
            Func<DeviceType, int, BPROT_STATUSINFO> unit = (type, boot) => new BPROT_STATUSINFO { devtype = type, bver = (ushort)boot };
            Engine.SelectedFirmware = new Firmware
            {
                MinBootloaderVersion = new BprotVersion(1, 9),
                MinBootloaderVersionCu = new BprotVersion(1, 2),
                MinBootloaderVersionCu15 = new BprotVersion(1, 1),
                MinBootloaderVersionHs = new BprotVersion(1, 0),
            };
            // Each unit meets its own minimum: CU15 1.1 against 1.1, HS3 1.0 against 1.0, CU 1.2
            // against 1.2. The null fourth unit is skipped, so the result is false.
            Engine.LibertyDeviceInfo = new LibertyDeviceInfo(unit(DeviceType.CCR_CU15, 0x0101), unit(DeviceType.CCR_HS3, 0x0100), unit(DeviceType.CCR_CU, 0x0102), null);
            Assert.False(Engine.BootloaderLibertyIsOld(null));
            // No minimum for the TFT handset: the general one counts.
            Engine.LibertyDeviceInfo = new LibertyDeviceInfo(unit(DeviceType.CCR_CU15, 0x0101), unit(DeviceType.CCR_HS3, 0x0100), unit(DeviceType.CCR_CU, 0x0102), unit(DeviceType.CCR_HS3T, 0x0108));
            Assert.True(Engine.BootloaderLibertyIsOld(null));
            // The CU at 0x0101 is 1.1, below its 1.2 minimum, even with only two units present.
            Engine.LibertyDeviceInfo = new LibertyDeviceInfo(unit(DeviceType.CCR_CU, 0x0101), unit(DeviceType.CCR_HS3, 0x0100), null, null);
            Assert.True(Engine.BootloaderLibertyIsOld(null));
        }
    }
}

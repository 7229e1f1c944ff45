/*
 * Drives the firmware wizard offline through a test harness and checks its pages, dialogs and the
 * static Engine selection that navigation leaves behind. StartOffline writes a fixed product list
 * before the wizard comes up, and ChooseProduct picks a product on the product page and presses
 * Next. The navigation tests go from the internet check page to the product list and on by licence
 * and type. The unzip test skips the form and calls Engine and ZipTools directly. There the
 * selected product and action must be set before each unzip, because they decide which device
 * slots the package fills.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Ionic.Zip;
using Xunit;

namespace Alvotra.FirmwareManager.Tests
{
    /// <summary>
    /// The wizard shell offline: start, product choice, package slots and the navigation rules
    /// that Workflow relies on.
    /// </summary>
    public class WizardShellTests
    {
        /// <summary>
        /// Three products in the order the product page is expected to list them. Freedom has a
        /// licence, CCR Liberty has none, and Future has type Glider and an empty firmware list,
        /// which the wizard refuses.
        /// </summary>
        internal const string Products = @"[
 {""id"":""7011"",""name"":""Freedom"",""type"":""FD"",""licence"":true,""communication"":[""Basic""],""firmware"":[{""version"":""2.1.0"",""released"":""2024-01-10"",""mode"":""World"",""url"":""http://127.0.0.1:1/FD_2.1.0.zip""}]},
 {""id"":""8000"",""name"":""CCR Liberty"",""type"":""CCR"",""licence"":false,""communication"":[""Basic""],""firmware"":[{""version"":""1.4.2"",""released"":""2024-02-01"",""mode"":""World"",""url"":""http://127.0.0.1:1/liberty_1.4.2.zip""}]},
 {""id"":""9000"",""name"":""Future"",""type"":""Glider"",""licence"":true,""communication"":[""Basic""],""firmware"":[]}
]";

        internal static WizardHarness StartOffline()
        {
            // The list goes into the folder Engine.CfgPath names, under Engine.ProductsFileName,
            // through the callback passed to WizardHarness.Start.
            return WizardHarness.Start(h => File.WriteAllText(Path.Combine(Engine.CfgPath, Engine.ProductsFileName), Products));
        }

        internal static void ChooseProduct(WizardHarness h, string name)
        {
            // The match is by text prefix, so the name only has to begin the radio button's label.
            h.Ui(() => h.Find<RadioButton>(rb => rb.Text.StartsWith(name)).Checked = true);
            h.Next();
        }

        [Fact]
        public void OfflineStartShowsConfigurationPageThenProductList()
        {
            using (var h = StartOffline())
            {
                h.WaitForPage(PageId.CheckInternet);
                Assert.Contains("Only local files will be used.", h.Texts());
                // Offline, the page title carries the no-connection message as well as the page
                // text.
                Assert.Contains("Internet connection is not available", h.Ui(() => h.Form.pageName.Text));
                h.Next();
                h.WaitForPage(PageId.ChooseCurrentProduct);
                Assert.Equal(new[] { "Freedom", "CCR Liberty", "Future" }, h.Texts().ToArray());
                // The log shows the start page was passed through even though the first awaited
                // page is the internet check.
                Assert.Contains("Page: StartPage", h.Log);
            }
        }

        [Fact]
        public void ProductChoiceRoutesByLicenceAndRefusesUnknownType()
        {
            using (var h = StartOffline())
            {
                h.WaitForPage(PageId.CheckInternet);
                h.Next();
                h.WaitForPage(PageId.ChooseCurrentProduct);

                ChooseProduct(h, "Future");
                // Future's Glider type gets one error dialog, and the page stays on the product
                // list.
                h.WaitFor(() => h.Dialogs.Count == 1, "the refusal");
                Assert.StartsWith("Error: Unsupported product", h.Dialogs[0]);
                Assert.Equal(PageId.ChooseCurrentProduct, h.Page);

                ChooseProduct(h, "Freedom");
                h.WaitForPage(PageId.ChooseAction);
                // A licensed product goes to the action page with the Freedom write action already
                // chosen and its radio button checked.
                Assert.Equal(Engine.Action.WriteFirmwareFreedom, Engine.SelectedAction);
                Assert.StartsWith("Freedom firmware update", h.Find<RadioButton>(rb => rb.Checked).Text);

                h.Back();
                h.WaitForPage(PageId.ChooseCurrentProduct);
                // Going back from the action page clears the selected product.
                Assert.Null(Engine.SelectedProduct);
                ChooseProduct(h, "CCR Liberty");
                // Liberty has no licence, so it skips the action page and goes straight to version
                // choice.
                h.WaitForPage(PageId.ChooseFirmwareVersion);
                Assert.Equal(Engine.Action.WriteFirmwareLibertyCu, Engine.SelectedAction);
                Assert.Equal("Choose version of CCR Liberty firmware", h.Ui(() => h.Form.pageName.Text));
            }
        }

        [Fact]
        public void ErrorOnPageWithoutRecoveryRestartsAtFirstPageNotSuppressed()
        {
            using (var h = StartOffline())
            {
                h.WaitForPage(PageId.CheckInternet);
                h.Next();
                h.WaitForPage(PageId.ChooseCurrentProduct);
                // Setting ErrorFlag on the product page, which has no recovery of its own, makes
                // the next Next restart the flow.
                h.Ui(() => h.Form.ErrorFlag = true);
                h.Next();
                // StartPage and both manager update pages are suppressed by now.
                h.WaitForPage(PageId.CheckInternet);
                // The restart also clears the flag.
                Assert.False(h.Ui(() => h.Form.ErrorFlag));
            }
        }

        /// <summary>
        /// Builds a zip whose entries each hold the same three bytes. Only the entry names matter
        /// to the slot mapping. Returns the zip's path.
        /// </summary>
        private static string Package(string folder, string name, params string[] entries)
        {
            var path = Path.Combine(folder, name);
            using (var zip = new ZipFile())
            {
                foreach (var entry in entries)
                    zip.AddEntry(entry, new byte[] { 1, 2, 3 });
                zip.Save(path);
            }
            return path;
        }

        [Fact]
        public void UnzipFillsTheSlotsOfTheSelectedProduct()
        {
            using (var h = StartOffline())
            {
                // The written product list must be loaded before SelectProduct can find ids 7011
                // and 8000.
                Engine.ReadProducts();
                var dir = h.Dir("packages");

                Engine.SelectProduct("7011");
                Engine.SelectAction(Engine.Action.WriteFirmwareFreedom);
                var fd = Package(dir, "FD_2.1.0.zip", "FD.bin.enc", "FD_BOOTUPD.bin.enc", "FD3.bin.enc", "ReleaseNotes.txt");
                Assert.Equal(ZipTools.UnzipState.Ok, ZipTools.UnZipFile(fd));
                // The package unpacks into a folder named after the zip without its extension,
                // beside the zip. The FD image and FD bootloader fill the Freedom slots even
                // though FD3.bin.enc is also present.
                Assert.Equal(Path.Combine(dir, "FD_2.1.0", "FD.bin.enc"), Engine.GetDeviceFilename(DeviceType.FREEDOM));
                Assert.Equal(Path.Combine(dir, "FD_2.1.0", "FD_BOOTUPD.bin.enc"), Engine.GetDeviceBootloaderFilename(DeviceType.FREEDOM));
                // ReleaseNotes.txt in the package makes release notes count as present.
                Assert.True(Engine.ExistsReleaseNotes());

                // A Freedom3 bootloader entry after the image does not take the image slot.
                Engine.SelectedProduct = new Product { Id = "7044" };
                // Id 7044 is not in the list, so the product is assigned directly rather than
                // through SelectProduct.
                Assert.Equal(ZipTools.UnzipState.Ok, ZipTools.UnZipFile(Package(dir, "FD_3.1.0.zip", "FD3.bin.enc", "FD3_BOOTUPD.bin.enc")));
                Assert.Equal(Path.Combine(dir, "FD_3.1.0", "FD3.bin.enc"), Engine.GetDeviceFilename(DeviceType.FREEDOM3));
                Assert.Equal(Path.Combine(dir, "FD_3.1.0", "FD3_BOOTUPD.bin.enc"), Engine.GetDeviceBootloaderFilename(DeviceType.FREEDOM3));

                Engine.SelectProduct("8000");
                Engine.SelectAction(Engine.Action.WriteFirmwareLibertyCu);
                // Four images and four bootloaders for the four CCR device types.
                var ccr = Package(dir, "liberty_1.4.2.zip", "CU.bin.enc", "CU15.bin.enc", "HS3O.bin.enc", "HS3T.bin.enc", "CU_BOOTUPD.bin.enc", "CU15_BOOTUPD.bin.enc", "HS3O_BOOTUPD.bin.enc", "HS3T_BOOTUPD.bin.enc");
                Assert.Equal(ZipTools.UnzipState.Ok, ZipTools.UnZipFile(ccr));
                var unpacked = Path.Combine(dir, "liberty_1.4.2");
                Assert.Equal(Path.Combine(unpacked, "CU.bin.enc"), Engine.GetDeviceFilename(DeviceType.CCR_CU));
                Assert.Equal(Path.Combine(unpacked, "CU15.bin.enc"), Engine.GetDeviceFilename(DeviceType.CCR_CU15));
                Assert.Equal(Path.Combine(unpacked, "HS3O.bin.enc"), Engine.GetDeviceFilename(DeviceType.CCR_HS3));
                Assert.Equal(Path.Combine(unpacked, "HS3T.bin.enc"), Engine.GetDeviceFilename(DeviceType.CCR_HS3T));
                Assert.Equal(Path.Combine(unpacked, "CU15_BOOTUPD.bin.enc"), Engine.GetDeviceBootloaderFilename(DeviceType.CCR_CU15));
                Assert.Equal(Path.Combine(unpacked, "HS3T_BOOTUPD.bin.enc"), Engine.GetDeviceBootloaderFilename(DeviceType.CCR_HS3T));
                // This package has no release notes entry, so the earlier true result does not
                // carry over.
                Assert.False(Engine.ExistsReleaseNotes());

                // A hand-picked image finds the others beside it by the same names.
                Engine.FindCoherentFirmwareFiles(Path.Combine(unpacked, "HS3T.bin.enc"));
                // Picking the HS3T image by hand still points the main selection at the CU image
                // in the same folder, and the HS bootloader at the HS3O bootloader.
                Assert.Equal(Path.Combine(unpacked, "CU.bin.enc"), Engine.SelectedFilename);
                Assert.Equal(Path.Combine(unpacked, "HS3O_BOOTUPD.bin.enc"), Engine.BootloaderHsFilename);

                // Bootloader images alone are no package.
                Assert.Equal(ZipTools.UnzipState.Error, ZipTools.UnZipFile(Package(dir, "liberty_0.zip", "CU_BOOTUPD.bin.enc")));
            }
        }
    }
}

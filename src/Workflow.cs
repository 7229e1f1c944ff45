/*
 * Decides which wizard page follows the current one by setting NextPage on it and toggling
 * Suppress on other pages in the shared dictionary. Update first handles a raised ErrorFlag by
 * routing to a recovery page. Otherwise it switches on the current page id and reads selections
 * held in Engine, such as the action, product and firmware source. Most branches probe the serial
 * link with ComPortTools.SelectComPort, and the helpers probe it again, so one step can call it
 * several times. The bootloader helpers may set Engine.ForceBootloaderUpdate as a side effect.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Alvotra.FirmwareManager.Core.Communication;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// Static, so all routing state lives in Engine and in the page objects passed in.
    /// </summary>
    internal static class Workflow
    {
        /// <summary>
        /// Age limit for the stored products file, 90 days; CheckInternet warns when
        /// Engine.GetProductsAge exceeds it, e.g. 100 days warns while 89 days passes without a
        /// message.
        /// </summary>
        private static TimeSpan maxProductsAge = new TimeSpan(90, 0, 0, 0, 0);

        /// <summary>
        /// Every PageId looked up must be a key in pages. A missing key or any other exception is
        /// caught at the bottom and only logged, leaving NextPage as last assigned and any Suppress
        /// flags already changed in place.
        /// </summary>
        public static void Update(PageId currentPageId, Dictionary<PageId, WizardPage> pages)
        {
            try
            {
                var currentPage = pages[currentPageId];
                // When the previous page raised the error flag, routing takes the recovery table
                // below instead of the normal flow, and the method returns right after clearing
                // the flag.
                if (currentPage.MainParent.ErrorFlag)
                {
                    // simple error handling
                    switch (currentPageId)
                    {
                        case PageId.UploadLiberty:
                        case PageId.UploadLibertyAll:
                        case PageId.ShowBootloaderVersionLiberty:
                            // A failed Liberty step reselects the Liberty action and sends the
                            // user back to connect whichever side is still pending: the second
                            // side once Liberty1Done is set, otherwise the first. Suppress is
                            // cleared so the chosen connect page is not skipped.
                            Engine.SelectAction(Engine.Action.WriteFirmwareLibertyCu);
                            if (Engine.Liberty1Done)
                            {
                                pages[PageId.ConnectLiberty2].Suppress = false;
                                currentPage.NextPage = pages[PageId.ConnectLiberty2];
                            }
                            else
                            {
                                pages[PageId.ConnectLiberty1].Suppress = false;
                                currentPage.NextPage = pages[PageId.ConnectLiberty1];
                            }
                            break;
                        case PageId.UploadFile:
                        case PageId.UploadBootloader:
                            // Retries go straight to the version page only when a port is found
                            // and the action is the Freedom write; any other case goes through
                            // ConnectDevice, which is unsuppressed first.
                            if (ComPortTools.SelectComPort(currentPage.MainParent.Uploader, out _) && Engine.SelectedAction == Engine.Action.WriteFirmwareFreedom)
                            {
                                currentPage.NextPage = pages[PageId.ShowFwVersion];
                            }
                            else
                            {
                                pages[PageId.ConnectDevice].Suppress = false;
                                currentPage.NextPage = pages[PageId.ConnectDevice];
                            }
                            break;

                        // Licence failures return to ConnectDevice so the device can be
                        // reconnected before another attempt.
                        case PageId.UploadLicense:
                            {
                                pages[PageId.ConnectDevice].Suppress = false;
                                currentPage.NextPage = pages[PageId.ConnectDevice];
                            }
                            break;
                        case PageId.ReadLicense:
                            {
                                pages[PageId.ConnectDevice].Suppress = false;
                                currentPage.NextPage = pages[PageId.ConnectDevice];
                            }
                            break;
                        // A failed manager download falls back to the update check page,
                        // re-enabled so it shows again.
                        case PageId.DownloadManager:
                            {
                                pages[PageId.CheckManagerUpdate].Suppress = false;
                                currentPage.NextPage = pages[PageId.CheckManagerUpdate];
                                break;
                            }
                        // Failures on either version page send the user back to pick the firmware
                        // again.
                        case PageId.ShowFwVersion:
                            {
                                currentPage.NextPage = pages[PageId.ChooseFirmwareVersion];
                                break;
                            }
                        case PageId.ShowFwVersionLiberty:
                            {
                                currentPage.NextPage = pages[PageId.ChooseFirmwareVersion];
                                break;
                            }
                        // Any other page with the error flag set restarts the whole wizard.
                        default:
                            currentPage.MainParent.Wizard.RestartPages();
                            break;
                    }
                    // Cleared after the recovery route is chosen, so the next call to Update takes
                    // the normal flow.
                    currentPage.MainParent.ErrorFlag = false;
                    return;
                }

                switch (currentPageId)
                {
                    case PageId.CheckInternet:
                        // TimeSpan.MaxValue marks a missing configuration file and is tested
                        // before the age limit so it gets its own message. Neither warning stops
                        // the wizard; routing continues either way.
                        TimeSpan productsAge = Engine.GetProductsAge;
                        if (productsAge == TimeSpan.MaxValue)
                        {
                            MessageBox.Show("Configuration file does not exist. Connect to the Internet and run again.", "Warning",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        else if(productsAge > maxProductsAge)
                        {
                            MessageBox.Show("Configuration file is too old. Connect to the Internet and run again.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        // Tries to detect the connected device and pick its product; without a
                        // match this yields ChooseCurrentProduct.
                        currentPage.NextPage = GetNextPageWhenDeviceIsConnected(pages, currentPage.MainParent.Uploader);
                        // ChooseFirmwareVersion below branches on this value to decide between
                        // unzipping a local package and downloading one.
                        Engine.FirmwareVersion = Engine.FwVersion.FromFile;
                        break;
                    case PageId.ChooseCurrentProduct:
                        // Products without the Licence flag only take the Liberty firmware write,
                        // so the action is fixed and ChooseAction is skipped; licensed products
                        // get the Freedom write preselected and go on to ChooseAction.
                        if (!Engine.SelectedProduct.Licence)
                        {
                            Engine.SelectAction(Engine.Action.WriteFirmwareLibertyCu);
                            currentPage.NextPage = pages[PageId.ChooseFirmwareVersion];
                        }
                        else
                        {
                            Engine.SelectAction(Engine.Action.WriteFirmwareFreedom);
                            currentPage.NextPage = pages[PageId.ChooseAction];
                        }
                        break;
                    case PageId.ChooseAction:
                        if (Engine.SelectedAction == Engine.Action.WriteLicence)
                        {
                            currentPage.NextPage = pages[PageId.ChooseLicence];
                        }
                        else if(Engine.SelectedAction == Engine.Action.ReadLicense)
                        {
                            // Clears any earlier output name so ChooseOutputFile starts without a
                            // stale path.
                            Engine.SelectedOutputFileName = string.Empty;
                            currentPage.NextPage = pages[PageId.ChooseOutputFile];
                        }
                        else
                        {
                            // All remaining actions go on to version selection.
                            currentPage.NextPage = pages[PageId.ChooseFirmwareVersion];
                        }
                        break;
                    case PageId.ChooseFirmwareVersion:
                        // Local-file source: the package is unzipped only when neither
                        // SelectedFilename nor SelectedCu15Filename is set; when one already is,
                        // state stays Ok and routing goes straight on.
                        if (Engine.FirmwareVersion == Engine.FwVersion.FromFile)
                        {
                            var state = ZipTools.UnzipState.Ok;
                            if (string.IsNullOrEmpty(Engine.SelectedFilename) && string.IsNullOrEmpty(Engine.SelectedCu15Filename))
                            {
                                // Error and BadPassword each show a dialog; only an Ok state
                                // reaches the routing check further down.
                                state = ZipTools.UnZipFile(Engine.SelectedFWFileName);

                                if (state == ZipTools.UnzipState.Error)
                                {
                                    var fileInfo = new System.IO.FileInfo(Engine.SelectedFWFileName);
                                    var result = MessageBox.Show(
                                        string.Format(
                                            "Could not find {0} or the file is corrupted or the file is intended for another device",
                                            fileInfo.Name), "Error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    if (result == DialogResult.OK)
                                    {
                                        // Pointing NextPage at this same page keeps the user here
                                        // to choose again, with back navigation turned off on it.
                                        currentPage.NextPage = pages[PageId.ChooseFirmwareVersion]; //back
                                        currentPage.NextPage.AllowBack = false;
                                    }
                                }
                                else if (state == ZipTools.UnzipState.BadPassword)
                                {
                                    var result = MessageBox.Show("Bad password", "Error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    if (result == DialogResult.OK)
                                    {
                                        currentPage.NextPage = pages[PageId.ChooseFirmwareVersion]; //back
                                        currentPage.NextPage.AllowBack = false;
                                    }
                                }
                            }
                            // Routes on only when the unzip did not fail; after an unzip error or a
                            // bad password the wizard stays on this page.
                            if (state == ZipTools.UnzipState.Ok)
                            {
                                currentPage.NextPage = UploadOrConnectDevice(pages, currentPageId, currentPage.MainParent.Uploader);
                            }
                        }
                        else
                        {
                            // Download source: with internet the package is fetched on
                            // DownloadFirmware, which then calls UploadOrConnectDevice; offline, a
                            // local copy of the selected firmware has to be found instead.
                            if (Engine.IsInternet)
                            {
                                currentPage.NextPage = pages[PageId.DownloadFirmware];
                            }
                            else
                            {
                                // A null or empty path from GetFirmwareZipPath takes the last
                                // branch below.
                                Engine.SelectedFWFileName = Engine.GetFirmwareZipPath(Engine.SelectedFirmware);
                                if (!string.IsNullOrEmpty(Engine.SelectedFWFileName))
                                {
                                    // Same outcome handling as the local-file case, but routing on
                                    // sits in the else, so it runs only for states other than
                                    // Error and BadPassword.
                                    var state = ZipTools.UnZipFile(Engine.SelectedFWFileName);

                                    if (state == ZipTools.UnzipState.Error)
                                    {
                                        var fileInfo = new System.IO.FileInfo(Engine.SelectedFWFileName);
                                        var result = MessageBox.Show(
                                            string.Format(
                                                "Could not find {0} or the file is corrupted or the file is intended for another device",
                                                fileInfo.Name),
                                            "Error",
                                            MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                        if (result == DialogResult.OK)
                                        {
                                            currentPage.NextPage = pages[PageId.ChooseFirmwareVersion]; //back
                                            currentPage.NextPage.AllowBack = false;
                                        }
                                    }
                                    else if (state == ZipTools.UnzipState.BadPassword)
                                    {
                                        var result = MessageBox.Show("Bad password", "Error",
                                            MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                        if (result == DialogResult.OK)
                                        {
                                            currentPage.NextPage = pages[PageId.ChooseFirmwareVersion]; //back
                                            currentPage.NextPage.AllowBack = false;
                                        }
                                    }
                                    else
                                    {
                                        currentPage.NextPage = UploadOrConnectDevice(pages, currentPageId, currentPage.MainParent.Uploader);
                                    }
                                }
                                else // no file and no internet
                                {
                                    // The path here is null, so the message names the package
                                    // the selected firmware would have been downloaded to.
                                    var fileInfo = new System.IO.FileInfo(Engine.SelectedZipFileName);
                                    var result = MessageBox.Show(string.Format(
                                        "Could not find {0}", fileInfo.Name), "Error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    if (result == DialogResult.OK)
                                    {
                                        currentPage.NextPage = pages[PageId.ChooseFirmwareVersion]; //back
                                        currentPage.NextPage.AllowBack = false;
                                    }
                                }
                            }
                        }
                        break;
                    case PageId.DownloadFirmware:
                        // The package is in place after the download, so only the device
                        // connection is left to decide.
                        currentPage.NextPage = UploadOrConnectDevice(pages, currentPageId, currentPage.MainParent.Uploader);
                        break;
                    case PageId.ConnectDevice:
                        // Without a port the user goes to CheckSerialPort. With one, the checks
                        // run in order and && keeps each bootloader probe from running for other
                        // actions, so a Freedom write with an old bootloader reaches
                        // ShowBootloaderVersion before the plain ShowFwVersion case.
                        if (ComPortTools.SelectComPort(currentPage.MainParent.Uploader, out _))
                        {
                            if (Engine.SelectedAction == Engine.Action.WriteFirmwareLibertyCu && BootloaderLibertyIsOld(currentPage.MainParent.Uploader))
                            {
                                currentPage.NextPage = pages[PageId.ShowBootloaderVersionLiberty];
                            }
                            else if (Engine.SelectedAction == Engine.Action.WriteFirmwareFreedom && BootloaderIsOld(currentPage.MainParent.Uploader))
                            {
                                currentPage.NextPage = pages[PageId.ShowBootloaderVersion];
                            }
                            else if (Engine.SelectedAction == Engine.Action.WriteFirmwareFreedom)
                            {
                                currentPage.NextPage = pages[PageId.ShowFwVersion];
                            }
                            else if (Engine.SelectedAction == Engine.Action.WriteLicence)
                            {
                                currentPage.NextPage = pages[PageId.ShowLicense];
                            }
                            else if (Engine.SelectedAction == Engine.Action.ReadLicense)
                            {
                                currentPage.NextPage = pages[PageId.ShowLicense2];
                            }
                        }
                        else
                        {
                            // CheckSerialPort re-probes and then routes by action.
                            currentPage.NextPage = pages[PageId.CheckSerialPort];
                        }
                        break;
                    // Both Liberty connect pages route alike: the bootloader page first when the
                    // Liberty bootloader counts as old, else straight to the Liberty version page.
                    case PageId.ConnectLiberty1:
                        if (ComPortTools.SelectComPort(currentPage.MainParent.Uploader, out _))
                        {
                            if (Engine.SelectedAction == Engine.Action.WriteFirmwareLibertyCu && BootloaderLibertyIsOld(currentPage.MainParent.Uploader))
                            {
                                currentPage.NextPage = pages[PageId.ShowBootloaderVersionLiberty];
                            }
                            else
                            {
                                currentPage.NextPage = pages[PageId.ShowFwVersionLiberty];
                            }
                        }
                        else
                        {
                            currentPage.NextPage = pages[PageId.CheckSerialPort];
                        }
                        break;
                    case PageId.ConnectLiberty2:
                        if (ComPortTools.SelectComPort(currentPage.MainParent.Uploader, out _))
                        {
                            if (Engine.SelectedAction == Engine.Action.WriteFirmwareLibertyCu && BootloaderLibertyIsOld(currentPage.MainParent.Uploader))
                            {
                                currentPage.NextPage = pages[PageId.ShowBootloaderVersionLiberty];
                            }
                            else
                            {
                                currentPage.NextPage = pages[PageId.ShowFwVersionLiberty];
                            }
                        }
                        else
                        {
                            currentPage.NextPage = pages[PageId.CheckSerialPort];
                        }
                        break;
                    case PageId.ChooseLicence:
                        // A licence write shows the licence at once when a port is found,
                        // otherwise it goes through ConnectDevice first.
                        if (ComPortTools.SelectComPort(currentPage.MainParent.Uploader, out _))
                        {
                            currentPage.NextPage = pages[PageId.ShowLicense];
                        }
                        else
                        {
                            currentPage.NextPage = pages[PageId.ConnectDevice];
                        }
                        break;
                    case PageId.CheckSerialPort:
                        // The probe's result is not used here. Both bootloader helpers probe again
                        // and return false without a port, so the chain then falls through to the
                        // action-based pages, and an action none of the branches names goes back
                        // to ChooseCurrentProduct.
                        ComPortTools.SelectComPort(currentPage.MainParent.Uploader, out _);
                        if (Engine.SelectedAction == Engine.Action.WriteFirmwareLibertyCu && BootloaderLibertyIsOld(currentPage.MainParent.Uploader))
                        {
                            currentPage.NextPage = pages[PageId.ShowBootloaderVersionLiberty];
                        }
                        else if (Engine.SelectedAction == Engine.Action.WriteFirmwareFreedom && BootloaderIsOld(currentPage.MainParent.Uploader))
                        {
                            currentPage.NextPage = pages[PageId.ShowBootloaderVersion];
                        }
                        else if (Engine.SelectedAction == Engine.Action.WriteLicence)
                        {
                            currentPage.NextPage = pages[PageId.ShowLicense];
                        }
                        else if (Engine.SelectedAction == Engine.Action.ReadLicense)
                        {
                            currentPage.NextPage = pages[PageId.ShowLicense2];
                        }
                        else if (Engine.SelectedAction == Engine.Action.WriteFirmwareLibertyCu)
                        {
                            currentPage.NextPage = pages[PageId.ShowFwVersionLiberty];
                        }
                        else if (Engine.SelectedAction == Engine.Action.WriteFirmwareFreedom)
                        {
                            currentPage.NextPage = pages[PageId.ShowFwVersion];
                        }
                        else
                        {
                            currentPage.NextPage = pages[PageId.ChooseCurrentProduct];
                        }
                        break;
                    case PageId.ShowFwVersion:
                        // Each show page re-probes before its upload step and falls back to
                        // CheckSerialPort when the port is gone.
                        if (ComPortTools.SelectComPort(currentPage.MainParent.Uploader, out _))
                        {
                            currentPage.NextPage = pages[PageId.UploadFile];
                        }
                        else
                        {
                            currentPage.NextPage = pages[PageId.CheckSerialPort];
                        }
                        break;
                    case PageId.ShowFwVersionLiberty:
                        if (ComPortTools.SelectComPort(currentPage.MainParent.Uploader, out _))
                        {
                            // OneHandset or above uploads to all at once; anything lower goes to
                            // UploadLiberty, and so does a null value, because a lifted >= against
                            // null is false.
                            currentPage.NextPage = Engine.LibertyMultipleUpload >= LibertyMultipleUploadType.OneHandset ? pages[PageId.UploadLibertyAll] : pages[PageId.UploadLiberty];
                        }
                        else
                        {
                            currentPage.NextPage = pages[PageId.CheckSerialPort];
                        }
                        break;
                    case PageId.ChooseOutputFile:
                        // Read-licence path: with a port the licence page comes next, otherwise
                        // the device must be connected first.
                        if (ComPortTools.SelectComPort(currentPage.MainParent.Uploader, out _))
                        {
                            currentPage.NextPage = pages[PageId.ShowLicense2];
                        }
                        else
                        {
                            currentPage.NextPage = pages[PageId.ConnectDevice];
                        }
                        break;
                    case PageId.ShowLicense:
                        if (ComPortTools.SelectComPort(currentPage.MainParent.Uploader, out _))
                        {
                            currentPage.NextPage = pages[PageId.UploadLicense];
                        }
                        else
                        {
                            currentPage.NextPage = pages[PageId.CheckSerialPort];
                        }
                        break;
                    case PageId.ShowLicense2:
                        // ShowLicense2 leads to ReadLicense, which afterwards re-runs device
                        // detection.
                        if (ComPortTools.SelectComPort(currentPage.MainParent.Uploader, out _))
                        {
                            currentPage.NextPage = pages[PageId.ReadLicense];
                        }
                        else
                        {
                            currentPage.NextPage = pages[PageId.CheckSerialPort];
                        }
                        break;
                    case PageId.ReadLicense:
                        // After a read the wizard detects the device again to choose the next
                        // step.
                        currentPage.NextPage = GetNextPageWhenDeviceIsConnected(pages, currentPage.MainParent.Uploader);
                        break;
                    case PageId.UploadLiberty:
                        {
                            // one-handset device update, update second side
                            if (Engine.Liberty2Done)
                            {
                                // With both sides done NextPage is left as it was.
                                break; // finish
                            }
                            // The action is reselected before the second side. With multiple
                            // upload null or at most Off the user reconnects through
                            // ConnectLiberty2; otherwise UploadLibertySecondSideInit comes next
                            // and loops back here.
                            Engine.SelectAction(Engine.Action.WriteFirmwareLibertyCu);

                            currentPage.NextPage = Engine.LibertyMultipleUpload == null || Engine.LibertyMultipleUpload <= LibertyMultipleUploadType.Off ? pages[PageId.ConnectLiberty2] : pages[PageId.UploadLibertySecondSideInit];
                            break;
                        }
                    case PageId.UploadLibertySecondSideInit:
                        // Returns to UploadLiberty so the second side is written.
                        currentPage.NextPage = pages[PageId.UploadLiberty];
                        break;
                    case PageId.ShowBootloaderVersion:
                        if (ComPortTools.SelectComPort(currentPage.MainParent.Uploader, out _))
                        {
                            currentPage.NextPage = pages[PageId.UploadBootloader];
                        }
                        else
                        {
                            currentPage.NextPage = pages[PageId.CheckSerialPort];
                        }
                        break;
                    case PageId.ShowBootloaderVersionLiberty:
                        if (ComPortTools.SelectComPort(currentPage.MainParent.Uploader, out _))
                        {
                            // Asks again after the bootloader page. While the Liberty bootloader
                            // still counts as old, which always holds when a matching bootloader
                            // file is set, the all-sides bootloader upload comes next.
                            currentPage.NextPage = BootloaderLibertyIsOld(currentPage.MainParent.Uploader)?
                                pages[PageId.UploadBootloaderLibertyAll]: pages[PageId.ShowFwVersionLiberty];
                        }
                        else
                        {
                            currentPage.NextPage = pages[PageId.CheckSerialPort];
                        }
                        break;
                    case PageId.UploadBootloader:
                        // ConnectDevice is re-enabled after a bootloader upload, since
                        // UploadOrConnectDevice may have suppressed it, so a later route through
                        // it shows the page again.
                        pages[PageId.ConnectDevice].Suppress = false;
                        currentPage.NextPage = pages[PageId.ShowFwVersion];
                        break;
                    case PageId.UploadBootloaderLiberty:
                        // Both Liberty bootloader uploads continue to the Liberty version page.
                        pages[PageId.ConnectDevice].Suppress = false;
                        currentPage.NextPage = pages[PageId.ShowFwVersionLiberty];
                        break;
                    case PageId.UploadBootloaderLibertyAll:
                        pages[PageId.ConnectDevice].Suppress = false;
                        currentPage.NextPage = pages[PageId.ShowFwVersionLiberty];
                        break;
                    case PageId.CheckManagerUpdate:
                        // UpdateApp decides whether to fetch a newer manager; when false, device
                        // detection picks the next page.
                        if (Engine.UpdateApp)
                        {
                            currentPage.NextPage = pages[PageId.DownloadManager];
                        }
                        else
                        {
                            currentPage.NextPage = GetNextPageWhenDeviceIsConnected(pages, currentPage.MainParent.Uploader);
                        }
                        break;
                    case PageId.StartPage:
                        // The start page suppresses itself.
                        pages[PageId.StartPage].Suppress = true;
                        try
                        {
                            if (Engine.IsInternet)
                            {
                                // The current version comes from the entry assembly; when
                                // Utils.CompareVersions returns false for it against the latest
                                // published one, both update pages are suppressed.
                                string currentFwManagerVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
                                var lastFwManagerVersion = Engine.GetLastManagerVersion(Properties.Settings.Default.fwManagerLatestVersionUrl, false);
                                if (!Utils.CompareVersions(currentFwManagerVersion, lastFwManagerVersion.Version))
                                {
                                    pages[PageId.CheckManagerUpdate].Suppress = true;
                                    pages[PageId.DownloadManager].Suppress = true;
                                }

                                // Online, the internet check page is skipped and the products list
                                // is downloaded here.
                                pages[PageId.CheckInternet].Suppress = true;
                                Engine.DownloadProducts(Properties.Settings.Default.productsUrl);
                            }
                            else
                            {
                                pages[PageId.CheckManagerUpdate].Suppress = true;
                                pages[PageId.DownloadManager].Suppress = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the version lookup or products download disables the
                            // update pages and re-enables CheckInternet, so its configuration-file
                            // warnings can show.
                            Logger.ErrorFormat(77827, "{0}", ex);
                            pages[PageId.CheckManagerUpdate].Suppress = true;
                            pages[PageId.DownloadManager].Suppress = true;
                            pages[PageId.CheckInternet].Suppress = false;
                        }
                        // Routing reads the Suppress flags just set: update check first, then the
                        // internet check, then device detection. For example, online with
                        // CompareVersions false suppresses both, so device detection runs right
                        // away.
                        if (!pages[PageId.CheckManagerUpdate].Suppress)
                        {
                            currentPage.NextPage = pages[PageId.CheckManagerUpdate];
                        }
                        else if (!pages[PageId.CheckInternet].Suppress)
                        {
                            currentPage.NextPage = pages[PageId.CheckInternet];
                        }
                        else
                        {
                            currentPage.NextPage = GetNextPageWhenDeviceIsConnected(pages, currentPage.MainParent.Uploader);
                        }
                        break;

                    // These pages set no route here; NextPage keeps whatever it held before.
                    case PageId.DownloadManager:
                        break;
                    case PageId.UploadFile:
                        break;
                    case PageId.UploadLicense:
                        break;
                    case PageId.UploadLibertyAll:
                        break;
                    default:
                        // A page id without a case is logged as fatal and leaves NextPage
                        // unchanged.
                        Logger.FatalFormat(77764, "Unexpected currentPage in Workflow: {0}", currentPageId);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors anywhere in the normal flow are only logged; the wizard then uses
                // whatever NextPage holds.
                Logger.ErrorFormat(77765, "{0}", ex);
            }
        }

        /// <summary>
        /// Detects the device on the port and maps it to the first products entry of the matching
        /// product type. On a match it selects that product, suppresses pages that detection makes
        /// redundant and returns the first page to show. No port, no match, a product type outside
        /// the switch, or any exception all end at ChooseCurrentProduct, re-enabled so the user
        /// picks by hand.
        /// </summary>
        private static WizardPage GetNextPageWhenDeviceIsConnected(Dictionary<PageId, WizardPage> pages, Uploader uploader)
        {
            try
            {
                // Reads the stored products list on first use so the loop below has entries to
                // scan.
                if (Engine.products == null)
                {
                    Engine.ReadProducts();
                }
                DeviceType deviceType;
                var selectedComPort = ComPortTools.SelectComPort(uploader, out deviceType);
                if (selectedComPort)
                {
                    foreach (var product in Engine.products)
                    {
                        if (product.ProductType == Utils.DeviceTypeToProductType(deviceType))
                        {
                            Engine.SelectProduct(product.Id);
                            // A product listing an Unknown communication method is rejected: the
                            // throw lands in the catch below, which logs it, and routing falls
                            // through to ChooseCurrentProduct.
                            if (Engine.SelectedProduct.CommunicationMethodList.Contains(CommunicationMethod.Unknown))
                            {
                                MessageBox.Show(
                                    "Unsupported communication method was found. Please update AlreTec to the latest version.",
                                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                throw new Exception("Unsupported communication method");
                            }

                            pages[PageId.ChooseCurrentProduct].Suppress = true;
                            switch (product.ProductType)
                            {
                                // Liberty-type products take the Liberty write without
                                // ChooseAction and skip the first Liberty connect page and the
                                // Freedom version page.
                                case ProductType.CCR:
                                    Engine.SelectAction(Engine.Action.WriteFirmwareLibertyCu);
                                    pages[PageId.ChooseAction].Suppress = true;
                                    pages[PageId.ConnectLiberty1].Suppress = true;
                                    pages[PageId.ShowFwVersion].Suppress = true;
                                    return pages[PageId.ChooseFirmwareVersion];
                                case ProductType.FD:
                                case ProductType.FD3:
                                case ProductType.Force:
                                    // A port is already found, so the connect pages are skipped
                                    // and the user chooses an action.
                                    pages[PageId.ConnectDevice].Suppress = true;
                                    pages[PageId.ConnectLiberty1].Suppress = true;
                                    return pages[PageId.ChooseAction];
                            }
                            // Leaves the loop for product types without a case; the fallback below
                            // then clears the Suppress set above.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat(77828, "{0}", ex);
            }
            pages[PageId.ChooseCurrentProduct].Suppress = false;
            return pages[PageId.ChooseCurrentProduct];
        }

        /// <summary>
        /// Picks the step after the firmware package is ready: the bootloader or version page when
        /// the device answers on the port, otherwise the matching connect page, re-enabled. Freedom
        /// writes and licence writes use the ConnectDevice path; every other action takes the
        /// Liberty path.
        /// </summary>
        private static WizardPage UploadOrConnectDevice(Dictionary<PageId, WizardPage> pages, PageId currentPageId, Uploader uploader)
        {
            var currentPage = pages[currentPageId];
            if (Engine.SelectedAction == Engine.Action.WriteFirmwareFreedom || Engine.SelectedAction == Engine.Action.WriteLicence)
            {
                if (ComPortTools.SelectComPort(uploader, out _))
                {
                    // suppress next step device connection
                    pages[PageId.ConnectDevice].Suppress = true;
                    if (BootloaderIsOld(currentPage.MainParent.Uploader))
                    {
                        return pages[PageId.ShowBootloaderVersion];
                    }
                    return pages[PageId.ShowFwVersion];
                }
                pages[PageId.ConnectDevice].Suppress = false;
                return pages[PageId.ConnectDevice];
            }
            DeviceType deviceType;
            if (ComPortTools.SelectComPort(uploader, out deviceType))
            {
                pages[PageId.ConnectLiberty1].Suppress = true;

                // A bootloader file set for the detected CU variant forces a bootloader update,
                // and BootloaderLibertyIsOld repeats this test, so the bootloader page follows. A
                // CCR_CU15 with only BootloaderFilename set does not match, and Engine decides.
                if ((!string.IsNullOrEmpty(Engine.BootloaderFilename) && deviceType == DeviceType.CCR_CU) || (!string.IsNullOrEmpty(Engine.BootloaderCu15Filename) && deviceType == DeviceType.CCR_CU15))
                {
                    Engine.ForceBootloaderUpdate = true;
                }

                if (BootloaderLibertyIsOld(currentPage.MainParent.Uploader))
                {
                    return pages[PageId.ShowBootloaderVersionLiberty];
                }
                return pages[PageId.ShowFwVersionLiberty];
            }
            // No port: the first Liberty connect page is re-enabled and shown.
            pages[PageId.ConnectLiberty1].Suppress = false;
            return pages[PageId.ConnectLiberty1];
        }

        /// <summary>
        /// Returns false without a port. A set BootloaderFilename counts as old for the Freedom
        /// family and Force and sets ForceBootloaderUpdate; for other device types, or with no file
        /// set, Engine.BootloaderIsOld decides. Code here only ever sets ForceBootloaderUpdate to
        /// true.
        /// </summary>
        private static bool BootloaderIsOld(Uploader uploader)
        {
            DeviceType deviceType;
            if (!ComPortTools.SelectComPort(uploader,out deviceType))
                return false;
            if (!string.IsNullOrEmpty(Engine.BootloaderFilename))
            {
                switch (deviceType)
                {
                    case DeviceType.FREEDOM:
                    case DeviceType.FREEDOM3:
                    case DeviceType.FREEDOM_HUD:
                    case DeviceType.FORCE:
                        Engine.ForceBootloaderUpdate = true;
                        return true;
                }
            }
            return Engine.BootloaderIsOld(uploader);
        }

        /// <summary>
        /// Liberty counterpart: each CU variant is matched with its own file, BootloaderFilename
        /// for CCR_CU and BootloaderCu15Filename for CCR_CU15. A match forces the update and
        /// reports old; otherwise Engine.BootloaderLibertyIsOld decides.
        /// </summary>
        private static bool BootloaderLibertyIsOld(Uploader uploader)
        {
            DeviceType deviceType;
            if (!ComPortTools.SelectComPort(uploader,out deviceType))
                return false;

            if ((!string.IsNullOrEmpty(Engine.BootloaderFilename) && deviceType == DeviceType.CCR_CU) || (!string.IsNullOrEmpty(Engine.BootloaderCu15Filename) && deviceType == DeviceType.CCR_CU15))
            {
                Engine.ForceBootloaderUpdate = true;
                return true;
            }

            return Engine.BootloaderLibertyIsOld(uploader);
        }
    }
}

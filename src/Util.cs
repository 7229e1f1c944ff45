/*
 * Provides argument checks that throw the standard exceptions, and extracts a firmware zip archive
 * into a folder beside it. Extraction first clears both the folder's files and Engine's static
 * filename slots. It then extracts each entry and assigns the entry's path to a slot chosen by
 * Engine.SelectedAction and the upper-cased entry name prefix. Engine must have its action, and
 * for the Freedom case its product, selected before UnZipFile runs. A password is asked for at
 * most once, when an entry first fails without one, and is then used for each later entry.
 */
using System;
using System.IO;
using System.Linq;
using Ionic.Zip;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// Argument validation helpers.
    /// This class provides methods to validate method arguments in a convenient way.
    /// </summary>
    public static class ValidateArgument
    {
        public static void IsNotNull(object argument, string paramName)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(paramName);
            }
        }

        /// <summary>
        /// Null gives ArgumentNullException and "" gives ArgumentException; a whitespace-only
        /// string passes.
        /// </summary>
        public static void IsNotEmpty(string argument, string paramName)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(paramName);
            }

            if (argument.Length == 0)
            {
                throw new ArgumentException("The supplied parameter cannot be empty", paramName);
            }
        }

        /// <summary>
        /// Zero is rejected here, unlike IsNonNegative, and the exception carries the rejected
        /// value.
        /// </summary>
        public static void IsGreaterThanZero(int argument, string paramName)
        {
            if (argument <= 0)
            {
                throw new ArgumentOutOfRangeException(paramName, argument, "The supplied parameter must be greater than zero");
            }
        }

        public static void IsGreaterThanZero(long argument, string paramName)
        {
            if (argument <= 0L)
            {
                throw new ArgumentOutOfRangeException(paramName, argument, "The supplied parameter must be greater than zero");
            }
        }

        /// <summary>
        /// Zero passes; only values below zero throw.
        /// </summary>
        public static void IsNonNegative(int argument, string paramName)
        {
            if (argument < 0)
            {
                throw new ArgumentOutOfRangeException(paramName, argument, "The supplied parameter must be greater than or equal to zero");
            }
        }

        public static void IsNonNegative(long argument, string paramName)
        {
            if (argument < 0L)
            {
                throw new ArgumentOutOfRangeException(paramName, argument, "The supplied parameter must be greater than or equal to zero");
            }
        }
    }

    public static class ZipTools
    {
        /// <summary>
        /// UnZipFile returns Ok, BadPassword or Error, never Unknown.
        /// </summary>
        public enum UnzipState
        {
            Unknown = 0,
            Ok = 1,
            BadPassword = 2,
            Error = 3,
        }

        /// <summary>
        /// Returns Ok only when the archive yields a firmware image for SelectedFilename or
        /// SelectedCu15Filename; every failure is turned into a returned state rather than thrown.
        /// </summary>
        public static UnzipState UnZipFile(string zipFile)
        {
            try
            {
                if (!File.Exists(zipFile))
                {
                    // Caught by the general handler below, so a missing archive is logged and
                    // reported as Error.
                    throw new FileNotFoundException();
                }

                // For example, "C:\fw\pack.zip" extracts into "C:\fw\pack".
                var dir = Path.Combine(Path.GetDirectoryName(zipFile), Path.GetFileNameWithoutExtension(zipFile));

                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Only files are deleted, so subfolders left from an earlier extraction stay,
                // emptied.
                var files = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories);
                if (files != null && files.Any())
                {
                    foreach (var file in files)
                    {
                        var fi = new FileInfo(file);
                        if (fi != null)
                        {
                            fi.Delete();
                        }
                    }
                }

                // Clearing every slot first means an action with no case below leaves them all
                // null, and the result is Error.
                Engine.SelectedFilename = null;
                Engine.SelectedCu15Filename = null;
                Engine.SelectedHsFilename = null;
                Engine.SelectedHstFilename = null;

                Engine.BootloaderFilename = null;
                Engine.BootloaderCu15Filename = null;
                Engine.BootloaderHsFilename = null;
                Engine.BootloaderHstFilename = null;

                Logger.Info(81006, Path.GetFileName(zipFile) + " contains:");
                using (var zip = ZipFile.Read(zipFile))
                {
                    string passwd = null;
                    foreach (var entry in zip)
                    {
                        // The check runs before anything is written for the entry, and the
                        // IOException ends the whole run as Error; entries already extracted stay
                        // on disk.
                        if (!IsInsideFolder(dir, entry.FileName))
                        {
                            throw new IOException("Entry is outside of the target directory: " + entry.FileName);
                        }

                        // passwd stays null until the first entry that needs one, so unencrypted
                        // entries ahead of it extract with no password.
                        entry.Password = passwd;
                        if (string.IsNullOrEmpty(passwd))
                        {
                            try
                            {
                                entry.ExtractWithPassword(dir, ExtractExistingFileAction.OverwriteSilently, passwd);
                            }
                            catch (BadPasswordException)
                            {
                                // If the dialog gives an empty result or a wrong password, the
                                // extraction below throws BadPasswordException again and the
                                // method returns BadPassword.
                                passwd = PageTools.ShowPasswordDialog("Password:", "Password is required");
                            }
                        }

                        if (!string.IsNullOrEmpty(passwd))
                        {
                            entry.Encryption = EncryptionAlgorithm.WinZipAes256;
                        }

                        // This runs for every entry; OverwriteSilently lets it replace any file
                        // the attempt above already wrote.
                        entry.ExtractWithPassword(dir, ExtractExistingFileAction.OverwriteSilently, passwd);
                        Logger.Info(81005, "   " + entry.FileName);

                        // Entries with names shorter than three characters are extracted but never
                        // assigned to a slot.
                        if (entry.FileName.Length >= 3)
                        {
                            // The prefix is tested on the whole entry name, folder part included,
                            // and upper-casing makes "cu.bin" match "CU.". When several entries
                            // match one slot, the last in archive order wins.
                            var fn = entry.FileName.ToUpperInvariant();

                            switch (Engine.SelectedAction)
                            {
                                // These tests do not break early. "FD_BOOTUPD…" cannot also match
                                // "FD.", so each entry reaches at most one slot for the selected
                                // product Id.
                                case Engine.Action.WriteFirmwareFreedom:
                                    if (Engine.SelectedProduct != null && Engine.SelectedProduct.Id == "7011" && fn.StartsWith("FD_BOOTUPD", StringComparison.InvariantCulture))
                                        Engine.BootloaderFilename = Path.Combine(dir, entry.FileName);

                                    if (Engine.SelectedProduct != null && Engine.SelectedProduct.Id == "7044" && fn.StartsWith("FD3_BOOTUPD", StringComparison.InvariantCulture))
                                        Engine.BootloaderFilename = Path.Combine(dir, entry.FileName);

                                    // The "FD." and "FD3." prefixes, dot included, keep the
                                    // bootloader entries and the other model's image out of the
                                    // firmware slot.
                                    if (Engine.SelectedProduct != null && Engine.SelectedProduct.Id == "7011" && fn.StartsWith("FD.", StringComparison.InvariantCulture))
                                        Engine.SelectedFilename = Path.Combine(dir, entry.FileName);

                                    if (Engine.SelectedProduct != null && Engine.SelectedProduct.Id == "7044" && fn.StartsWith("FD3.", StringComparison.InvariantCulture))
                                        Engine.SelectedFilename = Path.Combine(dir, entry.FileName);

                                    break;

                                case Engine.Action.WriteFirmwareLibertyCu:
                                case Engine.Action.WriteBootloaderLibertyCu:
                                    // Order matters: every bootloader prefix is tested before the
                                    // shorter image prefixes it contains. For example,
                                    // "HS3T_BOOTUPD.BIN" would also match "HS3T" and "HS3", but it
                                    // breaks out here into BootloaderHstFilename.
                                    if (fn.StartsWith("CU15_BOOTUPD", StringComparison.InvariantCulture))
                                    {
                                        Engine.BootloaderCu15Filename = Path.Combine(dir, entry.FileName);
                                        break;
                                    }

                                    if (fn.StartsWith("CU_BOOTUPD", StringComparison.InvariantCulture))
                                    {
                                        Engine.BootloaderFilename = Path.Combine(dir, entry.FileName);
                                        break;
                                    }

                                    if (fn.StartsWith("HS3T_BOOTUPD", StringComparison.InvariantCulture))
                                    {
                                        Engine.BootloaderHstFilename = Path.Combine(dir, entry.FileName);
                                        break;
                                    }

                                    if (fn.StartsWith("HS3O_BOOTUPD", StringComparison.InvariantCulture))
                                    {
                                        Engine.BootloaderHsFilename = Path.Combine(dir, entry.FileName);
                                        break;
                                    }

                                    if (fn.StartsWith("HS3_BOOTUPD", StringComparison.InvariantCulture))
                                    {
                                        Engine.BootloaderHsFilename = Path.Combine(dir, entry.FileName);
                                        break;
                                    }

                                    // "CU15" is tested before "CU."; a name such as "CU15.BIN"
                                    // does not start with "CU." in any case, so the two images
                                    // stay apart.
                                    if (fn.StartsWith("CU15", StringComparison.InvariantCulture))
                                    {
                                        Engine.SelectedCu15Filename = Path.Combine(dir, entry.FileName);
                                        break;
                                    }

                                    if (fn.StartsWith("CU.", StringComparison.InvariantCulture))
                                    {
                                        Engine.SelectedFilename = Path.Combine(dir, entry.FileName);
                                        break;
                                    }

                                    // "HS3" matches both longer forms, so it must come last.
                                    // "HS3O_FW.BIN" skips "HS3T", matches "HS3O" and goes to
                                    // SelectedHsFilename.
                                    if (fn.StartsWith("HS3T", StringComparison.InvariantCulture))
                                    {
                                        Engine.SelectedHstFilename = Path.Combine(dir, entry.FileName);
                                        break;
                                    }

                                    if (fn.StartsWith("HS3O", StringComparison.InvariantCulture))
                                    {
                                        Engine.SelectedHsFilename = Path.Combine(dir, entry.FileName);
                                        break;
                                    }

                                    if (fn.StartsWith("HS3", StringComparison.InvariantCulture))
                                    {
                                        Engine.SelectedHsFilename = Path.Combine(dir, entry.FileName);
                                        break;
                                    }

                                    break;
                            }
                        }
                    }
                }

                // An archive that holds only HS3 images or only bootloaders still returns Error,
                // because only these two slots are checked.
                return string.IsNullOrEmpty(Engine.SelectedFilename) && string.IsNullOrEmpty(Engine.SelectedCu15Filename) ? UnzipState.Error : UnzipState.Ok;
            }
            catch (BadPasswordException)
            {
                return UnzipState.BadPassword;
            }
            catch (Exception ex)
            {
                Logger.Error(77734, ex);
                return UnzipState.Error;
            }
        }

        /// <summary>
        /// Resolves the entry against the extraction folder and checks that the result stays within
        /// it.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string entryName)
        {
            // The trailing separator stops a sibling such as "C:\fw\pack2\x.bin" from passing as a
            // prefix match of "C:\fw\pack".
            var basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // An entry "..\x.bin" resolves to "C:\fw\x.bin", which fails the check below.
            var target = Path.GetFullPath(Path.Combine(baseDir, entryName));
            // The comparison ignores case, so a difference only in letter case between the two
            // paths does not count as outside.
            return target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}

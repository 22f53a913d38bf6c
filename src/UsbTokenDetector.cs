/*
 * Finds which supported USB signing token is attached on Linux and decides which PKCS#11 library
 * file to use with it. GetUsbDeviceInfo runs lsusb and makes sure a cache file of key = "path";
 * lines exists with an entry for each token kind. It reads that file into a map, then checks the
 * lsusb output for known vendor:product ids in a fixed order. The first match is handed to
 * ResolveTokenLib, or to ResolveMTokenLib for the kind with two install locations. The resolvers
 * try the stored path, then defaults, then an optional file picker, and store the winner in the
 * shared pkisupport.sofilepath and back into the file. Each failure ends in a null return.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using PKISigning;
using PKISigning.Views;

public static class UsbTokenDetector
{
    /// <summary>
    /// Ids are in lsusb's vendor:product form; EPASS_USB_ID_1 and EPASS_USB_ID_2 both lead to the
    /// same KEY_EPASS entry.
    /// </summary>
    private const string PROXKEY_USB_ID = "163c:0417";
    private const string EPASS_USB_ID_1 = "096e:080a";
    private const string EPASS_USB_ID_2 = "2ccf:080a";
    private const string MTOKEN_USB_ID = "055c:0223";

    private const string DEFAULT_WATCHDATA_LIB =
        "/usr/lib/WatchData/ProxKey/lib/libwdpkcs_SignatureP11.so";

    private const string DEFAULT_MTOKEN_LIB_64 =
        "/opt/CryptoID/x64/lib/libcryptoid_pkcs11.so";

    private const string DEFAULT_MTOKEN_LIB_32 =
        "/opt/CryptoIDATools/bin/lib/libcryptoid_pkcs11.so";

    /// <summary>
    /// These keys name the entries in driver.txt; lookups on read are case-insensitive.
    /// </summary>
    private const string KEY_WATCHDATA = "watchdata";
    private const string KEY_EPASS = "epass";
    private const string KEY_MTOKEN = "mtoken";

    /// <summary>
    /// Looks only next to the running assembly; a null return makes callers fall back to their own
    /// default or to browsing.
    /// </summary>
    private static string GetDefaultEpassLib()
    {
        string exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        string[] candidates = new[]
        {
            Path.Combine(exeDir, "libcastle_v2.so.1.0.0")
        };
        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                logs.PrintLog($"Found ePass library at: {candidate}");
                return candidate;
            }
        }
        // Reached only when no candidate exists, so null here means no bundled library.
        logs.PrintLog("No default ePass library found in standard locations.");
        return null;
    }

    public static string GetUsbDeviceInfo(bool allowBrowseIfMissing = false)
    {
        try
        {
            string lsusbOutput = RunCommand("lsusb");

            // Empty or whitespace output, which also covers RunCommand returning null when lsusb
            // cannot be started, ends detection before the cache file is touched.
            if (string.IsNullOrWhiteSpace(lsusbOutput))
            {
                logs.Printerrorlog("lsusb output empty (not Linux or lsusb not installed).");
                return null;
            }

            string filePath = Path.Combine(SystemInfo.CacheDir, "driver.txt");
            // The file is filled in before it is read, so the map normally has all three keys; a
            // stored path is still checked for existence before use.
            EnsureDriverFile(filePath);
            var map = ReadDriverMappings(filePath);

            // The checks run in this order, so if several tokens are attached only the first match
            // is resolved.
            if (ContainsUsbId(lsusbOutput, PROXKEY_USB_ID))
            {
                Console.WriteLine("ProxKey USB detected.");
                return ResolveTokenLib(KEY_WATCHDATA, GetMapValue(map, KEY_WATCHDATA), DEFAULT_WATCHDATA_LIB, allowBrowseIfMissing, filePath);
            }

            if (ContainsUsbId(lsusbOutput, EPASS_USB_ID_1) || ContainsUsbId(lsusbOutput, EPASS_USB_ID_2))
            {
                logs.PrintLog("ePass USB detected.");
                string defaultEpassLib = GetDefaultEpassLib();
                return ResolveTokenLib(KEY_EPASS, GetMapValue(map, KEY_EPASS), defaultEpassLib, allowBrowseIfMissing, filePath);
            }

            if (ContainsUsbId(lsusbOutput, MTOKEN_USB_ID))
            {
                logs.PrintLog("mToken USB detected.");
                return ResolveMTokenLib(GetMapValue(map, KEY_MTOKEN), allowBrowseIfMissing, filePath);
            }

            logs.Printerrorlog("No supported USB token detected.");
            return null;
        }
        catch (Exception ex)
        {
            // Any exception is logged and turned into null, the same result as finding no token.
            logs.Printerrorlog("Exception occurred: " + ex.Message);
            logs.Printerrorlog("Stack trace: " + ex.StackTrace);
            return null;
        }
    }

    private static string GetMapValue(Dictionary<string, string> map, string key)
    {
        // Returns null for a null map, a blank key or a missing key, so callers need only test for
        // null or whitespace.
        if (map == null || string.IsNullOrWhiteSpace(key)) return null;
        return map.TryGetValue(key, out var value) ? value : null;
    }

    private static bool ContainsUsbId(string lsusbOutput, string usbId)
    {
        if (string.IsNullOrWhiteSpace(lsusbOutput) || string.IsNullOrWhiteSpace(usbId))
            return false;
        // Matches either the "ID vid:pid" form or the bare id anywhere in the text, ignoring case.
        return lsusbOutput.IndexOf("ID " + usbId, StringComparison.OrdinalIgnoreCase) >= 0
               || lsusbOutput.IndexOf(usbId, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string ResolveMTokenLib(string configuredPath, bool allowBrowseIfMissing, string filePath)
    {
        // Both default locations are checked before the stored path is looked at.
        bool lib64Exists = File.Exists(DEFAULT_MTOKEN_LIB_64);
        bool lib32Exists = File.Exists(DEFAULT_MTOKEN_LIB_32);

        // A stored path wins only if the file still exists; it is not rewritten because it is
        // already the stored value.
        if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath))
        {
            pkiCommand.pkisupport.sofilepath = configuredPath;
            Console.WriteLine($"mtoken PKCS#11 found from driver.txt: {pkiCommand.pkisupport.sofilepath}");
            return pkiCommand.pkisupport.sofilepath;
        }

        // With both libraries installed the 64-bit one is chosen and persisted; this gives the
        // same result as the 64-bit-only branch, with extra logging.
        if (lib64Exists && lib32Exists)
        {
            logs.PrintLog("mtoken Both 64-bit and 32-bit libraries found.");
            logs.PrintLog("  64-bit: /opt/CryptoID/x64/lib/libcryptoid_pkcs11.so");
            logs.PrintLog("  32-bit: /opt/CryptoIDATools/bin/lib/libcryptoid_pkcs11.so");

            pkiCommand.pkisupport.sofilepath = DEFAULT_MTOKEN_LIB_64;
            logs.PrintLog($"mtoken Using 64-bit path: {pkiCommand.pkisupport.sofilepath}");
            UpdateDriverMapping(filePath, KEY_MTOKEN, DEFAULT_MTOKEN_LIB_64);
            return pkiCommand.pkisupport.sofilepath;
        }

        if (lib64Exists)
        {
            pkiCommand.pkisupport.sofilepath = DEFAULT_MTOKEN_LIB_64;
            logs.PrintLog($"mtoken PKCS#11 found at 64-bit path: {pkiCommand.pkisupport.sofilepath}");
            UpdateDriverMapping(filePath, KEY_MTOKEN, DEFAULT_MTOKEN_LIB_64);
            return pkiCommand.pkisupport.sofilepath;
        }

        if (lib32Exists)
        {
            pkiCommand.pkisupport.sofilepath = DEFAULT_MTOKEN_LIB_32;
            logs.PrintLog($"mtoken PKCS#11 found at 32-bit path: {pkiCommand.pkisupport.sofilepath}");
            UpdateDriverMapping(filePath, KEY_MTOKEN, DEFAULT_MTOKEN_LIB_32);
            return pkiCommand.pkisupport.sofilepath;
        }

        // The shared path is cleared before browsing, so anything reading it after a failed
        // resolution sees null, not a path left from an earlier token.
        pkiCommand.pkisupport.sofilepath = null;
        logs.PrintLog("mtoken driver/library not installed at either path:");
        logs.PrintLog("  64-bit: /opt/CryptoID/x64/lib/libcryptoid_pkcs11.so");
        logs.PrintLog("  32-bit: /opt/CryptoIDATools/bin/lib/libcryptoid_pkcs11.so");

        // Without browsing the stored entry in the file is left unchanged.
        if (!allowBrowseIfMissing)
        {
            return null;
        }

        logs.PrintLog("Browsing is enabled. Prompting user to select PKCS#11 library...");
        // Only a selection that exists on disk is accepted and written to the file; cancelling or
        // a bad path returns null.
        string selectedPath = frmSelectCertificate.SelectPkcs11LibPath();
        if (!string.IsNullOrWhiteSpace(selectedPath) && File.Exists(selectedPath))
        {
            pkiCommand.pkisupport.sofilepath = selectedPath;
            UpdateDriverMapping(filePath, KEY_MTOKEN, selectedPath);
            logs.PrintLog($"mtoken path saved: {pkiCommand.pkisupport.sofilepath}");
            return pkiCommand.pkisupport.sofilepath;
        }

        logs.PrintLog("User did not select a valid PKCS#11 library.");
        return null;
    }

    /// <summary>
    /// Resolves the library for one token key: stored path first, then defaultPath, which may be
    /// null when no bundled library was found, then the optional picker.
    /// </summary>
    private static string ResolveTokenLib(string tokenKey, string configuredPath, string defaultPath, bool allowBrowseIfMissing, string filePath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath))
        {
            pkiCommand.pkisupport.sofilepath = configuredPath;
            logs.PrintLog($"{tokenKey} PKCS#11 found from driver.txt: {pkiCommand.pkisupport.sofilepath}");
            return pkiCommand.pkisupport.sofilepath;
        }

        if (!string.IsNullOrWhiteSpace(defaultPath) && File.Exists(defaultPath))
        {
            pkiCommand.pkisupport.sofilepath = defaultPath;
            logs.PrintLog($"{tokenKey} PKCS#11 found at default path: {pkiCommand.pkisupport.sofilepath}");
            // A default that exists is written back, so later runs find it as the stored path.
            UpdateDriverMapping(filePath, tokenKey, defaultPath);
            return pkiCommand.pkisupport.sofilepath;
        }

        pkiCommand.pkisupport.sofilepath = null;
        logs.PrintLog($"{tokenKey} driver/library not installed. No dialog will be shown.");

        if (!allowBrowseIfMissing)
        {
            return null;
        }

        logs.PrintLog("Browsing is enabled. Prompting user to select PKCS#11 library...");
        string selectedPath = frmSelectCertificate.SelectPkcs11LibPath();
        if (!string.IsNullOrWhiteSpace(selectedPath) && File.Exists(selectedPath))
        {
            pkiCommand.pkisupport.sofilepath = selectedPath;
            UpdateDriverMapping(filePath, tokenKey, selectedPath);
            logs.PrintLog($"{tokenKey} path saved: {pkiCommand.pkisupport.sofilepath}");
            return pkiCommand.pkisupport.sofilepath;
        }

        logs.PrintLog("User did not select a valid PKCS#11 library.");
        return null;
    }

    /// <summary>
    /// Creates the directory and file with all three defaults when the file is absent; otherwise
    /// fills in only keys that are missing or blank, leaving existing paths alone even if they no
    /// longer exist.
    /// </summary>
    private static void EnsureDriverFile(string filePath)
    {
        string dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        if (!File.Exists(filePath))
        {
            logs.PrintLog($"driver.txt not found, creating with defaults...");
            // When no library sits next to the executable, a fixed system path is written instead
            // so the entry is never blank.
            string defaultEpassLib = GetDefaultEpassLib() ?? "/usr/lib/libcastle_v2.so.1.0.0";
            File.WriteAllLines(filePath, new[]
            {
                $"watchdata = \"{DEFAULT_WATCHDATA_LIB}\";",
                $"epass = \"{defaultEpassLib}\";",
                $"mtoken = \"{DEFAULT_MTOKEN_LIB_64}\";"
            });
            return;
        }

        // The map is read once; each missing key triggers a separate rewrite of the whole file
        // through UpdateDriverMapping.
        var map = ReadDriverMappings(filePath);
        if (string.IsNullOrWhiteSpace(GetMapValue(map, KEY_WATCHDATA)))
        {
            UpdateDriverMapping(filePath, KEY_WATCHDATA, DEFAULT_WATCHDATA_LIB);
        }
        if (string.IsNullOrWhiteSpace(GetMapValue(map, KEY_EPASS)))
        {
            string defaultEpassLib = GetDefaultEpassLib() ?? "/usr/lib/libcastle_v2.so.1.0.0";
            UpdateDriverMapping(filePath, KEY_EPASS, defaultEpassLib);
        }
        if (string.IsNullOrWhiteSpace(GetMapValue(map, KEY_MTOKEN)))
        {
            UpdateDriverMapping(filePath, KEY_MTOKEN, DEFAULT_MTOKEN_LIB_64);
        }
    }




    /// <summary>
    /// Parses lines of the form key = "path"; skips blank lines and lines starting with # or //,
    /// and drops one trailing semicolon. A line such as epass = "/x/lib.so"; gives key epass and
    /// path /x/lib.so; a later line with the same key overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, string> ReadDriverMappings(string filePath)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(filePath))
        {
            return result;
        }

        foreach (var rawLine in File.ReadAllLines(filePath))
        {
            string line = (rawLine ?? "").Trim();
            if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//"))
            {
                continue;
            }

            if (line.EndsWith(";"))
            {
                line = line.Substring(0, line.Length - 1).Trim();
            }

            int eq = line.IndexOf('=');
            // Skips lines with no '=' and lines where '=' is the first character, since those have
            // no key.
            if (eq <= 0)
            {
                continue;
            }

            string key = line.Substring(0, eq).Trim();
            string path = ExtractPathFromLine(line);
            // Lines whose value has no quoted path are ignored, so a blank entry reads as missing.
            if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(path))
            {
                result[key] = path;
            }
        }

        return result;
    }

    /// <summary>
    /// Rewrites the whole file: the first line whose trimmed text begins with the key, compared as
    /// a case-insensitive prefix, is replaced with a fresh key = "path"; line, otherwise that line
    /// is appended. Blank keys or paths are ignored.
    /// </summary>
    private static void UpdateDriverMapping(string filePath, string key, string newPath)
    {
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(newPath))
        {
            return;
        }

        var lines = File.Exists(filePath)
            ? File.ReadAllLines(filePath).ToList()
            : new List<string>();

        bool updated = false;
        for (int i = 0; i < lines.Count; i++)
        {
            string trimmed = (lines[i] ?? "").Trim();
            if (trimmed.StartsWith(key, StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = $"{key} = \"{newPath}\";";
                updated = true;
                break;
            }
        }

        if (!updated)
        {
            lines.Add($"{key} = \"{newPath}\";");
        }

        File.WriteAllLines(filePath, lines);
    }

    /// <summary>
    /// Starts the named program with no arguments and no shell and captures both output streams;
    /// returns stdout, or null if the process cannot be started.
    /// </summary>
    private static string RunCommand(string fileName)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (var process = Process.Start(psi))
            {
                if (process == null)
                    return null;

                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();

                // Both streams are read to the end before waiting for exit.
                process.WaitForExit();

                // Anything on stderr is only logged; stdout is still returned, so partial output
                // can still be matched.
                if (!string.IsNullOrWhiteSpace(error))
                {
                    Console.WriteLine($"Command error ({fileName}): {error}");
                }

                return output;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to run command '{fileName}': {ex.Message}");
            return null;
        }
    }


    /// <summary>
    /// Returns the text between the first double quote and the next one. An empty pair "" returns
    /// null because after the increment the two indexes are equal; a line with one quote or none
    /// also returns null.
    /// </summary>
    private static string ExtractPathFromLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        int firstQuote = line.IndexOf('"');
        if (firstQuote < 0)
        {
            return null;
        }
        firstQuote++;
        int secondQuote = line.IndexOf('"', firstQuote);
        if (secondQuote <= firstQuote)
        {
            return null;
        }
        return line.Substring(firstQuote, secondQuote - firstQuote);
    }
}

/*
 * Finds the shared library path for a connected USB token on Linux by running lsusb and matching
 * its output against fixed device IDs. Library paths come from driver.txt in the cache directory,
 * which is created with two default entries when missing. Each entry has the form name = "path";
 * and the quoted part is extracted. The result is stored in the shared pkisupport.sofilepath and
 * also returned. If the configured file does not exist, the user is asked to pick one, and for the
 * epass entry an existing file they pick is written back to driver.txt. An exception, or no
 * matching line, yields null.
 */
using System;
using System.Diagnostics;
using System.IO;
using PKISigning.Views;
using System.Collections.Generic;
using System.Linq;
using pkiCommand;

namespace PKISigning
{
    public static class UsbTokenDetector
    {
        public static string GetUsbDeviceInfo()
        {
            try
            {
                // lsusb must be on PATH; its whole standard output, one line per device with an
                // "ID vvvv:pppp" field, is read before waiting so a full pipe cannot block the
                // child process.
                ProcessStartInfo usbGetInfo = new ProcessStartInfo
                {
                    FileName = "lsusb",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                string output;
                using (Process p = Process.Start(usbGetInfo))
                {
                    output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                }

                string watchdataPath = "/usr/lib/WatchData/ProxKey/lib/libwdpkcs_SignatureP11.so";
                string epassPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "");
                string driverFilePath = Path.Combine(SystemInfo.CacheDir, "driver.txt");
                // The default lines use the same quoted format that ExtractPathFromLine parses.
                string[] defaultLines = new string[]
                {
                    "watchdata = \"" + watchdataPath + "\";",
                    "epass = \"" + epassPath + "\";"
                };

                // Create the driver file with default library paths if it is missing
                if (!File.Exists(driverFilePath))
                {
                    File.WriteAllLines(driverFilePath, defaultLines);
                }

                if (File.Exists(driverFilePath))
                {
                    // Lines are checked in file order, and the first line whose device matches
                    // decides the result; with the defaults, the watchdata line is tested before
                    // the epass line.
                    foreach (string line in File.ReadAllLines(driverFilePath))
                    {
                        // Any line containing watchdata counts as its entry, and the device ID may
                        // appear anywhere in the lsusb output.
                        if (line.Contains("watchdata") && output.Contains("163c:0417"))
                        {
                            // If the line has no quoted path, sofilepath becomes null, File.Exists
                            // returns false and the user is asked to pick a library.
                            pkisupport.sofilepath = ExtractPathFromLine(line);
                            Console.WriteLine("ProxKey Token Detected, setting path to " + pkisupport.sofilepath);
                            if (File.Exists(pkisupport.sofilepath))
                                return pkisupport.sofilepath;

                            // Whatever the picker returns is returned for this token, and nothing
                            // is saved to driver.txt.
                            pkisupport.sofilepath = frmSelectCertificate.SelectPkcs11LibPath();
                            return pkisupport.sofilepath;
                        }

                        if (line.Contains("epass"))
                        {
                            // Either of the two IDs selects this branch.
                            if (output.Contains("ID 096e:080a") || output.Contains("ID 2ccf:080a"))
                            {
                                pkisupport.sofilepath = ExtractPathFromLine(line);
                                Console.WriteLine("ePass Token Detected, setting path to " + pkisupport.sofilepath);
                                if (File.Exists(pkisupport.sofilepath))
                                    return pkisupport.sofilepath;

                                pkisupport.sofilepath = frmSelectCertificate.SelectPkcs11LibPath();
                                // Only an existing file picked by the user is saved; otherwise the
                                // loop goes on to the next line, and with no later match the
                                // method returns null.
                                if (!string.IsNullOrEmpty(pkisupport.sofilepath) && File.Exists(pkisupport.sofilepath))
                                {
                                    // Save the selected library path back to the driver file
                                    List<string> driverLines = File.ReadAllLines(driverFilePath).ToList();
                                    bool updated = false;
                                    for (int i = 0; i < driverLines.Count; i++)
                                    {
                                        // Only the first line starting with epass is replaced; if
                                        // there is none, a new entry is appended.
                                        if (driverLines[i].Trim().StartsWith("epass"))
                                        {
                                            driverLines[i] = "epass = \"" + pkisupport.sofilepath + "\";";
                                            updated = true;
                                            break;
                                        }
                                    }
                                    if (!updated)
                                    {
                                        driverLines.Add("epass = \"" + pkisupport.sofilepath + "\";");
                                    }
                                    // The whole file is rewritten from the updated list.
                                    File.WriteAllLines(driverFilePath, driverLines);
                                    Console.WriteLine("ePass Token detected. Path saved: " + pkisupport.sofilepath);
                                    return pkisupport.sofilepath;
                                }
                            }
                        }
                    }
                }
                else
                {
                    Console.WriteLine("driver.txt file not found.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            Console.WriteLine("USB Devices not Connected:");
            return null;
        }

        private static string ExtractPathFromLine(string line)
        {
            // IndexOf returns -1 when there is no quote, so start becomes 0 and fails the start >
            // 0 test. For example, for watchdata = "/a/b.so"; start is 13 and end is 20, giving
            // /a/b.so.
            int start = line.IndexOf('"') + 1;
            int end = line.LastIndexOf('"');
            // A line with a single quote character gives end == start - 1, so null is returned.
            if (start > 0 && end > start)
            {
                return line.Substring(start, end - start);
            }
            return null;
        }
    }
}

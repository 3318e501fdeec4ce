/*
 * Collects hardware and network values as numbered name–value pairs for the registration request.
 * SystemInformations rebuilds the key list on the single model held by the instance, concatenating
 * MAC, BIOS, processor, disk and IP entries in that order. Each hardware reader first queries WMI
 * and returns its entries if it found any. Otherwise, or if WMI throws, it runs PowerShell and
 * takes one value per output line. GetDefaultBrowser, GetBrowserCode and GetEncryptedKey are
 * separate public helpers that do not touch the model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace WelvoBex
{
    public class SystemInfo
    {
        /// <summary>
        /// This is the one model returned by every SystemInformations call. Callers that mutate it,
        /// as RequestKeyAsync does by adding device_type and client_code, change the shared object.
        /// </summary>
        Model.SystemInfoModel informations;

        public SystemInfo()
        {
            informations = new Model.SystemInfoModel();
        }

        /// <summary>
        /// Refreshes MachineName and RequestDate and replaces AuthKeys, so pairs added by a caller
        /// after an earlier call are dropped. For example, a machine with two MACs, one BIOS, one
        /// CPU and one disk yields MAC1, MAC2, BIOS1, ProcessorId1, DeviceID1 and ip_address1.
        /// </summary>
        public Model.SystemInfoModel SystemInformations()
        {

            informations.MachineName = Environment.MachineName;
            informations.RequestDate = DateTime.Now;
            informations.AuthKeys = new List<Model.Keys>();
            // The readers run in this order as the Concat arguments are built. The hardware
            // readers swallow their own exceptions, but one from currentSystemIp escapes to the
            // caller.
            informations.AuthKeys = informations.AuthKeys.Concat(MacAddress()).Concat(BIOS()).Concat(Processor()).Concat(HardDiscIDs()).Concat(currentSystemIp()).ToList();
            return informations;
        }

        private List<Model.Keys> MacAddress()
        {
            var result = new List<Model.Keys>();

            try
            {
                // WMI returns one row per adapter configuration, including adapters that have no
                // hardware address. Those rows carry a null MACAddress and are skipped below.
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_NetworkAdapterConfiguration"))
                using (var macs = searcher.Get())
                {
                    int i = 0;
                    foreach (ManagementObject mac in macs)
                    {
                        if (mac["MACAddress"] != null)
                        {
                            // The counter advances only for kept rows, so names run MAC1, MAC2 and
                            // so on without gaps.
                            i++;
                            result.Add(new Model.Keys()
                            {
                                Name = "MAC" + i.ToString(),
                                Key = mac["MACAddress"].ToString()
                            });
                        }
                    }
                }

                // An empty result falls through to the PowerShell pass, just as an exception does.
                if (result.Count > 0)
                    return result;
            }
            catch (Exception)
            {
            }

            // PowerShell Üzerinden Alma ve Ayrıştırma
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell";
                // Only adapters whose Status is Up are listed, each MAC printed on its own line.
                psi.Arguments = "-NoProfile -Command \"Get-NetAdapter | Where-Object { $_.Status -eq 'Up' } | ForEach-Object { $_.MacAddress }\"";
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                // If powershell cannot be started, the exception is swallowed below and whatever
                // result already holds is returned, possibly an empty list.
                using (Process p = Process.Start(psi))
                {
                    // ReadToEnd blocks until the process closes its output, normally when it
                    // exits, with no timeout.
                    string output = p.StandardOutput.ReadToEnd();
                    // PowerShell çıktılarındaki boş satırları ve satır sonlarını temizleyip ayırıyoruz
                    var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    int i = 0;
                    foreach (var line in lines)
                    {
                        i++;
                        result.Add(new Model.Keys()
                        {
                            Name = "MAC" + i.ToString(),
                            Key = line.Trim()
                        });
                    }
                }
            }
            catch { }

            return result;
        }

        private List<Model.Keys> HardDiscIDs()
        {
            List<Model.Keys> list = new List<Model.Keys>();

            // WMI Sorgusu
            try
            {
                using (ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
                using (ManagementObjectCollection disks = searcher.Get())
                {
                    int i = 0;
                    foreach (ManagementObject disk in disks)
                    {
                        i++;
                        // A disk whose SerialNumber is null makes ToString throw, which abandons
                        // the WMI pass. The entries already added are dropped, and the PowerShell
                        // pass lists every disk from DeviceID1.
                        list.Add(new Model.Keys()
                        {
                            Name = "DeviceID" + i.ToString(),
                            Key = disk["SerialNumber"].ToString()
                        });
                    }
                }

                if (list.Count > 0) return list;
            }
            catch (Exception) { list.Clear(); }

            // PowerShell Alternatifi
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell";
                // Prints one disk serial number per line, parsed the same way as the MAC output.
                psi.Arguments = "-NoProfile -Command \"Get-PhysicalDisk | ForEach-Object { $_.SerialNumber }\"";
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                using (Process p = Process.Start(psi))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    int i = 0;
                    foreach (var line in lines)
                    {
                        i++;
                        list.Add(new Model.Keys() { Name = "DeviceID" + i.ToString(), Key = line.Trim() });
                    }
                }
            }
            catch { }

            return list;
        }

        /// <summary>
        /// Follows the same two-pass pattern as HardDiscIDs, naming entries ProcessorId1,
        /// ProcessorId2 and so on.
        /// </summary>
        private List<Model.Keys> Processor()
        {
            List<Model.Keys> list = new List<Model.Keys>();

            // WMI Sorgusu
            try
            {
                using (ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher("SELECT * FROM Win32_Processor"))
                using (ManagementObjectCollection processors = searcher.Get())
                {
                    int i = 0;
                    foreach (ManagementObject processor in processors)
                    {
                        i++;
                        // A null ProcessorId throws here and moves control to the PowerShell
                        // pass, just as a null disk serial does.
                        list.Add(new Model.Keys()
                        {
                            Name = "ProcessorId" + i.ToString(),
                            Key = processor["ProcessorId"].ToString()
                        });
                    }
                }

                if (list.Count > 0) return list;
            }
            catch (Exception) { list.Clear(); }

            // PowerShell Alternatifi
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell";
                // Reads the same Win32_Processor class as the WMI pass, but through PowerShell's
                // CIM cmdlet.
                psi.Arguments = "-NoProfile -Command \"Get-CimInstance Win32_Processor | ForEach-Object { $_.ProcessorId }\"";
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                using (Process p = Process.Start(psi))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    int i = 0;
                    foreach (var line in lines)
                    {
                        i++;
                        list.Add(new Model.Keys() { Name = "ProcessorId" + i.ToString(), Key = line.Trim() });
                    }
                }
            }
            catch { }

            return list;
        }
        /// <summary>
        /// Follows the same two-pass pattern for the BIOS serial number, but the PowerShell pass
        /// yields at most one entry.
        /// </summary>
        private List<Model.Keys> BIOS()
        {
            List<Model.Keys> list = new List<Model.Keys>();

            // WMI Sorgusu
            try
            {
                using (ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher("SELECT * FROM Win32_BIOS"))
                using (ManagementObjectCollection bioses = searcher.Get())
                {
                    int i = 0;
                    foreach (ManagementObject bios in bioses)
                    {
                        i++;
                        list.Add(new Model.Keys()
                        {
                            Name = "BIOS" + i.ToString(),
                            Key = bios["SerialNumber"].ToString()
                        });
                    }
                }

                if (list.Count > 0) return list;
            }
            catch (Exception) { }

            // PowerShell Alternatifi
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell";
                // BIOS'taki Serial Number'ı temiz bir şekilde çeker
                psi.Arguments = "-NoProfile -Command \"(Get-CimInstance Win32_BIOS).SerialNumber\"";
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                using (Process p = Process.Start(psi))
                {
                    // The whole output is trimmed and stored as a single value, always named
                    // BIOS1. Empty output adds nothing.
                    string result = p.StandardOutput.ReadToEnd().Trim();
                    if (!string.IsNullOrEmpty(result))
                    {
                        list.Add(new Model.Keys()
                        {
                            Name = "BIOS1",
                            Key = result
                        });
                    }
                }
            }
            catch { }

            return list;
        }



        /// <summary>
        /// Resolves this host's name through DNS and keeps the first IPv4 address in the returned
        /// list. If no IPv4 address exists, First throws InvalidOperationException, which is not
        /// caught here.
        /// </summary>
        private List<Model.Keys> currentSystemIp()
        {
            var list = new List<Model.Keys>();
            string ip = Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(
                    x => x.AddressFamily == AddressFamily.InterNetwork).ToString();

            list.Add(new Model.Keys()
            {
                Key = ip,
                Name = "ip_address1"
            });
            return list;
        }

        /// <summary>
        /// Reads the Progid of the current user's http handler from the registry and maps it to a
        /// two-letter code. A missing key or value leaves "OT".
        /// </summary>
        public string GetDefaultBrowser()
        {
            string result = "OT"; // Tarayıcı tespit edilemezse "Other" varsayılıyor

            // Windows Registry'deki UserChoice anahtarını açıyoruz
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
            {
                if (key != null)
                {
                    object val = key.GetValue("Progid");
                    if (val != null)
                    {
                        // The value is lower-cased so the word checks ignore case. For example,
                        // "ChromeHTML" becomes "chromehtml" and yields "CH".
                        string progId = val.ToString().ToLower();

                        // The first matching word wins, and Opera is reported as "CH". A Progid
                        // containing none of these words stays "OT".
                        if (progId.Contains("chrome")) result = "CH"; // Chrome
                        else if (progId.Contains("firefox")) result = "FX"; // Firefox
                        else if (progId.Contains("safari")) result = "SF"; // Safari
                        else if (progId.Contains("opera")) result = "CH"; // Opera -> Chrome
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "ch" or null returns "OT". The codes "OP" and
        /// "ED" both collapse to "CH".
        /// </summary>
        public string GetBrowserCode(string selectedCode)
        {
            // Gelen parametreye göre DB'ye yazılacak standart kodu dönüyoruz
            switch (selectedCode)
            {
                case "CH": // DB: Chrome
                case "OP": // DB: Opera -> Chrome
                case "ED": // DB: MSEdge -> Chrome
                    return "CH";
                case "FX": // DB: Firefox
                    return "FX";
                case "SF": // DB: Safari
                    return "SF";
                default:
                    return "OT"; // DB: Other
            }
        }

        /// <summary>
        /// Hex-encodes the server key's bytes, taken in Encoding.Default (the ANSI code page on
        /// Windows, UTF-8 under Mono), and appends the client code unchanged. BitConverter gives
        /// "61-62" for "ab", and removing the dashes leaves "6162". With client code "7" the result
        /// is "61627". A null serverKey makes GetBytes throw.
        /// </summary>
        public string GetEncryptedKey(string clientCode, string serverKey)
        {
            return BitConverter.ToString(Encoding.Default.GetBytes(serverKey)).Replace("-", "") + clientCode;
        }
    }
}

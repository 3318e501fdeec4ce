/*
 * Registers the workstation and opens a login page. RegisterDevice first looks for a key in the
 * process-wide MemoryCache. On a miss it configures the shared HttpClient and calls
 * RequestKeyAsync, which gathers values through the shared SystemInfo and posts them. A successful
 * key is cached for fifteen days, and the user then picks a browser for the login page. On a hit
 * the login page opens with the cached key, without a server call or menu. show prints the same
 * gathered values to the console.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Runtime.Caching;

namespace WelvoBex
{
    public class Program
    {
        /// <summary>
        /// This one SystemInfo serves every call, and its SystemInformations hands back the same
        /// model object each time.
        /// </summary>
        static SystemInfo info = new SystemInfo();
        static HttpClient client = new HttpClient();
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "show")
                show().Wait();
            else
                RegisterDevice().Wait();
        }
        /// <summary>
        /// Any exception raised here or in RequestKeyAsync is caught at the bottom. This covers
        /// configuration parsing, HTTP failure, JSON reading and process start. The message is
        /// printed and the console waits for a key.
        /// </summary>
        static async System.Threading.Tasks.Task RegisterDevice()
        {
            try
            {
                Model.Response response;
                //Zaten alınmış ve 15 gün geçerli bir anahtar olmalı
                ObjectCache cache = MemoryCache.Default;
                // The "as string" cast yields null when nothing is cached under "KEY", and that
                // null is what triggers a new server request.
                string installedkey = cache["KEY"] as string;
                if (installedkey == null)
                {
                    client.BaseAddress = new Uri(System.Configuration.ConfigurationManager.AppSettings["BASEADDRESS"]);
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("APIKEY", "YOUR_API_KEY");
                    response = await RequestKeyAsync();
                    // The policy uses an absolute expiry fifteen days after this moment. It is
                    // applied only when the server reports success.
                    CacheItemPolicy cacheItemPolicy = new CacheItemPolicy();
                    cacheItemPolicy.AbsoluteExpiration = DateTime.Now.AddDays(15);
                    // When status is false, nothing is cached and no browser starts, so the method
                    // simply returns.
                    if (response.status)
                    {
                        cache.Set("KEY", response.key, cacheItemPolicy);
                        Console.WriteLine("################################################");
                        Console.WriteLine("##############   QUALELIA TECHNOLOGIES   ############");
                        Console.WriteLine("############## Device Authenticator ############");
                        Console.WriteLine("################################################");
                        Console.WriteLine("");
                        Console.WriteLine("Please select an option and enter.");
                        Console.WriteLine("");
                        Console.WriteLine("C for Chrome.");
                        Console.WriteLine("F for Firefox.");
                        Console.WriteLine("");
                        Console.WriteLine("Enter key for default.");
                        string browser = System.Console.ReadLine();
                        // The hex-encoded key is built before the menu, but only the Chrome branch
                        // puts it in its URL.
                        string enckey = info.GetEncryptedKey(System.Configuration.ConfigurationManager.AppSettings["CLIENTCODE"], response.key);
                        // ToUpper lets "c" and "f" match. Pressing Enter alone, or typing any
                        // other text, falls to the default branch.
                        switch (browser.ToUpper())
                        {
                            case "C":
                                // Chrome receives the encoded key as a path segment. Firefox and
                                // the default branch instead pass the raw key, the authCookie and
                                // the client code as query parameters.
                                Process.Start("chrome", System.Configuration.ConfigurationManager.AppSettings["BASEADDRESS"] + "/authenticatior/" + enckey);
                                break;
                            case "F":
                                Process.Start("firefox", System.Configuration.ConfigurationManager.AppSettings["BASEADDRESS"] + "/account/login?key=" + response.key + "&authKey=" + response.authCookie + "&client=" + System.Configuration.ConfigurationManager.AppSettings["CLIENTCODE"]);
                                break;
                            default:
                                // With UseShellExecute set, the URL is handed to the operating
                                // system, which opens it in the default browser rather than trying
                                // to run it as a program.
                                Process.Start(new ProcessStartInfo(System.Configuration.ConfigurationManager.AppSettings["BASEADDRESS"] + "/account/login?key=" + response.key + "&authKey=" + response.authCookie + "&client=" + System.Configuration.ConfigurationManager.AppSettings["CLIENTCODE"]) { UseShellExecute = true });
                                break;
                        }
                    }
                }
                else
                {
                    // On a cache hit, no authKey parameter is sent, because no server response
                    // exists in this run.
                    Process.Start(new ProcessStartInfo(System.Configuration.ConfigurationManager.AppSettings["BASEADDRESS"] + "/account/login?key=" + installedkey + "&client=" + System.Configuration.ConfigurationManager.AppSettings["CLIENTCODE"]) { UseShellExecute = true });
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                System.Console.Read();
            }
        }

        /// <summary>
        /// Gathers the hardware keys, appends the browser code as "device_type", sets client_code
        /// and posts the model. A null CLIENTCODE setting converts to 0. A non-numeric setting
        /// throws FormatException, which RegisterDevice catches.
        /// </summary>
        static async System.Threading.Tasks.Task<Model.Response> RequestKeyAsync()
        {
            Model.SystemInfoModel model = info.SystemInformations();
            string device = info.GetDefaultBrowser();
            model.AuthKeys.Add(new  Model.Keys()
            {
                Name= "device_type",
                Key= device
            });
            model.client_code = Convert.ToDecimal(System.Configuration.ConfigurationManager.AppSettings["CLIENTCODE"]);
            // TLS 1.0, 1.1 and 1.2 are enabled process-wide before the request is sent.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            HttpResponseMessage response = await client.PostAsJsonAsync("api/core/device/register", model);
            // A non-success status code throws HttpRequestException here, so ReadAsAsync only runs
            // on a success reply.
            response.EnsureSuccessStatusCode();
            // ReadAsAsync deserializes the JSON body into Response by matching field names to the
            // property names.
            return await response.Content.ReadAsAsync<Model.Response>();
        }
        /// <summary>
        /// Prints the machine name and each gathered pair, then waits for a key. Unlike
        /// RegisterDevice it has no catch, so an exception from gathering reaches its caller.
        /// </summary>
        static async System.Threading.Tasks.Task show()
        {
            Model.SystemInfoModel model = info.SystemInformations();
            System.Console.WriteLine("System Name :{0}", model.MachineName);
            foreach (var item in model.AuthKeys)
            {
                // The Name is concatenated into the format string, so {0} takes the Key. For
                // example, Name "MAC1" with Key "X" prints "MAC1 :X".
                System.Console.WriteLine(item.Name + " :{0}", item.Key);
            }
            System.Console.Read();
        }
    }
}

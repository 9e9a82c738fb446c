/*
 * Scans a /24 IPv4 subnet for devices that answer a set of HTTP endpoints, and lists the local
 * interfaces from which that subnet can be chosen. SearchForDevicesAsync starts one HttpGetAsync
 * probe per host address at once and collects finished probes until a five-second marker task
 * completes. Every probe uses the static HttpClient created in the constructor, so a Network
 * instance must exist before a search. Without one, each probe fails inside its own try and yields
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EcuTool
{
    public struct NetworkDevice
    {
        public string? intName { get; set; }
        public string? intAddr { get; set; }
    }
 
    public class NetworkDeviceFound
    {
        public string _devAddr;
        public string _devArtNo;
 
        public NetworkDeviceFound()
        {
            _devAddr = "";
            _devArtNo = "";
        }
    }
 
    // PUBLIC CLASSES -------------------
 
    public class Network
    {
        /// <summary>
        /// Callers receive this same list from SearchForDevicesAsync, so a later search clears
        /// results a caller still holds.
        /// </summary>
        public List<NetworkDeviceFound> _devices = new();
        /// <summary>
        /// Static, so all instances share one client and constructing another Network replaces it.
        /// The 3000 ms timeout applies to each single request, not to a whole probe.
        /// </summary>
        private static HttpClient? _client;
 
        public Network()
        {
            System.Net.ServicePointManager.DefaultConnectionLimit = 255;
            _client = new HttpClient() { Timeout = TimeSpan.FromMilliseconds(3000) };
        }
 
        /// <summary>
        /// Returns one entry per interface. intAddr holds the last IPv4 unicast address seen and
        /// stays null when the interface has none.
        /// </summary>
        public static List<NetworkDevice> GetNetworkDeviceList()
        {
            List<NetworkDevice> lClList = new();
            NetworkInterface[] lNetworkInterfaceArray = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface lNetworkInterface in lNetworkInterfaceArray)
            {
                NetworkDevice lNetworkDevice = new();
                lNetworkDevice.intName = lNetworkInterface.Description;
                IPInterfaceProperties lIPInterfaceProperties = lNetworkInterface.GetIPProperties();
                foreach (UnicastIPAddressInformation lUnicastIPAddressInformation in lIPInterfaceProperties.UnicastAddresses)
                {
                    if (lUnicastIPAddressInformation.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        lNetworkDevice.intAddr = lUnicastIPAddressInformation.Address.ToString();
                    }
                }
 
                lClList.Add(lNetworkDevice);
            }
            return lClList;
        }

        /// <summary>
        /// Marker task whose result carries the address "END", which the search loop uses to stop
        /// waiting five seconds after the probes start.
        /// </summary>
        private static async Task<NetworkDeviceFound?> DummyAsync()
        {
            await Task.Delay(5000);
            return new NetworkDeviceFound() { _devAddr = "END" };
        }

        public async Task<List<NetworkDeviceFound>?> SearchForDevicesAsync(string ip)
        {
            string pattern = @"(\d{1,3}\.\d{1,3}\.\d{1,3})\.";
            _devices.Clear();
            Match m = Regex.Match(ip ?? "", pattern);
            if (m.Success)
            {
                List<Task<NetworkDeviceFound?>> taskGet = new();
                taskGet.Add(DummyAsync()); // Add the delayed pending request,which is used to break the waiting loop.
                for (int i = 0; i < 256; i++)
                {
                    Task<NetworkDeviceFound?>? t = HttpGetAsync(m.Groups[1].Value + "." + i.ToString()); // parallel execution
                    if(t != null)                
                        taskGet.Add(t);
                }
 
                while (taskGet.Any())
                {
                    // WhenAny returns an already completed task, so Result does not block. Probes
                    // catch their own exceptions and complete with null rather than faulting.
                    Task<NetworkDeviceFound?> task = await Task.WhenAny(taskGet);
                    NetworkDeviceFound? networkDevice = task.Result;
                    if(networkDevice != null) // may be null if exception during HttpGetAsync 
                    {
                        if(networkDevice._devAddr == "END") // terminate immdediatelly if delayed request is finished
                        {
                            // Probes still pending at this point are abandoned and never reach
                            // _devices.
                            break;
                        }
                        _devices.Add(networkDevice);
                    }
                    taskGet.Remove(task);
                }
            }
            return _devices;
        }
 
        public static string HttpCheckForReferer(string uri)
        {
            // Create the web request 
            HttpWebRequest? request = WebRequest.Create("http://" + uri) as HttpWebRequest;
            request!.Method = "GET";
 
            using WebResponse? response = request.GetResponse();
            if (response != null)
            {
                string? ip = response.ResponseUri.ToString();
                string pattern = @"http://([^/]*)/";
                Match m = Regex.Match(ip, pattern);
                if (m.Success)
                {
                    return m.Groups[1].Value;
                }
            }
 
            return uri;
        }
 
        public static async Task<NetworkDeviceFound?> HttpGetAsync(string uri)
        {
            // Create the web request 
            NetworkDeviceFound? retVal = null;
 
            try
            {
                // The root page only has to load, which requires the host to answer HTTP; its body
                // is discarded.
                var response = await _client!.GetStringAsync("http://" + uri);
                response = await _client.GetStringAsync("http://" + uri + "/json/dashboard.json");
                // A dashboard containing "logged_in" marks the host as a device; anything else
                // returns null.
                if (response.Contains("logged_in"))
                {
                    uri = HttpCheckForReferer(uri);
 
                    // From here on the device is reported even if a later serial lookup throws,
                    // only with an empty _devArtNo.
                    retVal = new NetworkDeviceFound();
                    retVal._devAddr = uri;
 
                    bool tryViaWebInfo = false;
                    if(response.Contains("manufacturerSerial"))
                    {
                        // Expects no space after the colon; if nothing matches, Groups[1].Value is
                        // empty.
                        string pattern = @"\""manufacturerSerial\"":\""(.+?)\""";
                        Match m = Regex.Match(response, pattern);
                        retVal._devArtNo = m.Groups[1].Value;
                    }
                    else
                    {
                        try
                        {
                            response = await _client.GetStringAsync("http://" + uri + "/rest/manuf_serial_n");
                            // A page containing "DOCTYPE" is HTML rather than a serial, so the
                            // webinfo lookup is tried instead.
                            if(!response.Contains("DOCTYPE"))
                            {
                                retVal._devArtNo = response;
                            }
                            else
                            {
                                tryViaWebInfo = true;
                            }
                        }
                        catch  // eg. not an LANVOVEX device that supports it
                        {
                            tryViaWebInfo = true;
                        }
                    }
 
                    if (tryViaWebInfo)
                    {
                        response = await _client.GetStringAsync("http://" + uri + "/json/webinfo");
                        if(response.Contains("manufacturerSerial"))
                        {
                            // Unlike the dashboard pattern, this one expects a space after the
                            // colon.
                            string pattern = @"manufacturerSerial\"": \""(.+?)\"".*";
                            Match m = Regex.Match(response, pattern);
                            retVal._devArtNo = m.Groups[1].Value;
                        }
                    }
                }
            }
            catch // timeout, invalid or non existing url
            { 
            }
 
            return retVal;
        }
    }
}

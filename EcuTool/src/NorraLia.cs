/*
 * Models one networked charging controller that is reached over plain HTTP JSON endpoints, and
 * exposes its state as string properties for display. The constructor takes address, credentials
 * and article text: it stores the password encrypted, picks an image and a charging-point count
 * from the article pattern, and looks up a full product name. LoginAsync turns a device token plus
 * the password into a SHA-256 hash, and on success stores a session id and sets the state to
 * active. Every other request method does nothing unless the state is active, and sends that
 * session id as the Authorization header. Dashboard and settings replies are fed field by field
 * into ParseField, which fills the ValritixInfos entries whose sources fit deviceSwVersion;
 * IconErrorOrOk then derives the status icon from entry 2. Because deviceSwVersion both selects
 * parsing sources and picks the log download route, GetFwVersionAsync should run after login and
 * before status, settings or log calls.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Valritix;

namespace EcuTool
{        
       /// <summary>
       /// Instances compare equal by deviceArtNo alone, so two objects with different addresses but
       /// the same article text count as the same device in lists and hash sets.
       /// </summary>
       public class NorraLia : IEquatable<NorraLia>
    {
        /// <summary>
        /// Connection state set by LoginAsync: active after a successful login, errorWrongPwd when
        /// the device replies but logged_in is false, and errorTimeout when any exception occurs
        /// during login.
        /// </summary>
        public enum devState {
            active,
            idle,
            errorTimeout,
            errorWrongPwd
        }

        /// <summary>
        /// Gates every network method: each returns its empty or default result without sending
        /// anything unless this is active, and in this class only LoginAsync changes it after
        /// construction.
        /// </summary>
        public devState _deviceState = devState.idle;
        public bool _refreshBusy = false;

        /// <summary>
        /// Shared key for ProtectString and UnprotectString, so text can only be read back through
        /// the same pair.
        /// </summary>
        private static readonly string _secretKey = "REPLACE_WITH_SECRET_KEY";
        public string deviceName { get; set; }
        public string deviceAddr { get; set; }
        public string deviceArtNo { get; set; }

        public string deviceArtNoFullName { get; set; }

        public string deviceImgSrc { get; set; }

        /// <summary>
        /// Holds the plaintext password only between SwitchPwd2Visible and SwitchPwd2Hidden; the
        /// hidden switch clears it again.
        /// </summary>
        public string devShowPwdValue { get; set; }

        public string deviceSwVersion { get; set; }

        /// <summary>
        /// Five tooltip texts, filled in fixed index order 0 to 4 from the MW_COL_TOOLTIP_*
        /// resources by both the constructor and UpdateColumnTooltips.
        /// </summary>
        public string[] ValritixInfosStd { get; set; } = new string[5];

        /// <summary>
        /// Asterisk string whose length matches the last password given to UpdatePwd.
        /// </summary>
        public string devShowPwdMasked { get; set; }
        /// <summary>
        /// Either 1 or 2 here; when it is 2, ParseField fills a second value part for entries that
        /// allow it, and IconErrorOrOk checks both parts.
        /// </summary>
        public int _noOfChargingPoints;

        public string _userName = string.Empty;
        /// <summary>
        /// Password in the form returned by ProtectString; every assignment in this class goes
        /// through ProtectString, and LoginAsync and SwitchPwd2Visible recover the plaintext with
        /// UnprotectString.
        /// </summary>
        public string _protPwd = "";
        /// <summary>
        /// Sent verbatim as the Authorization header value on every request after login; LoginAsync
        /// resets it to empty on any failure.
        /// </summary>
        public string _sessionId = string.Empty;

        /// <summary>
        /// Path of the status image shown for the device; network methods overwrite it with one of
        /// the led_* images after each call.
        /// </summary>
        public string deviceStatusSrc { get; set; } = "/Images/led_gelb.png";
        public string devHidePwd { get; set; } = "Visible";

        public string devShowPwd { get; set; } = "Hidden";

        /// <summary>
        /// GetStatusAsync sets this to the raw dashboard reply, and ParseField then appends a line
        /// for every matched key and every value part it sets.
        /// </summary>
        public string _lastHttpReply = "";

        public TextBox _debugOut;
        /// <summary>
        /// Entry definitions supplied from outside; CheckRefresh reads index 0 and IconErrorOrOk
        /// reads index 2, so status and icon methods need at least three entries.
        /// </summary>
        public List<ValritixInfoEntry> ValritixInfos { get; set; }
        /// <summary>
        /// Article number to display name table, searched by exact key match in the constructor.
        /// </summary>
        public List<KeyValuePair<string, string>> _deviceNameList;

        /// <summary>
        /// Set by a successful ChangeSetting from the reply's reboot_required flag and read by
        /// RebootAsync when called with onlyIfRequired.
        /// </summary>
        private bool _rebootRequired = false;

        /// <summary>
        /// Re-reads entry names, entry tooltips and the five standard tooltips from the current
        /// application resources; any exception while reading blanks all of them instead of leaving
        /// a partial update.
        /// </summary>
        public void UpdateColumnTooltips()
        {
            try
            {
                if (ValritixInfos != null)
                {
                    foreach (ValritixInfoEntry entry in ValritixInfos)
                    {
                        // Each entry carries its own resource keys, so a key missing from the
                        // resources throws and sends control to the catch.
                        entry.entryName = Application.Current.Resources[entry._resxName].ToString();
                        entry.entryTooltip = Application.Current.Resources[entry._resxTooltip].ToString();
                    }
                }

                ValritixInfosStd[0] = Application.Current.Resources["MW_COL_TOOLTIP_SERNO"].ToString();
                ValritixInfosStd[1] = Application.Current.Resources["MW_COL_TOOLTIP_IP"].ToString();
                ValritixInfosStd[2] = Application.Current.Resources["MW_COL_TOOLTIP_FWVER"].ToString();
                ValritixInfosStd[3] = Application.Current.Resources["MW_COL_TOOLTIP_NAME"].ToString();
                ValritixInfosStd[4] = Application.Current.Resources["MW_COL_TOOLTIP_PWD"].ToString();
            }
            catch
            {
                // The fallback also resets entries that were already updated before the failure;
                // the coalesce keeps a null list from throwing inside the catch.
                foreach (ValritixInfoEntry entry in ValritixInfos ?? new List<ValritixInfoEntry>())
                {
                    entry.entryName = "";
                    entry.entryTooltip = "";
                }

                ValritixInfosStd[0] = "";
                ValritixInfosStd[1] = "";
                ValritixInfosStd[2] = "";
                ValritixInfosStd[3] = "";
                ValritixInfosStd[4] = "";
            }
        }

        /// <summary>
        /// Builds a device from optional address, credentials and article; no network call is made
        /// here, so the state stays idle until LoginAsync succeeds.
        /// </summary>
        public NorraLia(string addr = "", string user = "", string pwd = "", string article = "")
        {
            // This is a process-wide static setting, so every construction assigns it again for
            // the whole application.
            ServicePointManager.DefaultConnectionLimit = 20;
            deviceAddr = "";

            // Overwrites the empty address set just above and stores the password only in
            // protected form.
            SetLoginInfo(addr, user, pwd);
            _deviceState = devState.idle;
            _refreshBusy = false;

            deviceSwVersion = "";
            deviceName = "-";
            // A null article becomes an empty string, so deviceArtNo is never null after this
            // point and the regex calls below cannot receive null.
            if (article != null)
                deviceArtNo = article;
            else
                deviceArtNo = "";
            deviceImgSrc = "";
            devShowPwdValue = "";
            devShowPwdMasked = "";
            deviceArtNoFullName = "";
            // Must come before SelectDeviceImage: that method only raises the count to 2 for
            // matching articles and never sets it back to 1.
            _noOfChargingPoints = 1;
            SelectDeviceImage();

            // Exact-match lookup table keyed by the article text before the first dot; keys with
            // suffixes are separate entries and are not derived from their base numbers.
            _deviceNameList = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("1349201", "VALRITIX© Charge Control 11 C2"),
                new KeyValuePair<string, string>("1349204", "VALRITIX© Charge Control 11 C2"),
                new KeyValuePair<string, string>("1349401", "VALRITIX© Charge Control 11"),
                new KeyValuePair<string, string>("1364202", "VALRITIX© Professional 22 C2"),
                new KeyValuePair<string, string>("1364402", "VALRITIX© Professional 22"),
                new KeyValuePair<string, string>("1365202", "VALRITIX© Professional PnC 22 C2"),
                new KeyValuePair<string, string>("1365402", "VALRITIX© Professional PnC 22"),
                new KeyValuePair<string, string>("1366202", "VALRITIX© Professional+ 22 C2"),
                new KeyValuePair<string, string>("1366402", "VALRITIX© Professional+ 22"),
                new KeyValuePair<string, string>("1367202", "VALRITIX© Professional+ PnC 22 C2"),
                new KeyValuePair<string, string>("1367402", "VALRITIX© Professional+ PnC 22"),
                new KeyValuePair<string, string>("1374202", "VALRITIX© Professional E 22 C2"),
                new KeyValuePair<string, string>("1374402", "VALRITIX© Professional E 22"),
                new KeyValuePair<string, string>("1374602", "VALRITIX© Professional E 22 T2S"),
                new KeyValuePair<string, string>("1376202", "VALRITIX© Professional+ E 22 C2"),
                new KeyValuePair<string, string>("1376204", "VALRITIX© Professional+ E 7 4 C2"),
                new KeyValuePair<string, string>("1376205", "VALRITIX© Professional+ E 22 C2"),
                new KeyValuePair<string, string>("1376206", "VALRITIX© Professional+ E 22 C2"),
                new KeyValuePair<string, string>("1376402", "VALRITIX© Professional+ E 22"),
                new KeyValuePair<string, string>("1376404", "VALRITIX© Professional+ E 7 4"),
                new KeyValuePair<string, string>("1376405", "VALRITIX© Professional+ E 22"),
                new KeyValuePair<string, string>("1376602", "VALRITIX© Professional+ E 22 T2S"),
                new KeyValuePair<string, string>("1376606", "VALRITIX© Professional+ E 22 T2S"),
                new KeyValuePair<string, string>("1384402", "VALRITIX© Professional 22"),
                new KeyValuePair<string, string>("1385202", "VALRITIX© Professional PnC 22 C2"),
                new KeyValuePair<string, string>("1385402", "VALRITIX© Professional PnC 22"),
                new KeyValuePair<string, string>("1386202", "VALRITIX© Professional+ 22 C2"),
                new KeyValuePair<string, string>("1386402", "VALRITIX© Professional+ 22"),
                new KeyValuePair<string, string>("1387202", "VALRITIX© Professional+ PnC 22 C2"),
                new KeyValuePair<string, string>("1387205", "VALRITIX© Prof+ PnC 22 C2"),
                new KeyValuePair<string, string>("1387402", "VALRITIX© Professional+ PnC 22"),
                new KeyValuePair<string, string>("40602402", "AMEDIO Professional 22"),
                new KeyValuePair<string, string>("40602602", "AMEDIO Professional 22 T2S"),
                new KeyValuePair<string, string>("40612402", "AMEDIO Professional 22"),
                new KeyValuePair<string, string>("40622402", "AMEDIO Professional PnC 22"),
                new KeyValuePair<string, string>("40622602", "AMEDIO Professional PnC 22 T2S"),
                new KeyValuePair<string, string>("40632402", "AMEDIO Professional PnC 22"),
                new KeyValuePair<string, string>("40802402", "AMEDIO Professional+ 22"),
                new KeyValuePair<string, string>("40802612", "AMEDIO Professional+ 22 T2S"),
                new KeyValuePair<string, string>("40812402", "AMEDIO Professional+ 22"),
                new KeyValuePair<string, string>("40822402", "AMEDIO Professional+ PnC 22"),
                new KeyValuePair<string, string>("40822602", "AMEDIO Professional+ PnC 22 T2S"),
                new KeyValuePair<string, string>("40832402", "AMEDIO Professional+ PnC 22"),
                new KeyValuePair<string, string>("40832422", "AMEDIO Prof.+ PnC 22"),
                new KeyValuePair<string, string>("140602412", "AMEDIO Professional 22"),
                new KeyValuePair<string, string>("140602612", "AMEDIO Professional 22 T2S"),
                new KeyValuePair<string, string>("140612412", "AMEDIO Professional 22"),
                new KeyValuePair<string, string>("140612422", "AMEDIO Professional 22"),
                new KeyValuePair<string, string>("140622412", "AMEDIO Professional PnC 22"),
                new KeyValuePair<string, string>("140622612", "AMEDIO Professional PnC 22 T2S"),
                new KeyValuePair<string, string>("140632412", "AMEDIO Professional PnC 22"),
                new KeyValuePair<string, string>("140632422", "AMEDIO Professional PnC 22"),
                new KeyValuePair<string, string>("140802412", "AMEDIO Professional+ 22"),
                new KeyValuePair<string, string>("140802450", "AMEDIO Professional+ 22"),
                new KeyValuePair<string, string>("140802451", "AMEDIO Professional+ 22"),
                new KeyValuePair<string, string>("140802612", "AMEDIO Professional+ 22 T2S"),
                new KeyValuePair<string, string>("140812412", "AMEDIO Professional+ 22"),
                new KeyValuePair<string, string>("140812422", "AMEDIO Professional+ 22"),
                new KeyValuePair<string, string>("140822412", "AMEDIO Professional+ PnC 22"),
                new KeyValuePair<string, string>("140822612", "AMEDIO Professional+ PnC 22 T2S"),
                new KeyValuePair<string, string>("140832412", "AMEDIO Professional+ PnC 22"),
                new KeyValuePair<string, string>("140832422", "AMEDIO Professional+ PnC 22"),
                new KeyValuePair<string, string>("1367202-001", "VALRITIX© Professional+ PnC 22 C2"),
                new KeyValuePair<string, string>("1367402-001", "VALRITIX© Professional+ PnC 22"),
                new KeyValuePair<string, string>("1374202-001", "VALRITIX© Professional E 22 C2"),
                new KeyValuePair<string, string>("1374402-002", "VALRITIX© Professional E 22"),
                new KeyValuePair<string, string>("1376202-001", "VALRITIX© Professional+ E 22 C2"),
                new KeyValuePair<string, string>("1376202-002", "VALRITIX© Professional+ E 22 C2"),
                new KeyValuePair<string, string>("1376402-001", "VALRITIX© Professional+ E 22"),
                new KeyValuePair<string, string>("1384202MA", "VALRITIX© Professional 22 C2 ativo"),
                new KeyValuePair<string, string>("1384402MA", "VALRITIX© Professional 22 ativo"),
                new KeyValuePair<string, string>("1385202MA", "VALRITIX© Professional PnC 22 C2 ativo"),
                new KeyValuePair<string, string>("1385402MA", "VALRITIX© Professional PnC 22 ativo"),
                new KeyValuePair<string, string>("1386202MA", "VALRITIX© Professional+ 22 C2 ativo"),
                new KeyValuePair<string, string>("1386402MA", "VALRITIX© Professional+ 22 ativo"),
                new KeyValuePair<string, string>("1387202GR", "VALRITIX© Prof+ PnC 22 C2"),
                new KeyValuePair<string, string>("1387202MA", "VALRITIX© Professional+ PnC 22 C2 ativo"),
                new KeyValuePair<string, string>("1387402MA", "VALRITIX© Professional+ PnC 22 ativo"),
                new KeyValuePair<string, string>("140602412-001", "AMEDIO Professional 22"),
                new KeyValuePair<string, string>("140602412-002", "AMEDIO Professional 22"),
                new KeyValuePair<string, string>("140612412MA", "AMEDIO Professional 22 ativo"),
                new KeyValuePair<string, string>("140612422MA", "AMEDIO Professional 22 ativo"),
                new KeyValuePair<string, string>("140622412-001", "AMEDIO Professional PnC 22"),
                new KeyValuePair<string, string>("140622412-002", "AMEDIO Professional PnC 22"),
                new KeyValuePair<string, string>("140632412MA", "AMEDIO Professional PnC 22 ativo"),
                new KeyValuePair<string, string>("140632422MA", "AMEDIO Professional PnC 22 ativo"),
                new KeyValuePair<string, string>("140802412-001", "AMEDIO Professional+ 22"),
                new KeyValuePair<string, string>("140802412-002", "AMEDIO Professional+ 22"),
                new KeyValuePair<string, string>("140812412MA", "AMEDIO Professional+ 22 ativo"),
                new KeyValuePair<string, string>("140812422MA", "AMEDIO Professional+ 22 ativo"),
                new KeyValuePair<string, string>("140822412-001", "AMEDIO Professional+ PnC 22"),
                new KeyValuePair<string, string>("140822412-002", "AMEDIO Professional+ PnC 22"),
                new KeyValuePair<string, string>("140832412MA", "AMEDIO Professional+ PnC 22 ativo"),
                new KeyValuePair<string, string>("140832422MA", "AMEDIO Professional+ PnC 22 ativo"),
                new KeyValuePair<string, string>("40612402MA", "AMEDIO Professional 22 ativo"),
                new KeyValuePair<string, string>("40632402MA", "AMEDIO Professional PnC 22 ativo"),
                new KeyValuePair<string, string>("40812402MA", "AMEDIO Professional+ 22 ativo"),
                new KeyValuePair<string, string>("40832402MA", "AMEDIO Professional+ PnC 22 ativo"),
                new KeyValuePair<string, string>("316630", "Ladesäule Smart T 22 PnC eHz"),
                new KeyValuePair<string, string>("316634", "Ladesäule Smart T 22 PnC 3P Z„hl.80A-SLS"),
                new KeyValuePair<string, string>("316635", "Ladesäule Smart T 22 PnC 3P Z„hl.50A-SLS")
            };

            if (deviceArtNo != null)
            {
                // Lazy group captures everything before the first dot, e.g. "1364202.ABCDE" gives
                // "1364202"; article text without a dot does not match and leaves the full name
                // empty.
                Match m = Regex.Match(deviceArtNo, @"(.+?)\..*");
                if (m.Success)
                {
                    // When no key matches, FirstOrDefault yields a default pair whose Value is
                    // null, so deviceArtNoFullName becomes null rather than empty.
                    deviceArtNoFullName = _deviceNameList.FirstOrDefault(kvp => kvp.Key == m.Groups[1].Value).Value;
                }
                else
                {
                    deviceArtNoFullName = "";
                }
            }

            // Same five tooltips as UpdateColumnTooltips, so a device created before the resources
            // are loaded gets empty strings and needs UpdateColumnTooltips later.
            try
            {
                ValritixInfosStd[0] = Application.Current.Resources["MW_COL_TOOLTIP_SERNO"].ToString();
                ValritixInfosStd[1] = Application.Current.Resources["MW_COL_TOOLTIP_IP"].ToString();
                ValritixInfosStd[2] = Application.Current.Resources["MW_COL_TOOLTIP_FWVER"].ToString();
                ValritixInfosStd[3] = Application.Current.Resources["MW_COL_TOOLTIP_NAME"].ToString();
                ValritixInfosStd[4] = Application.Current.Resources["MW_COL_TOOLTIP_PWD"].ToString();
            }
            catch
            {
                ValritixInfosStd[0] = "";
                ValritixInfosStd[1] = "";
                ValritixInfosStd[2] = "";
                ValritixInfosStd[3] = "";
                ValritixInfosStd[4] = "";
            }
        }

        /// <summary>
        /// Chooses the device image, and sets the charging-point count to 2 for some article
        /// families, by unanchored regex tests on deviceArtNo. Each test requires a dot followed by
        /// at least five characters after the digits, optionally with "MA" before the dot. The
        /// tests run in sequence and a later match overwrites the image of an earlier one.
        /// </summary>
        public void SelectDeviceImage()
        {
            bool func_ret = false;
            if (deviceArtNo != null)
            {
                // Unanchored, so e.g. "1364202.ABCDE" matches as 13, 6, 4202, dot and five
                // characters, while "1349201.ABCDE" matches neither pattern and falls through to
                // the default image.
                Match m = Regex.Match(deviceArtNo, @"13[6789]\d{4}\..{5}");
                Match n = Regex.Match(deviceArtNo, @"13[6789]\d{4}MA\..{5}");
                if (m.Success || n.Success)
                {
                    deviceImgSrc = "/Images/valritix.png";
                    func_ret = true;
                }
                // "140602412.ABCDE" matches here and also matches the next pattern from its second
                // character ("40602412."), and both set the same image and count, so the overlap
                // leaves the result unchanged.
                m = Regex.Match(deviceArtNo, @"140[68]\d{5}\..{5}");
                n = Regex.Match(deviceArtNo, @"140[68]\d{5}MA\..{5}");
                if (m.Success || n.Success)
                {
                    deviceImgSrc = "/Images/amedio.png";
                    _noOfChargingPoints = 2;
                    func_ret = true;
                }
                m = Regex.Match(deviceArtNo, @"40[68]\d{5}\..{5}");
                n = Regex.Match(deviceArtNo, @"40[68]\d{5}MA\..{5}");
                if (m.Success || n.Success)
                {
                    deviceImgSrc = "/Images/amedio.png";
                    _noOfChargingPoints = 2;
                    func_ret = true;
                }
                // Last test, so its image wins over any earlier match on the same text.
                m = Regex.Match(deviceArtNo, @"3166\d{2}\..{5}");
                n = Regex.Match(deviceArtNo, @"3166\d{2}MA\..{5}");
                if (m.Success || n.Success)
                {
                    deviceImgSrc = "/Images/smartt.png";
                    _noOfChargingPoints = 2;
                    func_ret = true;
                }
            }

            // Articles matching no pattern, including an empty article, get the same image as the
            // first family and keep one charging point.
            if (func_ret == false)
                deviceImgSrc = "/Images/valritix.png";
        }

        /// <summary>
        /// Returns the SHA-256 digest of the UTF-8 bytes as 64 lowercase hex characters; LoginAsync
        /// sends this as the password field.
        /// </summary>
        public static string Sha256Hash(string value)
        {
            StringBuilder Sb = new StringBuilder();

            using (SHA256 hash = SHA256.Create())
            {
                Encoding enc = Encoding.UTF8;
                Byte[] result = hash.ComputeHash(enc.GetBytes(value));

                // The "x2" format gives two lowercase digits per byte, so a byte of 10 becomes
                // "0a" and the length is always twice the 32-byte digest.
                foreach (Byte b in result)
                    Sb.Append(b.ToString("x2"));
            }

            return Sb.ToString();
        }

        /// <summary>
        /// Replaces address, user name and protected password together without contacting the
        /// device; LoginAsync must run afterwards for the new values to take effect.
        /// </summary>
        public void SetLoginInfo(string addr, string user, string pwd)
        {
            deviceAddr = addr;
            _userName = user;
            _protPwd = ProtectString(pwd);
        }

        // Function for login to Controller        
        public async Task<bool> LoginAsync(string addr = "", string user = "", string pwd = "")
        {
            string uri_state;
            string first_hash = "";
            JsonLoginReply loginReply;

            // Empty arguments keep the values stored earlier, so LoginAsync() with no arguments
            // logs in again with the constructor or SetLoginInfo values.
            if (addr != "")
                deviceAddr = addr;
            if (user != "")
                _userName = user;
            if (pwd != "")
                _protPwd = ProtectString(pwd);

            // A new client per call, disposed when the method returns; no session cookie or header
            // carries over to later calls, which rely on _sessionId instead.
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    // The same URI serves two steps: a GET that returns a token and a POST that
                    // sends the credentials.
                    uri_state = "http://" + deviceAddr + "/json/login";
                    string s = await client.GetStringAsync(uri_state);
                    // Captures the token text from a reply such as {"token": "abc"}; without a
                    // match the group is empty and the hash below covers the password alone.
                    Match m = Regex.Match(s, @"{""token"":\s{0,}""(.*)""}");
                    if (_protPwd != null)
                        first_hash = UnprotectString(_protPwd);
                    // Plaintext password followed directly by the token, e.g. password "pw" and
                    // token "abc" give the string "pwabc", which is hashed next.
                    first_hash += m.Groups[1].Value;
                    // Only this hash leaves the client; the plaintext password is never sent to
                    // the device.
                    first_hash = Sha256Hash(first_hash);

                    var loginRequest = new JsonLoginRequest
                    {
                        username = _userName,
                        password = first_hash
                    };
                    var JsonString = JsonConvert.SerializeObject(loginRequest);
                    var content = new StringContent(JsonString, Encoding.UTF8, "application/json");
                    // Any exception from either request or from deserialization lands in the catch
                    // below and marks the device as errorTimeout.
                    var response = await client.PostAsync(uri_state, content);
                    var responseString = await response.Content.ReadAsStringAsync();

                    // A reply that deserializes to null makes the next line throw, which is also
                    // reported as errorTimeout rather than wrong password.
                    loginReply = JsonConvert.DeserializeObject<JsonLoginReply>(responseString);
                    if (loginReply.logged_in == true)
                    {
                        _sessionId = loginReply.session.id;
                        _deviceState = devState.active;
                        // IconErrorOrOk reads ValritixInfos[2]; if that throws, the catch clears
                        // the session id and marks errorTimeout even though the device accepted
                        // the login.
                        deviceStatusSrc = IconErrorOrOk();
                        return true;
                    }
                    else
                    {
                        _sessionId = "";
                        _deviceState = devState.errorWrongPwd;
                        deviceStatusSrc = "/Images/led_gelb.png";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Every failure path leaves the session empty and the state not active, so all
                    // later request methods skip their network calls.
                    _sessionId = "";
                    _deviceState = devState.errorTimeout;
                    deviceStatusSrc = "/Images/led_grau.png";
                    return false;
                }
            }
        }

        /// <summary>
        /// Stores one key/value pair from a dashboard or settings reply into every entry whose
        /// source list has a matching tag. A source applies when deviceSwVersion contains its swVer
        /// or when swVer is "*", and only if it is marked dashboard or settingsOrDashboard, so
        /// GetSettingsAsync also goes through this filter. Each matched part gets a display value
        /// and a full value; the full value is what IconErrorOrOk reads.
        /// </summary>
        public void ParseField(string key, string value)
        {
            if (ValritixInfos != null)
            {
                foreach (ValritixInfoEntry infoEnt in ValritixInfos)
                {
                    if (infoEnt.entryFwVerSrc != null)
                    {
                        foreach (ValritixInfoSrc src in infoEnt.entryFwVerSrc)
                        {
                            // deviceSwVersion must not be null here; while it is still empty, only
                            // sources whose swVer is empty or "*" apply.
                            if (deviceSwVersion.Contains(src.swVer) || src.swVer == "*")
                            {
                                if (src.entrySrc == entrySource.dashboard || src.entrySrc == entrySource.settingsOrDashboard)
                                {

                                    // One part unless both the entry allows more than one and the
                                    // device has several charging points; parts 0 and 1 are
                                    // matched against entryTag[0] and entryTag[1] separately.
                                    int maxParts = 1;
                                    if (infoEnt._entryMaxNo > 1 && _noOfChargingPoints > 1)
                                        maxParts = 2;

                                    for (int part = 0; part < maxParts; part++)
                                    {
                                        // A key may match several entries or several sources of
                                        // one entry; each match writes its part again, so the last
                                        // matching source wins.
                                        if (key == src.entryTag[part])
                                        {
                                            _lastHttpReply += "\n Key found: " + key;
                                            // Line breaks are removed and HTML breaks become comma
                                            // separators, e.g. "A\r\nB<br>C" becomes "AB, C";
                                            // IconErrorOrOk later splits on those commas.
                                            string replaced = value;
                                            replaced = replaced.Replace("\n", "");
                                            replaced = replaced.Replace("\r", "");
                                            replaced = replaced.Replace("<br>", ", ");

                                            // An empty pattern stores the cleaned value unchanged
                                            // in both the display and the full slot.
                                            if (src.entryRegEx[part] == "") // copy as is...
                                            {
                                                infoEnt._entryValPart[part] = replaced;
                                                infoEnt._entryValPartFull[part] = replaced;
                                            }
                                            else // use RegEx to get value
                                            {
                                                // Only capture group 1 is kept; when the pattern
                                                // does not match, both slots become empty strings.
                                                Match mRegEx = Regex.Match(replaced, src.entryRegEx[part]);
                                                infoEnt._entryValPart[part] = mRegEx.Groups[1].Value;
                                                infoEnt._entryValPartFull[part] = infoEnt._entryValPart[part];

                                                // The optional tooltip pattern runs on the whole
                                                // cleaned value, not on the captured part, and
                                                // replaces the entry's tooltip even when it captures
                                                // nothing.
                                                if (src.entryRegExTt != "") // and maybe a tooltip from another RegEx...
                                                {
                                                    Match mtRegEx = Regex.Match(replaced, src.entryRegExTt);
                                                    infoEnt.entryTooltip = mtRegEx.Groups[1].Value;
                                                }
                                            }

                                            // The limiter narrows only the display part and leaves
                                            // the full part intact; an empty capture keeps the
                                            // earlier value, e.g. a limiter capturing the first
                                            // word turns "Charging, 16A" into "Charging" for
                                            // display only.
                                            if (src.entryRegExLimiter[part] != "") // if we have a Limiter
                                            {
                                                Match mRegExLim = Regex.Match(infoEnt._entryValPart[part], src.entryRegExLimiter[part]);
                                                if (mRegExLim.Groups[1].Value != "")
                                                    infoEnt._entryValPart[part] = mRegExLim.Groups[1].Value;
                                            }
                                            _lastHttpReply += "\n EntryValPart[" + part + "] set to " + infoEnt._entryValPart[part];
                                        }

                                        // Runs on every loop pass, even when the key did not
                                        // match, and changes the version used by later sources
                                        // within this same call.
                                        if (infoEnt.entryName == "SW Version")
                                        {
                                            deviceSwVersion = infoEnt._entryValPart[0];
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns the full value of entry 2 into a status image: any comma-separated item that is
        /// not empty, not "No errors" and does not contain "up-down" yields the red image;
        /// otherwise green. With two charging points both parts are checked. Throws if
        /// ValritixInfos has fewer than three entries or the full parts are null, which the
        /// callers' catch blocks absorb.
        /// </summary>
        public string IconErrorOrOk()
        {
            string actIcon = "/Images/led_grün.png";
            // Both branches below assign green before checking, so the value set here is never
            // returned.
            actIcon = "/Images/led_gelb.png";

            if (_noOfChargingPoints == 1)
            {
                // Example: "No errors, up-down count" splits into two items that both pass, giving
                // green; "No errors, Overcurrent" gives red. An empty value splits into a single
                // empty item and gives green.
                List<string> crits = ValritixInfos[2]._entryValPartFull[0].Split(',').ToList();
                actIcon = "/Images/led_grün.png";
                foreach (var crit in crits)
                {
                    string cr = crit.Trim(' ');
                    // Items are only trimmed of spaces, so a stray tab or other whitespace makes
                    // an otherwise harmless item count as an error.
                    if (cr != "No errors" && !cr.Contains("up-down") && cr != "")
                    {
                        actIcon = "/Images/led_rot.png";
                    }
                }
            }
            else // combined fault states
            {
                // Part 1 is read even if ParseField only filled part 0; it still holds whatever
                // ClearEntryValues or the entry's setup left there.
                List<string> crits1 = ValritixInfos[2]._entryValPartFull[0].Split(',').ToList();
                List<string> crits2 = ValritixInfos[2]._entryValPartFull[1].Split(',').ToList();
                actIcon = "/Images/led_grün.png";
                foreach (var crit in crits1)
                {
                    string cr = crit.Trim(' ');
                    if (cr != "No errors" && !cr.Contains("up-down") && cr != "")
                    {
                        actIcon = "/Images/led_rot.png";
                    }
                }
                foreach (var crit in crits2)
                {
                    string cr = crit.Trim(' ');
                    if (cr != "No errors" && !cr.Contains("up-down") && cr != "")
                    {
                        actIcon = "/Images/led_rot.png";
                    }
                }
            }
            return actIcon;
        }

        /// <summary>
        /// Reads the firmware version from the AppVersion_mon field of the dashboard, falling back
        /// to the settings document when that leaves the version empty. Returns true without any
        /// request when not active, and false only when a request or parse throws.
        /// </summary>
        public async Task<bool> GetFwVersionAsync()
        {
            string fwVerRaw;

            using (HttpClient client = new HttpClient())
            {
                if (_deviceState == devState.active && client != null)
                {
                    // The Authorization header added below stays on this client, so the fallback
                    // settings request reuses it without adding it again.
                    client.DefaultRequestHeaders.Clear();
                    try
                    {
                        string uri_state = "http://" + deviceAddr + "/json/dashboard.json";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        var response = await client.GetAsync(uri_state);
                        var responseString = await response.Content.ReadAsStringAsync();
                        JsonDashboardReply dashBrd;
                        dashBrd = JsonConvert.DeserializeObject<JsonDashboardReply>(responseString);
                        if (dashBrd.groups != null)
                        {
                            foreach (JsonDashboardGroup grp in dashBrd.groups)
                            {
                                foreach (JsonDashboardField var in grp.fields ?? new List<JsonDashboardField>())
                                {
                                    if (var.value != null && var.key != null)
                                    {
                                        if (var.key == "AppVersion_mon")
                                        {
                                            fwVerRaw = var.value.ToString();
                                            if (fwVerRaw != null)
                                            {
                                                // Keeps everything up to the first hyphen followed
                                                // by five digits, e.g. "V5.22.1-12345-abc" gives
                                                // "V5.22.1-12345"; text without such a trailing part
                                                // gives an empty version, which triggers the
                                                // fallback.
                                                Match m = Regex.Match(fwVerRaw, @"(.+?-\d{5})-.*");
                                                deviceSwVersion = m.Groups[1].Value;
                                            }
                                        }
                                    }
                                }
                            }
                            deviceStatusSrc = IconErrorOrOk();
                        }
                        else
                        {
                            deviceStatusSrc = "/Images/led_gelb.png";
                        }
                    }
                    catch
                    {
                        deviceStatusSrc = "/Images/led_grau.png";
                        return false;
                    }

                    // Only an empty version triggers the fallback, so a dashboard without
                    // AppVersion_mon keeps any version found by an earlier call.
                    if (deviceSwVersion == "")
                    {
                        try
                        {
                            // Settings groups are walked through sub_groups to their fields,
                            // unlike the flat dashboard groups.
                            string uri_state = "http://" + deviceAddr + "/json/settings.json";
                            var response = await client.GetAsync(uri_state);
                            var responseString = await response.Content.ReadAsStringAsync();
                            JsonSettingsRoot settings;
                            settings = JsonConvert.DeserializeObject<JsonSettingsRoot>(responseString);
                            if (settings.groups != null)
                            {
                                foreach (JsonSettingsGroup grp in settings.groups)
                                {
                                    foreach (JsonSettingsSubGroup subGrp in grp.sub_groups)
                                    {
                                        if (subGrp.fields != null)
                                        {
                                            foreach (JsonSettingsField var in subGrp.fields)
                                            {
                                                if (var.value != null && var.key != null)
                                                {
                                                    if (var.key == "AppVersion_mon")
                                                    {
                                                        fwVerRaw = var.value.ToString();
                                                        if (fwVerRaw != null)
                                                        {
                                                            Match m = Regex.Match(fwVerRaw, @"(.+?-\d{5})-.*");
                                                            deviceSwVersion = m.Groups[1].Value;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                deviceStatusSrc = IconErrorOrOk();
                            }
                            else
                            {
                                deviceStatusSrc = "/Images/led_gelb.png";
                            }
                        }
                        catch
                        {
                            deviceStatusSrc = "/Images/led_grau.png";
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Asks the device to reboot by posting reboot_requested to the settings endpoint. With
        /// onlyIfRequired set it only acts after ChangeSetting has seen reboot_required. There is
        /// no catch here, so network errors reach the caller as exceptions.
        /// </summary>
        public async Task<bool> RebootAsync(bool onlyIfRequired)
        {
            // onlyIfRequired -> only do reboot if required

            if (onlyIfRequired == false || _rebootRequired)
            {
                if (_deviceState == devState.active)
                {
                    using (HttpClient client = new HttpClient())
                    {
                        string uri_state = "http://" + deviceAddr + "/json/settings.json";
                        // A fixed body with an empty params array, so no setting changes are sent
                        // with the reboot request.
                        string JsonString = "{\"reboot_requested\":true,\"params\":[]}";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        var content = new StringContent(JsonString, Encoding.UTF8, "application/json");
                        var response = await client.PostAsync(uri_state, content);
                        var responseString = await response.Content.ReadAsStringAsync();

                        // Success means the reply contains "rebooting", then at least one
                        // character, then "true," somewhere after it; any other reply returns
                        // false.
                        Match m = Regex.Match(responseString, @"rebooting.+?true,");
                        if (m.Success)
                            return true;
                    }
                }
                return false; 
            }
            return false;
        }

        /// <summary>
        /// Fetches the dashboard and runs every non-null key/value pair through ParseField, then
        /// recomputes the icon. Returns true without a request when not active, so true does not
        /// prove data was read.
        /// </summary>
        public async Task<bool> GetStatusAsync()
        {
            string uri_state;

            if (_deviceState == devState.active)
            {
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Clear();
                    try
                    {
                        uri_state = "http://" + deviceAddr + "/json/dashboard.json";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        var response = await client.GetAsync(uri_state);
                        var responseString = await response.Content.ReadAsStringAsync();

                        // Set before parsing so the log lines ParseField appends follow the raw
                        // reply.
                        _lastHttpReply = responseString;

                        JsonDashboardReply dashBrd;
                        dashBrd = JsonConvert.DeserializeObject<JsonDashboardReply>(responseString);
                        if (dashBrd.groups != null)
                        {
                            foreach (JsonDashboardGroup grp in dashBrd.groups)
                            {
                                foreach (JsonDashboardField var in grp.fields ?? new List<JsonDashboardField>())
                                {
                                    if (var.value != null && var.key != null)
                                    {
                                        // Values can be any JSON type; they are handed to
                                        // ParseField as their ToString text.
                                        string? vString = var.value.ToString();
                                        if (vString != null)
                                            ParseField(var.key, vString);
                                    }
                                }
                            }
                            deviceStatusSrc = IconErrorOrOk();
                        }
                        else
                        {
                            deviceStatusSrc = "/Images/led_gelb.png";
                        }
                    }
                    catch
                    {
                        deviceStatusSrc = "/Images/led_grau.png";
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Blanks both display and full parts of every entry; each entry must have at least two
        /// slots in both arrays.
        /// </summary>
        public void ClearEntryValues()
        {
            if (ValritixInfos != null)
            {
                foreach (ValritixInfoEntry infoEnt in ValritixInfos)
                {
                    infoEnt._entryValPart[0] = "";
                    infoEnt._entryValPart[1] = "";
                    infoEnt._entryValPartFull[0] = "";
                    infoEnt._entryValPartFull[1] = "";
                }
            }
        }

        /// <summary>
        /// Checks that the article reported by the device, held in the first entry's value, equals
        /// deviceArtNo. On mismatch it sets the grey icon and returns a localized message;
        /// otherwise, or without entries, it returns an empty string.
        /// </summary>
        public string CheckRefresh()
        {
            if (ValritixInfos != null && ValritixInfos.Count > 0)
            {
                // Exact, case-sensitive comparison, so the article passed to the constructor must
                // be spelled as the device reports it.
                if (deviceArtNo != ValritixInfos[0].entryValue)
                {
                    deviceStatusSrc = "/Images/led_grau.png";
                    string artNoNotFit = "";
                    string wasFound = "";
                    try
                    {
                        artNoNotFit = Application.Current.Resources["VALRITIX_ARTNONOTFIT"].ToString();
                        wasFound = Application.Current.Resources["VALRITIX_WASFOUND"].ToString();
                    }
                    catch
                    {

                    }
                    // If the resources cannot be read, both texts stay empty and the message is
                    // just the reported value padded with spaces.
                    return artNoNotFit + " " + ValritixInfos[0].entryValue + " " + wasFound;
                }
                else
                    return "";
            }
            else
                return "";
        }

        // get device settings
        public async Task<bool> GetSettingsAsync()
        {
            string uri_state;

            // Same flow as GetStatusAsync but over settings.json; only sources marked
            // settingsOrDashboard or dashboard in ParseField pick these fields up.
            if (_deviceState == devState.active)
            {
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Clear();
                    try
                    {
                        uri_state = "http://" + deviceAddr + "/json/settings.json";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        var response = await client.GetAsync(uri_state);
                        var responseString = await response.Content.ReadAsStringAsync();

                        JsonSettingsRoot settings;
                        settings = JsonConvert.DeserializeObject<JsonSettingsRoot>(responseString);
                        if (settings.groups != null)
                        {
                            foreach (JsonSettingsGroup grp in settings.groups)
                            {
                                foreach (JsonSettingsSubGroup subGrp in grp.sub_groups)
                                {
                                    if (subGrp.fields != null)
                                    {
                                        foreach (JsonSettingsField var in subGrp.fields)
                                        {
                                            if (var.value != null && var.key != null)
                                            {
                                                string? vString = var.value.ToString();
                                                // Each field goes through the same version and
                                                // source filter as dashboard fields.
                                                if (vString != null)
                                                    ParseField(var.key, vString);
                                            }
                                        }
                                    }
                                }
                            }
                            deviceStatusSrc = IconErrorOrOk();
                        }
                        else
                        {
                            deviceStatusSrc = "/Images/led_gelb.png";
                        }
                    }
                    catch (Exception ex)
                    {
                        deviceStatusSrc = "/Images/led_grau.png";
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Posts one key/value pair to the settings endpoint and returns true only when the HTTP
        /// status is a success and the body reports success. On success it also records whether the
        /// device wants a reboot for RebootAsync. Returns false when not active.
        /// </summary>
        public async Task<bool> ChangeSetting(string key, string value)
        {
            string uri_state;
            if (_deviceState == devState.active)
            {
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Clear();
                    try
                    {
                        uri_state = "http://" + deviceAddr + "/json/settings.json";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);

                        // The value is inserted as raw JSON, so callers must pass a JSON literal:
                        // a number as "16", a string already quoted as "\"abc\"". The key is
                        // placed inside quotes as given.
                        string JsonString = "{\"params\":["
                            + "{\"key\":\"" + key + "\",\"value\":" + value + "}"
                            + "]}";

                        var content = new StringContent(  JsonString, Encoding.UTF8, "application/json");
                        HttpResponseMessage httpReply = await client.PostAsync(uri_state, content);
                        var responseString = await httpReply.Content.ReadAsStringAsync();

                        // A non-success status returns false without touching the icon or the
                        // reboot flag.
                        if (httpReply.IsSuccessStatusCode == true)
                        {
                            // The flag must be followed directly by a closing brace, so
                            // {"reboot_required": true, "success": true} matches and sets both
                            // flags.
                            Match mSuccessFlag = Regex.Match(responseString, @"""success""\s{0,}:\s{0,}true\s{0,}\}");
                            if (mSuccessFlag.Success)
                            {
                                deviceStatusSrc = "/Images/led_grün.png";
                                // Recomputed on every successful change, so a later change without
                                // the flag clears a pending reboot request.
                                Match mRbFlag = Regex.Match(responseString, @"""reboot_required""\s{0,}:\s{0,}true\s{0,}\}");
                                if (mRbFlag.Success)
                                {
                                    _rebootRequired = true;
                                }
                                else
                                {
                                    _rebootRequired = false;
                                }
                                return true;
                            }
                            return false;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        deviceStatusSrc = "/Images/led_grau.png";
                        return false;

                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// Returns the CSV export body for the given connector number, or an empty string when not
        /// active or on any exception.
        /// </summary>
        public async Task<string> GetChargeStatsAsync(int connector)
        {
            string uri_state;

            if (_deviceState == devState.active)
            {
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Clear();
                    try
                    {
                        // The connector number goes straight into the query string, e.g. 2 gives
                        // "/export/csv?connector=2".
                        uri_state = "http://" + deviceAddr + "/export/csv?connector=" + connector.ToString();
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        var response = await client.GetAsync(uri_state);
                        var responseString = await response.Content.ReadAsStringAsync();

                        deviceStatusSrc = IconErrorOrOk();
                        return responseString.ToString();                        
                    }
                    catch
                    {
                        // Failures here set the yellow image, unlike the grey image used by the
                        // status and settings methods.
                        deviceStatusSrc = "/Images/led_gelb.png";
                        return "";
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the local whitelist tags; the list is empty when not active, on any exception,
        /// or when the reply holds no tags array.
        /// </summary>
        public async Task<List<string>> GetWhitelistAsync()
        {
            string uri_state;
            List<string> ret = new List<string>();

            if (_deviceState == devState.active)
            {
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Clear();
                    try
                    {
                        uri_state = "http://" + deviceAddr + "/json/whitelist.json?type=local";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        var response = await client.GetAsync(uri_state);
                        var responseString = await response.Content.ReadAsStringAsync();

                        // Removing every quote turns {"tags":["A1","B2"]} into {tags:[A1,B2]},
                        // which the next pattern can read without handling quotes.
                        responseString = responseString.Replace("\"", "");
                        // Greedy capture runs to the last closing bracket in the reply, so in the
                        // example above it captures "A1,B2".
                        Match mTags = Regex.Match(responseString, @"tags:\[(.*)\]");
                        string taglist = mTags.Groups[1].Value;

                        // Empty items are skipped before trimming, so an item of only spaces is
                        // added as an empty string.
                        foreach (string tag in taglist.Split(",").ToList())
                        {
                            if (tag != "")
                            {
                                ret.Add(tag.Trim());
                            }
                        }

                        deviceStatusSrc = IconErrorOrOk();                        
                    }
                    catch
                    {
                        deviceStatusSrc = "/Images/led_gelb.png";
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Sends the clear command for the local whitelist and returns true when the reply mentions
        /// success followed later by true.
        /// </summary>
        public async Task<bool> ClearWhitelistAsync()
        {
            string uri_state;
            bool ret = false;

            if (_deviceState == devState.active)
            {
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Clear();
                    try
                    {
                        uri_state = "http://" + deviceAddr + "/json/whitelist.json";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);

                        // Fixed body with an empty tags array; the command field alone drives the
                        // clearing.
                        string JsonString = "{\"type\":\"local\",\"command\":\"clear\",\"tags\":[]}";
                        var content = new StringContent(JsonString, Encoding.UTF8, "application/json");
                        var response = await client.PostAsync(uri_state, content);
                        var responseString = await response.Content.ReadAsStringAsync();

                        // Loose check: "success", at least one character, then "true" anywhere
                        // later in the reply.
                        Match mSuccessFlag = Regex.Match(responseString, @"success.+?true.*");
                        if (mSuccessFlag.Success)
                        {
                            ret = true;
                        }

                        deviceStatusSrc = IconErrorOrOk();
                    }
                    catch
                    {
                        deviceStatusSrc = "/Images/led_gelb.png";
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Adds tags to the local whitelist in batches of at most 100 posts. Entries are trimmed,
        /// and blank ones are left out of the body but still counted toward the batch size. Returns
        /// true when every batch reply reports success, including an empty list that sends nothing.
        /// </summary>
        public async Task<bool> SetWhitelistAsync(List<string> whtl)
        {
            string uri_state;
            string JsonString = "";
            bool ret = true;

            if (_deviceState == devState.active)
            {
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Clear();
                    try
                    {

                        uri_state = "http://" + deviceAddr + "/json/whitelist.json";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);

                        // Each batch body starts with this prefix and is reset to it after every
                        // post.
                        JsonString = "{\"type\":\"local\",\"command\":\"add\",\"tags\":[";
                        // Marks where the final, possibly partial, batch must be sent; null for an
                        // empty list, in which case the loop never runs.
                        string? last = whtl.LastOrDefault();

                        // Counts every entry including blanks; e.g. 250 entries are sent as
                        // batches of 100, 100 and 50.
                        int acount = 0;
                        foreach (string ss in whtl)
                        {
                            string s = ss.Trim();
                            acount++;
                            if (s != "")
                            {
                                JsonString += "\"";
                                JsonString += s;
                                JsonString += "\"";
                                // No comma after the last entry of a batch, so the closing bracket
                                // follows a tag directly.
                                if (ss != last && acount != 100) JsonString += ",";
                            }
                            // Sends at each hundredth entry and at the last entry, then restarts
                            // the count for the next batch.
                            if (acount == 100 || ss == last)
                            {
                                acount = 0;
                                // Trailing commas left by blank entries at the end of a batch are
                                // trimmed so the body stays valid JSON.
                                JsonString = JsonString.TrimEnd(',') + "]}\n";
                                var content = new StringContent(JsonString, Encoding.UTF8, "application/json");
                                var response = await client.PostAsync(uri_state, content);
                                var responseString = await response.Content.ReadAsStringAsync();

                                Match mSuccessFlag = Regex.Match(responseString, @"success.+?true.*");
                                // A failed batch only clears the result; the remaining batches are
                                // still sent.
                                if (mSuccessFlag.Success == false)
                                {
                                    ret = false;
                                }
                                JsonString = "{\"type\":\"local\",\"command\":\"add\",\"tags\":[";
                            }
                        }
                        // The icon is recomputed only when every batch succeeded.
                        if (ret)
                        {
                            deviceStatusSrc = IconErrorOrOk();
                        }
                        else
                        {
                            deviceStatusSrc = "/Images/led_gelb.png";
                        }
                    }
                    catch
                    {
                        deviceStatusSrc = "/Images/led_gelb.png";
                        ret = false;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Chooses the log download route from deviceSwVersion, so GetFwVersionAsync must have
        /// filled it first; any version containing neither "5.22" nor "5.12" gets an empty stream
        /// without a request.
        /// </summary>
        public async Task<Stream> GetLogsAsync()
        {
            Stream streamEmpty = new MemoryStream(0);
            // Checked first, so a version containing both substrings uses the 5.22 route.
            if (deviceSwVersion.Contains("5.22"))
                return await GetLogs522Async();
            if (deviceSwVersion.Contains("5.12"))
                return await GetLogs512Async();

            return streamEmpty;
        }

        /// <summary>
        /// Downloads the log export for connector 1 with the session header, using a client with a
        /// four-minute timeout; returns an empty stream when not active, on any exception, or when
        /// the reply is an HTML page.
        /// </summary>
        public async Task<Stream> GetLogs522Async()
        {
            MemoryStream emptyContents;

            using (HttpClient client4logs = new HttpClient())
            {
                emptyContents = new MemoryStream(0);

                if (_deviceState == devState.active)
                {
                    using (HttpClient client = new HttpClient())
                    {
                        client.DefaultRequestHeaders.Clear();
                        try
                        {
                            string uri_state = "http://" + deviceAddr + "/export/logs?connector=1";

                            // 240000 ms is four minutes.
                            client4logs.Timeout = TimeSpan.FromMilliseconds(240000);
                            client4logs.DefaultRequestHeaders.Add("Authorization", _sessionId);

                            var response = await client4logs.GetAsync(uri_state);

                            Stream result = await response.Content.ReadAsStreamAsync();

                            // The whole body is read as text only to detect an HTML reply; this
                            // reading moves the stream position to its end.
                            StreamReader reader = new StreamReader(result);
                            string logText = reader.ReadToEnd();

                            // A body containing "DOCTYPE" is treated as an HTML page rather than
                            // log data and replaced by an empty stream.
                            if (logText.Contains("DOCTYPE"))
                            {
                                result = new MemoryStream(0);
                                return result;
                            }

                            return result;
                        }
                        catch
                        {
                            deviceStatusSrc = "/Images/led_gelb.png";
                        }
                    }
                }
                return emptyContents;
            }
        }

        /// <summary>
        /// Downloads logs from a separate service on port 8020 of the device host: an OPTIONS
        /// request is sent first without headers, then a GET with the session header. Returns an
        /// empty stream when not active, on any exception, or for an HTML reply.
        /// </summary>
        public async Task<Stream> GetLogs512Async()
        {
            MemoryStream emptyContents;

            using (HttpClient client4logs = new HttpClient())
            {
                emptyContents = new MemoryStream(0);

                if (_deviceState == devState.active)
                {
                    using (HttpClient client = new HttpClient())
                    {
                        client.DefaultRequestHeaders.Clear();
                        try
                        {

                            client4logs.Timeout = TimeSpan.FromMilliseconds(240000);

                            // Split keeps only the host before any colon, so "host:8080" becomes
                            // "host" and the fixed port 8020 is used instead.
                            string uri_state = "http://" + deviceAddr.Split(':')[0] + ":8020/export/logs?id=LogDownloadButton_custom";

                            // The OPTIONS reply is ignored; only the exception path of this
                            // request affects the outcome.
                            var loginRequest = new HttpRequestMessage(
                                    HttpMethod.Options,
                                    uri_state
                                );
                            client4logs.DefaultRequestHeaders.Clear();
                            await client4logs.SendAsync(loginRequest);

                            // Added after the OPTIONS request and the header clear above, so only
                            // the GET carries the session.
                            client4logs.DefaultRequestHeaders.Add("Authorization", _sessionId);

                            var response = await client4logs.GetAsync(uri_state);

                            Stream result = await response.Content.ReadAsStreamAsync();

                            StreamReader reader = new StreamReader(result);
                            string logText = reader.ReadToEnd();

                            if (logText.Contains("DOCTYPE"))
                            {
                                result = new MemoryStream(0);
                                return result;
                            }
                            return result;
                        }
                        catch
                        {
                            deviceStatusSrc = "/Images/led_gelb.png";
                        }
                    }
                }
                return emptyContents;
            }
        }

        // protect the passwords from memory scanning
        public static string ProtectString(string s)
        {
            // Empty or null input becomes an empty string, as does a null result from
            // Crypto.EncryptStringAES, so callers always get a non-null string.
            if (!String.IsNullOrEmpty(s))
            {
                // Uses the class-wide key, so the result can be read back only through
                // UnprotectString.
                string? apwd = Crypto.EncryptStringAES(s, _secretKey);
                if (apwd != null)
                    return apwd;
                else
                    return "";
            }
            else
                return "";
        }

        /// <summary>
        /// Reverses ProtectString; empty input or a null result from decryption gives an empty
        /// string, so LoginAsync then hashes just the token.
        /// </summary>
        public static string UnprotectString(string b)
        {
            if (!String.IsNullOrEmpty(b))
            {
                string? apwd = Crypto.DecryptStringAES(b, _secretKey);
                if (apwd != null)
                    return apwd;
            }
            return "";
        }

        /// <summary>
        /// Replaces the value and tooltip of each entry flagged entryResetValue with localized
        /// not-found text; unflagged entries keep their values. Resource lookups are not guarded
        /// here, so a failure propagates to the caller.
        /// </summary>
        public void ClearCPInfos()
        {
            if (ValritixInfos != null)
            {
                foreach (ValritixInfoEntry ent in ValritixInfos)
                {
                    if (ent.entryResetValue == true)
                    {
                        // The same two texts are applied to every flagged entry.
                        var msg = Application.Current.Resources["VALRITIX_ENTRY_NOTFOUND"].ToString();
                        ent.entryValue = msg;
                        msg = Application.Current.Resources["VALRITIX_ENTRY_TOOLTIP_NOTFOUND"].ToString();
                        ent.entryTooltip = msg;
                    }
                }
            }
        }

        /// <summary>
        /// Exposes the plaintext password in devShowPwdValue for display; SwitchPwd2Hidden stores
        /// it back in protected form and clears it.
        /// </summary>
        public void SwitchPwd2Visible()
        {            
            devShowPwdValue = UnprotectString(_protPwd);
        }

        /// <summary>
        /// An explicit password wins; otherwise the currently shown plaintext is stored again, and
        /// in both cases the plaintext field is cleared afterwards.
        /// </summary>
        public void SwitchPwd2Hidden(string pwd = "")
        {
            if (pwd != "")
            {
                UpdatePwd(pwd);
            }
            else
            {
                UpdatePwd(devShowPwdValue);
            }
            devShowPwdValue = "";
        }

        /// <summary>
        /// Stores a new password in protected form and updates the mask; the device is not
        /// contacted, so the new password takes effect at the next LoginAsync.
        /// </summary>
        public void UpdatePwd(string pwd)
        {
            _protPwd = ProtectString(pwd);

            int maskedLength = pwd.Length;
            // The mask reveals only the length, e.g. "abc12" gives "*****".
            devShowPwdMasked = new string('*', maskedLength);
        }

        /// <summary>
        /// Any object that is not a NorraLia casts to null and compares unequal.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return Equals(obj as NorraLia);
        }

        public bool Equals(NorraLia? obj)
        {
            if (obj is null)
                return false;

            // Only the article text is compared; address, name, credentials and state are ignored.
            if (obj.deviceArtNo == this.deviceArtNo)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same single field Equals compares, so equal instances always share a hash
            // code.
            return HashCode.Combine(deviceArtNo);
        }
    }
}

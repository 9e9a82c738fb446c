/*
 * Talks to one charge point over its HTTP JSON interface. Login hashes the stored password with a
 * one-time token, and the returned session id goes into _sessionId, which every later request
 * sends as its Authorization header. Dashboard and settings replies are passed field by field to
 * ParseField, which fills the ValritixInfos entries. IconErrorOrOk reads the error entry to choose
 * the status image, while ParseSettingsFields and ParseStatusFields turn the last stored replies
 * into flat lists a view can bind to. Almost every device method does nothing unless _deviceState
 * is active, which LoginAsync sets on success, so a login has to come first. Firmware upload,
 * whitelist, log export and the charging pause all reuse that session, and FwUpdateCheckAsync is
 * meant to be called repeatedly, like a timer tick, while an update runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;
using System.IO;

namespace Valritix
    {
    /// <summary>
    /// One instance wraps one charge point: its address and login data, the session, the texts and
    /// image paths a view binds to, and the data parsed from the device. Equality and the hash code
    /// use only deviceArtNo, so two instances for different addresses but with the same article
    /// number count as equal.
    /// </summary>
    public class NorraLia : IEquatable<INorraLia>, INorraLia
        {
        public string deviceName { get; set; }
        /// <summary>
        /// Host part of the address, used for display. SetLoginInfo strips the port, but LoginAsync
        /// called with an address argument stores the full text here, port included.
        /// </summary>
        public string deviceAddrShow { get; set; }
        public string deviceAddr { get; set; }
        public string deviceArtNo { get; set; }
        /// <summary>
        /// Display name looked up in _deviceNameList by the constructor. It is "" when the article
        /// number does not have the dotted form, and null when the digits are not in the table.
        /// </summary>
        public string deviceArtNoFullName { get; set; }
        /// <summary>
        /// Image path that SelectDeviceImage picks from the article number's family.
        /// </summary>
        public string deviceImgSrc { get; set; }
        /// <summary>
        /// Path of the LED image that shows the device state. led_gelb is the starting and
        /// in-between state, led_grau follows exceptions, and IconErrorOrOk chooses between
        /// led_grün and led_rot from the error entry.
        /// </summary>
        public string deviceStatusSrc { get; set; } = "/Images/led_gelb.png";
        /// <summary>
        /// Holds the decrypted password only while it is on show. SwitchPwd2Visible fills it, and
        /// SwitchPwd2Hidden stores it back and then clears it.
        /// </summary>
        public string devShowPwdValue { get; set; }
        /// <summary>
        /// Besides the real firmware version, this also carries progress texts during an update.
        /// ParseField matches version filters against it by substring, so its content decides which
        /// info entries get filled at all.
        /// </summary>
        public string deviceSwVersion { get; set; }
        /// <summary>
        /// One asterisk per password character, so only the length of the password can be seen.
        /// </summary>
        public string devShowPwdMasked { get; set; }
        public string devHidePwd { get; set; } = "Visible";
        public string devShowPwd { get; set; } = "Hidden";
        /// <summary>
        /// Set and cleared only by SetBusyFlag and ReleaseBusyFlag, and read through GetBusyFlag.
        /// The device methods neither check nor set it, so callers have to coordinate overlapping
        /// refreshes themselves.
        /// </summary>
        public bool _refreshBusy;
        /// <summary>
        /// Shared secret for ProtectString and UnprotectString, and so for every stored password.
        /// Once it changes, protected strings made with the old secret fail to decrypt and read
        /// back as "".
        /// </summary>
        private static readonly string _secretKey = "<secret-key>";
        public bool devOperatorModeActive { get; set; }
        /// <summary>
        /// Number of charging points, 1 or 2, fixed in the constructor from the article number. It
        /// decides how many value slots ParseField fills, which error slots IconErrorOrOk reads,
        /// which indexes the pause functions accept and which firmware upload path is used.
        /// </summary>
        public int _noOfChargingPoints;

        /// <summary>
        /// True when the last settings read or successful write reported reboot_required.
        /// RebootAsync(true) sends a reboot only while it is set.
        /// </summary>
        public bool RebootRequired { get; set; }

        /// <summary>
        /// Connection state. LoginAsync sets active on success, errorWrongPwd when the device
        /// refuses the login and errorTimeout on any exception. Nearly every device method returns
        /// early unless it is active.
        /// </summary>
        public devState _deviceState = devState.idle;
        public string _userName = string.Empty;
        /// <summary>
        /// Password in the encrypted form from ProtectString, where "" means no password. The plain
        /// text is produced again only for the login hash and for display.
        /// </summary>
        public string _protPwd = "";
        public string _protUserPwd = "";
        /// <summary>
        /// Session id from the last successful login, sent unchanged as the Authorization header
        /// value. "" means no session, and password changes through SetPwd or UpdatePwd reset it so
        /// the next login starts fresh.
        /// </summary>
        public string _sessionId = string.Empty;
        /// <summary>
        /// Maps article numbers to display names. The lookup takes the first pair whose key equals
        /// the extracted digits.
        /// </summary>
        public List<KeyValuePair<string, string>> _deviceNameList;
        /// <summary>
        /// Info entries that ParseField fills. Several methods address them by position: entry 0
        /// holds the article number reported by the device, entry 2 the error text and entry 7 the
        /// current limit per charging point, so the order of the list matters.
        /// </summary>
        public List<ValritixInfoEntry> ValritixInfos { get; set; }
        /// <summary>
        /// Five tooltip texts for the serial number, IP, firmware version, name and password
        /// columns, in that order, read from the resource dictionary. All five are "" when there is
        /// no dictionary or a lookup fails.
        /// </summary>
        public string[] ValritixInfosStd { get; set; } = new string[5];
        /// <summary>
        /// Groups and field texts of the last dashboard reply. GenerateStatus rebuilds it and
        /// ParseStatusFields reads it, so a successful UpdateStatusAsync has to come first for the
        /// status list to show anything.
        /// </summary>
        public List<Status>? curStatus { get; set; }
        /// <summary>
        /// Last settings reply, stored by UpdateSettingsAsync. ParseSettingsFields reads only this,
        /// so UpdateSettingsAsync must have stored a reply before ParseSettingsFields runs.
        /// </summary>
        public JsonSettingsRoot CurCpSettingsRead { get; set; }
        /// <summary>
        /// Flat settings list built by ParseSettingsFields. Its ValueWrite and ToWrite values are
        /// the pending edits that ChangeAllSettings sends and ExportChangedSettings exports, and
        /// they are carried across refreshes by Uid.
        /// </summary>
        public ObservableCollection<CPSettingsElement>? CpSettings { get; set; }
        public bool ShowOnlyChangedSettings { get; set; }
        /// <summary>
        /// Flat status list built by ParseStatusFields. On the next build, the previous list
        /// supplies each row's expanded state.
        /// </summary>
        public ObservableCollection<CPStatusElement>? CpStatus { get; set; }

        /// <summary>
        /// True from the start of an upload until the status poll reports state 1 or the reboot
        /// countdown ends. FwUpdateCheckAsync polls the status endpoint only while it is set.
        /// </summary>
        public bool FwUpdateOngoing { get; set; }
        /// <summary>
        /// Number of FwUpdateCheckAsync calls left before pinging starts. 0 means no countdown is
        /// running, and the status poll is skipped while it is above 0.
        /// </summary>
        private int FwUpdateWaitForRebootCheck { get; set; }
        /// <summary>
        /// Phase after the upload: Idle, then Ping once the countdown ends, then LoginStart and
        /// Login until a login succeeds, and back to Idle.
        /// </summary>
        public fwUpdRebootState FwCheckForRebootState { get; set; }
        /// <summary>
        /// Progress text of the firmware update, localised through _res when a dictionary is set.
        /// FwUpdateCheckAsync returns true whenever it changes, so the caller knows to refresh its
        /// display.
        /// </summary>
        public string FwUpdateStatus { get; set; }
        /// <summary>
        /// Set when the update ends, either when the status reports state 1 or after the login that
        /// follows the reboot.
        /// </summary>
        public bool FwUpdateFinished { get; set; }

        /// <summary>
        /// Current limit to restore after a pause, one slot per charging point. Index 1 is used
        /// only on twin devices.
        /// </summary>
        private readonly int[] _opCurrent = new int[2];

        /// <summary>
        /// Button texts per charging point. They stay "-" until a limit is known, then read for
        /// example "16 A", or "0 A" while paused.
        /// </summary>
        public string[] OpCurrentButtonText { get; set; } = new string[2];
        /// <summary>
        /// The second button stays collapsed until SaveOpCurrent4PauseFunction runs on a device
        /// with two charging points.
        /// </summary>
        public Visibility OpCurrentButton2Visible { get; set; } = Visibility.Collapsed;
        public string webViewCurrentUrl { get; set; } = "";

        /// <summary>
        /// Optional resource dictionary for localised texts. When it is null, the methods fall back
        /// to fixed English strings or "", so the class also works without one.
        /// </summary>
        private ResourceDictionary _res;

        /// <summary>
        /// Sends no request. It stores the login data, derives the image, charging-point count and
        /// full name from the article number, and prepares the display texts. Every argument is
        /// optional.
        /// </summary>
        public NorraLia(string addr = "", string user = "", string pwd = "", string article = "", ResourceDictionary res = null)
            {
            // This is a process-wide setting, not per instance, so the last instance created sets
            // it for every HttpClient in the program.
            ServicePointManager.DefaultConnectionLimit = 20;
            _res = res;
            deviceAddrShow = "";
            deviceAddr = "";
            // SetLoginInfo overwrites the two empty addresses assigned just above and encrypts the
            // password, so it has to run after those assignments.
            SetLoginInfo(addr, user, pwd);
            _deviceState = devState.idle;
            _refreshBusy = false;
            deviceSwVersion = "";
            deviceName = "-";

            // A null article number is turned into "" so that the regex matches below always get a
            // string. "" matches no family and no table key.
            if (article != null)
            {
                deviceArtNo = article;
            }
            else
            {
                deviceArtNo = "";
            }

            deviceImgSrc = "";
            devShowPwdValue = "";
            devShowPwdMasked = "";
            deviceArtNoFullName = "";
            _noOfChargingPoints = 1;
            // This must run after deviceArtNo is assigned and before anything reads
            // _noOfChargingPoints, because it is the only place that raises the count to 2.
            SelectDeviceImage();
            // Each key is an article number of six to nine digits, the range the extraction
            // pattern below accepts, and several keys share the same display name.
            _deviceNameList = new List<KeyValuePair<string, string>>
                {
                new KeyValuePair<string,string>("1349201", "VALRITIX© Charge Control 11 C2"),
                new KeyValuePair<string,string>("1349204", "VALRITIX© Charge Control 11 C2"),
                new KeyValuePair<string,string>("1349401", "VALRITIX© Charge Control 11"),
                new KeyValuePair<string,string>("1364202", "VALRITIX© Professional 22 C2"),
                new KeyValuePair<string,string>("1364402", "VALRITIX© Professional 22"),
                new KeyValuePair<string,string>("1365202", "VALRITIX© Professional PnC 22 C2"),
                new KeyValuePair<string,string>("1365402", "VALRITIX© Professional PnC 22"),
                new KeyValuePair<string,string>("1366202", "VALRITIX© Professional+ 22 C2"),
                new KeyValuePair<string,string>("1366402", "VALRITIX© Professional+ 22"),
                new KeyValuePair<string,string>("1367202", "VALRITIX© Professional+ PnC 22 C2"),
                new KeyValuePair<string,string>("1367402", "VALRITIX© Professional+ PnC 22"),
                new KeyValuePair<string,string>("1374201", "VALRITIX© Professional E 11 C2"),
                new KeyValuePair<string,string>("1374202", "VALRITIX© Professional E 22 C2"),
                new KeyValuePair<string,string>("1374401", "VALRITIX© Professional E 11"),
                new KeyValuePair<string,string>("1374402", "VALRITIX© Professional E 22"),
                new KeyValuePair<string,string>("1374602", "VALRITIX© Professional E 22 T2S"),
                new KeyValuePair<string,string>("1375602", "VALRITIX© Professional E 22 T2S"),
                new KeyValuePair<string,string>("1376201", "VALRITIX© Professional+ E 11 C2"),
                new KeyValuePair<string,string>("1376202", "VALRITIX© Professional+ E 22 C2"),
                new KeyValuePair<string,string>("1376204", "VALRITIX© Professional+ E 7 4 C2"),
                new KeyValuePair<string,string>("1376205", "VALRITIX© Professional+ E 22 C2"),
                new KeyValuePair<string,string>("1376206", "VALRITIX© Professional+ E 22 C2"),
                new KeyValuePair<string,string>("1376401", "VALRITIX© Professional+ E 11"),
                new KeyValuePair<string,string>("1376402", "VALRITIX© Professional+ E 22"),
                new KeyValuePair<string,string>("1376404", "VALRITIX© Professional+ E 7 4"),
                new KeyValuePair<string,string>("1376405", "VALRITIX© Professional+ E 22"),
                new KeyValuePair<string,string>("1376602", "VALRITIX© Professional+ E 22 T2S"),
                new KeyValuePair<string,string>("1376606", "VALRITIX© Professional+ E 22 T2S"),
                new KeyValuePair<string,string>("1377602", "VALRITIX© Professional+ PNC E 22 T2S"),
                new KeyValuePair<string,string>("1384200", "VALRITIX© Professional 22 C2"),
                new KeyValuePair<string,string>("1384202", "VALRITIX© Professional 22 C2"),
                new KeyValuePair<string,string>("1384402", "VALRITIX© Professional 22"),
                new KeyValuePair<string,string>("1385202", "VALRITIX© Professional PnC 22 C2"),
                new KeyValuePair<string,string>("1385402", "VALRITIX© Professional PnC 22"),
                new KeyValuePair<string,string>("1386202", "VALRITIX© Professional+ 22 C2"),
                new KeyValuePair<string,string>("1386402", "VALRITIX© Professional+ 22"),
                new KeyValuePair<string,string>("1387202", "VALRITIX© Professional+ PnC 22 C2"),
                new KeyValuePair<string,string>("1387205", "VALRITIX© Prof+ PnC 22 C2"),
                new KeyValuePair<string,string>("1387402", "VALRITIX© Professional+ PnC 22"),
                new KeyValuePair<string,string>("1394202", "VALRITIX© Professional E22 C2"),
                new KeyValuePair<string,string>("1394402", "VALRITIX© Professional E22"),
                new KeyValuePair<string,string>("1396202", "VALRITIX© Professional+ E22 C2"),
                new KeyValuePair<string,string>("1396402", "VALRITIX© Professional+ E22"),
                new KeyValuePair<string,string>("40602402", "AMEDIO Professional 22"),
                new KeyValuePair<string,string>("40602602", "AMEDIO Professional 22 T2S"),
                new KeyValuePair<string,string>("40612402", "AMEDIO Professional 22"),
                new KeyValuePair<string,string>("40612452", "AMEDIO Professional 22"),
                new KeyValuePair<string,string>("40622402", "AMEDIO Professional PnC 22"),
                new KeyValuePair<string,string>("40622602", "AMEDIO Professional PnC 22 T2S"),
                new KeyValuePair<string,string>("40632402", "AMEDIO Professional PnC 22"),
                new KeyValuePair<string,string>("40632452", "AMEDIO Professional PnC 22"),
                new KeyValuePair<string,string>("40802402", "AMEDIO Professional+ 22"),
                new KeyValuePair<string,string>("40802612", "AMEDIO Professional+ 22 T2S"),
                new KeyValuePair<string,string>("40812402", "AMEDIO Professional+ 22"),
                new KeyValuePair<string,string>("40812452", "AMEDIO Professional+ 22"),
                new KeyValuePair<string,string>("40822402", "AMEDIO Professional+ PnC 22"),
                new KeyValuePair<string,string>("40822602", "AMEDIO Professional+ PnC 22 T2S"),
                new KeyValuePair<string,string>("40832402", "AMEDIO Professional+ PnC 22"),
                new KeyValuePair<string,string>("40832422", "AMEDIO Prof.+ PnC 22"),
                new KeyValuePair<string,string>("40832452", "AMEDIO Prof.+ PnC 22"),
                new KeyValuePair<string,string>("140602412", "AMEDIO Professional 22"),
                new KeyValuePair<string,string>("140602612", "AMEDIO Professional 22 T2S"),
                new KeyValuePair<string,string>("140612412", "AMEDIO Professional 22"),
                new KeyValuePair<string,string>("140612422", "AMEDIO Professional 22"),
                new KeyValuePair<string,string>("140622412", "AMEDIO Professional PnC 22"),
                new KeyValuePair<string,string>("140622612", "AMEDIO Professional PnC 22 T2S"),
                new KeyValuePair<string,string>("140632412", "AMEDIO Professional PnC 22"),
                new KeyValuePair<string,string>("140632422", "AMEDIO Professional PnC 22"),
                new KeyValuePair<string,string>("140802412", "AMEDIO Professional+ 22"),
                new KeyValuePair<string,string>("140802450", "AMEDIO Professional+ 22"),
                new KeyValuePair<string,string>("140802451", "AMEDIO Professional+ 22"),
                new KeyValuePair<string,string>("140802612", "AMEDIO Professional+ 22 T2S"),
                new KeyValuePair<string,string>("140812412", "AMEDIO Professional+ 22"),
                new KeyValuePair<string,string>("140812422", "AMEDIO Professional+ 22"),
                new KeyValuePair<string,string>("140822412", "AMEDIO Professional+ PnC 22"),
                new KeyValuePair<string,string>("140822612", "AMEDIO Professional+ PnC 22 T2S"),
                new KeyValuePair<string,string>("140832412", "AMEDIO Professional+ PnC 22"),
                new KeyValuePair<string,string>("140832422", "AMEDIO Professional+ PnC 22"),
                new KeyValuePair<string,string>("140832212", "AMEDIO Professional+ PnC 22"),
                new KeyValuePair<string,string>("140832222", "AMEDIO Professional+ PnC 22"),
                new KeyValuePair<string,string>("316630", "Ladesäule Smart T PnC 22 eHz"),
                new KeyValuePair<string,string>("316634", "Ladesäule Smart T PnC 22 3P Zähl.80A-SLS"),
                new KeyValuePair<string,string>("316635", "Ladesäule Smart T PnC 22 3P Zähl.50A-SLS"),
                new KeyValuePair<string,string>("316690", "Ladesäule Smart T PnC 22 NFC eHz"),
                new KeyValuePair<string,string>("316694", "Ladesäule Smart T PnC 22 NFC 3P Zähl.80A-SLS"),
                new KeyValuePair<string,string>("316695", "Ladesäule Smart T PnC 22 NFC 3P Zähl.50A-SLS"),
                new KeyValuePair<string,string>("151612402", "VALRITIX© Professional TC 22"),
                new KeyValuePair<string,string>("151812402", "VALRITIX© Professional+ TC 22"),
                new KeyValuePair<string,string>("151632402", "VALRITIX© Professional TC PnC 22"),
                new KeyValuePair<string,string>("151832402", "VALRITIX© Professional+ TC PnC 22"),
                new KeyValuePair<string,string>("151832451", "VALRITIX© Professional+ TC PnC 22"),
                new KeyValuePair<string,string>("151612202", "VALRITIX© Professional TC 22 C2"),
                new KeyValuePair<string,string>("151812202", "VALRITIX© Professional+ TC 22 C2"),
                new KeyValuePair<string,string>("151632202", "VALRITIX© Professional TC PnC 22 C2"),
                new KeyValuePair<string,string>("151832202", "VALRITIX© Professional+ TC PnC 22 C2"),
                new KeyValuePair<string,string>("151602402", "VALRITIX© Professional TC 22"),
                new KeyValuePair<string,string>("151802402", "VALRITIX© Professional+ TC 22"),
                new KeyValuePair<string,string>("151622402", "VALRITIX© Professional TC PnC 22"),
                new KeyValuePair<string,string>("151822402", "VALRITIX© Professional+ TC PnC 22"),
                new KeyValuePair<string,string>("151602602", "VALRITIX© Professional TC 22 T2S"),
                new KeyValuePair<string,string>("151802602", "VALRITIX© Professional+ TC 22 T2S"),
                new KeyValuePair<string,string>("151622602", "VALRITIX© Professional TC PnC 22 T2S"),
                new KeyValuePair<string,string>("151822602", "VALRITIX© Professional+ TC PnC 22 T2S"),
                new KeyValuePair<string,string>("151602202", "VALRITIX© Professional TC 22 C2"),
                new KeyValuePair<string,string>("151802202", "VALRITIX© Professional+ TC 22 C2"),
                new KeyValuePair<string,string>("151622202", "VALRITIX© Professional TC PnC 22 C2"),
                new KeyValuePair<string,string>("151822202", "VALRITIX© Professional+ TC PnC 22 C2"),
                };

            if (deviceArtNo != null)
                {
                // The first 6 to 9 digits are the lookup key and any letter suffix is dropped. For
                // example "1376202MA.abcde" gives the key "1376202". A number not in the list, or
                // no dot in the string, leaves the full name empty.
                Match matchn = Regex.Match(deviceArtNo, @"(\d{6,9})[a-zA-Z]{0,4}(.*)\..*");
                if (matchn.Success)
                    {
                    string deviceArtNoFound = matchn.Groups[1].Value;
                    // FirstOrDefault on a KeyValuePair list returns a default pair when nothing
                    // matches, so an unknown number yields a null name, not an exception.
                    deviceArtNoFullName = _deviceNameList.FirstOrDefault(kvp => kvp.Key == deviceArtNoFound).Value;
                    }
                else
                    {
                    deviceArtNoFullName = "";
                    }
                }

            // The five texts are read together. If any lookup throws, the catch blanks all five,
            // not only the one that failed.
            try
                {
                if (_res != null)
                    {
                    ValritixInfosStd[0] = _res["MW_COL_TOOLTIP_SERNO"].ToString();
                    ValritixInfosStd[1] = _res["MW_COL_TOOLTIP_IP"].ToString();
                    ValritixInfosStd[2] = _res["MW_COL_TOOLTIP_FWVER"].ToString();
                    ValritixInfosStd[3] = _res["MW_COL_TOOLTIP_NAME"].ToString();
                    ValritixInfosStd[4] = _res["MW_COL_TOOLTIP_PWD"].ToString();
                    }
                else
                    {
                    ValritixInfosStd[0] = "";
                    ValritixInfosStd[1] = "";
                    ValritixInfosStd[2] = "";
                    ValritixInfosStd[3] = "";
                    ValritixInfosStd[4] = "";
                    }
                }
            catch
                {
                ValritixInfosStd[0] = "";
                ValritixInfosStd[1] = "";
                ValritixInfosStd[2] = "";
                ValritixInfosStd[3] = "";
                ValritixInfosStd[4] = "";
                }

            // These defaults make a new instance show no pending reboot, no progress text and
            // unknown current limits.
            RebootRequired = false;
            ShowOnlyChangedSettings = false;
            FwUpdateStatus = string.Empty;
            OpCurrentButtonText[0] = "-";
            OpCurrentButtonText[1] = "-";
            }

        /// <summary>
        /// This method and SetBusyFlag and ReleaseBusyFlag only read and write _refreshBusy. There
        /// is no locking, so coordination is left to the callers.
        /// </summary>
        public bool GetBusyFlag()
            {
            return _refreshBusy;
            }

        public void SetBusyFlag()
            {
            _refreshBusy = true;
            }

        public void ReleaseBusyFlag()
            {
            _refreshBusy = false;
            }

        /// <summary>
        /// After a failed LoginAsync, this tells callers whether the device refused the password
        /// (errorWrongPwd) or the request failed in some other way (errorTimeout).
        /// </summary>
        public devState GetDeviceState()
            {
            return (_deviceState);
            }

        /// <summary>
        /// 1 or 2, as fixed by the constructor from the article number.
        /// </summary>
        public int GetNoOfChargepoints()
            {
            return (_noOfChargingPoints);
            }

        /// <summary>
        /// "" until the first successful login, and again after a failed login or a password
        /// change.
        /// </summary>
        public string GetSessionId()
            {
            return (_sessionId);
            }

        /// <summary>
        /// Reads all localised entry names, tooltips and the five standard texts again, for example
        /// after SetResourceDictionary. With no dictionary nothing changes, and a lookup that
        /// throws blanks every entry and all five standard texts.
        /// </summary>
        public void UpdateColumnTooltips()
            {
            try
                {
                if (_res != null)
                    {
                    if (ValritixInfos != null)
                        {
                        foreach (ValritixInfoEntry e in ValritixInfos)
                            {
                            // Each entry carries its own resource keys for title and tooltip. The
                            // lookups run in list order, so entries before a failing one are
                            // updated first and then blanked again by the catch.
                            e.entryName = _res[e._resxName].ToString();
                            e.entryTooltip = _res[e._resxTooltip].ToString();
                            }
                        }

                    ValritixInfosStd[0] = _res["MW_COL_TOOLTIP_SERNO"].ToString();
                    ValritixInfosStd[1] = _res["MW_COL_TOOLTIP_IP"].ToString();
                    ValritixInfosStd[2] = _res["MW_COL_TOOLTIP_FWVER"].ToString();
                    ValritixInfosStd[3] = _res["MW_COL_TOOLTIP_NAME"].ToString();
                    ValritixInfosStd[4] = _res["MW_COL_TOOLTIP_PWD"].ToString();
                    }
                }
            catch
                {
                if (ValritixInfos != null)
                    {
                    foreach (ValritixInfoEntry e in ValritixInfos)
                        {
                        e.entryName = "";
                        e.entryTooltip = "";
                        }
                    }

                ValritixInfosStd[0] = "";
                ValritixInfosStd[1] = "";
                ValritixInfosStd[2] = "";
                ValritixInfosStd[3] = "";
                ValritixInfosStd[4] = "";
                }
            }

        /// <summary>
        /// Equal when both article numbers match, even if addresses, credentials or sessions
        /// differ. null compares unequal, and GetHashCode uses the same field, so the two stay
        /// consistent.
        /// </summary>
        public bool Equals(INorraLia obj)
            {
            if (obj == null)
                {
                return false;
                }

            if (obj.deviceArtNo == deviceArtNo)  
                {
                return true;
                }
            else
                {
                return false;
                }
            }

        /// <summary>
        /// Only stores the dictionary. Texts already read stay as they are until
        /// UpdateColumnTooltips runs.
        /// </summary>
        public void SetResourceDictionary(ResourceDictionary res)
            {
            _res = res;
            }

        /// <summary>
        /// Chooses the product image and raises the charging-point count to 2 for twin families.
        /// The patterns are unanchored and need at least five characters after the dot, so
        /// "1376202.abcde" selects the first family with one point, while "1349201.abcde" matches
        /// no family and gets the default image.
        /// </summary>
        private void SelectDeviceImage()
            {
            bool bFound = false;
            if (deviceArtNo != null)
                {
                // The patterns run in sequence and none of them stops the others, so if an article
                // number matched several, the last match would set the image and the
                // charging-point count. Each family is accepted with or without the "MA" suffix
                // before the dot.
                Match matchn = Regex.Match(deviceArtNo, @"13[6789]\d{4}\..{5}");
                Match matche = Regex.Match(deviceArtNo, @"13[6789]\d{4}MA\..{5}");
                if (matchn.Success || matche.Success)
                    {
                    deviceImgSrc = "/Images/valritix.png";
                    bFound = true;
                    }

                matchn = Regex.Match(deviceArtNo, @"15[01][68]\d{5}\..{5}");
                matche = Regex.Match(deviceArtNo, @"15[01][68]\d{5}MA\..{5}");
                if (matchn.Success || matche.Success)
                    {
                    deviceImgSrc = "/Images/valritix_twincharge.png";
                    // Twin-connector families set two charging points here. That count later
                    // decides how many value slots ParseField fills, which error lists
                    // IconErrorOrOk checks, and which firmware and pause paths are used.
                    _noOfChargingPoints = 2;
                    bFound = true;
                    }

                // Because the patterns are unanchored, a number of this family such as
                // "140802412.abcde" also matches the 40 family pattern below. Both set the same
                // image and count, so the result does not change.
                matchn = Regex.Match(deviceArtNo, @"140[68]\d{5}\..{5}");
                matche = Regex.Match(deviceArtNo, @"140[68]\d{5}MA\..{5}");
                if (matchn.Success || matche.Success)
                    {
                    deviceImgSrc = "/Images/amedio.png";
                    _noOfChargingPoints = 2;
                    bFound = true;
                    }

                matchn = Regex.Match(deviceArtNo, @"40[68]\d{5}\..{5}");
                matche = Regex.Match(deviceArtNo, @"40[68]\d{5}MA\..{5}");
                if (matchn.Success || matche.Success)
                    {
                    deviceImgSrc = "/Images/amedio.png";
                    _noOfChargingPoints = 2;
                    bFound = true;
                    }

                // This family also counts as two charging points.
                matchn = Regex.Match(deviceArtNo, @"3166\d{2}\..{5}");
                matche = Regex.Match(deviceArtNo, @"3166\d{2}MA\..{5}");
                if (matchn.Success || matche.Success)
                    {
                    deviceImgSrc = "/Images/smartt.png";
                    _noOfChargingPoints = 2;
                    bFound = true;
                    }
                }

            // An unrecognised or null article number falls back to the single-point image, and
            // _noOfChargingPoints stays at the 1 set by the constructor.
            if (bFound == false) // leider nicht gefunden...
                {
                deviceImgSrc = "/Images/valritix.png";
                }
            }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters. LoginAsync
        /// sends it in place of the password.
        /// </summary>
        public static string Sha256Hash(string value)
            {
            StringBuilder Sb = new StringBuilder();

            using (SHA256 hash = SHA256.Create())
                {
                Encoding enc = Encoding.UTF8;
                Byte[] result = hash.ComputeHash(enc.GetBytes(value));

                foreach (Byte b in result)
                    {
                    Sb.Append(b.ToString("x2"));
                    }
                }

            return Sb.ToString();
            }

        /// <summary>
        /// Stores address, user and password without contacting the device. The existing session id
        /// is kept, so a later LoginAsync still tries it first.
        /// </summary>
        public void SetLoginInfo(string addr, string user, string pwd)
            {
            deviceAddr = addr;

            // A null address leaves deviceAddrShow as it was, even though deviceAddr has already
            // been set to null.
            if (addr != null)
                {
                // Only the host part goes to the display address; deviceAddr keeps the port for
                // requests. For example "host:8080" shows as "host". The lazy groups stop at the
                // first colon.
                Match matchn = Regex.Match(addr, @"(.+?):(.+?)");
                // The pattern needs at least one character after the colon, so "host:" does not
                // match and the colon stays in the display address.
                if (matchn.Success)
                    {
                    deviceAddrShow = matchn.Groups[1].Value;
                    }
                else
                    {
                    deviceAddrShow = addr;
                    }
                }

            _userName = user;
            // Only the encrypted form is kept. ProtectString returns "" for a null or empty
            // password, so the mask stays unchanged when pwd is null.
            _protPwd = ProtectString(pwd);
            if (pwd != null)
                {
                devShowPwdMasked = new string('*', pwd.Length);
                }
            }

        /// <summary>
        /// Empty arguments keep the stored values. An address given here becomes both the request
        /// and the display address, port included, unlike in SetLoginInfo. A new password does not
        /// clear _sessionId, so an old session that the device still accepts is reused without the
        /// new password being checked.
        /// </summary>
        public async Task<bool> LoginAsync(string addr = "", string user = "", string pwd = "", int timeout = 0)
            {
            if (addr != "")
                {
                deviceAddrShow = addr;
                deviceAddr = addr;
                }

            if (user != "")
                {
                _userName = user;
                }

            if (pwd != "")
                {
                _protPwd = ProtectString(pwd);
                }

            // A fresh client is created for each call and disposed in finally on every path,
            // including the early return after a reused session.
            HttpClient client = new HttpClient();
            try
                {
                if (timeout != 0)
                    {
                    // A timeout of 0 means the 10 s default. The reboot check passes 250 ms so
                    // that polling a rebooting device does not block for long.
                    client.Timeout = TimeSpan.FromMilliseconds(timeout);
                    }
                else
                    {
                    client.Timeout = TimeSpan.FromMilliseconds(10000);
                    }
                string uri_state;
                string uri_login;

                // An existing session id is tried first. It is kept only if the reply contains a
                // group keyed "authorization"; otherwise it is cleared and a full login follows on
                // the same client.
                if (_sessionId != "")
                    {
                    // settings.json is fetched only to see whether the session is still accepted.
                    // Its groups are read through the dashboard reply type because only their keys
                    // are needed.
                    uri_state = "http://" + deviceAddr + "/json/settings.json";
                    client.DefaultRequestHeaders.Clear();
                    client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                    string reply = await client.GetStringAsync(uri_state);
                    JsonDashboardReply dashBoard = JsonConvert.DeserializeObject<JsonDashboardReply>(reply);
                    JsonLoginReply logReply = JsonConvert.DeserializeObject<JsonLoginReply>(reply);
                    if (dashBoard.groups != null)
                        {
                        foreach (JsonDashboardGroup g in dashBoard.groups)
                            {
                            if (g.key == "authorization") // did it work?
                                {
                                _deviceState = devState.active;
                                // The icon is recomputed from entries parsed by earlier updates,
                                // since nothing is parsed here.
                                deviceStatusSrc = IconErrorOrOk();
                                return true;
                                }
                            }
                        _sessionId = "";
                        }
                    else
                        {
                        _sessionId = "";
                        }
                    // Clear the headers so the old Authorization value is not sent with the login
                    // token request.
                    client.DefaultRequestHeaders.Clear();
                    }

                // The token request and the login POST share this URL. The GET returns the token
                // and the POST takes the hashed credentials.
                uri_login = "http://" + deviceAddr + "/json/login";
                // The device hands out a one-time token. If the reply does not match, the group is
                // empty and the hash is computed from the password alone.
                Match match = Regex.Match(await client.GetStringAsync(uri_login), @"{""token"":\s{0,}""(.*)""}");

                string plainPwd = "";
                // A stored password that cannot be decrypted gives "" here, and the hash is then
                // made from the token alone.
                if (_protPwd != null)
                    {
                    plainPwd = UnprotectString(_protPwd);
                    }

                // The password is never sent in plain text. The device expects the lowercase hex
                // SHA-256 of password followed by token: 64 characters for any input.
                string userpwd_token = plainPwd + match.Groups[1].Value;

                // The body is {"username": ..., "password": hex hash}. The user name goes out as
                // stored, without any hashing.
                StringContent httpContent = new StringContent(JsonConvert.SerializeObject(
                    new JsonLoginRequest() { username = _userName, password = Sha256Hash(userpwd_token) }),
                    Encoding.UTF8, "application/json");

                HttpResponseMessage httpReply = await client.PostAsync(uri_login, httpContent);

                JsonLoginReply curReply = JsonConvert.DeserializeObject<JsonLoginReply>(await httpReply.Content.ReadAsStringAsync());
                // If the reply deserialises to null, or logged_in is true but the session is
                // absent, this throws, and the catch records it as errorTimeout.
                if (curReply.logged_in == true)
                    {
                    _sessionId = curReply.session.id;
                    _deviceState = devState.active;
                    deviceStatusSrc = IconErrorOrOk();
                    return true;
                    }
                else
                    {
                    // A refused login clears the session and sets errorWrongPwd with the led_gelb
                    // image, so callers can report a wrong password through GetDeviceState.
                    _sessionId = "";
                    _deviceState = devState.errorWrongPwd;
                    deviceStatusSrc = "/Images/led_gelb.png";
                    return false;
                    }
                }
            catch (Exception)
                {
                // Every exception ends here as errorTimeout with the led_grau image, whether it is
                // a timeout, a refused connection, an HTTP error status from GetStringAsync or
                // unexpected JSON.
                _sessionId = "";
                _deviceState = devState.errorTimeout;
                deviceStatusSrc = "/Images/led_grau.png";
                return false;
                }
            finally
                {
                if (client != null)
                    {
                    client.Dispose();
                    }
                }
            }

        /// <summary>
        /// Stores one device value into every info entry that wants it. UpdateStatusAsync and
        /// UpdateSettingsAsync both call it without saying where the key came from. An entry is
        /// filled when its version filter matches, its source is dashboard or settingsOrDashboard,
        /// and one of its tags equals the key. options is passed only for enum settings.
        /// </summary>
        private void ParseField(string key, string value, ObservableCollection<KeyValuePair<string, int>> options = null)
            {

            if (ValritixInfos != null)
                {
                // Every entry whose version filter matches is updated, so when two source records
                // fit the same key the later one wins. "*" matches every firmware version.
                foreach (ValritixInfoEntry i in ValritixInfos) // all entries - if it is written weirdly in _entryFwVerSrc, the last wins...
                    {
                    if (i.entryFwVerSrc != null)
                        {
                        // Until a version has been read, deviceSwVersion is the "" set by the
                        // constructor, so only records whose swVer is "*" match.
                        foreach (ValritixInfoSrc r in i.entryFwVerSrc) // all software versions of this entry
                            {
                            // deviceSwVersion is matched by substring, so "5.2" also matches
                            // "5.21" and "5.22". Keep the version strings in entryFwVerSrc
                            // specific enough.
                            if (deviceSwVersion.Contains(r.swVer) || r.swVer == "*") // we found the software version it is valid for!!
                                {
                                if (r.entrySrc == entrySource.dashboard || r.entrySrc == entrySource.settingsOrDashboard)
                                    {                                   // it has to come from Dashboard to be relevant for us
                                    // One slot by default. Index 0 is the first or only charging
                                    // point.
                                    int processMax = 1;
                                    // The second slot is filled only when the entry defines a
                                    // second tag and the device really has two charging points.
                                    // Otherwise index 1 of the tag arrays is never read.
                                    if (i._entryMaxNo > 1 && _noOfChargingPoints > 1)           // for ChargePoint2 settings
                                        {
                                        processMax = 2;
                                        }
                                    for (int processActual = 0; processActual < processMax; processActual++)
                                        {
                                        if (key == r.entryTag[processActual]) // the right item
                                            {
                                            // The cleaning matches StringAdjustment, so multi-line
                                            // messages look the same in the info entries and in
                                            // the status list.
                                            string val = value;
                                            val = val.Replace("\n", "");
                                            val = val.Replace("\r", "");
                                            val = val.Replace("<br>", ", "); // needed for twincharge error messages
                                            // With an empty pattern the cleaned raw value is
                                            // stored. Otherwise group 1 is stored, and an
                                            // unmatched pattern stores "" instead of keeping the
                                            // old value.
                                            if (r.entryRegEx[processActual] == "")
                                                {
                                                i._entryValPart[processActual] = val;
                                                i._entryValPartFull[processActual] = val;
                                                }
                                            else
                                                {
                                                // Group 1 of the entry pattern is what gets stored.
                                                // A pattern without a capture group stores "" even
                                                // when it matches.
                                                Match matchn = Regex.Match(val, r.entryRegEx[processActual]);
                                                i._entryValPart[processActual] = matchn.Groups[1].Value;
                                                i._entryValPartFull[processActual] = matchn.Groups[1].Value;
                                                if (r.entryRegExTt != "")
                                                    {
                                                    // The tooltip pattern runs on the same cleaned
                                                    // value. When it does not match, the tooltip becomes
                                                    // "" and any earlier text is lost.
                                                    Match matchp = Regex.Match(val, r.entryRegExTt);
                                                    i.entryTooltip = matchp.Groups[1].Value;
                                                    }
                                                }

                                            // The limiter only narrows the display value, and only
                                            // when it captures something; _entryValPartFull keeps
                                            // the unlimited text for the error check.
                                            if (r.entryRegExLimiter[processActual] != "")
                                                {
                                                // For example, a limiter "(\d+)" would turn "16 A"
                                                // into "16" for display, while a limiter that
                                                // captures nothing leaves "16 A" as it is.
                                                Match matchn = Regex.Match(i._entryValPart[processActual], r.entryRegExLimiter[processActual]);
                                                if (matchn.Groups[1].Value != "")
                                                    {
                                                    i._entryValPart[processActual] = matchn.Groups[1].Value;
                                                    }
                                                }

                                            // Enum settings arrive as their numeric value and are
                                            // replaced by the option label. int.Parse throws if
                                            // the limited value is not numeric, and that exception
                                            // ends the surrounding update in its catch block.
                                            if (options != null)    // look for enum entries
                                                {
                                                for (int o = 0; o < options.Count; o++)
                                                    {
                                                    // Example: with options [("Off", 0), ("On", 1)], the
                                                    // value "1" is shown as "On", and a number that
                                                    // matches no option stays as the number.
                                                    if (int.Parse(i._entryValPart[processActual]) == options[o].Value)
                                                        {
                                                        i._entryValPart[processActual] = options[o].Key;
                                                        break;
                                                        }
                                                    }
                                                }
                                            }

                                        // The firmware version learnt from the device feeds back
                                        // into the version filter above, so fields parsed after it
                                        // in the same pass are matched against the new version.
                                        if (i.entryName == "SW Version")
                                            {
                                            // This sits inside the slot loop but outside the key
                                            // check. It therefore runs for every key passed in,
                                            // not only the version field, and copies whatever slot
                                            // 0 of the entry holds at that moment.
                                            deviceSwVersion = i._entryValPart[0];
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
        /// The icon relies on ValritixInfos[2] being the error entry. Its full text is split on
        /// commas, and any part other than an empty string, "No errors" or text containing
        /// "up-down" turns the icon red.
        /// </summary>
        private string IconErrorOrOk() // here we go through the errors and decide if device icon is ok, warning or error
            {
            // Stays "" when no info entries exist, and callers then store "" as the icon path.
            string ret = string.Empty;
            if (ValritixInfos != null)
                {
                if (_noOfChargingPoints == 1)
                    {
                    // Example: "No errors, up-down" gives led_grün, while "No errors, E12" gives
                    // led_rot, because a single part that is not accepted is enough.
                    List<string> errors = ValritixInfos[2]._entryValPartFull[0].Split(',').ToList(); // get all the errors in one
                    ret = "/Images/led_grün.png";
                    foreach (string e in errors)
                        {
                        string e2 = e.Trim(' ');
                        // Single-point devices also accept the German "Keine Fehler". The
                        // twin-connector branch below accepts only the English text.
                        if (e2 != "No errors" && e2 != "Keine Fehler" && !e2.Contains("up-down") && e2 != "")
                            {
                            ret = "/Images/led_rot.png";
                            }
                        }
                    }
                else
                    {
                    // For two charging points, both slots of the same entry are checked, and an
                    // error on either connector turns the icon red.
                    List<string> errors = ValritixInfos[2]._entryValPartFull[0].Split(',').ToList(); // get all the errors in one - Connector 1
                    ret = "/Images/led_grün.png";
                    foreach (string e in errors)
                        {
                        string e2 = e.Trim(' ');
                        if (e2 != "No errors" && !e2.Contains("up-down") && e2 != "")
                            {
                            ret = "/Images/led_rot.png";
                            }
                        }
                    // Slot 1 holds the second connector's error text. ParseField fills it only for
                    // entries that define a second tag.
                    errors = ValritixInfos[2]._entryValPartFull[1].Split(',').ToList(); // get all the errors in one - connector 2
                    foreach (string e in errors)
                        {
                        string e2 = e.Trim(' ');
                        if (e2 != "No errors" && !e2.Contains("up-down") && e2 != "")
                            {
                            ret = "/Images/led_rot.png";
                            }
                        }
                    }
                }
            return ret;
            }

        /// <summary>
        /// Reads only the firmware version and leaves the info entries alone. It looks first at the
        /// dashboard's AppVersion_mon field and then at settings.json if the dashboard has none.
        /// Returns false only when a request or parse fails, with the led_grau image.
        /// </summary>
        public async Task<bool> UpdateFwVersionAsync()
            {
            bool flagFound = false; // read from settings
            using (HttpClient client = new HttpClient())
                {
                if (_deviceState == devState.active && client != null)
                    {
                    client.DefaultRequestHeaders.Clear();

                    try
                        {
                        string uri_state = "http://" + deviceAddr + "/json/dashboard.json";
                        // The HTTP status is not checked, so an error page that does not parse as
                        // the expected JSON ends in the catch.
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        HttpResponseMessage message = await client.GetAsync(uri_state);
                        JsonDashboardReply dashBoard = JsonConvert.DeserializeObject<JsonDashboardReply>(await message.Content.ReadAsStringAsync());
                        if (dashBoard.groups != null)
                            {
                            foreach (JsonDashboardGroup g in dashBoard.groups)
                                {
                                // A group without fields is treated as empty.
                                foreach (JsonDashboardField f in g.fields ?? new List<JsonDashboardField>())
                                    {
                                    if (f.value != null)
                                        {
                                        if (f.key != null && f.key == "AppVersion_mon")
                                            {
                                            string? text = f.value.ToString();
                                            if (text != null)
                                                {
                                                // The version is cut after the first "-" plus five
                                                // digits. For example "abc-12345-xyz" becomes
                                                // "abc-12345". A value without that shape gives "".
                                                Match matcht = Regex.Match(text, @"(.+?-\d{5})-.*");
                                                // Each AppVersion_mon field overwrites the one
                                                // before, so the last one in reply order wins.
                                                deviceSwVersion = matcht.Groups[1].Value;
                                                flagFound = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            // The icon is recomputed from entries of earlier updates, since this
                            // method parses nothing into them.
                            deviceStatusSrc = IconErrorOrOk();
                            }
                        else
                            {
                            // A dashboard without groups sets led_gelb and then moves on to the
                            // settings lookup, because no version was found.
                            deviceStatusSrc = "/Images/led_gelb.png";
                            }
                        }
                    catch
                        {
                        deviceStatusSrc = "/Images/led_grau.png";
                        return false;
                        }

                    // When the dashboard carries no version field, settings.json is searched for
                    // the same key. The client still holds the Authorization header from the first
                    // request.
                    if (flagFound == false)        // if not found -> Amedio
                        {
                        try
                            {
                            string uri_settings = "http://" + deviceAddr + "/json/settings.json";
                            HttpResponseMessage message2 = await client.GetAsync(uri_settings);
                            JsonSettingsRoot setRoot = JsonConvert.DeserializeObject<JsonSettingsRoot>(await message2.Content.ReadAsStringAsync());
                            if (setRoot.groups != null)
                                {
                                foreach (JsonSettingsGroup g in setRoot.groups)
                                    {
                                    // sub_groups is read without a null check. A group without it
                                    // throws, and the catch returns false with led_grau.
                                    foreach (JsonSettingsSubGroup sg in g.sub_groups)
                                        {
                                        if (sg.fields != null)
                                            {
                                            foreach (JsonSettingsField f in sg.fields)
                                                {
                                                if (f.value != null)
                                                    {
                                                    if (f.key != null && f.key == "AppVersion_mon")
                                                        {
                                                        string? text = f.value.ToString();
                                                        if (text != null)
                                                            {
                                                            Match matcht = Regex.Match(text, @"(.+?-\d{5})-.*");
                                                            deviceSwVersion = matcht.Groups[1].Value;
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
                                // A settings reply without groups turns the icon led_gelb, but the
                                // method still returns true.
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

            // This also returns true when the device is not active and nothing was requested.
            return true;
            }

        /// <summary>
        /// Sends a reboot request and reports whether the device confirmed it. Nothing here catches
        /// exceptions, so a network failure reaches the caller as an exception, not as false.
        /// </summary>
        public async Task<bool> RebootAsync(bool onlyIfRequired)
            {
            // With onlyIfRequired, a reboot is sent only while the last settings reply or write
            // flagged reboot_required.
            if (onlyIfRequired == false || RebootRequired == true)
                {
                if (_deviceState == devState.active)
                    {
                    using (HttpClient client = new HttpClient())
                        {
                        string uri_state = "http://" + deviceAddr + "/json/settings.json";
                        // The reboot request goes to the same settings endpoint used for writes,
                        // with an empty params list.
                        string jsonRequest = @"{""reboot_requested"":true,""params"":[]}";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        StringContent httpContent = new StringContent(jsonRequest, Encoding.UTF8, "application/json");
                        HttpResponseMessage message = await client.PostAsync(uri_state, httpContent);
                        string ret = await message.Content.ReadAsStringAsync();
                        // Success is read from the reply text: a "rebooting" key followed by true.
                        Match matchn = Regex.Match(ret, @"rebooting.+?true,");
                        if (matchn.Success)
                            {
                            return true;
                            }
                        }
                    }
                // Also reached when the device is not active or its reply lacks the rebooting
                // confirmation. RebootRequired stays as it was in both cases.
                return false;
                }
            else
                {
                return false;
                }
            }

        /// <summary>
        /// Returns a new array of first followed by second. Neither argument may be null.
        /// </summary>
        public static byte[] Combine(byte[] first, byte[] second)
            {
            // Example: {1, 2} and {3} give {1, 2, 3}. The upload code uses it to join the
            // multipart header, the firmware bytes and the trailer.
            byte[] ret = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            return ret;
            }

        public async Task<bool> FwUpdateAsync(byte[] fileContent, string fileName)
            {
            // Twin-connector devices on 5.12 firmware need the separate upload path with its own
            // port. Everything else uses the standard path.
            if (deviceSwVersion.Contains("5.12") && _noOfChargingPoints == 2)
                {
                // FwUpdateAsync512 uploads to port 8021 after an OPTIONS request. Both paths build
                // the same multipart body.
                return await FwUpdateAsync512(fileContent, fileName);
                }
            else
                {
                return await FwUpdateAsync522(fileContent, fileName);
                }
            }

        /// <summary>
        /// Uploads the firmware as a hand-built multipart/form-data body to /firmware/update.
        /// Returns true once the POST has completed, whatever status or text the device sent back,
        /// and false on any exception or when the device is not active.
        /// </summary>
        public async Task<bool> FwUpdateAsync522(byte[] fileContent, string fileName)
            {
            if (_deviceState == devState.active)
                {
                using (HttpClient client = new HttpClient())
                    {
                    client.DefaultRequestHeaders.Clear();
                    try
                        {
                        string uri_update = "http://" + deviceAddr + "/firmware/update";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        // Keep-alive is requested explicitly for the long upload.
                        client.DefaultRequestHeaders.Add("Connection", "keep-Alive");
                        // The upload covers the whole transfer, so the timeout is set to 10
                        // minutes instead of the 100 s HttpClient default.
                        client.Timeout = TimeSpan.FromMilliseconds(10 * 60 * 1000); // 10 min max
                        FwUpdateOngoing = true;
                        // Setting Ongoing and resetting the reboot state before the POST lets
                        // FwUpdateCheckAsync start polling as soon as this returns.
                        FwCheckForRebootState = fwUpdRebootState.fwUpdRebootCheckIdle;

                        // content type according Wallboxes Firefox devtools

                        string strContent = @"------WebKitFormBoundaryN5SjUohkSLg9WzWA" + "\r\n";
                        strContent += @"Content-Disposition: form-data; name=""firmwareFile""; filename=""";
                        // The file name is inserted unescaped, so a quote or line break in it
                        // would change the header.
                        strContent += fileName;
                        strContent += "\"\r\nContent-Type: application/octet-stream\r\n\r\n";

                        // The headers are ASCII and the firmware bytes are appended raw, so the
                        // file content is never re-encoded.
                        byte[] tempContent = Combine(Encoding.ASCII.GetBytes(strContent), fileContent);
                        string strTrailer = "\r\n------WebKitFormBoundaryN5SjUohkSLg9WzWA--\r\n";

                        ByteArrayContent strUpd = new ByteArrayContent(Combine(tempContent, Encoding.ASCII.GetBytes(strTrailer)));
                        // The header names the boundary with four leading hyphens while the body
                        // lines use six, because each multipart delimiter is "--" followed by the
                        // boundary. The trailer's extra "--" ends the body.
                        strUpd.Headers.Add("Content-Type", @"multipart/form-data; boundary=----WebKitFormBoundaryN5SjUohkSLg9WzWA");
                        HttpResponseMessage message = await client.PostAsync(uri_update, strUpd);
                        // The reply text is read but not evaluated. Progress is followed through
                        // FwUpdateCheckAsync instead.
                        await message.Content.ReadAsStringAsync();

                        // led_gelb marks the update as running, and FwUpdateCheckAsync then
                        // toggles it on every call.
                        deviceStatusSrc = "/Images/led_gelb.png";
                        return true;
                        }
                    catch
                        {
                        // An exception after FwUpdateOngoing was set leaves it true, so
                        // FwUpdateCheckAsync still polls the status endpoint afterwards.
                        deviceStatusSrc = "/Images/led_gelb.png";
                        return false;
                        }
                    }
                }

            return false;
            }

        /// <summary>
        /// Same upload as FwUpdateAsync522, but sent to port 8021 of the host and preceded by an
        /// OPTIONS request without headers.
        /// </summary>
        public async Task<bool> FwUpdateAsync512(byte[] fileContent, string fileName)
            {
            if (_deviceState == devState.active)
                {
                using (HttpClient client = new HttpClient())
                    {
                    client.DefaultRequestHeaders.Clear();
                    try
                        {
                        client.Timeout = TimeSpan.FromMilliseconds(10 * 60 * 1000); // 10 min max
                        string deviceAddrUseHere = deviceAddr;
                        // The configured port is dropped because this path always uploads to port
                        // 8021 on the same host.
                        Match matchn = Regex.Match(deviceAddr, @"(.+?):.*");
                        if (matchn.Success)
                            {
                            deviceAddrUseHere = matchn.Groups[1].Value;
                            }
                        // The same URL is built again below. The OPTIONS request and the POST both
                        // go to it.
                        string uri_update = "http://" + deviceAddrUseHere + ":8021/firmware/update";
                        HttpRequestMessage wallBoxMsgUpdate = new HttpRequestMessage(HttpMethod.Options, uri_update);
                        client.DefaultRequestHeaders.Clear();
                        // An OPTIONS request is sent first and without headers, matching the step
                        // described for the 5.12 log download, before the authorised POST.
                        HttpResponseMessage message1 = await client.SendAsync(wallBoxMsgUpdate); // fist do the Options strike
                        uri_update = "http://" + deviceAddrUseHere + ":8021/firmware/update";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        client.DefaultRequestHeaders.Add("Connection", "keep-Alive");
                        // From here on the flow is the same as in FwUpdateAsync522.
                        FwUpdateOngoing = true;
                        FwCheckForRebootState = fwUpdRebootState.fwUpdRebootCheckIdle;

                        // content type according Wallboxes Firefox devtools

                        string strContent = @"------WebKitFormBoundaryN5SjUohkSLg9WzWA" + "\r\n";
                        strContent += @"Content-Disposition: form-data; name=""firmwareFile""; filename=""";
                        strContent += fileName;
                        strContent += "\"\r\nContent-Type: application/octet-stream\r\n\r\n";

                        byte[] tempContent = Combine(Encoding.ASCII.GetBytes(strContent), fileContent);
                        string strTrailer = "\r\n------WebKitFormBoundaryN5SjUohkSLg9WzWA--\r\n";

                        ByteArrayContent strUpd = new ByteArrayContent(Combine(tempContent, Encoding.ASCII.GetBytes(strTrailer)));
                        strUpd.Headers.Add("Content-Type", @"multipart/form-data; boundary=----WebKitFormBoundaryN5SjUohkSLg9WzWA");
                        HttpResponseMessage message = await client.PostAsync(uri_update, strUpd);

                        await message.Content.ReadAsStringAsync();

                        deviceStatusSrc = "/Images/led_gelb.png";
                        return true;
                        }
                    catch
                        {
                        deviceStatusSrc = "/Images/led_gelb.png";
                        return false;
                        }
                    }
                }

            return false;
            }

        /// <summary>
        /// Meant to be called repeatedly, like a timer tick, after an upload. Each call moves on by
        /// at most a few steps: poll /firmware/status while the upload runs, count down 20 calls
        /// after a reported reboot, ping until the device answers, then log in again and refresh
        /// version, status and settings. Returns true when the progress text or phase changed, so
        /// the caller knows to refresh its display.
        /// </summary>
        public async Task<bool> FwUpdateCheckAsync()
            {
            bool ret = false;
            // Status is polled only while the upload is marked ongoing and no reboot countdown is
            // running. The countdown below then leads into ping and login.
            if (FwUpdateOngoing && FwUpdateWaitForRebootCheck == 0 && _deviceState == devState.active)
                {
                try
                    {
                    using (HttpClient client = new HttpClient())
                        {
                        // The status request gets five minutes before it counts as failed.
                        client.Timeout = TimeSpan.FromMilliseconds(5 * 60 * 1000);
                        string uri_logs = "http://" + deviceAddr + "/firmware/status";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        HttpResponseMessage message = await client.GetAsync(uri_logs);
                        JsonFwUpdateState? fwupdstatus = JsonConvert.DeserializeObject<JsonFwUpdateState>(await message.Content.ReadAsStringAsync());
                        // A reply that deserialises to null is ignored, and the next call polls
                        // again.
                        if (fwupdstatus != null && FwUpdateStatus != null)
                            {
                            // Only a new label counts as a change. The same label on the next poll
                            // gives no change, unless a reboot or state 1 is reported.
                            if (fwupdstatus.label != null && fwupdstatus.label != FwUpdateStatus)
                                {
                                ret = true;
                                FwUpdateStatus = fwupdstatus.label;
                                }

                            // deviceSwVersion mirrors the progress text during the update. The
                            // real version is read again after the login at the end.
                            deviceSwVersion = FwUpdateStatus;
                            if (fwupdstatus.rebooting == true)
                                {
                                // A reported reboot starts a countdown of 20 calls before pings
                                // begin, which gives the device time to go down.
                                FwUpdateWaitForRebootCheck = 20;
                                if (_res != null)
                                    {
                                    FwUpdateStatus = _res["UPDATE_PROCESS_REBOOT"].ToString() ?? "Waiting for reboot.";
                                    }
                                else
                                    {
                                    FwUpdateStatus = "Waiting for reboot.";
                                    }
                                ret = true;
                                }

                            // State 1 ends the update directly without the reboot and ping phase.
                            if (fwupdstatus.state == 1)
                                {
                                FwUpdateOngoing = false;
                                FwUpdateFinished = true;
                                if (_res != null)
                                    {
                                    FwUpdateStatus = _res["UPDATE_PROCESS_FINISHED_CHECK"].ToString() ?? "Update finished. Please check the logs.";
                                    }
                                else
                                    {
                                    FwUpdateStatus = "Update finished. Please check the logs.";
                                    }
                                ret = true;
                                }
                            }
                        }
                    }
                catch
                    {
                    // Any failure of the status request, a timeout included, is taken as the
                    // device rebooting. It starts the same 20-call countdown as a reported reboot.
                    FwUpdateWaitForRebootCheck = 20;
                    if (_res != null)
                        {
                        FwUpdateStatus = _res["UPDATE_PROCESS_TIMEOUT"].ToString() ?? "Timeout. Probably rebooting.";
                        }
                    else
                        {
                        FwUpdateStatus = "Timeout. Probably rebooting.";
                        }

                    ret = true;
                    }
                }

            // This counts down once per call. With a polling interval of t, pinging starts after
            // about 20 × t.
            if (FwUpdateWaitForRebootCheck > 0)
                {
                FwUpdateWaitForRebootCheck--;
                // When the countdown reaches 0, FwUpdateOngoing is cleared, which stops the status
                // poll for good, and the ping phase begins.
                if (FwUpdateWaitForRebootCheck == 0)
                    {
                    FwCheckForRebootState = fwUpdRebootState.fwUpdRebootCheckPing;
                    FwUpdateOngoing = false;
                    if (_res != null)
                        {
                        FwUpdateStatus = _res["UPDATE_PROCESS_START_PING"].ToString() ?? "Starting PING requests.";
                        deviceSwVersion = FwUpdateStatus;
                        }
                    else
                        {
                        FwUpdateStatus = "Starting PING requests.";
                        deviceSwVersion = FwUpdateStatus;
                        }

                    ret = true;
                    }
                }

            // Every phase that compares greater than Idle is handled here. Idle does nothing.
            if (FwCheckForRebootState > fwUpdRebootState.fwUpdRebootCheckIdle)
                {
                if (FwCheckForRebootState == fwUpdRebootState.fwUpdRebootCheckPing)
                    {
                    // A failed ping leaves the phase at Ping, so the next call pings again. There
                    // is no limit on the number of tries.
                    if (NorraLia.Ping(deviceAddr))
                        {
                        if (_res != null)
                            {
                            FwUpdateStatus = _res["UPDATE_PROCESS_START_LOGIN"].ToString() ?? "Ping successfull. Starting Login requests.";
                            }
                        else
                            {
                            FwUpdateStatus = "Ping successfull. Starting Login requests.";
                            }

                        // deviceSwVersion doubles as the progress text shown in the device row
                        // until a real version is read again after login.
                        deviceSwVersion = FwUpdateStatus;  // reuse
                        FwCheckForRebootState = fwUpdRebootState.fwUpdRebootCheckLoginStart;
                        ret = true;
                        }
                    }
                else
                    {
                    // The state is moved to Login before the await. If the login fails, it is
                    // reset to LoginStart so the next call tries again; a success leaves it Idle.
                    FwCheckForRebootState = fwUpdRebootState.fwUpdRebootCheckLogin;
                    // 250 ms keeps each try short. LoginAsync first tries the stored session and
                    // then a full login with the stored credentials.
                    if (await LoginAsync("", "", "", 250))
                        {
                        // Version, status and settings are read again so the display shows the new
                        // firmware. Settings are read only when the status read succeeded.
                        await UpdateFwVersionAsync();
                        if (await UpdateStatusAsync())
                            {
                            await UpdateSettingsAsync();
                            }

                        FwCheckForRebootState = fwUpdRebootState.fwUpdRebootCheckIdle;
                        if (_res != null)
                            {
                            FwUpdateStatus = _res["UPDATE_PROCESS_FINISHED"].ToString();
                            }
                        else
                            {
                            FwUpdateStatus = "Login successfull. Update finished.";
                            }

                        FwUpdateFinished = true;
                        ret = true;
                        }

                    if (FwCheckForRebootState == fwUpdRebootState.fwUpdRebootCheckLogin)
                        {
                        FwCheckForRebootState = fwUpdRebootState.fwUpdRebootCheckLoginStart;
                        }
                    }
                }

            // The icon alternates between yellow and green on every call, which gives a blinking
            // indicator while the update runs.
            if (deviceStatusSrc == "/Images/led_gelb.png")
                {
                deviceStatusSrc = "/Images/led_grün.png";
                }
            else
                {
                deviceStatusSrc = "/Images/led_gelb.png";
                }

            return ret;
            }

        /// <summary>
        /// The port is stripped because ICMP has no ports. The 250 ms timeout and 32-byte payload
        /// keep each probe short, and any exception, such as an unresolvable name, counts as no
        /// reply.
        /// </summary>
        public static bool Ping(string uri)
            {
            try
                {
                string addrPing = uri;
                // Example: "host:8080" is pinged as "host". An address without a colon is pinged
                // unchanged.
                Match matchn = Regex.Match(uri, @"(.+?):.*");
                if (matchn.Success)
                    {
                    addrPing = matchn.Groups[1].Value;
                    }

                string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                byte[] buffer = Encoding.ASCII.GetBytes(data);
                int timeout = 250;
                using Ping pingSender = new Ping();
                // Send is synchronous, so each ping blocks the calling thread for up to the 250 ms
                // timeout, including when FwUpdateCheckAsync calls it.
                PingReply reply = pingSender.Send(addrPing, timeout, buffer);
                if (reply.Status == IPStatus.Success)
                    {
                    return true;
                    }
                else
                    {
                    return false;
                    }
                }
            catch  // there may be various exceptions, just return false
                {
                return false;
                }
            }

        /// <summary>
        /// The list is rebuilt from scratch on each call. A group without fields gives an empty
        /// entry list, not null.
        /// </summary>
        public void GenerateStatus(JsonDashboardReply dashBoard)
            {
            curStatus = new List<Status>();
            // groups is read without a null check. UpdateStatusAsync calls this before its own
            // check, so a reply without groups throws here and ends in its catch.
            foreach (JsonDashboardGroup g in dashBoard.groups)
                {
                Status curStat = new Status();
                curStat.label = g.label;
                curStat.entries = new List<StatusEntry>();
                if (g.fields != null)
                    {
                    foreach (JsonDashboardField dash in g.fields)
                        {
                        StatusEntry curStatusEntry = new StatusEntry();
                        curStatusEntry.label = dash.label;
                        // A null value gives an empty text.
                        curStatusEntry.value = dash.value?.ToString() ?? "";
                        curStat.entries.Add(curStatusEntry);
                        }
                    }
                curStatus.Add(curStat);
                }
            }

        /// <summary>
        /// Reads dashboard.json, keeps the raw groups for the status list, passes every non-null
        /// field to ParseField and then recomputes the icon. Returns false only on an exception. A
        /// device that is not active gives true with nothing read.
        /// </summary>
        public async Task<bool> UpdateStatusAsync()
            {
            if (_deviceState == devState.active)
                {
                using (HttpClient client = new HttpClient())
                    {
                    client.DefaultRequestHeaders.Clear();
                    try
                        {
                        string uri_state = "http://" + deviceAddr + "/json/dashboard.json";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        HttpResponseMessage message = await client.GetAsync(uri_state);
                        JsonDashboardReply dashBoard = JsonConvert.DeserializeObject<JsonDashboardReply>(await message.Content.ReadAsStringAsync());

                        // The raw status is captured before ParseField runs, so the status view
                        // shows every group, including those without a matching info entry.
                        GenerateStatus(dashBoard);

                        if (dashBoard.groups != null)
                            {
                            foreach (JsonDashboardGroup g in dashBoard.groups)
                                {
                                foreach (JsonDashboardField f in g.fields ?? new List<JsonDashboardField>())
                                    {
                                    if (f.value != null)
                                        {
                                        if (f.key != null)
                                            {
                                            // Values are passed on as their ToString() text, the
                                            // same text GenerateStatus stored for the status list.
                                            string? text = f.value.ToString();
                                            if (text != null)
                                                {
                                                ParseField(f.key, text);
                                                }
                                            }
                                        }
                                    }
                                }
                            // The error entry may have been refreshed just above, so the icon
                            // reflects this reply.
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
        /// Blanks both slots of every entry, so each entry's value arrays need at least two
        /// elements.
        /// </summary>
        public void ClearEntryValues()
            {
            if (ValritixInfos != null)
                {
                foreach (ValritixInfoEntry i in ValritixInfos) // all entries
                    {
                    i._entryValPart[0] = "";
                    i._entryValPart[1] = "";
                    i._entryValPartFull[0] = "";
                    i._entryValPartFull[1] = "";
                    }
                }
            }

        /// <summary>
        /// Returns a warning when entry 0, which holds the article number the device reports,
        /// differs from the configured one. It returns "" when the numbers match or no session
        /// exists. Missing resources leave blank parts in the message.
        /// </summary>
        public string CheckRefresh()
            {
            // Entry 0 must have been filled by an update for the comparison to mean anything.
            // Without a session the method always returns "".
            if (ValritixInfos != null && ValritixInfos.Count > 0 && _sessionId != "" && deviceArtNo != ValritixInfos[0].entryValue)
                {
                deviceStatusSrc = "/Images/led_grau.png";
                string artNoNotFit = ""; string wasFound = "";
                try
                    {
                    // These texts come from the application-wide resources, not from _res, so
                    // SetResourceDictionary does not affect them.
                    artNoNotFit = Application.Current.Resources["VALRITIX_ARTNONOTFIT"].ToString();
                    wasFound = Application.Current.Resources["VALRITIX_WASFOUND"].ToString();
                    }
                catch { }

                return (artNoNotFit + " " + ValritixInfos[0].entryValue + " " + wasFound);
                }

            return "";
            }

        /// <summary>
        /// Reads settings.json, keeps the reply for ParseSettingsFields, updates RebootRequired and
        /// passes every non-null field to ParseField. Enum options are passed along so that labels
        /// replace numbers. Returns false only on an exception.
        /// </summary>
        public async Task<bool> UpdateSettingsAsync()
            {
            if (_deviceState == devState.active)
                {
                using (HttpClient client = new HttpClient())
                    {
                    client.DefaultRequestHeaders.Clear();
                    try
                        {
                        string uri_settings = "http://" + deviceAddr + "/json/settings.json";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        HttpResponseMessage message2 = await client.GetAsync(uri_settings);

                        JsonSettingsRoot setRoot = JsonConvert.DeserializeObject<JsonSettingsRoot>(await message2.Content.ReadAsStringAsync());
                        // Stored before anything else is read from the reply, so
                        // ParseSettingsFields sees it even when a later step here throws, for
                        // example because result is absent.
                        CurCpSettingsRead = setRoot;
                        // The reboot flag is replaced, not accumulated, on every read, so a later
                        // read after a reboot clears it.
                        if (setRoot.result.reboot_required == true)
                            {
                            RebootRequired = true;
                            }
                        else
                            {
                            RebootRequired = false;
                            }

                        if (setRoot.groups != null)
                            {
                            foreach (JsonSettingsGroup g in setRoot.groups)
                                {
                                // Each group must carry sub_groups. One without them throws, and
                                // the method returns false with led_grau.
                                foreach (JsonSettingsSubGroup sg in g.sub_groups)
                                    {
                                    if (sg.fields != null)
                                        {
                                        foreach (JsonSettingsField f in sg.fields)
                                            {
                                            if (f.value != null)
                                                {
                                                if (f.key != null)
                                                    {
                                                    string? text = f.value.ToString();
                                                    if (text != null)
                                                        {
                                                        // Enum options are passed on so ParseField can show
                                                        // their labels instead of the numbers.
                                                        if (f.type == "enum")
                                                            {
                                                            ObservableCollection<KeyValuePair<string, int>> options = new ObservableCollection<KeyValuePair<string, int>>();
                                                            // Options are copied as label and value pairs in
                                                            // reply order. ParseField picks the first pair whose
                                                            // value equals the number.
                                                            foreach (JsonSettingsOption o in f.options)
                                                                {
                                                                options.Add(new KeyValuePair<string, int>(o.label, o.value));
                                                                }

                                                            ParseField(f.key, text, options);
                                                            }
                                                        else
                                                            {
                                                            ParseField(f.key, text);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            // The icon follows the error entry, which this reply may just have
                            // updated.
                            deviceStatusSrc = IconErrorOrOk();
                            }
                        else
                            {
                            deviceStatusSrc = "/Images/led_gelb.png";
                            }
                        }
                    catch (Exception)
                        {
                        deviceStatusSrc = "/Images/led_grau.png";
                        return false;
                        }
                    }
                }
            return true;
            }

        /// <summary>
        /// Writes one setting with a single POST. Returns true only when the HTTP status is a
        /// success and the reply says "success": true. On success the icon turns led_grün and
        /// RebootRequired follows the reply.
        /// </summary>
        public async Task<bool> ChangeSettingAsync(string key, string value)
            {
            if (_deviceState == devState.active)
                {
                using (HttpClient client = new HttpClient())
                    {
                    client.DefaultRequestHeaders.Clear();
                    try
                        {
                        string uri_state = "http://" + deviceAddr + "/json/settings.json";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        // value is inserted raw into the JSON. Callers must pass a JSON literal:
                        // numbers as they are, strings with their own quotes.
                        StringContent settingContent = new StringContent(@"{""params"":[{""key"":""" + key + @""",""value"":" + value + @"}]}",
                                                                Encoding.UTF8, "application/json");
                        // Example: key "ChargePointName_custom" with value "\"Garage\"" sends
                        // {"params":[{"key":"ChargePointName_custom","value":"Garage"}]}, while
                        // the value 16 sends "value":16.
                        HttpResponseMessage httpReply = await client.PostAsync(uri_state, settingContent);
                        string ret = await httpReply.Content.ReadAsStringAsync();
                        if (httpReply.IsSuccessStatusCode)
                            {
                            // Success needs "success": true directly followed by a closing brace;
                            // any other reply returns false.
                            Match matchn = Regex.Match(ret, @"""success""\s{0,}:\s{0,}true\s{0,}\}");
                            if (matchn.Success)
                                {
                                deviceStatusSrc = "/Images/led_grün.png";

                                // The reboot flag needs the same shape, "reboot_required": true
                                // followed by a closing brace. Example: {"success":true} leaves
                                // RebootRequired false.
                                Match matcht = Regex.Match(ret, @"""reboot_required""\s{0,}:\s{0,}true\s{0,}\}");
                                if (matcht.Success)
                                    {
                                    RebootRequired = true;
                                    }
                                else
                                    {
                                    RebootRequired = false;
                                    }

                                return true;
                                }

                            // A successful HTTP reply without the success marker returns false and
                            // leaves the icon and RebootRequired unchanged.
                            return false;
                            }

                        return false;
                        }
                    catch
                        {
                        // Only exceptions turn the icon led_grau. Writes the device refuses keep
                        // the icon as it was.
                        deviceStatusSrc = "/Images/led_grau.png";
                        return false;
                        }
                    }
                }

            return false;
            }

        /// <summary>
        /// Collects every element of CpSettings marked ToWrite into one params array and sends it
        /// in a single POST, so the device gets all changes together. Returns true when nothing was
        /// marked or the device confirmed success, and RebootRequired then follows the reply.
        /// </summary>
        public async Task<bool> ChangeAllSettings()
            {
            if (_deviceState == devState.active)
                {
                using (HttpClient client = new HttpClient())
                    {
                    client.DefaultRequestHeaders.Clear();
                    try
                        {
                        string uri_state = "http://" + deviceAddr + "/json/settings.json";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        string setParamString = @"{""params"":[";
                        bool atLeastOneChange = false;

                        if (CpSettings != null)
                            {
                            foreach (CPSettingsElement e in CpSettings)
                                {
                                if (e.ToWrite == true && e != null && e.ValueWrite != null) // is the value to write at all
                                    {
                                    switch (e.Type)
                                        {
                                        case "enum":
                                            // For enum settings, ValueWrite holds an option index,
                                            // not the device value, and the option's value is what
                                            // gets sent.
                                            if (e.Options == null || e.Options.Count < int.Parse(e.ValueWrite))
                                                {
                                                break;
                                                }

                                            setParamString += @"{""key"":""";
                                            setParamString += e.Key;
                                            setParamString += @""",""value"":";
                                            // Example: with three options, a ValueWrite of "2"
                                            // sends the value of Options[2], not the number 2.
                                            setParamString += e.Options[int.Parse(e.ValueWrite)].Value;
                                            setParamString += @"},";
                                            break;
                                        case "password":
                                        case "string":
                                            setParamString += @"{""key"":""";
                                            setParamString += e.Key;
                                            setParamString += @""",""value"":";
                                            // JsonConvert.ToString adds the quotes and escapes the
                                            // text. Example: Garage is sent as "Garage", and a
                                            // quote inside the text becomes \".
                                            setParamString += JsonConvert.ToString(e.ValueWrite);
                                            setParamString += @"},";
                                            break;
                                        case "int":
                                            setParamString += @"{""key"":""";
                                            setParamString += e.Key;
                                            setParamString += @""",""value"":";
                                            // Integers are inserted as written, so ValueWrite must
                                            // already be a valid JSON number.
                                            setParamString += e.ValueWrite;
                                            setParamString += @"},";
                                            break;
                                        // The triple is written as "a / b / c" and each captured
                                        // group keeps its spaces. For example "16 / 10 / 6" is
                                        // sent as [16 ,  10 ,  6]; the third group may be empty.
                                        case "triple": // can be with or without the 3rd value!! setting WhitelistPolicyCurrent
                                            Match matchx = Regex.Match(e.ValueWrite, @"([\s\d]+?)/([\s\d]+?)/([\s\d]*)");
                                            if (!matchx.Success)
                                                {
                                                // One malformed triple aborts the whole batch before
                                                // anything is sent.
                                                return false;
                                                }
                                            setParamString += @"{""key"":""";
                                            setParamString += e.Key;
                                            setParamString += @""",""value"":[";
                                            setParamString += matchx.Groups[1].Value;
                                            setParamString += @", ";
                                            setParamString += matchx.Groups[2].Value;
                                            setParamString += @", ";
                                            setParamString += matchx.Groups[3].Value;
                                            setParamString += @"]},";
                                            break;
                                        default:
                                            break;
                                        }

                                    // The pause-button text follows a written current limit, but
                                    // only for positive values. A limit of 0 is shown by
                                    // ToggleOpCurrentPause instead.
                                    if (e.Key == "OperatorCurrentLimit_vehicleif" && int.Parse(e.ValueWrite) > 0)
                                        {
                                        // int.Parse on ValueWrite throws if the text is not a
                                        // number. The catch then returns false before anything is
                                        // sent.
                                        UpdateOpCurrentText(int.Parse(e.ValueWrite), 0);
                                        }

                                    if (e.Key == "OperatorCurrentLimit_vehicleif_2" && int.Parse(e.ValueWrite) > 0)
                                        {
                                        UpdateOpCurrentText(int.Parse(e.ValueWrite), 1);
                                        }

                                    atLeastOneChange = true;
                                    }
                                }
                            }

                        if (atLeastOneChange)
                            {
                            // This removes the trailing comma left after the last parameter
                            // object.
                            setParamString = setParamString.Substring(0, setParamString.Length - 1);
                            setParamString += @"]}";
                            StringContent strAllSettings = new StringContent(setParamString, Encoding.UTF8, "application/json");
                            // The success and reboot checks below are the same as in
                            // ChangeSettingAsync.
                            HttpResponseMessage httpReply = await client.PostAsync(uri_state, strAllSettings);
                            string ret = await httpReply.Content.ReadAsStringAsync();
                            if (httpReply.IsSuccessStatusCode)
                                {
                                Match matchn = Regex.Match(ret, @"""success""\s{0,}:\s{0,}true\s{0,}\}");
                                if (matchn.Success)
                                    {
                                    deviceStatusSrc = "/Images/led_grün.png";

                                    Match matcht = Regex.Match(ret, @"""reboot_required""\s{0,}:\s{0,}true\s{0,}\}");
                                    if (matcht.Success)
                                        {
                                        RebootRequired = true;
                                        }
                                    else
                                        {
                                        RebootRequired = false;
                                        }

                                    // This method does not clear the elements' ToWrite flags after
                                    // a successful write.
                                    return true;
                                    }
                                else
                                    {
                                    return false;
                                    }
                                }
                            else
                                {
                                return false;
                                }
                            }

                        // With no marked changes nothing is sent and the call still reports
                        // success.
                        return true;
                        }
                    catch
                        {
                        deviceStatusSrc = "/Images/led_grau.png";
                        return false;
                        }
                    }
                }

            return false;
            }

        /// <summary>
        /// Rebuilds CpSettings as a flat list from the last settings reply. Each shown subgroup
        /// adds a header element with Subgroup set and no Name, followed by its visible fields in
        /// reply order. With updateAll, every write value is reset from the device; without it,
        /// pending edits are carried over from the previous list by Uid.
        /// </summary>
        public void ParseSettingsFields(bool updateAll = false)
            {
            ObservableCollection<CPSettingsElement> newcps = new ObservableCollection<CPSettingsElement>();
            JsonSettingsRoot settings = CurCpSettingsRead;
            int group = 0;
            int subgroup = 0;
            int setting = 0;
            List<CPSettingsElement> cpsl;
            if (CpSettings != null)
                {
                // The copy of the old list is only used to look up carried-over state. The new
                // elements are all fresh instances.
                cpsl = CpSettings.ToList();
                }
            else
                {
                // Without earlier settings there are no user edits to keep, so every write value
                // is taken from the device.
                updateAll = true;
                cpsl = new List<CPSettingsElement>();
                }

            // settings must not be null, so UpdateSettingsAsync has to have stored a reply first.
            if (settings.groups != null && cpsl != null)
                {
                foreach (JsonSettingsGroup g in settings.groups)
                    {
                    // The group, subgroup and field counters start at 1, so setting number 0 in
                    // the Uid is left for subgroup headers.
                    group++;
                    subgroup = 0;
                    setting = 0;
                    CPSettingsElement cps = new CPSettingsElement()
                        {
                        Group = g.label,
                        showText = "Hidden",
                        showEnum = "Hidden",
                        showTextWrite = "Hidden",
                        showEnumWrite = "Hidden",
                        Writable = "Hidden",
                        ToWrite = false
                        };
                    if (g.key != null)
                        {
                        cps.Key = g.key;
                        }

                    cps.ColorChanged = Brushes.Black;
                    foreach (JsonSettingsSubGroup sg in g.sub_groups)
                        {
                        // The password subgroup is never listed, so it cannot be edited or
                        // exported here.
                        if (sg.key != "password")
                            {
                            subgroup++;
                            setting = 0;
                            CPSettingsElement cpsSg = new CPSettingsElement()
                                {
                                Subgroup = sg.label,
                                Group = cps.Group,
                                showText = "Hidden",
                                showEnum = "Hidden",
                                showEnumWrite = "Hidden",
                                showTextWrite = "Hidden",
                                Writable = "Hidden",
                                ColorChanged = Brushes.Black,
                                ToWrite = false,
                                IsExpanded = false
                                };
                            if (sg.key != null)
                                {
                                cpsSg.Key = sg.key;
                                }

                            // The Uid encodes position: group × 10000 + subgroup × 100 + setting.
                            // For example group 2, subgroup 3, setting 5 gives 20305, and a
                            // subgroup header has setting 0. It stays unique only while subgroups
                            // stay under 100 and settings per subgroup under 100, and it changes
                            // if the device reorders fields.
                            cpsSg.Uid = group * 10000 + subgroup * 100 + setting;

                            // Keeps the expanded state of subgroups across refreshes by matching
                            // the positional Uid.
                            int prevIdx = cpsl.FindIndex(v => v.Uid == cpsSg.Uid);
                            if (prevIdx != -1)
                                {
                                cpsSg.IsExpanded = cpsl[prevIdx].IsExpanded;
                                }

                            // The header is added before it is known whether any of its fields
                            // will be shown. It is removed again below if none is.
                            newcps.Add(cpsSg);
                            bool nonEmptySettingArea = false;


                            if (sg.fields != null)
                                {
                                foreach (JsonSettingsField f in sg.fields)
                                    {
                                    // Only int, string, password, enum and triple fields become
                                    // valid. Action fields and other types are never listed.
                                    bool valid = false;
                                    // The counter moves on for every field, shown or not, so a
                                    // field's Uid does not change when fields before it are
                                    // filtered out.
                                    setting++;
                                    CPSettingsElement cpsE = new CPSettingsElement()
                                        {
                                        Name = f.label,
                                        Group = cps.Group,
                                        Writable = "Hidden",
                                        ColorChanged = Brushes.Black,
                                        ToWrite = false
                                        };

                                    cpsE.Uid = group * 10000 + subgroup * 100 + setting;
                                    if (f.key != null)
                                        {
                                        cpsE.Key = f.key;
                                        }

                                    // Fields whose role contains "manufacturer" are left invalid
                                    // and so never shown. A null role counts as visible.
                                    if (f.role == null || f.role.Contains("manufacturer") == false)        // not to be shown
                                        {
                                        cpsE.Descr = f.description;
                                        cpsE.Type = f.type;
                                        cpsE.showText = "Hidden";
                                        cpsE.showEnum = "Hidden";
                                        cpsE.showEnumWrite = "Hidden";
                                        cpsE.showTextWrite = "Hidden";
                                        cpsE.ValueWrite = "";
                                        cpsE.ColorChanged = Brushes.Black;
                                        cpsE.ToWrite = false;
                                        cpsE.IsExpanded = false;

                                        if (f.type == "action")
                                            {
                                            // nothing to do here
                                            }
                                        else if (f.type == "int")
                                            {
                                            // ValueRead always shows the device value. ValueWrite
                                            // is what ChangeAllSettings would send.
                                            cpsE.ValueRead = f.value.ToString();
                                            if (updateAll == true)
                                                {
                                                cpsE.ValueWrite = f.value.ToString();
                                                }
                                            else
                                                {
                                                // Without updateAll, the pending edit, its colour
                                                // and its write flag are carried over by Uid, so a
                                                // refresh does not discard unsent changes.
                                                prevIdx = cpsl.FindIndex(s => s.Uid == cpsE.Uid);
                                                if (prevIdx >= 0)
                                                    {
                                                    cpsE.ValueWrite = cpsl[prevIdx].ValueWrite;
                                                    cpsE.ColorChanged = cpsl[prevIdx].ColorChanged;
                                                    cpsE.ToWrite = cpsl[prevIdx].ToWrite;
                                                    // Only int fields also carry over IsExpanded. The
                                                    // other types keep the false set above.
                                                    cpsE.IsExpanded = cpsl[prevIdx].IsExpanded;
                                                    }
                                                }

                                            cpsE.showText = "Visible";
                                            cpsE.showTextWrite = "Visible";
                                            valid = true;
                                            }
                                        else if (f.type == "string" || f.type == "password")
                                            {
                                            cpsE.ValueRead = f.value.ToString();
                                            if (updateAll == true)
                                                {
                                                cpsE.ValueWrite = f.value.ToString();
                                                }
                                            else
                                                {
                                                prevIdx = cpsl.FindIndex(s => s.Uid == cpsE.Uid);
                                                if (prevIdx >= 0)
                                                    {
                                                    cpsE.ValueWrite = cpsl[prevIdx].ValueWrite;
                                                    cpsE.ColorChanged = cpsl[prevIdx].ColorChanged;
                                                    cpsE.ToWrite = cpsl[prevIdx].ToWrite;
                                                    }
                                                }
                                            cpsE.showText = "Visible";
                                            cpsE.showTextWrite = "Visible";
                                            valid = true;
                                            }
                                        else if (f.type == "enum")
                                            {
                                            ObservableCollection<KeyValuePair<string, int>> options = new ObservableCollection<KeyValuePair<string, int>>();
                                            foreach (JsonSettingsOption o in f.options)
                                                {
                                                options.Add(new KeyValuePair<string, int>(o.label, o.value));
                                                }

                                            // ValueRead for enums is the option index as text,
                                            // which is what the selector binds to. A value
                                            // matching no option leaves it null.
                                            for (int op = 0; op < options.Count; op++)
                                                {
                                                if (f.value.ToString() != string.Empty)
                                                    {
                                                    // int.Parse throws on a value that is not numeric,
                                                    // which ends the whole parse. Example: the value 2
                                                    // with options valued 0, 1, 2 gives ValueRead "2",
                                                    // the index. The index equals the value only when
                                                    // the options are numbered from 0.
                                                    if (int.Parse(f.value.ToString()) == options[op].Value)
                                                        {
                                                        cpsE.ValueRead = op.ToString();
                                                        }
                                                    }
                                                }

                                            if (updateAll == true)
                                                {
                                                cpsE.ValueWrite = cpsE.ValueRead;
                                                }
                                            else
                                                {
                                                prevIdx = cpsl.FindIndex(s => s.Uid == cpsE.Uid);
                                                if (prevIdx >= 0)
                                                    {
                                                    cpsE.ValueWrite = cpsl[prevIdx].ValueWrite;
                                                    cpsE.ColorChanged = cpsl[prevIdx].ColorChanged;
                                                    cpsE.ToWrite = cpsl[prevIdx].ToWrite;
                                                    }
                                                }

                                            cpsE.showEnum = "Visible";
                                            cpsE.showEnumWrite = "Visible";
                                            valid = true;
                                            cpsE.Options = options;
                                            }
                                        else if (f.type == "triple")
                                            {
                                            // A triple needs a three-element array; fewer elements
                                            // throw and end the parse.
                                            JArray? jarr = f.value as JArray;
                                            // Example: [16, 10, 6] reads as "16 / 10 / 6", the
                                            // form that the triple pattern in ChangeAllSettings
                                            // splits again.
                                            cpsE.ValueRead = jarr?[0].ToString() + " / ";
                                            if (updateAll == true)
                                                {
                                                cpsE.ValueWrite = jarr?[0].ToString() + " / ";
                                                }

                                            cpsE.ValueRead += jarr?[1].ToString() + " / ";
                                            if (updateAll == true)
                                                {
                                                cpsE.ValueWrite += jarr?[1].ToString() + " / ";
                                                }

                                            cpsE.ValueRead += jarr?[2].ToString();
                                            if (updateAll == true)
                                                {
                                                cpsE.ValueWrite += jarr?[2].ToString();
                                                }
                                            else
                                                {
                                                prevIdx = cpsl.FindIndex(s => s.Uid == cpsE.Uid);
                                                if (prevIdx >= 0)
                                                    {
                                                    cpsE.ValueWrite = cpsl[prevIdx].ValueWrite;
                                                    cpsE.ColorChanged = cpsl[prevIdx].ColorChanged;
                                                    cpsE.ToWrite = cpsl[prevIdx].ToWrite;
                                                    }
                                                }

                                            valid = true;
                                            cpsE.showText = "Visible";
                                            cpsE.showTextWrite = "Visible";
                                            }

                                        // A null mode is treated as writable.
                                        if (f.mode == null || (f.mode != null && f.mode.Contains('w')))
                                            {
                                            // Writable only shows or hides the edit controls.
                                            // ChangeAllSettings sends marked elements whatever
                                            // this says, and ExportChangedSettings checks it only
                                            // with onlyWritable.
                                            cpsE.Writable = "Visible";
                                            }
                                        else
                                            {
                                            cpsE.Writable = "Hidden";
                                            cpsE.showEnumWrite = "Hidden";
                                            cpsE.showTextWrite = "Hidden";
                                            }
                                        }

                                    // Fields that stay invalid are left out, but their setting
                                    // numbers are already used, so the Uid numbering keeps its
                                    // gaps.
                                    if (valid)
                                        {
                                        nonEmptySettingArea = true;
                                        newcps.Add(cpsE);
                                        }
                                    }
                                }

                            // A subgroup header with no shown fields is removed again. It is
                            // always the last element added at this point.
                            if (nonEmptySettingArea == false)
                                {
                                newcps.Remove(newcps.Last());
                                }
                            }
                        }
                    }
                }

            // A new collection replaces the old one instead of changing it, so anything still
            // holding the old instance keeps seeing the old rows.
            CpSettings = newcps;
            }

        /// <summary>
        /// Stores each subgroup's expanded flag and expands them all, so that
        /// RestoreSettingsExpandedState can bring back the previous state. Calling it twice
        /// overwrites the stored state with "expanded".
        /// </summary>
        public void SaveAndExpandSettings()
            {
            try
                {
                if (CpSettings != null && CpSettings.Count > 0)
                    {
                    foreach (CPSettingsElement cp in CpSettings)
                        {
                        if (cp.Subgroup != "")
                            {
                            cp.IsExpandedSave = cp.IsExpanded;
                            cp.IsExpanded = true;
                            }
                        }
                    }
                }
            catch
                {
                }
            }

        /// <summary>
        /// Restores what SaveAndExpandSettings stored in IsExpandedSave, so it should follow a call
        /// to that method.
        /// </summary>
        public void RestoreSettingsExpandedState()
            {
            try
                {
                if (CpSettings != null && CpSettings.Count > 0)
                    {
                    foreach (CPSettingsElement cp in CpSettings)
                        {
                        if (cp.Subgroup != "")
                            {
                            cp.IsExpanded = cp.IsExpandedSave;
                            }
                        }
                    }
                }
            catch
                {
                }
            }
        /// <summary>
        /// Downloads the CSV export for one connector number and returns its text as received,
        /// whatever the HTTP status. Returns "" when the device is not active or on any exception.
        /// </summary>
        public async Task<string> GetChargeStatsAsync(int connector)
            {
            if (_deviceState == devState.active)
                {
                using (HttpClient client = new HttpClient())
                    {
                    client.DefaultRequestHeaders.Clear();
                    try
                        {
                        string uri_stats = "http://" + deviceAddr + "/export/csv?connector=" + connector.ToString();
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        HttpResponseMessage message = await client.GetAsync(uri_stats);
                        string? messageString = await message.Content.ReadAsStringAsync();
                        deviceStatusSrc = IconErrorOrOk();
                        // The icon is recomputed from the stored error entry, so a successful
                        // download does not change it by itself.
                        return messageString.ToString();
                        }
                    catch
                        {
                        deviceStatusSrc = "/Images/led_gelb.png";
                        }
                    }
                }

            return ""; // nothing read
            }

        /// <summary>
        /// Reads the local whitelist and returns its tags in reply order. The list is empty when
        /// the device is not active, on failure, or when the reply has no tags array.
        /// </summary>
        public async Task<List<string>> GetWhitelistAsync()
            {
            List<string> ret = new List<string>();
            if (_deviceState == devState.active)
                {
                using (HttpClient client = new HttpClient())
                    {
                    client.DefaultRequestHeaders.Clear();
                    try
                        {
                        string uri_whitelist = "http://" + deviceAddr + "/json/whitelist.json?type=local";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        HttpResponseMessage message = await client.GetAsync(uri_whitelist);
                        string? messageString = await message.Content.ReadAsStringAsync();
                        messageString = messageString.Replace("\"", "");
                        Match matchn = Regex.Match(messageString, @"tags:\[(.*)\]");
                        // Quotes are removed first, so the tag list is the text inside
                        // "tags:[...]", split on commas. Empty parts are skipped and the rest are
                        // trimmed.
                        List<string> list = matchn.Groups[1].Value.Split(",").ToList();
                        // Example: {"tags":["A1", "B2"]} becomes tags:[A1, B2] and yields A1 and
                        // B2. The pattern is greedy, so it runs to the last ] in the reply.
                        foreach (string s in list)
                            {
                            if (s != "")
                                {
                                ret.Add(s.Trim());
                                }
                            }

                        deviceStatusSrc = IconErrorOrOk();
                        return ret;
                        }
                    catch
                        {
                        deviceStatusSrc = "/Images/led_gelb.png";
                        }
                    }
                }

            return ret; // nothing read
            }

        /// <summary>
        /// Asks the device to clear the local whitelist. Returns true only when "success" appears
        /// in the reply with "true" somewhere after it. The icon turns led_gelb only on exceptions.
        /// </summary>
        public async Task<bool> ClearWhitelistAsync()
            {
            bool ret = false;
            if (_deviceState == devState.active)
                {
                using (HttpClient client = new HttpClient())
                    {
                    client.DefaultRequestHeaders.Clear();
                    try
                        {
                        string uri_state = "http://" + deviceAddr + "/json/whitelist.json";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        StringContent httpContent = new StringContent(@"{""type"":""local"",""command"":""clear"",""tags"":[]}", Encoding.UTF8, "application/json");
                        HttpResponseMessage message = await client.PostAsync(uri_state, httpContent);
                        string? messageString = await message.Content.ReadAsStringAsync();
                        Match matchn = Regex.Match(messageString, @"success.+?true.*");
                        if (matchn.Success)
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
        /// Adds the given tags to the local whitelist in POSTs of at most 100 tags each, trimming
        /// every tag. Returns true only when every chunk was confirmed, and also for an empty list.
        /// </summary>
        public async Task<bool> SetWhitelistAsync(List<string> whtl)
            {
            bool ret = true;
            if (_deviceState == devState.active)
                {
                using (HttpClient client = new HttpClient())
                    {
                    client.DefaultRequestHeaders.Clear();
                    try
                        {
                        string uri_state = "http://" + deviceAddr + "/json/whitelist.json";
                        client.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        
                        string strWhtl= @"{""type"":""local"",""command"":""add"",""tags"":[";
                        // An empty list sends nothing and leaves ret true.
                        string? last = whtl.LastOrDefault();
                        
                        int cnt = 0;
                        foreach (string s in whtl)
                            {
                            // Trimming happens before the blank check, so a tag of only spaces
                            // counts as blank and adds no text.
                            string tmp = s.Trim();
                            cnt++;
                            if (tmp != "")
                                {
                                strWhtl += @"""";
                                strWhtl += tmp;
                                strWhtl += @"""";
                                // Tags go out in chunks of 100 per POST. For example 250 tags are
                                // sent as 100, 100 and 50. Blank entries still count towards the
                                // 100, and no comma is written after the chunk's last tag.
                                if (s != last && cnt != 100)
                                    {
                                    strWhtl += ",";
                                    }
                                }

                                // A chunk is also sent at the list's last element. Comparison is
                                // by string value, so an earlier duplicate of the last tag also
                                // triggers a send there.
                                if (cnt == 100 || s == last)    // 100 items at max (Professional 5.2.46)
                                    {
                                    cnt = 0;
                                    // TrimEnd removes a comma left behind when the chunk's last
                                    // counted entry was blank. Example: "A", "B", "" builds
                                    // "A","B", and is sent as ["A","B"].
                                    strWhtl = strWhtl.TrimEnd(',') + @"]}" + '\n';
                                    StringContent httpContent = new StringContent(strWhtl, Encoding.UTF8, "application/json");
                                    // An exception in any chunk goes straight to the catch, so
                                    // later chunks are not sent and the result is false.
                                    HttpResponseMessage message = await client.PostAsync(uri_state, httpContent);
                                    string? messageString = await message.Content.ReadAsStringAsync();
                                    Match matchn = Regex.Match(messageString, @"success.+?true.*");
                                    if (!matchn.Success)
                                        {
                                        // One rejected chunk marks the whole result as failed, but
                                        // the remaining chunks are still sent.
                                        ret = false;
                                        }
                                    // Each chunk starts again from the bare prefix, and cnt was
                                    // reset above, so the next chunk counts from 0.
                                    strWhtl = @"{""type"":""local"",""command"":""add"",""tags"":[";
                                    }
                            }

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
        /// Chooses the log path from the firmware text: the 5.2 and 5.3 lines use the standard
        /// export and 5.12 uses port 8020. "5.12" contains neither "5.2" nor "5.3", so the test
        /// order does not decide between them. While deviceSwVersion holds progress text from an
        /// update, neither test matches and the result is empty.
        /// </summary>
        public async Task<Stream> GetLogsAsync()
            {
            MemoryStream? emptyContents = new MemoryStream();
            // The log export path depends on the firmware line. Versions matching neither pattern
            // get an empty stream.
            if ((deviceSwVersion.Contains("5.2")) || (deviceSwVersion.Contains("5.3")))
                {
                return await GetLogs522Async();
                }
            else if (deviceSwVersion.Contains("5.12"))
                {
                return await GetLogs512Async();
                }

            return emptyContents;
            }

        /// <summary>
        /// Downloads the log export for connector 1 and returns it as a stream positioned at 0. The
        /// stream is empty when the device is not active, on any exception, or when the reply is an
        /// HTML page.
        /// </summary>
        private async Task<Stream> GetLogs522Async()
            {
            using HttpClient client4logs = new HttpClient();
            MemoryStream? emptyContents = new MemoryStream();
            if (_deviceState == devState.active)
                {
                using (HttpClient client = new HttpClient())
                    {
                    client.DefaultRequestHeaders.Clear();
                    try
                        {
                        string uri_logs = "http://" + deviceAddr + "/export/logs?connector=1";
                        // The log export gets four minutes before the request counts as failed.
                        client4logs.Timeout = TimeSpan.FromMilliseconds(4 * 60 * 1000);
                        client4logs.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        HttpResponseMessage message = await client4logs.GetAsync(uri_logs);
                        Stream? msg = await message.Content.ReadAsStreamAsync();
                        string statusReadingText = new StreamReader(msg).ReadToEnd();
                        // An HTML page in the reply means the device returned a page, not logs, so
                        // an empty stream is returned in its place.
                        Match matchn = Regex.Match(statusReadingText, @"DOCTYPE");
                        if (matchn.Success)
                            {
                            msg = new MemoryStream(); // this is important to get a clean empty string!!
                            return msg;
                            }

                        // Reading the text above moved the stream to its end, so it is rewound
                        // before it goes to the caller.
                        msg.Position = 0;
                        return msg;
                        }
                    catch
                        {
                        deviceStatusSrc = "/Images/led_gelb.png";
                        return emptyContents;
                        }
                    }
                }

            return emptyContents;
            }

        /// <summary>
        /// Same as GetLogs522Async, but the export comes from port 8020 of the host, with an
        /// OPTIONS request first and the session header sent only with the GET.
        /// </summary>
        private async Task<Stream> GetLogs512Async()
            {
            using HttpClient client4logs = new HttpClient();
            MemoryStream? emptyContents = new MemoryStream();

            if (_deviceState == devState.active)
                {
                using (HttpClient client = new HttpClient())
                    {
                    client.DefaultRequestHeaders.Clear();
                    try
                        {
                        client4logs.Timeout = TimeSpan.FromMilliseconds(4 * 60 * 1000);
                        string uri_state = "http://" + deviceAddr.Split(':')[0] + ":8020/export/logs?id=LogDownloadButton_custom";
                        HttpRequestMessage wallBoxMsgState = new HttpRequestMessage(HttpMethod.Options, uri_state);

                        client4logs.DefaultRequestHeaders.Clear();
                        // An OPTIONS request has to come first on port 8020, otherwise the log
                        // request is blocked.
                        HttpResponseMessage message1 = await client4logs.SendAsync(wallBoxMsgState); // fist do the Options strike
                        // we have to do an OPTIONS method first otherwise the request comes from null and is blocked

                        client4logs.DefaultRequestHeaders.Add("Authorization", _sessionId);
                        HttpResponseMessage message2 = await client4logs.GetAsync(uri_state);
                        Stream? msg = await message2.Content.ReadAsStreamAsync();
                        string statusReadingText = new StreamReader(msg).ReadToEnd();
                        Match matchn = Regex.Match(statusReadingText, @"DOCTYPE");
                        if (matchn.Success)
                            {
                            msg = new MemoryStream(); // this is important to get a clean empty string!!
                            return msg;
                            }

                        msg.Position = 0;
                        return msg;
                        }
                    catch
                        {
                        deviceStatusSrc = "/Images/led_gelb.png";
                        return emptyContents;
                        }
                    }
                }

            return emptyContents;
            }

        /// <summary>
        /// A changed password drops the session, so the next LoginAsync does a full login.
        /// </summary>
        public void SetPwd(string s)
            {
            // Comparing the encrypted forms works because Crypto gives the same output for the
            // same text and secret. Unlike UpdatePwd, this leaves devShowPwdMasked unchanged.
            if (ProtectString(s) != _protPwd)
                {
                _protPwd = ProtectString(s);
                _sessionId = "";
                }
            }

        /// <summary>
        /// Returns "" when no password is stored or the stored form cannot be decrypted.
        /// </summary>
        public string GetPwd()
            {
            return UnprotectString(_protPwd);
            }

        /// <summary>
        /// Null and empty both give "", and so does a failed encryption, so "" always means no
        /// password.
        /// </summary>
        public static string ProtectString(string s)
            {
            if (string.IsNullOrEmpty(s) == false)
                {
                string? tmp = Crypto.EncryptStringAES(s, _secretKey);
                if (tmp != null)
                    {
                    return tmp;
                    }

                return "";
                }

            return "";
            }

        /// <summary>
        /// Returns "" for null or empty input and for text that does not decrypt with _secretKey,
        /// so callers cannot tell a missing password from a corrupt one.
        /// </summary>
        public static string UnprotectString(string b)
            {
            if (string.IsNullOrEmpty(b) == false)
                {
                string? tmp = Crypto.DecryptStringAES(b, _secretKey);
                if (tmp != null)
                    {
                    return tmp;
                    }
                }

            return "";
            }

        /// <summary>
        /// Blanks only entries flagged entryResetValue, and only their entryValue and tooltip.
        /// ClearEntryValues blanks the parsed value slots.
        /// </summary>
        public void ClearCPInfos()
            {
            if (ValritixInfos != null)
                {
                foreach (ValritixInfoEntry e in ValritixInfos)
                    {
                    if (e.entryResetValue == true)
                        {
                        e.entryValue = "";
                        e.entryTooltip = "";
                        }
                    }
                }
            }

        /// <summary>
        /// Decrypts into the display field. SwitchPwd2Hidden must follow to store any edit and to
        /// clear the plain text again.
        /// </summary>
        public void SwitchPwd2Visible()
            {
            devShowPwdValue = UnprotectString(_protPwd);
            }

        /// <summary>
        /// With no argument, the text shown in the visible field is stored as the password before
        /// that field is cleared.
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
        /// The session is reset only when the encrypted form differs. The mask length is taken from
        /// devShowPwdValue, not from pwd.
        /// </summary>
        public void UpdatePwd(string pwd)
            {
            // Example: changing "abc" to "abcd" while devShowPwdValue shows "abcd" sets the mask
            // to four asterisks and drops the session.
            if (ProtectString(pwd) != _protPwd)
                {
                _protPwd = ProtectString(pwd);
                _sessionId = "";
                devShowPwdMasked = new string('*', devShowPwdValue.Length);
                }
            }

        /// <summary>
        /// Any object that is not a NorraLia becomes null and compares unequal, even another
        /// INorraLia with the same article number.
        /// </summary>
        public override bool Equals(object obj)
            {
            return Equals(obj as NorraLia);
            }

        /// <summary>
        /// The hash comes from deviceArtNo only, matching Equals.
        /// </summary>
        public override int GetHashCode()
            {
            return HashCode.Combine(deviceArtNo);
            }

        /// <summary>
        /// Builds CpStatus as a flat list of rows from curStatus, the dashboard groups stored by
        /// GenerateStatus. A simple field becomes one row, a second-connector field is merged into
        /// the row before it, and a field holding a JSON table becomes one row per item. Each row
        /// takes its expanded state from the previous list by name.
        /// </summary>
        public ObservableCollection<CPStatusElement>? ParseStatusFields()
            {
            ObservableCollection<CPStatusElement> newcps = new ObservableCollection<CPStatusElement>();
            List<CPStatusElement> cpsl;
            if (CpStatus != null)
                {
                cpsl = CpStatus.ToList();   // used to determine if expanded state is wanted
                }
            else
                {
                cpsl = new List<CPStatusElement>();
                }

            if (curStatus != null)
                {
                foreach (Status g in curStatus)
                    {
                    // Only carries the group label into each row. It is not added to the list
                    // itself.
                    CPStatusElement curStat = new CPStatusElement()
                        {
                        Group = g.label
                        };

                    foreach (StatusEntry e in g.entries)
                        {
                        // A value that contains a "fields" key is itself a JSON table and is
                        // expanded into one row per item.
                        if (e.value.Contains(@"""fields"""))  // normal fields shown in a list
                            {
                            // The stored text is parsed back into a table. Its items become rows,
                            // and the number of declared fields is used only to detect the
                            // four-column form.
                            CPStatusRoot? stat = JsonConvert.DeserializeObject<CPStatusRoot>(e.value);
                            CPStatusElement curStatElem = new CPStatusElement();
                            if (stat != null && stat.items != null && stat.items.Count > 0)
                                {
                                // The first item decides the layout of the whole table: c1 set
                                // means the column form, otherwise the name and remoteAddress
                                // form.
                                CPStatusItem item = stat.items[0];
                                // Tables with c1 columns use four columns when four fields are
                                // declared. Otherwise column 3 is the description for single-point
                                // devices and the second connector's value for twin devices.
                                if (item.c1 != null)  // must be wallbox .52 with 3 colums (R1.2, T229, Nexus 4!)
                                    {
                                    foreach (CPStatusItem t in stat.items)
                                        {
                                        curStatElem.Name = t.c1;
                                        curStatElem.Value1 = StringAdjustment(t.c2);
                                        if (stat.fields?.Count == 4)
                                            {
                                            curStatElem.Value2 = StringAdjustment(t.c3);
                                            curStatElem.Descr = StringAdjustment(t.c4);
                                            }
                                        else if (_noOfChargingPoints == 1) // standard AC
                                            {
                                            curStatElem.Value2 = "";
                                            // A null c3 also passes this test and becomes ""
                                            // through StringAdjustment.
                                            if (t.c3 != string.Empty)
                                                {
                                                curStatElem.Descr = StringAdjustment(t.c3);
                                                }
                                            }
                                        else   // twincharge
                                            {
                                            if (t.c3 != string.Empty)
                                                {
                                                curStatElem.Value2 = StringAdjustment(t.c3);
                                                }

                                            curStatElem.Descr = "";
                                            }

                                        curStatElem.Group = curStat.Group;

                                        // The expanded state is carried over by row name, so rows
                                        // with the same name share it.
                                        int prevIdx = cpsl.FindIndex(v => v.Name == curStatElem.Name);
                                        curStatElem.IsExpanded = true;
                                        if (prevIdx != -1)
                                            {
                                            curStatElem.IsExpanded = cpsl[prevIdx].IsExpanded;
                                            }

                                        newcps.Add(curStatElem);
                                        // A new element is needed for each row because the
                                        // previous one is already in the list, and reusing it
                                        // would change that row.
                                        curStatElem = new CPStatusElement();
                                        }
                                    }
                                else // wallbox .53 with up to 3 columns but name, value
                                    {
                                    foreach (CPStatusItem t in stat.items)
                                        {
                                        curStatElem.Name = t.name;
                                        // This form shows only name and remoteAddress.
                                        curStatElem.Value1 = t.remoteAddress;
                                        curStatElem.Group = curStat.Group;
                                        int prevIdx = cpsl.FindIndex(v => v.Name == curStatElem.Name);
                                        curStatElem.IsExpanded = true;
                                        if (prevIdx != -1)
                                            {
                                            curStatElem.IsExpanded = cpsl[prevIdx].IsExpanded;
                                            }

                                        newcps.Add(curStatElem);
                                        curStatElem = new CPStatusElement();
                                        }
                                    }
                                }
                            }
                        else // standard wallbox with only 1 value - could also be twin charge
                            {
                            // A "(Connector 2)" row is merged as Value2 into the previous row when
                            // that row's name equals its prefix. Otherwise it is dropped. newcps
                            // must not be empty here.
                            Match matchn = Regex.Match(e.label, @"(.+?)\(Connector 2\)"); // this is the second connector of the twin charge
                            if (matchn.Success)
                                {
                                string mn1 = matchn.Groups[1].Value;
                                mn1 = mn1.Trim();
                                // Example: "Current (Connector 2)" is merged into the row named
                                // "Current" only when that row was the last one added. Otherwise
                                // its value is dropped.
                                if (newcps.Last().Name == mn1)  // mn1 contains the first part of the descriptor
                                    {
                                    newcps.Last().Value2 = StringAdjustment(e.value);
                                    }
                                }
                            else
                                {
                                CPStatusElement curStatElem = new CPStatusElement()
                                    {
                                    Name = e.label,
                                    Value1 = e.value,
                                    IsExpanded = true
                                    };
                                if (curStatElem.Descr != null)
                                    {
                                    curStatElem.Descr = StringAdjustment(curStatElem.Descr);
                                    }

                                // Value1 is cleaned like the table cells, so line breaks disappear
                                // and <br> becomes ", ".
                                curStatElem.Value1 = StringAdjustment(curStatElem.Value1);
                                if (curStatElem.Value2 != null)
                                    {
                                    curStatElem.Value2 = StringAdjustment(curStatElem.Value2);
                                    }

                                curStatElem.Group = curStat.Group;
                                int prevIdx = cpsl.FindIndex(v => v.Name == curStatElem.Name);
                                if (prevIdx != -1)
                                    {
                                    curStatElem.IsExpanded = cpsl[prevIdx].IsExpanded;
                                    }

                                newcps.Add(curStatElem);
                                }
                            }
                        }
                    }
                }
            // Both stored and returned, so callers can bind either the property or the result.
            CpStatus = newcps;
            return newcps;
            }

        /// <summary>
        /// Null becomes "". Line breaks are removed and &lt;br&gt; becomes ", " so multi-line
        /// messages fit one cell.
        /// </summary>
        private string StringAdjustment(string s)
            {
            if (s != null)
                {
                s = s.Replace("\n", "");
                s = s.Replace("\r", "");
                s = s.Replace("<br>", ", "); // needed for twincharge error messages
                return s;
                }

            return string.Empty;
            }

        /// <summary>
        /// A stored non-zero current is replaced only by another non-zero value. The default is
        /// used only while nothing has been stored and value is 0. Indexes at or above the
        /// charging-point count are ignored.
        /// </summary>
        public void SaveOpCurrent4PauseFunction(int i, int value, int def) // i = _chargePoint - 0 or 1
            {
            // Example: stored 16 with value 0 keeps 16; stored 16 with value 20 stores 20; stored
            // 0 with value 0 and def 10 stores 10.
            if (i < _noOfChargingPoints)
                {
                if (_opCurrent[i] != 0)     // there is a value stored - overwrite if != 0
                    {
                    if (value != 0)
                        {
                        _opCurrent[i] = value;
                        }
                    }
                else if (value != 0) // value may be 0 if charging button has never yet been clicked
                    {
                    _opCurrent[i] = value;
                    }
                else
                    {
                    _opCurrent[i] = def;        // use default from settings
                    }
                }

            // Made visible for any index on a twin device, even when i was out of range.
            if (_noOfChargingPoints == 2)
                {
                OpCurrentButton2Visible = Visibility.Visible;
                }
            }

        private void UpdateOpCurrentText(int val1, int i) // i = _chargePoint - 0 or 1
            {
            if (i < _noOfChargingPoints)
                {
                // Example: 16 gives "16 A", and a pause sets "0 A".
                OpCurrentButtonText[i] = "";
                OpCurrentButtonText[i] += val1.ToString();
                OpCurrentButtonText[i] += " A";
                }
            }

        /// <summary>
        /// Entry 7 is read as the current limit per charging point, after fresh settings are
        /// loaded. Non-zero means charging, so the limit is saved and set to 0; zero means paused,
        /// so the saved limit is written back. Returns true when paused, false when resumed or when
        /// the device did not accept the pause.
        /// </summary>
        public async Task<bool> ToggleOpCurrentPause(int i) // i = _chargePoint - 0 or 1
            {
            if (i < _noOfChargingPoints)
                {
                // The result of the settings read is not checked. If it fails, entry 7 still holds
                // the value from the previous read.
                await UpdateSettingsAsync();
                int val = 0;
                // ValritixInfos must hold at least eight entries. A null slot in entry 7 counts as
                // 0, which leads to resuming.
                if (ValritixInfos != null && ValritixInfos[7] != null && ValritixInfos[7]._entryValPart[i] != null)
                    {
                    // int.Parse throws when the entry text is not a number, for example when
                    // settings could not be read.
                    val = int.Parse(ValritixInfos[7]._entryValPart[i]);
                    }

                if (val != 0)
                    {
                    // pausing - save the OpCurrent
                    bool ret = false;
                    if (i == 0)
                        {
                        ret = await ChangeSettingAsync("OperatorCurrentLimit_vehicleif", "0"); // stop charging
                        }
                    else
                        {
                        ret = await ChangeSettingAsync("OperatorCurrentLimit_vehicleif_2", "0"); // stop charging
                        }

                    // The saved current is updated only after the device accepted the 0 limit, so
                    // a failed pause keeps the earlier value.
                    if (ret)
                        {
                        _opCurrent[i] = val;
                        UpdateOpCurrentText(0, i);
                        }

                    return ret;
                    }
                else
                    {
                    // continue charging - use stored OpCurrent
                    bool ret = false;
                    if (i == 0)
                        {
                        // Example: paused with 16 stored, resuming sends "16". If nothing was ever
                        // stored, the slot is 0 and "0" is sent, so the point stays paused.
                        ret = await ChangeSettingAsync("OperatorCurrentLimit_vehicleif", _opCurrent[0].ToString()); // start charging
                        }
                    else
                        {
                        ret = await ChangeSettingAsync("OperatorCurrentLimit_vehicleif_2", _opCurrent[1].ToString()); // start charging
                        }

                    if (ret)
                        {
                        UpdateOpCurrentText(_opCurrent[i], i);
                        }

                    // A resume returns false whether or not the device accepted it, so the result
                    // says only whether a pause took effect.
                    return false;
                    }
                }

            return false;
            }

        /// <summary>
        /// By default only settings marked for writing are exported; exportAll exports every
        /// element that has a key and a write value, and onlyWritable limits the export to writable
        /// ones.
        /// </summary>
        public List<SettingsValue> ExportChangedSettings(bool exportAll = false, bool onlyWritable = false)
            {
            List<SettingsValue> settingsToExport = new List<SettingsValue>();
            if (CpSettings != null)
                {
                List<CPSettingsElement> cps = CpSettings.ToList();
                foreach (CPSettingsElement cp in cps)
                    {
                    // Examples: with default arguments only marked elements are exported.
                    // exportAll together with onlyWritable exports every writable element that has
                    // a key and a write value, and exportAll alone also includes read-only ones.
                    if (cp.Writable == "Visible" || onlyWritable == false)
                        {
                        if (cp.ToWrite == true || exportAll == true)
                            {
                            if (cp.Key != null && cp.ValueWrite != null)
                                {
                                SettingsValue sv = new SettingsValue()
                                    {
                                    _key = cp.Key,
                                    _writeValue = cp.ValueWrite
                                    };
                                // Only key and write value are exported, so an enum setting goes
                                // out as its option index, not as the device value.
                                settingsToExport.Add(sv);
                                }
                            }
                        }
                    }
                }

            return settingsToExport;
            }
        }
    }

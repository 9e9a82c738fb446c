/*
 * Declares the data shapes and the contract for working with a networked device. Two plain classes
 * hold setting changes as key/value pairs, plus the article number and firmware version they
 * belong to. Enums name the entry source, the device state, the tooltip mode and the stages of the
 * reboot check after a firmware update. The interface lists the properties and async operations an
 * implementing class must supply for login, status, settings, whitelist, logs, charge stats and
 * firmware update.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;

namespace Valritix
{
    /// <summary>
    /// One setting change: the key and the value to write for it; ExportChangedSettings returns a
    /// list of these.
    /// </summary>
    public class SettingsValue
    {
        public string _key;
        public string _writeValue;
    }

    /// <summary>
    /// Holds a list of changed values together with the article number and firmware version of the
    /// device they were taken from.
    /// </summary>
    public class settingsFile
    {
        public string _devArtNo;
        public string _devFwVer;
        public List<SettingsValue> _listChangedValues;
    }

    public enum entrySource { dashboard, settings, settingsOrDashboard };
    /// <summary>
    /// Separates the two failure cases, timeout and wrong password, from the normal active and idle
    /// states; GetDeviceState returns one of these.
    /// </summary>
    public enum devState
    { 
        active,
        idle,
        errorTimeout,
        errorWrongPwd
    };
    public enum entryTooltipMode { description, value };

    /// <summary>
    /// Member names describe an idle stage, a ping stage and two login stages of the reboot check;
    /// the current stage is held in FwCheckForRebootState.
    /// </summary>
    public enum fwUpdRebootState
    {
        fwUpdRebootCheckIdle, 
        fwUpdRebootCheckPing, 
        fwUpdRebootCheckLoginStart, 
        fwUpdRebootCheckLogin
    };

    public interface INorraLia
    {
        public List<ValritixInfoEntry> ValritixInfos { get; set; }
        public string[] ValritixInfosStd { get; set; }

        public string devHidePwd { get; set; }
        public string deviceAddrShow { get; set; }
        public string deviceAddr { get; set; }
        public string deviceArtNo { get; set; }
        public string deviceArtNoFullName { get; set; }
        public string deviceImgSrc { get; set; }
        public string deviceName { get; set; }
        public string deviceStatusSrc { get; set; }
        public string deviceSwVersion { get; set; }
        public string devShowPwd { get; set; }
        public string devShowPwdMasked { get; set; }
        public string devShowPwdValue { get; set; }

        public List<Status> curStatus { get; set; }
        public JsonSettingsRoot CurCpSettingsRead { get; set; }
        public ObservableCollection<CPSettingsElement> CpSettings { get; set; }

        public bool RebootRequired { get; set; }

        public bool ShowOnlyChangedSettings { get; set; }

        public bool FwUpdateOngoing { get; set; }

        public fwUpdRebootState FwCheckForRebootState { get; set; }

        public string FwUpdateStatus { get; set; }
        public bool FwUpdateFinished { get; set; }
        public Visibility OpCurrentButton2Visible { get; set; }
        public string webViewCurrentUrl { get; set; }

        /// <summary>
        /// The busy flag is exposed as separate get, set and release calls rather than a property,
        /// and the interface itself enforces no pairing between set and release.
        /// </summary>
        public bool GetBusyFlag();
        public void SetBusyFlag();
        public void ReleaseBusyFlag();

        public Task<bool> ClearWhitelistAsync();
        public Task<List<string>> GetWhitelistAsync();
        public Task<bool> SetWhitelistAsync(List<string> whtl);
        public Task<bool> ChangeSettingAsync(string key, string value);
        public Task<bool> ChangeAllSettings();

        public void ParseSettingsFields(bool updateAll = false);
        public string CheckRefresh();
        public void ClearCPInfos();
        public void ClearEntryValues();

        /// <summary>
        /// Redeclares Equals and GetHashCode so implementations supply their own equality; by .NET
        /// rules, two objects that are Equals must return the same hash code.
        /// </summary>
        public bool Equals(INorraLia obj);
        public bool Equals(object obj);
        public int GetHashCode();

        public Task<Stream> GetLogsAsync();
        public Task<string> GetChargeStatsAsync(int connector);
        public Task<bool> UpdateFwVersionAsync();
        public Task<bool> UpdateSettingsAsync();
        public Task<bool> UpdateStatusAsync();
        /// <summary>
        /// Defaults are empty strings and a zero timeout, and the interface leaves their meaning to
        /// the implementing class.
        /// </summary>
        public Task<bool> LoginAsync(string addr = "", string user = "", string pwd = "", int timeout = 0);
        public Task<bool> RebootAsync(bool onlyIfRequired);
        public void SetLoginInfo(string addr, string user, string pwd);
        public void UpdateColumnTooltips();

        public string GetSessionId();
        public int GetNoOfChargepoints();
        public devState GetDeviceState();

        public Task<bool> FwUpdateAsync(byte[] fileContent, string fileName);
        public Task<bool> FwUpdateCheckAsync();

        public void SwitchPwd2Hidden(string pwd = "");
        public void SwitchPwd2Visible();
        public void UpdatePwd(string pwd);
        public void SetPwd(string s);
        public string GetPwd();
        public ObservableCollection<CPStatusElement> ParseStatusFields();

        public Task<bool> ToggleOpCurrentPause(int i);

        public void SaveAndExpandSettings();
        public void RestoreSettingsExpandedState();

        /// <summary>
        /// Both filters default to false when callers omit them.
        /// </summary>
        public List<SettingsValue> ExportChangedSettings(bool exportAll = false, bool onlyWritable = false);
        public void SetResourceDictionary(ResourceDictionary res);
    }

}

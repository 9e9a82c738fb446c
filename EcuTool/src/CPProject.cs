/*
 * Keeps a set of charge points together with a shared list of column templates, runs device
 * operations against them and writes the whole set to a file. The constructor stores two WPF
 * controls for status and log output and builds the templates. GenerateNewDevice gives each
 * discovered device its own copy of those templates, and AddDeviceIfNew merges it into the
 * observable collection. The per-device operations share one pattern: check and set the device's
 * busy flag, log in, act only when the device reports the active state, log the outcome with a
 * localized resource string, then clear the flag. The "All" methods start these operations
 * concurrently and await them together, while Save and Load pass the object through JSON,
 * compression and optional AES encryption.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using System.Windows.Controls;
using Valritix;

namespace EcuTool
{
    /// <summary>
    /// Save relies on Json.NET, which by default writes public fields and skips private ones. The
    /// two UI references therefore never reach the file. An instance returned by Load has null UI
    /// references until SetDebugRef is called, and Log or SearchDevicesAsync would throw before
    /// then.
    /// </summary>
    public class CPProject
    {
        /// <summary>
        /// Flag, if there are unsaved changes
        /// </summary>
        public bool _unsavedChanges;

        /// <summary>
        /// Container for the charge point data
        /// </summary>
        public ObservableCollection<NorraLia> _chargepoints = new();

        /// <summary>
        /// Full path of the project file
        /// </summary>
        public string _prjPath = "";

        /// <summary>
        /// The password of this project
        /// </summary>
        public SecureString _prjPwd;

        /// <summary>
        /// Container for the charge point infos
        /// </summary>
        public List<ValritixInfoEntry> _chargepointInfos = new();

        /// <summary>
        /// Version of this project class
        /// </summary>
        public int _prjVersion = 2;

        /// <summary>
        /// Handler for network communication
        /// </summary>
        public Network _networkHandler = new();

        /// <summary>
        /// Reference to the main window for status info
        /// </summary>
        private TextBlock _windowStatus;

        /// <summary>
        /// Reference to the debug window
        /// </summary>
        private TextBox _windowDebug;

        /// <summary>
        /// Initializes project class
        /// </summary>
        /// <param name="curStatus">Reference to the ui window</param>
        /// <param name="curLog">Reference to debug log</param>
        public CPProject(ref TextBlock curStatus, ref TextBox curLog)
        {
            // The fields hold the caller's control objects themselves. Log writes into curLog, and
            // SearchDevicesAsync writes into curStatus.
            _windowStatus = curStatus;
            _windowDebug = curLog;

            // InitializeCPInfos reads Application.Current.Resources, so a project can only be
            // constructed once the WPF application and its string resources exist.
            InitializeCPInfos();
        }

        /// <summary>
        /// Sets the new ui references after a migration or loading of a project
        /// </summary>
        /// <param name="curStatus"></param>
        /// <param name="curLog"></param>
        public void SetDebugRef(ref TextBlock curStatus, ref TextBox curLog)
        {
            // Only the two UI targets are replaced. Charge points, templates, path and password
            // stay as they are.
            _windowStatus = curStatus;
            _windowDebug = curLog;
        }

        /// <summary>
        /// Prints log messages to the window
        /// </summary>
        /// <param name="message">The message to be logged</param>
        private void Log(string message)
        {
            // A null message is dropped without output, while an empty string still produces a
            // line with a timestamp. Each line starts with local 24-hour time, for example
            // "14:05:09 - " followed by the message and a newline.
            if (message != null)
            {
                _windowDebug.Text += DateTime.Now.ToString("HH:mm:ss") + " - " + message + "\n";
                // Moving the caret to the end and scrolling keep the newest line in view. Because
                // this is a WPF control, it must be touched from the thread that owns it.
                _windowDebug.CaretIndex = _windowDebug.Text.Length;
                _windowDebug.ScrollToEnd();
            }
        }

        /// <summary>
        /// Returns charge point info as a list
        /// </summary>
        /// <returns>The charge point infos</returns>
        public List<ValritixInfoEntry> GetChargepointInfos()
        {
            // Returns the live list, not a copy. Changes made by a caller affect the templates
            // that GenerateNewDevice copies and that Migrate matches by position.
            return _chargepointInfos;
        }

        /// <summary>
        /// Returns the charge point as an observable collection
        /// </summary>
        /// <returns>The charge points</returns>
        public ObservableCollection<NorraLia> GetChargepoints()
        {
            // Returns the live collection. Adding or removing through it raises change
            // notifications but does not set _unsavedChanges. Only ClearChargepoints,
            // AddDeviceIfNew, RemoveCp and UpdateCpPwd set that flag.
            return _chargepoints;
        }

        /// <summary>
        /// Returns the no of charge points as integer
        /// </summary>
        /// <returns>The no of charge points</returns>
        public int GetChargepointCnt()
        {
            return _chargepoints.Count;
        }

        /// <summary>
        /// Initializes the charge point columns in the main window with defaults
        /// </summary>
        public void InitializeCPInfos()
        {
            // Clearing first lets the method be rerun without duplicating entries. The order of
            // the six Add calls below defines the template order, and Migrate uses that order to
            // pair old entries with templates by index.
            _chargepointInfos.Clear();

            // Both variables are reused for every template. Each object is stored in a list before
            // the variable is pointed at a new instance, so earlier entries are not overwritten.
            ValritixInfoEntry chargepoint;
            ValritixInfoSrc chargepointInfoSrc;

            // Each template carries a two-slot _entryValPart, which RefreshAsync joins into
            // entryValue. This article-number template sets _entryMaxNo to 1 and _shownInDatagrid
            // to false, and sets no _entryMinWidth, so that property keeps its default.
            chargepoint = new()
            {
                entryName = System.Windows.Application.Current.Resources["CPPRJ_INFO_ARTNO"].ToString(),
                entryTooltip = System.Windows.Application.Current.Resources["CPPRJ_INFO_TOOLTIP_ARTNO"].ToString(),
                _resxName = "CPPRJ_INFO_ARTNO",
                _resxTooltip = "CPPRJ_INFO_TOOLTIP_ARTNO",
                entryResetValue = false,
                _entryMaxNo = 1,
                _shownInDatagrid = false,
                _entryValPart = new string[] { "", "" }
            };
            // Each template gets a list of source descriptors. Here there are two: one with swVer
            // "5.12" and one with swVer "*", added in that order. Both read the same tag in the
            // first slot, leave the second tag slot empty and use no regular expressions.
            chargepointInfoSrc = new ValritixInfoSrc()
            {
                swVer = "5.12",
                entryTag = new string[] { "SerialNumberROManufacturer_custom", "" },
                entryRegEx = new string[] { "", "" },
                entryRegExLimiter = new string[] { "", "" },
                entryRegExTt = "",
                entrySrc = entrySource.settingsOrDashboard
            };
            // A new list for each template keeps the descriptor lists of different templates
            // separate.
            chargepoint.entryFwVerSrc = new List<ValritixInfoSrc>();
            chargepoint.entryFwVerSrc.Add(chargepointInfoSrc);
            chargepointInfoSrc = new ValritixInfoSrc()
            {
                swVer = "*",
                entryTag = new string[] { "SerialNumberROManufacturer_custom", "" },
                entryRegEx = new string[] { "", "" },
                entryRegExLimiter = new string[] { "", "" },
                entryRegExTt = "",
                entrySrc = entrySource.settingsOrDashboard
            };
            chargepoint.entryFwVerSrc.Add(chargepointInfoSrc);
            _chargepointInfos.Add(chargepoint);

            // Connection-state template with two value slots and a minimum column width of 130.
            // Index 0 of each descriptor array feeds the first slot and index 1 feeds the second.
            chargepoint = new()
            {
                entryName = System.Windows.Application.Current.Resources["CPPRJ_INFO_CONNSTATE"].ToString(),
                entryTooltip = System.Windows.Application.Current.Resources["CPPRJ_INFO_TOOLTIP_CONNSTATE"].ToString(),
                _resxName = "CPPRJ_INFO_CONNSTATE",
                _resxTooltip = "CPPRJ_INFO_TOOLTIP_CONNSTATE",
                entryResetValue = false,
                _entryMinWidth = 130,
                _entryMaxNo = 2,
                _shownInDatagrid = true,
                _entryValPart = new string[] { "", "" }
            };
            // Both slots of the "5.12" descriptor read the same tag. They are told apart by their
            // patterns, which differ only in c2 versus c3. The limiter "(.+?),.*" captures the
            // text before the first comma, so "A, B" yields "A".
            chargepointInfoSrc = new ValritixInfoSrc()
            {
                swVer = "5.12",
                entryTag = new string[] { "SystemStatus_custom", "SystemStatus_custom" },   //Changed from Type2StateConnecor1_vehicleif as this contains csPlug for both ports wich is easier to parse
                entryRegEx = new string[] { "Type2StateConnector1_vehicleif.+?c2\\\":\\s\\\"(.+?)\".*", "Type2StateConnector1_vehicleif.+?c3\\\":\\s\\\"(.+?)\".*" },
                entryRegExLimiter = new string[] { "(.+?),.*", "(.+?),.*" },
                entryRegExTt = "",
                entrySrc = entrySource.dashboard
            };
            chargepoint.entryFwVerSrc = new List<ValritixInfoSrc>();
            chargepoint.entryFwVerSrc.Add(chargepointInfoSrc);
            // The "*" descriptor reads a separate tag for each slot, with the second tag carrying
            // a _2 suffix. Its regular expressions are empty, and it uses the same comma limiter
            // as the "5.12" descriptor.
            chargepointInfoSrc = new ValritixInfoSrc()
            {
                swVer = "*",
                entryTag = new string[] { "Type2StateConnector1_vehicleif", "Type2StateConnector1_vehicleif_2" }, //Old firmware: csPlug connected not available. Old values for Enum have to be used.
                entryRegEx = new string[] { "", "" },
                entryRegExLimiter = new string[] { "(.+?),.*", "(.+?),.*" },
                entryRegExTt = "",
                entrySrc = entrySource.dashboard
            };
            chargepoint.entryFwVerSrc.Add(chargepointInfoSrc);
            _chargepointInfos.Add(chargepoint);

            // Error template with two slots and the widest minimum column of the set, 170.
            chargepoint = new()
            {
                entryName = System.Windows.Application.Current.Resources["CPPRJ_INFO_ERRORS"].ToString(),
                entryTooltip = System.Windows.Application.Current.Resources["CPPRJ_INFO_TOOLTIP_ERRORS"].ToString(),
                _resxName = "CPPRJ_INFO_ERRORS",
                _resxTooltip = "CPPRJ_INFO_TOOLTIP_ERRORS",
                entryResetValue = false,
                _entryMaxNo = 2,
                _shownInDatagrid = true,
                _entryValPart = new string[] { "", "" },
                _entryMinWidth = 170
            };
            // The limiter "(.{0,50}).*" captures at most the first 50 characters. A 70-character
            // error text is cut to its first 50.
            chargepointInfoSrc = new ValritixInfoSrc()
            {
                swVer = "5.12",
                entryTag = new string[] { "SystemStatus_custom", "SystemStatus_custom" },   //Changed from ErrorList_custom as switched to recent value in dashboard
                entryRegEx = new string[] { "ErrorsList_custom.+?c2.+?:\\s\\\"(.+?)\".*", "ErrorsList_custom.+?c3.+?:\\s\\\"(.+?)\".*" },
                entryRegExLimiter = new string[] { "(.{0,50}).*", "(.{0,50}).*" },
                entryRegExTt = "",
                entrySrc = entrySource.dashboard
            };
            chargepoint.entryFwVerSrc = new List<ValritixInfoSrc>();
            chargepoint.entryFwVerSrc.Add(chargepointInfoSrc);
            // The "*" descriptor reads one tag per slot, and its pattern "(.*)" captures the whole
            // value before the 50-character limiter applies.
            chargepointInfoSrc = new ValritixInfoSrc()
            {
                swVer = "*",
                entryTag = new string[] { "ErrorsList_custom", "ErrorsList_custom_2" },
                entryRegEx = new string[] { "(.*)", "(.*)" },
                entryRegExLimiter = new string[] { "(.{0,50}).*", "(.{0,50}).*" },
                entryRegExTt = "",
                entrySrc = entrySource.dashboard
            };
            chargepoint.entryFwVerSrc.Add(chargepointInfoSrc);
            _chargepointInfos.Add(chargepoint);

            // Power template with two slots and a minimum width of 120.
            chargepoint = new()
            {
                entryName = System.Windows.Application.Current.Resources["CPPRJ_INFO_POWER"].ToString(),
                entryTooltip = System.Windows.Application.Current.Resources["CPPRJ_INFO_TOOLTIP_POWER"].ToString(),
                _resxName = "CPPRJ_INFO_POWER",
                _resxTooltip = "CPPRJ_INFO_TOOLTIP_POWER",
                entryResetValue = false,
                _entryMinWidth = 120,
                _entryMaxNo = 2,
                _shownInDatagrid = true,
                _entryValPart = new string[] { "", "" }
            };
            // The pattern captures the text after "Total: " up to the next quote. The limiter
            // "(.+?\[W\]).*" then keeps everything up to and including the first "[W]", so "11000
            // [W] x" becomes "11000 [W]".
            chargepointInfoSrc = new ValritixInfoSrc()
            {
                swVer = "5.12",
                entryTag = new string[] { "FirstMeterTable_meter", "FirstMeterTable_meter" },
                entryRegEx = new string[] { "PowerInWatt_meter.+?c2\\\":\\s\\\"Total: (.+?)\".*", "PowerInWatt_meter.+?c3\\\":\\s\\\"Total: (.+?)\".*" },
                entryRegExLimiter = new string[] { "(.+?\\[W\\]).*", "(.+?\\[W\\]).*" },
                entryRegExTt = "",
                entrySrc = entrySource.dashboard
            };
            chargepoint.entryFwVerSrc = new List<ValritixInfoSrc>();
            chargepoint.entryFwVerSrc.Add(chargepointInfoSrc);
            // Differs from the "5.12" power descriptor only in that any characters may appear
            // between c2 or c3 and the colon (".+?:"). The "5.12" pattern requires an escaped
            // quote directly before the colon instead.
            chargepointInfoSrc = new ValritixInfoSrc()
            {
                swVer = "*",
                entryTag = new string[] { "FirstMeterTable_meter", "FirstMeterTable_meter" },
                entryRegEx = new string[] { "PowerInWatt_meter.+?c2.+?:\\s\\\"Total: (.+?)\".*", "PowerInWatt_meter.+?c3.+?:\\s\\\"Total: (.+?)\".*" },
                entryRegExLimiter = new string[] { "(.+?\\[W\\]).*", "(.+?\\[W\\]).*" },
                entryRegExTt = "",
                entrySrc = entrySource.dashboard
            };
            chargepoint.entryFwVerSrc.Add(chargepointInfoSrc);
            _chargepointInfos.Add(chargepoint);

            // Current template with two slots and a minimum width of 140.
            chargepoint = new()
            {
                entryName = System.Windows.Application.Current.Resources["CPPRJ_INFO_CURRENT"].ToString(),
                entryTooltip = System.Windows.Application.Current.Resources["CPPRJ_INFO_TOOLTIP_CURRENT"].ToString(),
                _resxName = "CPPRJ_INFO_CURRENT",
                _resxTooltip = "CPPRJ_INFO_TOOLTIP_CURRENT",
                entryResetValue = false,
                _entryMinWidth = 140,
                _entryMaxNo = 2,
                _shownInDatagrid = true,
                _entryValPart = new string[] { "", "" }
            };
            // Both limiter strings are empty here, unlike the power template.
            chargepointInfoSrc = new ValritixInfoSrc()
            {
                swVer = "5.12",
                entryTag = new string[] { "FirstMeterTable_meter", "FirstMeterTable_meter" },   //Changed from dashboard as per difference metering correction
                entryRegEx = new string[] { "OcppMeterCurrent_meter.+?c2\\\":\\s\\\"(.+?)\".*", "OcppMeterCurrent_meter.+?c3\\\":\\s\\\"(.+?)\".*" },
                entryRegExLimiter = new string[] { "", "" },
                entryRegExTt = "",
                entrySrc = entrySource.dashboard
            };
            chargepoint.entryFwVerSrc = new List<ValritixInfoSrc>();
            chargepoint.entryFwVerSrc.Add(chargepointInfoSrc);
            // The "*" descriptor reads one tag per slot and leaves every pattern empty.
            chargepointInfoSrc = new ValritixInfoSrc()
            {
                swVer = "*",    //Old firmware
                entryTag = new string[] { "OcppMeterCurrent_meter", "OcppMeterCurrent_meter_2" },
                entryRegEx = new string[] { "", "" },
                entryRegExLimiter = new string[] { "", "" },
                entryRegExTt = "",
                entrySrc = entrySource.dashboard
            };
            chargepoint.entryFwVerSrc.Add(chargepointInfoSrc);
            _chargepointInfos.Add(chargepoint);

            // Signaled-current template with two slots and a minimum width of 140.
            chargepoint = new()
            {
                entryName = System.Windows.Application.Current.Resources["CPPRJ_INFO_SIGNCURRENT"].ToString(),
                entryTooltip = System.Windows.Application.Current.Resources["CPPRJ_INFO_TOOLTIP_SIGNCURRENT"].ToString(),
                _resxName = "CPPRJ_INFO_SIGNCURRENT",
                _resxTooltip = "CPPRJ_INFO_TOOLTIP_SIGNCURRENT",
                entryResetValue = false,
                _entryMaxNo = 2,
                _entryMinWidth = 140,
                _shownInDatagrid = true,
                _entryValPart = new string[] { "", "" }
            };
            // Both slots read the same tag in the "5.12" descriptor, with patterns that differ in
            // c2 versus c3 and have no limiter.
            chargepointInfoSrc = new ValritixInfoSrc()
            {
                swVer = "5.12",
                entryTag = new string[] { "SystemStatus_custom", "SystemStatus_custom" },   //Changed from SignauledCurrentLimit_vehicleif as we need connection status of point
                entryRegEx = new string[] { "SignaledCurrentLimit_vehicleif.+?c2\\\":\\s\\\"(.+?)\".*", "SignaledCurrentLimit_vehicleif.+?c3\\\":\\s\\\"(.+?)\".*" },
                entryRegExLimiter = new string[] { "", "" },
                entryRegExTt = "",
                entrySrc = entrySource.dashboard
            };
            chargepoint.entryFwVerSrc = new List<ValritixInfoSrc>();
            chargepoint.entryFwVerSrc.Add(chargepointInfoSrc);
            // The "*" descriptor reads one tag per slot, with the second tag suffixed _2, and has
            // empty patterns and limiters.
            chargepointInfoSrc = new ValritixInfoSrc()
            {
                swVer = "*",    //Old firmware. Connectivity was not checked in prior versions!
                entryTag = new string[] { "SignaledCurrentLimit_vehicleif", "SignaledCurrentLimit_vehicleif_2" },
                entryRegEx = new string[] { "", "" },
                entryRegExLimiter = new string[] { "", "" },
                entryRegExTt = "",
                entrySrc = entrySource.dashboard
            };
            chargepoint.entryFwVerSrc.Add(chargepointInfoSrc);
            // At this point the list holds six templates, in the order article number, connection
            // state, errors, power, current and signaled current.
            _chargepointInfos.Add(chargepoint);
        }

        /// <summary>
        /// Updates the charge point names and shown infos according to changed language
        /// </summary>
        /// <param name="cols">List of datagrid colums</param>
        public void UpdateColumnHeaders(DataGridColumn[] cols)
        {
            //Updating the column information
            foreach (ValritixInfoEntry s in _chargepointInfos)
            {
                // Names and tooltips are looked up again by their stored resource keys, so
                // _resxName and _resxTooltip must be filled in. Migrate fills them for older
                // projects. A key with no matching resource returns null from the indexer, and
                // ToString then throws.
                s.entryName = System.Windows.Application.Current.Resources[s._resxName].ToString();
                s.entryTooltip = System.Windows.Application.Current.Resources[s._resxTooltip].ToString();
                // A negative _colIdx marks a template that has no grid column. Non-negative values
                // index cols directly, so cols must have at least _colIdx + 1 elements.
                if (s._colIdx >= 0)
                {
                    cols[s._colIdx].Header = s.entryName;
                }
            }

            //Updating the column tooltips of the charge points
            foreach (NorraLia s in _chargepoints)
            {
                // Device entries are separate objects copied in GenerateNewDevice, so the name
                // changes made above do not reach them. Each charge point therefore updates its
                // own tooltips here.
                s.UpdateColumnTooltips();
            }
        }

        /// <summary>
        /// Updates all entries in the datagrid
        /// </summary>
        public async Task RefreshAllAsync()
        {
            // RefreshAsync runs synchronously up to its first await and sets _refreshBusy before
            // reaching it. Each started refresh has therefore already flagged its device when the
            // loop moves on.
            List<Task> tasks = new();
            foreach (NorraLia d in _chargepoints)
            {
                // This check only decides whether to log the busy message, and RefreshAsync
                // repeats it. If the same instance appears twice in the collection, it is
                // refreshed once and reported busy the second time.
                if (!d._refreshBusy)
                {
                    tasks.Add(RefreshAsync(d));
                }
                else
                {
                    Log(System.Windows.Application.Current.Resources["CPPRJ_UPDATE_BUSY1"].ToString() + " " + d.deviceName + " " + System.Windows.Application.Current.Resources["CPPRJ_UPDATE_BUSY2"].ToString());
                }
            }
            // WhenAll waits for every started refresh. If one of them throws, the await rethrows
            // after all have finished and the completion message below is not logged.
            await Task.WhenAll(tasks);
            // Logged even when some devices were skipped as busy or failed to log in.
            Log(System.Windows.Application.Current.Resources["CPPRJ_UPDATE_COMPLETE"].ToString());
        }

        /// <summary>
        /// Refreshes a charge point asyncroniously
        /// </summary>
        /// <param name="dev">The charge point</param>
        public async Task RefreshAsync(NorraLia dev)
        {
            // _refreshBusy serves as a per-device lock shared by every device operation in this
            // class. A second operation on a device while one is pending is refused with a log
            // message, not queued.
            if (!dev._refreshBusy)
            {
                dev._refreshBusy = true;
                // The login outcome is read from _deviceState afterward, not from a return value.
                await dev.LoginAsync("", "", "");
                // Only an active device is queried. Any other state falls through to the error
                // branch below.
                if(dev._deviceState == NorraLia.devState.active)
                {
                    // Order of steps: clear the entry values, read the firmware version, clear the
                    // info list, read status, then read settings.
                    dev.ClearEntryValues();
                    await dev.GetFwVersionAsync();
                    dev.ClearCPInfos();
                    // Settings are fetched only when GetStatusAsync reports true, so a failed
                    // status read leaves them unread.
                    if (await dev.GetStatusAsync())
                    {
                        await dev.GetSettingsAsync();
                    }
                    if(dev.ValritixInfos != null)
                    {
                        foreach (ValritixInfoEntry t in dev.ValritixInfos)
                        {
                            // Joins the two slots into the shown value. Slots "A" and "B" give "A
                            // / B". If the second slot is null or empty, the value is "A" alone.
                            t.entryValue = t._entryValPart[0];
                            if (t._entryValPart[1] != null && t._entryValPart[1] != "")
                            {
                                t.entryValue += " / ";
                                t.entryValue += t._entryValPart[1];
                            }
                        }
                    }
                    Log(System.Windows.Application.Current.Resources["CPPRJ_UPDATE_INFO1"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                    // CheckRefresh returns extra text to log, and an empty string means there is
                    // nothing to report.
                    string tmp = dev.CheckRefresh();
                    if (tmp != "")
                    {
                        Log(tmp);
                    }
                }
                else
                {
                    // Only a timeout and a wrong password have messages. Any other non-active
                    // state ends without a log line.
                    switch (dev._deviceState)
                    {
                        case NorraLia.devState.errorTimeout:
                            Log(System.Windows.Application.Current.Resources["CPPRJ_UPDATE_ERR1"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                            break;
                        case NorraLia.devState.errorWrongPwd:
                            Log(System.Windows.Application.Current.Resources["CPPRJ_UPDATE_ERR2"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                            break;
                        default:
                            break;
                    }
                }
                // The flag is cleared after both branches so the device accepts its next
                // operation.
                dev._refreshBusy = false;
            }
            else
            {
                // This busy message carries no device name, unlike the one logged by
                // RefreshAllAsync.
                Log(System.Windows.Application.Current.Resources["CPPRJ_UPDATE_ERR3"].ToString());
            }
        }

        /// <summary>
        /// Exports the charging stats of a Wallbox to a list of strings
        /// </summary>
        /// <param name="dev">The charge point</param>
        /// <returns>List of strings or null</returns>
        public async Task<List<string>> ExportChargingStatsAsync(NorraLia dev)
        {
            string stats = string.Empty;
            List<string> retVal = new();
            if (!dev._refreshBusy)
            {
                dev._refreshBusy = true;
                // The header row is added before login. A device that fails to log in therefore
                // yields a header-only list, while a busy device yields an empty list.
                retVal.Add("Session Number;Start Date;Start Time;Duration;Energy [Wh];RFID-Tag");
                await dev.LoginAsync("", "", "");
                if(dev._deviceState == NorraLia.devState.active)
                {
                    // Charge point numbers passed to GetChargeStatsAsync are 1-based. With
                    // _noOfChargingPoints 2, the calls use 1 and 2, and their text results are
                    // joined into one string.
                    for (int t = 0; t < dev._noOfChargingPoints; t++)
                    {
                        stats += await dev.GetChargeStatsAsync(t + 1);
                    }
                    // Splitting on all three line-ending forms with RemoveEmptyEntries drops blank
                    // lines.
                    string[] statsArr = stats.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string t in statsArr)
                    {
                        // Every line containing "Session Number" is dropped, removing the header
                        // each point returns and keeping only the single header added above. For
                        // two points that each return a header and three rows, the result is one
                        // header plus six rows.
                        if (!t.Contains("Session Number"))
                        {
                            retVal.Add(t);
                        }
                    }
                    Log(System.Windows.Application.Current.Resources["CPPRJ_EXPORT_STAT_INFO"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                }
                else
                {
                    switch (dev._deviceState)
                    {
                        case NorraLia.devState.errorTimeout:
                            Log(System.Windows.Application.Current.Resources["CPPRJ_EXPORT_STAT_ERR1"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                            break;
                        case NorraLia.devState.errorWrongPwd:
                            Log(System.Windows.Application.Current.Resources["CPPRJ_EXPORT_STAT_ERR2"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                            break;
                        default:
                            break;
                    }
                }
                dev._refreshBusy = false;
            }
            else
            {
                Log(System.Windows.Application.Current.Resources["CPPRJ_EXPORT_STAT_ERR3"].ToString());
            }
            // The result is never null. It is empty when the device is busy and header-only when
            // login fails.
            return retVal;
        }

        /// <summary>
        /// Exports the whitelist of a Wallbox
        /// </summary>
        /// <param name="dev">The charge point</param>
        /// <returns>List of strings</returns>
        public async Task<List<string>> ExportWhitelistAsync(NorraLia dev)
        {
            // Stays empty when the device is busy or not active.
            List<string> retVal = new();
            if (!dev._refreshBusy)
            {
                dev._refreshBusy = true;
                await dev.LoginAsync("", "", "");
                if(dev._deviceState == NorraLia.devState.active)
                {
                    // Replaced by the list the device returns, so the empty list created above is
                    // discarded on success.
                    retVal = await dev.GetWhitelistAsync();
                    Log(System.Windows.Application.Current.Resources["CPPRJ_EXPORT_WHTL_INFO"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                }
                else
                {
                    switch (dev._deviceState)
                    {
                        case NorraLia.devState.errorTimeout:
                            Log(System.Windows.Application.Current.Resources["CPPRJ_EXPORT_WHTL_ERR1"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                            break;
                        case NorraLia.devState.errorWrongPwd:
                            Log(System.Windows.Application.Current.Resources["CPPRJ_EXPORT_WHTL_ERR2"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                            break;
                        default:
                            break;
                    }
                }
                dev._refreshBusy = false;
            }
            else
            {
                Log(System.Windows.Application.Current.Resources["CPPRJ_EXPORT_WHTL_ERR3"].ToString());
            }
            return retVal;
        }

        /// <summary>
        /// Imports a whitelist from csv data to a Wallbox
        /// </summary>
        /// <param name="dev">The charge point</param>
        /// <param name="whtl">The list as comma seperated values</param>
        /// <returns>True if imported successfully</returns>
        public async Task<bool> ImportWhitelistAsync(NorraLia dev, List<string> whtl, bool clearOldEntries)
        {
            // Stays false for a busy device or a failed login.
            bool retVal = false;
            if (!dev._refreshBusy)
            {
                dev._refreshBusy = true;
                await dev.LoginAsync("", "", "");
                if(dev._deviceState == NorraLia.devState.active)
                {
                    // With clearOldEntries set, the upload only happens if clearing succeeded.
                    // Without it, the upload proceeds directly. The final result is true only if
                    // every step that ran returned true.
                    if (clearOldEntries)
                    {
                        retVal = await dev.ClearWhitelistAsync();
                    }
                    else
                    {
                        retVal = true;
                    }
                    if (retVal)
                    {
                        retVal = await dev.SetWhitelistAsync(whtl);
                    }
                    // One message covers both a failed clear and a failed upload.
                    if (!retVal)
                    {
                        Log(System.Windows.Application.Current.Resources["CPPRJ_IMPORT_WHTL_ERR4"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                    }
                    else
                    {
                        Log(System.Windows.Application.Current.Resources["CPPRJ_IMPORT_WHTL_INFO"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                    }
                }
                else
                {
                    // Login failures here log the export-whitelist messages.
                    switch (dev._deviceState)
                    {
                        case NorraLia.devState.errorTimeout:
                            Log(System.Windows.Application.Current.Resources["CPPRJ_EXPORT_WHTL_ERR1"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                            break;
                        case NorraLia.devState.errorWrongPwd:
                            Log(System.Windows.Application.Current.Resources["CPPRJ_EXPORT_WHTL_ERR2"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                            break;
                        default:
                            break;
                    }
                }
                dev._refreshBusy = false;
            }
            else
            {
                Log(System.Windows.Application.Current.Resources["CPPRJ_EXPORT_WHTL_ERR3"].ToString());
            }
            return retVal;
        }

        /// <summary>
        /// Imports a whitelist to all charge points
        /// </summary>
        /// <param name="whtl">The whitelist as comma seperated strings</param>
        /// <returns>Task</returns>
        public async Task ImportWhitelist4AllAsync(List<string> whtl, bool clearOldEntries)
        {
            // Same fan-out as RefreshAllAsync. Every import receives the same whtl instance and
            // they run concurrently, so the list must not change until the returned task
            // completes.
            List<Task> tasks = new();
            Log(System.Windows.Application.Current.Resources["CPPRJ_IMPORT_WHTL4ALL_STARTED"].ToString());
            foreach (NorraLia d in _chargepoints)
            {
                // This check only selects the busy message, and ImportWhitelistAsync repeats it.
                if (!d._refreshBusy)
                {
                    tasks.Add(ImportWhitelistAsync(d, whtl, clearOldEntries));
                }
                else
                {
                    Log(System.Windows.Application.Current.Resources["CPPRJ_UPDATE_BUSY1"].ToString() + " " + d.deviceName + " " + System.Windows.Application.Current.Resources["CPPRJ_UPDATE_BUSY2"].ToString());
                }
            }
            // The per-device result values are not collected. Success or failure appears only in
            // the log.
            await Task.WhenAll(tasks);
            Log(System.Windows.Application.Current.Resources["CPPRJ_IMPORT_WHITL4ALL_COMPLETE"].ToString());
        }

        /// <summary>
        /// Export the charging stats of a Wallbox and analyzes the output
        /// </summary>
        /// <param name="dev">The charge point</param>
        /// <returns>List of strings, even for special characters from web layout</returns>
        public async Task<List<string>> ExportChargingStatsAndAnalyzeAsync(NorraLia dev)
        {
            // Busy or failing devices return an empty or header-only list here, so they contribute
            // no data rows.
            List<string> data = await ExportChargingStatsAsync(dev);
            List<string> output = new();
            foreach (string s in data)
            {
                // Removes the header row that ExportChargingStatsAsync adds.
                if (!s.Contains("Session Number"))
                {
                    // Adds two leading fields. For name Garage, article number A1 and row "1;x",
                    // the line becomes Garage;"A1";1;x, matching the two extra columns of the
                    // combined header.
                    string tmp = dev.deviceName + ';' + '"' + dev.deviceArtNo + '"' + ';' + s;
                    output.Add(tmp);
                }
            }
            return output;
        }

        /// <summary>
        /// Exports all charging stats of a Wallbox
        /// </summary>
        /// <returns>List of list of strings, even for special characters from web layout</returns>
        public async Task<List<string>> ExportAllChargingStatsAsync()
        {
            List<string> retVal = new();
            if (_chargepoints.Count > 0)
            {
                // The combined header has the per-device header's six columns plus two leading
                // ones for the prefix added in ExportChargingStatsAndAnalyzeAsync.
                retVal.Add("Charge point name;Serial No;Session Number;Start Date;Start Time;Duration;Energy [Wh];RFID-Tag");
                List<Task<List<string>>> taskList = new();
                // All exports start at once. Each device is protected only by its own busy flag.
                foreach (NorraLia d in _chargepoints)
                {
                    taskList.Add(ExportChargingStatsAndAnalyzeAsync(d));
                }

                // The WhenAny loop appends each device's rows as soon as its task completes.
                // Device blocks therefore appear in completion order, not collection order, while
                // rows within a block keep their order.
                while (taskList.Any())
                {
                    var finishedTask = await Task.WhenAny(taskList);
                    // Result does not block because the task has already finished. If that task
                    // faulted, Result throws an AggregateException and the whole export ends.
                    retVal.AddRange(finishedTask.Result);
                    taskList.Remove(finishedTask);
                }
            }
            else
            {
                // An empty project returns an empty list without a header.
                Log(System.Windows.Application.Current.Resources["CPPRJ_EXPORT_NOCP"].ToString());
            }
            return retVal;
        }

        /// <summary>
        /// Exports the log of the Wallbox as a stream
        /// </summary>
        /// <param name="dev">The charge point</param>
        /// <returns>Stream, empty stream on error</returns>
        public async Task<Stream> ExportLogsAsync(NorraLia dev)
        {
            // Stream.Null is returned when the device is busy or fails to log in. On success the
            // caller gets the stream from GetLogsAsync.
            Stream logs = Stream.Null;
            if (!dev._refreshBusy)
            {
                dev._refreshBusy = true;
                await dev.LoginAsync("", "", "");
                if(dev._deviceState == NorraLia.devState.active)
                {
                    // The success message is logged right after the stream is obtained, before any
                    // caller reads it.
                    logs = await dev.GetLogsAsync();
                    Log(System.Windows.Application.Current.Resources["CPPRJ_EXPORTLOG_INFO1"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr + " " + System.Windows.Application.Current.Resources["CPPRJ_EXPORTLOG_INFO2"].ToString());
                }
                else
                {
                    switch (dev._deviceState)
                    {
                        case NorraLia.devState.errorTimeout:
                            Log(System.Windows.Application.Current.Resources["CPPRJ_EXPORTLOG_ERR1"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                            break;
                        case NorraLia.devState.errorWrongPwd:
                            Log(System.Windows.Application.Current.Resources["CPPRJ_EXPORTLOG_ERR2"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                            break;
                        default:
                            break;
                    }
                }
                dev._refreshBusy = false;
            }
            else
            {
                Log(System.Windows.Application.Current.Resources["CPPRJ_EXPORTLOG_ERR3"].ToString());
            }
            return logs;
        }

        /// <summary>
        /// Conducts a reboot on the Wallbox
        /// </summary>
        /// <param name="dev">The charge point</param>
        public async Task RebootAsync(NorraLia dev)
        {
            // Same busy, login and state pattern as the other device operations.
            if (!dev._refreshBusy)
            {
                dev._refreshBusy = true;
                await dev.LoginAsync("", "", "");
                if(dev._deviceState == NorraLia.devState.active)
                {
                    // The boolean result of the device call chooses between the success and
                    // failure messages. This method reports nothing back to its caller.
                    if (await dev.RebootAsync(false))
                    {
                        Log(System.Windows.Application.Current.Resources["CPPRJ_REBOOT_INFO"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                    }
                    else
                    {
                        Log(System.Windows.Application.Current.Resources["CPPRJ_REBOOT_ERR1"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                    }
                }
                else
                {
                    switch (dev._deviceState)
                    {
                        case NorraLia.devState.errorTimeout:
                            Log(System.Windows.Application.Current.Resources["CPPRJ_REBOOT_ERR2"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                            break;
                        case NorraLia.devState.errorWrongPwd:
                            Log(System.Windows.Application.Current.Resources["CPPRJ_REBOOT_ERR3"].ToString() + " " + dev.deviceName + " - " + dev.deviceAddr);
                            break;
                        default:
                            break;
                    }
                }
                dev._refreshBusy = false;
            }
            else
            {
                // As in the other operations, the busy message names no device.
                Log(System.Windows.Application.Current.Resources["CPPRJ_REBOOT_ERR4"].ToString());
            }
        }

        /// <summary>
        /// Clears all chargepoints
        /// </summary>
        public void ClearChargepoints()
        {
            // Path and password are forgotten together with the devices, so the next save needs
            // both supplied again. The templates are left unchanged, and the project is marked
            // unsaved even if it was already empty.
            _chargepoints.Clear();
            _prjPath = "";
            _prjPwd = new SecureString();
            _unsavedChanges = true;
        }

        /// <summary>
        /// Generates a new device with default values
        /// </summary>
        /// <param name="device">The device as network data</param>
        /// <returns>The new device or null on error</returns>
        public NorraLia? GenerateNewDevice(NetworkDeviceFound device)
        {
            // Built from the discovery result's address and article number. A device whose
            // deviceArtNoFullName comes back empty is treated as unknown, and null is returned for
            // SearchDevicesAsync to log.
            NorraLia retVal = new(device._devAddr, "operator", "", device._devArtNo);
            if (retVal.deviceArtNoFullName != "")
            {
                // Creates new entry objects with their scalar values copied. entryFwVerSrc is
                // assigned by reference, so all devices and the templates share the same
                // descriptor lists and descriptor objects.
                List<ValritixInfoEntry> chargepointInfo = new(_chargepointInfos.Select(s => new ValritixInfoEntry
                {
                    entryResetValue = s.entryResetValue,
                    entryFwVerSrc = s.entryFwVerSrc,
                    entryName = s.entryName,
                    entryTooltip = s.entryTooltip,
                    entryValue = s.entryValue,
                    _entryValPart = s._entryValPart,
                    _entryMaxNo = s._entryMaxNo,
                    _shownInDatagrid = s._shownInDatagrid,
                    _entryMinWidth = s._entryMinWidth,
                    _resxName = s._resxName,
                    _resxTooltip = s._resxTooltip,
                    _colIdx = s._colIdx
                }));
                // The copy above also assigned _entryValPart by reference, which would have every
                // device write into the template's array. Replacing it gives each entry two empty
                // slots of its own.
                foreach (ValritixInfoEntry t in chargepointInfo)
                {
                    t._entryValPart = new string[] { "", "" };
                }
                // The device now holds entries in template order, which Migrate depends on later.
                retVal.ValritixInfos = chargepointInfo;
                return retVal;
            }
            return null;
        }

        /// <summary>
        /// Adds a device to the list if it does not yet exist
        /// </summary>
        /// <param name="device">The device to add, checking for existing devices is via serial number</param>
        /// <returns>True on adding device</returns>
        public bool AddDeviceIfNew(NorraLia device, bool automaticAddressUpdate)
        {
            // Contains relies on NorraLia's equality. The freshly generated device is never the
            // stored instance, so the duplicate branch depends entirely on that equality.
            if (!_chargepoints.Contains(device))
            {
                // Only this branch adds the device, marks the project unsaved and returns true.
                Log(device.deviceAddr + " " + System.Windows.Application.Current.Resources["CPPRJ_SEARCH_ADDED"].ToString());
                _chargepoints.Add(device);
                _unsavedChanges = true;
                return true;
            }
            else
            {
                // For a duplicate, the incoming object is discarded. With automaticAddressUpdate
                // set, the stored device takes the new address when the two differ.
                if (automaticAddressUpdate)
                {
                    // IndexOf uses the same equality as Contains, so it finds the stored
                    // counterpart.
                    if (_chargepoints[_chargepoints.IndexOf(device)].deviceAddr == device.deviceAddr)
                    {
                        Log(device.deviceAddr + " " + System.Windows.Application.Current.Resources["CPPRJ_SEARCH_DOUBLE"].ToString());
                    }
                    else
                    {
                        Log(device.deviceAddr + " " + System.Windows.Application.Current.Resources["CPPRJ_SEARCH_DOUBLE"].ToString() + " " + System.Windows.Application.Current.Resources["CPPRJ_SEARCH_UPDATEIP"].ToString());
                        // Only deviceAddr is copied. The stored device keeps its own entries and
                        // other values.
                        _chargepoints[_chargepoints.IndexOf(device)].deviceAddr = device.deviceAddr;
                    }
                }
                else
                {
                    Log(device.deviceAddr + " " + System.Windows.Application.Current.Resources["CPPRJ_SEARCH_DOUBLE"].ToString());
                }
            }
            // Both duplicate paths return false, including the one that updates the address.
            return false;
        }

        /// <summary>
        /// Searches for new charge points in the network interface and adds them to project
        /// </summary>
        /// <param name="selectedInterface">Selected network interface</param>
        /// <returns>No of new chargepoints found</returns>
        public async Task<int> SearchDevicesAsync(string selectedInterface, bool automaticAddressUpdate)
        {
            // The status text is written before the search is awaited, which requires
            // _windowStatus to be set.
            _windowStatus.Text = System.Windows.Application.Current.Resources["CPPRJ_SEARCH_START"].ToString();
            Log(System.Windows.Application.Current.Resources["CPPRJ_SEARCH_INFO"].ToString() + " " + selectedInterface);
            // Each interface is searched through the shared network handler, and the found list is
            // walked below.
            List<NetworkDeviceFound>? foundNetworkDevices = await _networkHandler.SearchForDevicesAsync(selectedInterface);
            Log(System.Windows.Application.Current.Resources["CPPRJ_SEARCH_END"].ToString());
            int foundNewCp = 0;
            foreach (NetworkDeviceFound t in foundNetworkDevices)
            {
                // Devices with an unknown article number yield null and are logged with their
                // address instead of being added.
                NorraLia tmp = GenerateNewDevice(t);
                if (tmp != null)
                {
                    if (AddDeviceIfNew(tmp, automaticAddressUpdate))
                    {
                        // Only newly added devices are counted. Duplicates and address updates are
                        // not.
                        foundNewCp++;
                    }
                }
                else
                {
                    Log(System.Windows.Application.Current.Resources["CPPRJ_SEARCH_UNKNOWN"].ToString() + " " + t._devAddr);
                }
            }
            return foundNewCp;
        }

        /// <summary>
        /// Searches for device in all interfaces
        /// </summary>
        /// <param name="networkInterfaces">The network interfaces</param>
        /// <returns>No of new chargepoints found</returns>
        public async Task<int> SearchAllDevicesAsync(List<NetworkDevice> networkInterfaces, bool automaticAddressUpdate)
        {
            // Interfaces are searched one after another, not concurrently, and the counts are
            // summed.
            int foundNewCp = 0;
            foreach (NetworkDevice i in networkInterfaces)
            {
                // A device found on two interfaces counts once, because the second find is treated
                // as a duplicate by AddDeviceIfNew.
                foundNewCp += await SearchDevicesAsync(i.intAddr, automaticAddressUpdate);
            }
            return foundNewCp;
        }

        /// <summary>
        /// Removes a device from the list
        /// </summary>
        /// <param name="cp">The charge point</param>
        public void RemoveCp(NorraLia cp)
        {
            // Remove uses the same equality as Contains. The project is marked unsaved even when
            // nothing was removed.
            _chargepoints.Remove(cp);
            _unsavedChanges = true;
        }

        /// <summary>
        /// Migrates an older project to a new version
        /// </summary>
        /// <param name="m">The old project</param>
        public void Migrate(CPProject m)
        {
            // Only the old project's version number matters here. This instance keeps its own
            // _prjVersion, which Migrate does not overwrite, so a later Save writes the current
            // version.
            int oldPrjVersion = m._prjVersion;
            // Takes over the old project's collection instance itself, so both projects now share
            // one collection.
            _chargepoints = m._chargepoints;

            foreach (NorraLia tmpCP in _chargepoints)
            {
                if(tmpCP.ValritixInfos != null)
                {
                    foreach (ValritixInfoEntry tmpInfo in tmpCP.ValritixInfos)
                    {
                        // Clears displayed values so readings stored in the file are not shown
                        // until the next refresh.
                        tmpInfo.entryValue = "";
                    }
                }
            }

            //Here goes the migration code
            if (oldPrjVersion != _prjVersion)
            {
                // The key migration below runs only when the version numbers differ.
                foreach (NorraLia t in _chargepoints)
                {
                    if (t.ValritixInfos != null)
                    {
                        // cp tracks position, so device entry k is paired with template k. This
                        // assumes device entries are in template order, and a device with more
                        // entries than there are templates makes the indexer throw
                        // ArgumentOutOfRangeException.
                        int cp = 0;
                        foreach (ValritixInfoEntry tmpInfo in t.ValritixInfos)
                        {
                            ValritixInfoEntry tmp = _chargepointInfos[cp];
                            if (tmp != null)
                            {
                                //Migration for new resx names for infos
                                if (tmpInfo._resxName == null)
                                {
                                    // Only missing keys are filled, and existing ones are kept. A
                                    // device entry at position 3 with a null _resxName receives
                                    // "CPPRJ_INFO_POWER".
                                    tmpInfo._resxName = tmp._resxName;
                                }
                                if (tmpInfo._resxTooltip == null)
                                {
                                    tmpInfo._resxTooltip = tmp._resxTooltip;
                                }
                            }
                            cp++;
                        }
                    }
                }
            }
            //End migration code

            _prjPwd = m._prjPwd;
            // Password and path are copied last. UI references, the network handler and the
            // templates stay as this instance had them.
            _prjPath = m._prjPath;
        }

        /// <summary>
        /// Sets the project secure password for saving
        /// </summary>
        /// <param name="value">The password</param>
        public void SetPrjPwd(SecureString value)
        {
            // Stores the given SecureString instance and does not mark the project unsaved.
            _prjPwd = value;
        }

        /// <summary>
        /// Sets the project path for saving
        /// </summary>
        /// <param name="value">The path</param>
        public void SetSavePath(string value)
        {
            // Only stored. Save takes its path as a parameter, so callers pass this value
            // themselves.
            _prjPath = value;
        }

        /// <summary>
        /// Gets the project secure password
        /// </summary>
        /// <returns>The password</returns>
        public SecureString GetPrjPwd()
        {
            return _prjPwd;
        }

        /// <summary>
        /// Gets the savepath
        /// </summary>
        /// <returns>The path</returns>
        public string GetSavePath()
        {
            return _prjPath;
        }

        /// <summary>
        /// Gets the unsaved changes flag
        /// </summary>
        /// <returns>True if there are unsaved changes</returns>
        public bool GetUnsavedChanges()
        {
            return _unsavedChanges;
        }

        /// <summary>
        /// Updates a charge point password and flags unsaved changes
        /// </summary>
        /// <param name="dev">The charge point to update</param>
        /// <param name="s">The charge points new password</param>
        public void UpdateCpPwd(NorraLia dev, string s)
        {
            dev.UpdatePwd(s);
            // The mask has one asterisk per character, so "abc" is shown as "***".
            dev.devShowPwdMasked = new string('*', s.Length);

            // Marks the project unsaved so the changed password is written on the next Save.
            _unsavedChanges = true;
        }

        /// <summary>
        /// Saves project to file
        /// </summary>
        /// <param name="filePath">File path and name</param>
        /// <param name="usePwd">Flag if password sould be used</param>
        /// <param name="secPwd">The password</param>
        public void Save(string filePath, bool usePwd, SecureString secPwd)
        {
            // The writer is created before the try block. It overwrites an existing file, and if
            // creation fails there is nothing to close.
            TextWriter w = new StreamWriter(filePath);
            try
            {
                // Json.NET writes this object's public fields, including the charge points and
                // templates, and skips the private UI references. The _unsavedChanges value
                // written is the one held before the flag is reset below.
                string data = JsonConvert.SerializeObject(this);
                // Compression comes before encryption, and Load reverses the order by decrypting
                // first and then decompressing.
                data = StringCompressor.Compress(data);

                // Load decides whether to decrypt from the file name ending in "eprj", not from
                // anything inside the file. Callers must therefore pair usePwd with that
                // extension.
                if (usePwd)
                {
                    // NetworkCredential converts the SecureString into a plain string for the AES
                    // call.
                    string pwd = new NetworkCredential("", secPwd).Password;
                    data = Crypto.EncryptStringAES(data, pwd);
                }

                w.Write(data);
                // The flag is cleared only after the write returns. An exception leaves it set,
                // and the finally block still closes the writer.
                _unsavedChanges = false;
            }
            finally
            {
                w.Close();
            }
        }

        /// <summary>
        /// Loads project from file
        /// </summary>
        /// <param name="filePath">File path and name</param>
        /// <param name="secPwd">The password</param>
        /// <returns>The loaded project or null on error</returns>
        public CPProject? Load(string filePath, SecureString secPwd)
        {
            // Although this is an instance method, it neither reads nor changes this instance. It
            // returns a separate object.
            TextReader d = new StreamReader(filePath);
            try
            {
                string data = d.ReadToEnd();

                // A name ending in "eprj" marks an encrypted file. Any other file goes straight to
                // decompression.
                if (filePath.EndsWith("eprj"))
                {
                    if (secPwd != null)
                    {
                        string pwd = new NetworkCredential("", secPwd).Password;
                        data = Crypto.DecryptStringAES(data, pwd);

                        // A null decryption result ends the load with null.
                        if (data == null)
                        {
                            return null;
                        }
                    }
                    else
                    {
                        // An encrypted file without a password returns null without trying to
                        // decrypt.
                        return null;
                    }
                }

                // Decompression runs for both plain and decrypted data, matching the
                // compress-then-encrypt order in Save.
                data = StringCompressor.Decompress(data);
                if (data != null)
                {
                    // The deserialized project has no UI references, so callers must give it
                    // controls before it logs.
                    CPProject? retVal = JsonConvert.DeserializeObject<CPProject>(data);
                    if (retVal != null)
                    {
                        return retVal;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                // The early null returns sit inside the try block, so the reader is closed on
                // every path.
                d.Close();
            }
        }
    }
}

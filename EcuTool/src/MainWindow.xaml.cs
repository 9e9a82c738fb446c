/*
 * Runs the main WPF window that shows the devices held by a CPProject in a DataGrid and drives
 * search, refresh, reboot, edit, delete, whitelist, statistics and log actions on them through
 * that project. The constructor swaps in the English string dictionary, adds columns for the
 * project's info entries, gives grid positions 3 to 7 item-bound tooltips, binds the grid to the
 * device list and starts a 30-second timer. Context-menu handlers resolve their target device from
 * the clicked image, from the row stored by Image_MouseDown or from the first selected cell. Most
 * actions end with RefreshGrid, and most user text is looked up by key in the application
 * resources.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Win32;
using Valritix;

namespace EcuTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor and never replaced. Loading a file hands the loaded data
        /// to Migrate on this instance, so the grid's ItemsSource keeps coming from the same
        /// project object.
        /// </summary>
        private readonly CPProject _project;

        /// <summary>
        /// Passed to NetworkInterfacesDlg in OnSearchAsync. That dialog supplies the interface or
        /// device list that the search uses.
        /// </summary>
        public Network          _networkHandler    = new();
        /// <summary>
        /// Read on every timer tick. It starts false, so no background refresh runs until
        /// OnToggleCyclicalUpdate turns it on.
        /// </summary>
        public bool             _cycleUpdate       = false;
        /// <summary>
        /// Makes OnSave ask for a password and a file name even when both are already known.
        /// OnSaveAs sets it around its call to OnSave, and OnSave clears it when it finishes.
        /// </summary>
        public bool             _explicitSaveAs    = false;
        /// <summary>
        /// When true, OnSave asks for a project password and insists on a path ending in "eprj".
        /// OnTogglePasswordOption flips it and discards the stored path and password, so the next
        /// save starts from scratch in the new mode.
        /// </summary>
        public bool             _usePassword       = true;
        /// <summary>
        /// Passed as it stands to SearchDevicesAsync, SearchAllDevicesAsync and AddDeviceIfNew
        /// whenever devices are added.
        /// </summary>
        public bool             _automaticAddressUpdate = true;

        /// <summary>
        /// Holds either "en" or "de". It starts as "en" to match the English dictionary the
        /// constructor loads, and OnChangeLng switches between the two values.
        /// </summary>
        public string           _lngCurLng         = "en";
        public List<string>     _stdColumnTooltips = new();

        /// <summary>
        /// Set by OnGotFocus and read once by OnKeyDownHandler. The first key press after focus
        /// therefore clears the masked password text, and later presses leave it alone.
        /// </summary>
        public bool              _bGotFocus         = false;
        /// <summary>
        /// Row of the image that was last left-clicked, stored by Image_MouseDown. Context-menu
        /// handlers take the device from its DataContext when the menu's image sits inside a
        /// parent.
        /// </summary>
        private DataGridRow _currentRow;

        public MainWindow()
        {
            InitializeComponent();
            // Makes the window itself the binding source for XAML bindings that don't set their
            // own source. The grid gets its own DataContext further down.
            DataContext = this;

            ResourceDictionary tgtDict = new() { Source = new Uri("i18N/ECU-Tool.en-GB.xaml", UriKind.RelativeOrAbsolute) };
            // Replaces the merged dictionary at index 0 instead of adding another one, so string
            // lookups by key see exactly one language. This needs at least one merged dictionary
            // to exist already, otherwise indexing [0] throws. OnChangeLng performs the same swap.
            Application.Current.Resources.MergedDictionaries.Remove(Application.Current.Resources.MergedDictionaries[0]);
            Application.Current.Resources.MergedDictionaries.Add(tgtDict);

            // The status text block and the log text box are handed to the project so it can work
            // with them directly.
            _project = new CPProject(ref curStatus, ref debugOut);

            // build header of datagrid dynamically with infos out of project data
            int debug = 0;
            // The counter runs over every info, shown or not, so each binding path indexes
            // ValritixInfos by its position in the info list, not by its column. For example, if
            // infos 0 and 2 are shown and 1 is hidden, the paths are ValritixInfos[0] and
            // ValritixInfos[2].
            foreach (ValritixInfoEntry? info in _project.GetChargepointInfos())
            {
                // Columns are made only for infos flagged as shown. Hidden infos get no column and
                // keep whatever _colIdx they had.
                if (info._shownInDatagrid)
                {
                    DataGridTextColumn col = new();
                    col.Header        = info.entryName;
                    // The column is read-only, so this two-way binding only displays entryValue
                    // and the user cannot write back through it.
                    col.Binding       = new Binding { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, Mode = BindingMode.TwoWay, Path = new PropertyPath("ValritixInfos[" + debug.ToString() + "].entryValue") };
                    col.MinWidth      = info._entryMinWidth;
                    col.IsReadOnly    = true;

                    Binding bindingTooltip = new() { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, Mode = BindingMode.TwoWay, Path = new PropertyPath("ValritixInfos[" + debug.ToString() + "].entryTooltip") };
                    // The tooltip is attached only when the resource is a Style. Each column gets
                    // a new Style based on the shared one, so adding the tooltip setter leaves the
                    // shared resource unchanged. FindResource throws if the key is missing.
                    if (FindResource("Body_Content_DataGrid_Centering") is Style sty)
                    {
                        col.CellStyle = new(typeof(DataGridCell), sty);
                        col.CellStyle.Setters.Add(new Setter(ToolTipProperty, bindingTooltip));
                    }

                    // Columns.Count before the Add is the index the new column will take. For
                    // example, with five XAML columns the first added info column gets _colIdx 5.
                    info._colIdx = dg.Columns.Count;
                    dg.Columns.Add(col);
                }
                ++debug;
            }

            // The counter is reused here to count grid positions instead of info entries.
            debug = 0;

            //"SerNo", "IP", "SW", "Name", "Pwd"
            int stdColCnt = 0;
            // Grid positions 3 to 7 are taken as the standard columns, counting the XAML columns
            // first and the columns added above after them. Position 3 binds to ValritixInfosStd[0]
            // and position 7 to ValritixInfosStd[4]. Reordering the columns breaks this mapping and
            // the one in UpdateStandardColumns.
            foreach (DataGridColumn? col in dg.Columns)
            {
                bool isStd = false;
                // Only positions 3 to 7 are standard columns. Every other position falls through
                // with isStd still false and keeps its style.
                switch (debug)
                {
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                        isStd = true;
                        break;
                }

                if (isStd)
                {
                    if (FindResource("Body_Content_DataGrid_Centering") is Style sty)
                    {
                        // Unlike the info columns, the tooltip here binds to the whole
                        // ValritixInfosStd entry of the row's item. stdColCnt counts only the
                        // standard columns, so position 3 reads entry 0.
                        Binding bindingTooltip = new() { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, Mode = BindingMode.TwoWay, Path = new PropertyPath("ValritixInfosStd[" + stdColCnt.ToString() + "]") };
                        col.CellStyle = new(typeof(DataGridCell), sty);
                        col.CellStyle.Setters.Add(new Setter(ToolTipProperty, bindingTooltip));
                    }
                    ++stdColCnt;
                }
                ++debug;
            }

            // The same device list is both the source of the rows and the grid's DataContext. The
            // indexed paths built above are resolved against each row's item.
            dg.ItemsSource = _project.GetChargepoints();
            dg.DataContext = _project.GetChargepoints();

            // start cyclical update process
            DispatcherTimer dispatcherTimer = new();
            // A DispatcherTimer raises Tick on the UI thread, so the tick handler can touch dg
            // directly. The timer runs for the window's lifetime, and the handler decides whether
            // to act.
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            dispatcherTimer.Interval = new TimeSpan(0, 0, 30); // 30 seconds
            dispatcherTimer.Start();

            // The resource indexer returns null for an unknown key, so every lookup followed by
            // ToString in this class throws if the key is missing from the active dictionary.
            curStatus.Text = Application.Current.Resources["MW_STATUSMSG_INIT"].ToString();
        }

        /// <summary>
        /// Does nothing unless cyclical updates are enabled. The refresh is started but not
        /// awaited, so the grid is rebound right away while the refresh may still be running, and
        /// any exception from that task is not observed here.
        /// </summary>
        private void dispatcherTimer_Tick(object? sender, EventArgs e)
        {
            if (sender != null && _cycleUpdate)
            {
                _ = _project.RefreshAllAsync();
                // Clearing ItemsSource and setting it again makes the grid regenerate all rows
                // from the current list.
                dg.ItemsSource = null;
                dg.ItemsSource = _project.GetChargepoints();
            }
        }

        // loops user gui strings, which are in "std columns" range
        public void UpdateStandardColumns()
        {
        //"SerNo", "IP", "Software Version", "Name", "Pwd"
            int debug = 0;
            // Gives positions 3 to 7 fixed tooltips in the current language, replacing the
            // item-bound tooltips the constructor set there. For example, position 4 gets the
            // MW_COL_TOOLTIP_IP text. All other positions keep an empty string and are skipped
            // below.
            foreach (DataGridColumn? col in dg.Columns)
            {
                string ToolTip = "";
                switch (debug)
                {
                    case 3:
                        ToolTip = Application.Current.Resources["MW_COL_TOOLTIP_SERNO"].ToString();
                        break;
                    case 4:
                        ToolTip = Application.Current.Resources["MW_COL_TOOLTIP_IP"].ToString();
                        break;
                    case 5:
                        ToolTip = Application.Current.Resources["MW_COL_TOOLTIP_FWVER"].ToString();
                        break;
                    case 6:
                        ToolTip = Application.Current.Resources["MW_COL_TOOLTIP_NAME"].ToString();
                        break;
                    case 7:
                        ToolTip = Application.Current.Resources["MW_COL_TOOLTIP_PWD"].ToString();
                        break;
                }

                // An empty string marks a position outside 3 to 7, so only the standard columns
                // get a new cell style.
                if (ToolTip != "")
                {
                    if (FindResource("Body_Content_DataGrid_Centering") is Style sty)
                    {
                        col.CellStyle = new(typeof(DataGridCell), sty);
                        col.CellStyle.Setters.Add(new Setter(ToolTipProperty, ToolTip));
                    }
                }

                ++debug;
            }
        }

        private void Log(string message)
        {
            if (message != null)
            {
                // Each entry is prefixed with a 24-hour time stamp, for example "14:05:09 - text".
                // Moving the caret and scrolling keep the newest line in view.
                debugOut.Text += DateTime.Now.ToString("HH:mm:ss") + " - " + message + "\n";
                debugOut.CaretIndex = debugOut.Text.Length;
                debugOut.ScrollToEnd();
            }
        }

        /// <summary>
        /// Opens the interface dialog first. Cancelling it only logs and returns, before the wait
        /// cursor is set.
        /// </summary>
        private async void OnSearchAsync(object sender, RoutedEventArgs e)
        {
            Log(Application.Current.Resources["MW_STATUSMSG_SEARCHING"].ToString());
            Log(Application.Current.Resources["MW_STATUSMSG_OPENDLG"].ToString());
            NetworkInterfacesDlg searchDLg = new(_networkHandler);

            if (searchDLg.ShowDialog() is true)
            {
                Log(Application.Current.Resources["MW_STATUSMSG_INTSELECTED"].ToString());
            }
            else
            {
                Log(Application.Current.Resources["MW_STATUSMSG_CANCELDLG"].ToString());
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;

            int debug = 0;
            // Interface mode and manual mode both search the single interface chosen in the
            // dialog. Any other mode searches the whole device list the dialog collected. Either
            // call returns the number of new devices, which is logged below.
            if (searchDLg.SelectInterfaceMode.IsChecked is true ||
                searchDLg.SelectManualMode.IsChecked  is true)
            {
                debug = await _project.SearchDevicesAsync(searchDLg._selectedInterface, _automaticAddressUpdate);
            }
            else
            {
                debug = await _project.SearchAllDevicesAsync(searchDLg._networkDevices, _automaticAddressUpdate);
            }

            RefreshGrid();
            // The status line shows the total number of devices in the project, while the log line
            // below shows only the newly found count.
            curStatus.Text = _project.GetChargepointCnt().ToString() + " " + Application.Current.Resources["MW_STATUSMSG_DEVINPRJ"].ToString();
            Log(debug.ToString() + " " + Application.Current.Resources["MW_STATUSMSG_NEWDEVINPRJ"].ToString());
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Refreshes every device in the project and waits for the refresh to finish before
        /// redrawing the grid.
        /// </summary>
        private async void OnRefreshAsync(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            await _project.RefreshAllAsync();
            RefreshGrid();
            Mouse.OverrideCursor = null;
        }

        private async void OnRefreshSingleCpAsync(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                // The menu item's parent must be a ContextMenu. Its placement target is either an
                // image, when the menu was opened by Image_MouseDown, or the grid itself.
                ContextMenu? contextMenu = (ContextMenu)((MenuItem)sender).Parent;
                NorraLia? tgtCP = null;
                Image? grdImg = contextMenu.PlacementTarget as Image;

                if (grdImg != null)
                {
                    if (grdImg.Parent != null)
                    {
                        // The cast throws unless the image's parent is a DataGrid, and the empty
                        // catch then ends the lookup with nothing refreshed. When the cast
                        // succeeds, the device comes from _currentRow rather than from the image.
                        _ = (DataGrid)grdImg.Parent;
                        if (_currentRow != null)
                            tgtCP = (NorraLia)_currentRow.DataContext;
                    }
                    else
                        tgtCP = (NorraLia)grdImg.DataContext;
                }
                else
                {
                    DataGrid grd = (DataGrid)contextMenu.PlacementTarget;
                    // With no selected cell, SelectedCells[0] throws, and the empty catch ends the
                    // handler without a refresh.
                    tgtCP = (NorraLia)grd.SelectedCells[0].Item;
                }

                if (tgtCP != null)
                    await _project.RefreshAsync(tgtCP);
            }
            catch { }

            // These lines run after the catch, so the grid is redrawn and the cursor reset even
            // when the lookup or the refresh throws.
            RefreshGrid();
            Mouse.OverrideCursor = null;
        }

        private void OnDeleteAll(object sender, RoutedEventArgs e)
        {
            string msg = Application.Current.Resources["MW_STATUSMSG_DELALL"].ToString();
            string capt = Application.Current.Resources["MW_STATUSMSG_DELALL_TITLE"].ToString();
            // The project is cleared only on Yes. The grid is redrawn in either case, and the
            // window title goes back to the plain name because no file is associated any more.
            if (MessageBox.Show(msg, capt, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _project.ClearChargepoints();
                Title = "Charge Point Manager";
            }

            RefreshGrid();
        }

        private async void OnRebootCpAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses the same target lookup as OnRefreshSingleCpAsync. No wait cursor is set
                // here, and any exception is swallowed without a log entry.
                ContextMenu? contextMenu = (ContextMenu)((MenuItem)sender).Parent;
                NorraLia? tgtCP = null;
                Image grdImg = contextMenu.PlacementTarget as Image;

                if (grdImg != null)
                {
                    if (grdImg.Parent!= null)
                    {
                        _ = (DataGrid)grdImg.Parent;
                        if (_currentRow != null)
                            tgtCP = (NorraLia)_currentRow.DataContext;
                    }
                    else
                        tgtCP = (NorraLia)grdImg.DataContext;
                }
                else
                {
                    DataGrid grd = (DataGrid)contextMenu.PlacementTarget;
                    tgtCP = (NorraLia)grd.SelectedCells[0].Item;
                }

                if (tgtCP != null)
                {
                    string msg = Application.Current.Resources["MW_STATUSMSG_REBOOT"].ToString();
                    string capt = Application.Current.Resources["MW_STATUSMSG_REBOOT_TITLE"].ToString();
                    // The reboot is sent only after the user confirms with Yes.
                    if (MessageBox.Show(msg, capt, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        await _project.RebootAsync(tgtCP);
                    }
                }
                else
                    Log(Application.Current.Resources["MW_STATUSMSG_REBOOT_ERROR"].ToString());
            }
            catch { }
        }

        /// <summary>
        /// Runs synchronously despite its name. The device is removed only on Yes, but the grid is
        /// redrawn whenever a target was found.
        /// </summary>
        private void OnDeleteItemAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                ContextMenu contextMenu = (ContextMenu)((MenuItem)sender).Parent;
                NorraLia tgtCP = null;
                Image grdImg = contextMenu.PlacementTarget as Image;

                if (grdImg != null)
                {
                    if (grdImg.Parent != null)
                    {
                        _ = (DataGrid)grdImg.Parent;
                        if (_currentRow != null)
                            tgtCP = (NorraLia)_currentRow.DataContext;
                    }
                    else
                        tgtCP = (NorraLia)grdImg.DataContext;
                }
                else
                {
                    DataGrid grd = (DataGrid)contextMenu.PlacementTarget;
                    tgtCP = (NorraLia)grd.SelectedCells[0].Item;
                }

                if (tgtCP != null)
                {
                    string msg = Application.Current.Resources["MW_STATUSMSG_DELITEM"].ToString();
                    string capt = Application.Current.Resources["MW_STATUSMSG_DELITEM_TITLE"].ToString();

                    if (MessageBox.Show(msg, capt, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        _project.RemoveCp(tgtCP);
                    }

                    RefreshGrid();
                }
                else
                    Log(Application.Current.Resources["MW_STATUSMSG_DELITEM_ERROR"].ToString());
            }
            catch { }
        }
        private async void OnExportChargingStatsAsync(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                // Stays null when no device is resolved, which sends control to the error branch
                // below.
                List<string> statsTable = null;

                ContextMenu contextMenu = (ContextMenu)((MenuItem)sender).Parent;
                NorraLia toExport = null;
                Image grdImg = contextMenu.PlacementTarget as Image;

                if (grdImg != null)
                {
                    if (grdImg.Parent != null)
                    {
                        DataGrid grd = (DataGrid)grdImg.Parent;
                        if (_currentRow != null)
                            toExport = (NorraLia)_currentRow.DataContext;
                    }
                    else
                    {
                        toExport = (NorraLia)grdImg.DataContext;
                    }
                }
                else
                {
                    DataGrid grd = (DataGrid)contextMenu.PlacementTarget;
                    toExport = (NorraLia)grd.SelectedCells[0].Item;
                }

                if (toExport != null)
                {
                    statsTable = await _project.ExportChargingStatsAsync(toExport);
                }

                if (statsTable != null && toExport != null)
                {
                    // The device name and address are logged before the save dialog is shown. An
                    // empty table logs this line and then shows no dialog.
                    Log(Application.Current.Resources["MW_STATUSMSG_EXPORTSTATS1"].ToString() + toExport.deviceName + " - " + toExport.deviceAddr + Application.Current.Resources["MW_STATUSMSG_EXPORTSTATS2"].ToString());
                    if (statsTable.Count > 0)
                    {
                        // The suggested name joins the device name, article number and the current
                        // short date with slashes turned into dashes. Date separators other than
                        // slashes, such as dots, stay as they are.
                        SaveFileDialog saveCSVFileDialog = new()
                        {
                            Title = Application.Current.Resources["MW_STATUSMSG_EXPORTSTATS_SAVE"].ToString(),
                            CheckPathExists = true,
                            DefaultExt = "csv",
                            Filter = "CSV files\u00A0(*.csv)|*.csv",
                            FilterIndex = 2,
                            RestoreDirectory = true,
                            FileName = "statistics_" + toExport.deviceName + "_" + toExport.deviceArtNo + "_" + DateTime.Now.ToShortDateString().Replace('/', '-')
                        };

                        if (saveCSVFileDialog.ShowDialog() == true)
                        {
                            // Each table entry becomes one line of the CSV file.
                            File.WriteAllLines(saveCSVFileDialog.FileName, statsTable);
                            Log(Application.Current.Resources["MW_STATUSMSG_EXPORTSTATS_RDY"].ToString() + " " + saveCSVFileDialog.SafeFileName + ".");
                        }
                    }
                }
                else
                {
                    if (toExport != null)
                        Log(Application.Current.Resources["MW_STATUSMSG_EXPORTSTATS_ERR1"].ToString() + " \"" + toExport.deviceName + "\".");
                    else
                        Log(Application.Current.Resources["MW_STATUSMSG_EXPORTSTATS_ERR2"].ToString());
                }
            }
            catch (Exception ex) { Log(ex.Message); }
            Mouse.OverrideCursor = null;
        }

        // Export one whitelist
        private async void OnExportWhitelistAsync(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                // This empty list is replaced by the result of ExportWhitelistAsync before it is
                // read.
                List<string> statsTable = new();

                ContextMenu? contextMenu = (ContextMenu)((MenuItem)sender).Parent;
                NorraLia? toExport = null;
                Image? grdImg = contextMenu.PlacementTarget as Image;

                if (grdImg != null)
                {
                    if (grdImg.Parent != null)
                    {
                        _ = (DataGrid)grdImg.Parent;
                        if (_currentRow != null)
                            toExport = (NorraLia)_currentRow.DataContext;
                    }
                    else
                        toExport = (NorraLia)grdImg.DataContext;
                }
                else
                {
                    DataGrid grd = (DataGrid)contextMenu.PlacementTarget;
                    toExport = (NorraLia)grd.SelectedCells[0].Item;
                }

                if (toExport != null)
                {
                    // This is a plain substring test, so any version string containing "5.2" or
                    // "5.3" passes, such as "5.21" or "15.3". A null version throws and the
                    // catch logs the error.
                    if (toExport.deviceSwVersion.Contains("5.2") || toExport.deviceSwVersion.Contains("5.3"))
                    {
                        statsTable = await _project.ExportWhitelistAsync(toExport);
                        // Null means the export failed, while an empty list means the whitelist
                        // has no entries. The two cases are logged with different messages.
                        if (statsTable != null)
                        {
                            if (statsTable.Count > 0)
                            {
                                Log(Application.Current.Resources["MW_STATUSMSG_EXPORTWHTL1"].ToString() + " " + toExport.deviceName + " - " + toExport.deviceAddr + Application.Current.Resources["MW_STATUSMSG_EXPORTWHTL2"].ToString());
                                SaveFileDialog saveCSVFileDialog = new()
                                {
                                    Title = Application.Current.Resources["MW_STATUSMSG_EXPORTWHTL_SAVE"].ToString(),
                                    CheckPathExists = true,
                                    DefaultExt = "csv",
                                    Filter = "CSV files\u00A0(*.csv)|*.csv",
                                    FilterIndex = 2,
                                    RestoreDirectory = true,
                                    FileName = "whitelist_" + toExport.deviceName + "_" + toExport.deviceArtNo
                                };

                                if (saveCSVFileDialog.ShowDialog() == true)
                                {
                                    File.WriteAllLines(saveCSVFileDialog.FileName, statsTable);
                                    Log(Application.Current.Resources["MW_STATUSMSG_EXPORTWHTL_RDY"].ToString() + " " + saveCSVFileDialog.SafeFileName + ".");
                                }
                            }
                            else
                                Log(Application.Current.Resources["MW_STATUSMSG_IMPORTWHTL_EMPTY"].ToString() + " " + toExport.deviceName + " - " + toExport.deviceAddr);
                        }
                        else
                        {
                            Log(Application.Current.Resources["MW_STATUSMSG_EXPORTWHTL_ERR1"].ToString() + " \"" + toExport.deviceName + "\".");
                        }

                    }
                    else
                        Log(Application.Current.Resources["MW_STATUSMSG_IMPORTWHTL_FWERR"].ToString());
                }
                else
                    Log(Application.Current.Resources["MW_STATUSMSG_EXPORTWHTL_ERR2"].ToString());
            }
            catch (Exception ex) { Log(ex.Message); }
            Mouse.OverrideCursor = null;
        }

        // Import one whitelist
        private async void OnImportWhitelistAsync(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                ContextMenu? contextMenu = (ContextMenu)((MenuItem)sender).Parent;
                NorraLia? tgtCP = null;
                Image grdImg = contextMenu.PlacementTarget as Image;

                if (grdImg != null)
                {
                    if (grdImg.Parent != null)
                    {
                        _ = (DataGrid)grdImg.Parent;
                        if (_currentRow != null)
                            tgtCP = (NorraLia)_currentRow.DataContext;
                    }
                    else
                        tgtCP = (NorraLia)grdImg.DataContext;
                }
                else
                {
                    DataGrid grd = (DataGrid)contextMenu.PlacementTarget;
                    tgtCP = (NorraLia)grd.SelectedCells[0].Item;
                }

                if (tgtCP != null)
                {
                    // Uses the same substring test on the software version as the whitelist
                    // export. A device whose version fails the test only gets a log entry.
                    if (tgtCP.deviceSwVersion.Contains("5.2") || tgtCP.deviceSwVersion.Contains("5.3"))
                    {
                        Log("Import of whitelist started for " + tgtCP.deviceName + " - " + tgtCP.deviceAddr);
                        OpenFileDialog openCSVFileDialog = new()
                        {
                            Title = Application.Current.Resources["MW_STATUSMSG_IMPORTWHTL_TITLE"].ToString(),
                            CheckPathExists = true,
                            CheckFileExists = true,
                            DefaultExt = "csv",
                            Filter = "CSV files\u00A0(*.csv)|*.csv",
                            FilterIndex = 2,
                            RestoreDirectory = true
                        };

                        if (openCSVFileDialog.ShowDialog() is true)
                        {
                            // Yes means the existing whitelist is cleared before the import, and
                            // No keeps it. This choice is passed on as doClear.
                            MessageBoxResult resClear = MessageBox.Show(Application.Current.Resources["MW_STATUSMSG_IMPORTWHTL_CLEAROLD"].ToString(), Application.Current.Resources["MW_STATUSMSG_IMPORTWHTL_TITLE"].ToString(), MessageBoxButton.YesNo, MessageBoxImage.Question);
                            bool doClear = false;
                            if (resClear == MessageBoxResult.Yes)                           
                                doClear = true;

                            List<string> statsTable = new();
                            string? line;

                            // FileShare.ReadWrite lets the file be opened while another program
                            // holds it open for writing. The bytes are decoded with
                            // Encoding.Default, so their reading depends on the runtime's default
                            // encoding.
                            using (FileStream inputStream = new(openCSVFileDialog.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (var sr = new StreamReader(inputStream, Encoding.Default))
                            {
                                // Every line, including empty ones, is added without its line
                                // terminator.
                                while ((line = sr.ReadLine()) != null)
                                {
                                    statsTable.Add(line);
                                }
                            }

                            // The import returns true on success. Success and failure both log the
                            // chosen file name.
                            if (await _project.ImportWhitelistAsync(tgtCP, statsTable, doClear))
                            {
                                Log(Application.Current.Resources["MW_STATUSMSG_IMPORTWHTL_RDY"].ToString() + " " + openCSVFileDialog.SafeFileName + ".");
                            }
                            else
                                Log(Application.Current.Resources["MW_STATUSMSG_IMPORTWHTL_ERR3"].ToString() + " - " + openCSVFileDialog.SafeFileName);
                        }
                    }
                    else
                        Log(Application.Current.Resources["MW_STATUSMSG_IMPORTWHTL_FWERR"].ToString());
                }
                else
                    Log(Application.Current.Resources["MW_STATUSMSG_IMPORTWHTL_ERR2"].ToString());
            }
            catch { }

            Mouse.OverrideCursor = null;
        }

        // Import one whitelist for all CPs
        private async void OnImportWhitelist4AllAsync(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                // Needs no device lookup because the same file goes to every device in the
                // project.
                OpenFileDialog openCSVFileDialog = new()
                {
                    Title = Application.Current.Resources["MW_STATUSMSG_IMPORTWHTL_TITLE"].ToString(),
                    CheckPathExists = true,
                    CheckFileExists = true,
                    DefaultExt = "csv",
                    Filter = "CSV files\u00A0(*.csv)|*.csv",
                    FilterIndex = 2,
                    RestoreDirectory = true
                };

                if (openCSVFileDialog.ShowDialog() is true)
                {
                    MessageBoxResult resClear = MessageBox.Show(Application.Current.Resources["MW_STATUSMSG_IMPORTWHTL_CLEAROLD"].ToString(), Application.Current.Resources["MW_STATUSMSG_IMPORTWHTL_TITLE"].ToString(), MessageBoxButton.YesNo, MessageBoxImage.Question);
                    bool doClear = false;
                    if (resClear == MessageBoxResult.Yes)
                        doClear = true;

                    // File.ReadAllLines detects the encoding from a byte order mark and otherwise
                    // reads UTF-8, which can differ from the Encoding.Default reading used for a
                    // single device.
                    List<string> statsTable = File.ReadAllLines(openCSVFileDialog.FileName).ToList();

                    // The result of the import for all devices is not checked, and nothing is
                    // logged afterwards.
                    await _project.ImportWhitelist4AllAsync(statsTable, doClear);
                }
            }
            catch { }
            Mouse.OverrideCursor= null;
        }

        private async void OnExportAllAsync(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                // Collects the statistics of all devices into one table, which is saved as a
                // single CSV file.
                List<string> statsTable = await _project.ExportAllChargingStatsAsync();

                // A null result throws and the catch logs the error. An empty one shows no
                // dialog.
                if (statsTable.Count > 0)
                {
                    SaveFileDialog saveCSVFileDialog = new()
                    {
                        Title = Application.Current.Resources["MW_STATUSMSG_EXPORTSTATS_SAVE"].ToString(),
                        CheckPathExists = true,
                        DefaultExt = "csv",
                        Filter = "CSV files\u00A0(*.csv)|*.csv",
                        FilterIndex = 2,
                        RestoreDirectory = true,
                        FileName = "statistics_" + DateTime.Now.ToShortDateString().Replace('/', '-')
                    };

                    if (saveCSVFileDialog.ShowDialog() == true)
                    {
                        File.WriteAllLines(saveCSVFileDialog.FileName, statsTable);
                        Log(Application.Current.Resources["MW_STATUSMSG_EXPORTSTATS_RDY"].ToString() + " " + saveCSVFileDialog.SafeFileName + ".");
                    }
                }
            }
            catch (Exception ex) { Log(ex.Message); }
            Mouse.OverrideCursor = null;
        }

        private async void OnExportLogsAsync(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                Stream statsStream;

                ContextMenu contextMenu = (ContextMenu)((MenuItem)sender).Parent;
                NorraLia toExport = null;
                Image grdImg = contextMenu.PlacementTarget as Image;

                if (grdImg != null)
                {
                    if (grdImg.Parent != null)
                    {
                        DataGrid grd = (DataGrid)grdImg.Parent;
                        if (_currentRow != null)
                            toExport = (NorraLia)_currentRow.DataContext;
                    }
                    else
                    {
                        toExport = (NorraLia)grdImg.DataContext;
                    }
                }
                else
                {
                    DataGrid grd = (DataGrid)contextMenu.PlacementTarget;
                    toExport = (NorraLia)grd.SelectedCells[0].Item;
                }

                if (toExport != null)
                {
                    Log(Application.Current.Resources["MW_STATUSMSG_EXPORTLOG_START"].ToString());
                    // Length throws for a stream that cannot seek, and a null stream throws too.
                    // Both cases are caught below and logged.
                    statsStream = await _project.ExportLogsAsync(toExport);
                    if (statsStream.Length > 0)
                    {
                        SaveFileDialog saveCSVFileDialog = new()
                        {
                            Title = Application.Current.Resources["MW_STATUSMSG_EXPORTLOG_SAVE"].ToString(),
                            CheckPathExists = true,
                            DefaultExt = "zip",
                            Filter = "ZIP files\u00A0(*.zip)|*.zip",
                            FilterIndex = 2,
                            RestoreDirectory = true,
                            FileName = "log_" + toExport.deviceName + "_" + toExport.deviceArtNo + "_" + DateTime.Now.ToShortDateString().Replace('/', '-')
                        };

                        if (saveCSVFileDialog.ShowDialog() == true)
                        {
                            using (FileStream outputFileStream = new(saveCSVFileDialog.FileName, FileMode.Create, System.IO.FileAccess.Write))
                            {
                                // Moves back to the start so CopyTo writes the whole stream,
                                // whatever position it was left at after being filled.
                                _ = statsStream.Seek(0, SeekOrigin.Begin);
                                statsStream.CopyTo(outputFileStream);
                                outputFileStream.Close();
                            }
                            Log(Application.Current.Resources["MW_STATUSMSG_EXPORTLOG_RDY"].ToString() + " " + saveCSVFileDialog.SafeFileName + ".");
                        }
                    }
                    else
                        Log(Application.Current.Resources["MW_STATUSMSG_EXPORTLOG_ERR1"].ToString());
                }
                else
                    Log(Application.Current.Resources["MW_STATUSMSG_EXPORTLOG_ERR2"].ToString());
            }
            catch (Exception ex) { Log(ex.Message); }
            Mouse.OverrideCursor = null;
        }

        private void OnInfo(object sender, RoutedEventArgs e)
        {
            // Builds a fixed version and name text and shows it in an information box.
            string infoText  = "V 1.0 (20230424)\r\n";
            infoText  += "\n";

            infoText += "Charge Point Manager";

            _ = MessageBox.Show(infoText, "Charge Point Manager", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OnChangeLng(object sender, RoutedEventArgs e)
        {
            Uri linkToEn = new("/Images/en.png", UriKind.Relative);
            Uri linkToDe = new("/Images/de.png", UriKind.Relative);

            // Each call switches to the other language, swapping the flag icon, the language code
            // and the string dictionary together. The two log lines are written in the target
            // language directly, not looked up by key.
            if (_lngCurLng == "en")
            {
                lngIcon.Source = new System.Windows.Media.Imaging.BitmapImage(linkToDe);
                _lngCurLng = "de";
                ResourceDictionary tgtDict = new() { Source = new Uri("i18N/ECU-Tool.de-DE.xaml", UriKind.RelativeOrAbsolute) };
                Application.Current.Resources.MergedDictionaries.Remove(Application.Current.Resources.MergedDictionaries[0]);
                Application.Current.Resources.MergedDictionaries.Add(tgtDict);
                Log("Sprache geändert in Deutsch.");
                Log("Hinweis: Die Inhalte der Infospalten werden in der am Ladepunkt eingestellten Sprache angezeigt.");
            }
            else
            {
                lngIcon.Source = new System.Windows.Media.Imaging.BitmapImage(linkToEn);
                _lngCurLng = "en";
                ResourceDictionary tgtDict = new() { Source = new Uri("i18N/ECU-Tool.en-GB.xaml", UriKind.RelativeOrAbsolute) };
                Application.Current.Resources.MergedDictionaries.Remove(Application.Current.Resources.MergedDictionaries[0]);
                Application.Current.Resources.MergedDictionaries.Add(tgtDict);
                Log("Language changed to English.");
                Log("Remark: Content of the info columns are shown in the language, which is configured at the charge point.");
            }

            // The status text is rebuilt because the earlier text was taken from the previous
            // dictionary. All grid columns are then handed to the project's UpdateColumnHeaders.
            curStatus.Text = _project.GetChargepointCnt().ToString() + " " + Application.Current.Resources["MW_STATUSMSG_DEVINPRJ"].ToString();
            _project.UpdateColumnHeaders(dg.Columns.ToArray());

            RefreshGrid();
        }

        private void OnHelp(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the help document through the shell, so the system's default handler for
                // it is used. Any failure is swallowed.
                ProcessStartInfo sInfo = new()
                {
                    FileName = "https://docs.example/chargepoint-manager/manual.pdf",
                    UseShellExecute = true
                };
                _ = Process.Start(sInfo);
            }
            catch { }
        }

        private void OnSaveAs(object sender, RoutedEventArgs e)
        {
            // OnSave clears the flag when it finishes, but it returns early when the password
            // dialog is cancelled. Resetting the flag here keeps it from lingering in that case.
            _explicitSaveAs = true;
            OnSave(sender, e);
            _explicitSaveAs = false;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Starts as an empty SecureString, so with passwords off Save receives an empty
            // password rather than null.
            SecureString? encPwd = new();

            if (_usePassword)
            {
                encPwd = _project.GetPrjPwd();
                // A password is asked for when none is stored, when the stored one is empty, or on
                // Save As. Cancelling the dialog aborts the whole save.
                if (encPwd == null || encPwd.Length == 0 || _explicitSaveAs)
                {
                    ProjectPasswordDlg _ppDlg = new();
                    if (_ppDlg.ShowDialog() is true)
                    {
                        encPwd = _ppDlg._devSecPwd;
                    }
                    else
                        return;

                    // Stored in the project so later plain saves don't ask again.
                    _project.SetPrjPwd(encPwd);
                }
            }

            string? savePath = _project.GetSavePath();
            // A file dialog is needed when there is no path, on Save As, or when password mode is
            // on and the path doesn't end in "eprj". For example, a project loaded from "a.prj"
            // and then saved with passwords on asks for a new name.
            if (savePath == null || savePath.Length == 0 || _explicitSaveAs || (_usePassword && !savePath.EndsWith("eprj")))
            {
                // Cleared so that a cancelled or empty dialog result reaches the cancel branch
                // below.
                savePath = "";
                SaveFileDialog saveCSVFileDialog = new()
                {
                    Title = Application.Current.Resources["MW_STATUSMSG_SAVEPRJ_SAVE"].ToString(),
                    CheckPathExists = true,
                    DefaultExt = "prj",
                    Filter = "Project files\u00A0(*.prj)|*.prj",
                    FilterIndex = 2,
                    RestoreDirectory = true
                };

                // In password mode the dialog offers only encrypted project files.
                if (_usePassword)
                {
                    saveCSVFileDialog.DefaultExt = "eprj";
                    saveCSVFileDialog.Filter = "Encrypted Project files\u00A0(*.eprj)|*.eprj";
                }

                if (saveCSVFileDialog.ShowDialog() is true)
                {
                    if (saveCSVFileDialog.FileName != "")
                    {
                        savePath = saveCSVFileDialog.FileName;
                        _project.SetSavePath(savePath);
                        Title = "Charge Point Manager - " + savePath;
                    }
                }
            }

            if (savePath != null && savePath != "")
            {
                // Saves with the password that was stored, just entered, or left empty when
                // passwords are off.
                _project.Save(savePath, _usePassword, encPwd);
                Log(Application.Current.Resources["MW_STATUSMSG_SAVEPRJ_RDY"].ToString() + " " + savePath + ".");
            }
            else
            {
                Log(Application.Current.Resources["MW_STATUSMSG_SAVEPRJ_CANCEL"].ToString());
                // The stored password is dropped on cancel, so the next save asks for it again,
                // even if it was entered just before the file dialog was cancelled.
                _project.SetPrjPwd(null);
            }

            // Clears Save As mode for both the completed and the cancelled path.
            _explicitSaveAs = false;
        }

        private async void OnLoadAsync(object sender, RoutedEventArgs e)
        {
            OpenFileDialog loadDirectoryDialog = new()
            {
                Title = Application.Current.Resources["MW_STATUSMSG_LOADPRJ_LOAD"].ToString(),
                CheckFileExists = true,
                CheckPathExists = true,
                DefaultExt = "*.prj;*.eprj",
                Filter = "All project files|*.prj;*.eprj|Project files (.prj)|*.prj|Encrypted project file (.eprj)|*.eprj",
                RestoreDirectory = true
            };

            SecureString? devSecPwd = null;

            if (loadDirectoryDialog.ShowDialog() is true)
            {
                // A password is asked for only when the file name ends in "eprj". Other files load
                // with a null password.
                if (loadDirectoryDialog.FileName.EndsWith("eprj"))
                {
                    // open pwd dlg
                    ProjectPasswordDlg _ppDlg = new();
                    if (_ppDlg.ShowDialog() is true)
                    {
                        devSecPwd = _ppDlg._devSecPwd;
                    }
                    else
                    {
                        Log(Application.Current.Resources["MW_STATUSMSG_LOADPRJ_PRJ"].ToString() + " " + loadDirectoryDialog.SafeFileName + Application.Current.Resources["MW_STATUSMSG_LOADPRJ_NOTLOADED2"].ToString());
                        return;
                    }
                }

                // Load returns the loaded project, or null when the file cannot be read. The null
                // case shows the corrupt-file message below.
                CPProject? loadedCpm = _project.Load(loadDirectoryDialog.FileName, devSecPwd);

                if (_project != null && loadedCpm != null)
                {
                    // migrate data if needed
                    _project.Migrate(loadedCpm);

                    _project.SetSavePath(loadDirectoryDialog.FileName);
                    Title = "Charge Point Manager - " + loadDirectoryDialog.FileName;
                    // Keeps the password used for loading, null for plain files, so a later save
                    // in password mode either reuses it or asks for one.
                    _project.SetPrjPwd(devSecPwd);

                    Log(Application.Current.Resources["MW_STATUSMSG_LOADPRJ_PRJ"].ToString() + " " + loadDirectoryDialog.SafeFileName + " " + Application.Current.Resources["MW_STATUSMSG_LOADPRJ_LOADED"].ToString());
                    curStatus.Text = _project.GetChargepointCnt().ToString() + " " + Application.Current.Resources["MW_STATUSMSG_DEVINPRJ"].ToString();
                    dg.ItemsSource = _project.GetChargepoints();
                    Mouse.OverrideCursor = Cursors.Wait;
                    // After loading, every device is refreshed behind a wait cursor before the
                    // grid is redrawn.
                    await _project.RefreshAllAsync();
                    Mouse.OverrideCursor = null;
                    RefreshGrid();
                }
                else
                {
                    _ = MessageBox.Show(Application.Current.Resources["MW_STATUSMSG_LOADPRJ_CORRUPT"].ToString(), Application.Current.Resources["MW_STATUSMSG_LOADPRJ_ERROR"].ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
                    Log(Application.Current.Resources["MW_STATUSMSG_LOADPRJ_PRJ"].ToString() + " " + loadDirectoryDialog.SafeFileName + " " + Application.Current.Resources["MW_STATUSMSG_LOADPRJ_NOTLOADED1"].ToString());
                }
            }

        }

        private async void OnNewAsync(object sender, RoutedEventArgs e)
        {
            Log(Application.Current.Resources["MW_STATUSMSG_OPENDLG"].ToString());
            // Opens with an empty name, address and password because a new device is being
            // entered.
            NewCpDlg newCpDlg = new("", "", "");

            if (newCpDlg.ShowDialog() is true)
            {
                Log(Application.Current.Resources["MW_STATUSMSG_NEWCP_ADDED"].ToString());
                // Queries the entered address. Null means nothing answered there, and only a log
                // entry is written.
                NetworkDeviceFound? foundCp = await Network.HttpGetAsync(newCpDlg._devAddr);

                if (foundCp != null)
                {
                    NorraLia newCP = _project.GenerateNewDevice(foundCp);

                    if (newCP != null)
                    {
                        // The SecureString is turned into plain text through NetworkCredential and
                        // kept only in protected form. The masked text has one asterisk per
                        // character, so a six-character password shows "******".
                        newCP._protPwd = NorraLia.ProtectString(new NetworkCredential("", newCpDlg._devSecPwd).Password);
                        newCP.devShowPwdMasked = new string('*', newCpDlg._devSecPwd.Length);
                        newCP.deviceName = newCpDlg._devName;
                        // AddDeviceIfNew returns false when the device is not added. Nothing is
                        // logged in that case, and the grid is still redrawn.
                        if (_project.AddDeviceIfNew(newCP, _automaticAddressUpdate))
                        {
                            Log(Application.Current.Resources["MW_STATUSMSG_NEWCP_ADDED"].ToString());
                        }
                    }
                    else
                        Log(Application.Current.Resources["MW_STATUSMSG_NEWCP_UNKNOWN"].ToString());
                }
                else
                    Log(Application.Current.Resources["MW_STATUSMSG_NEWCP_NOTFOUND"].ToString());
            }
            else
            {
                Log(Application.Current.Resources["MW_STATUSMSG_CANCELDLG"].ToString());
                return;
            }

            RefreshGrid();
            curStatus.Text = _project.GetChargepointCnt().ToString() + " " + Application.Current.Resources["MW_STATUSMSG_DEVINPRJ"].ToString();
        }

        private void OnEditCp(object sender, RoutedEventArgs e)
        {
                NewCpDlg newCpDlg;
            try
            {
                ContextMenu contextMenu = (ContextMenu)((MenuItem)sender).Parent;
                NorraLia toEdit = null;
                Image grdImg = contextMenu.PlacementTarget as Image;

                if (grdImg != null)
                {
                    if (grdImg.Parent != null)
                    {
                        _ = (DataGrid)grdImg.Parent;
                        if (_currentRow != null)
                            toEdit = (NorraLia)_currentRow.DataContext;
                    }
                    else
                        toEdit = (NorraLia)grdImg.DataContext;
                }
                else
                {
                    DataGrid grd = (DataGrid)contextMenu.PlacementTarget;
                    toEdit = (NorraLia)grd.SelectedCells[0].Item;
                }

                if (toEdit != null)
                {
                    Log(Application.Current.Resources["MW_STATUSMSG_OPENDLG"].ToString());
                    // The dialog is prefilled with the stored name, address and unprotected
                    // password.
                    newCpDlg = new(toEdit.deviceName, toEdit.deviceAddr, NorraLia.UnprotectString(toEdit._protPwd));

                    if (newCpDlg.ShowDialog() is true)
                    {
                        Log(Application.Current.Resources["MW_STATUSMSG_EDITCP_RDY"].ToString());
                        toEdit.deviceAddr = newCpDlg._devAddr;
                        // An empty password field keeps the old protected password. Address and
                        // name are always overwritten.
                        if (newCpDlg._devSecPwd.Length != 0)
                            toEdit._protPwd = NorraLia.ProtectString(new NetworkCredential("", newCpDlg._devSecPwd).Password);
                        toEdit.deviceName = newCpDlg._devName;
                    }
                    else
                    {
                        // Cancelling returns before the redraw, so the grid is left as it was.
                        Log(Application.Current.Resources["MW_STATUSMSG_CANCELDLG"].ToString());
                        return;
                    }
                }
                else
                    Log(Application.Current.Resources["MW_STATUSMSG_EDITCP_ERROR"].ToString());
            }
            catch { }

            RefreshGrid();
            curStatus.Text = _project.GetChargepointCnt().ToString() + " " + Application.Current.Resources["MW_STATUSMSG_DEVINPRJ"].ToString();
        }

        private void OnOpenHmi(object sender, RoutedEventArgs e)
        {
            try
            {
                ContextMenu contextMenu = (ContextMenu)((MenuItem)sender).Parent;
                NorraLia toEdit = null;
                Image grdImg = contextMenu.PlacementTarget as Image;

                if (grdImg != null)
                {
                    if (grdImg.Parent != null)
                    {
                        _ = (DataGrid)grdImg.Parent;
                        if (_currentRow != null)
                            toEdit = (NorraLia)_currentRow.DataContext;
                    }
                    else
                        toEdit = (NorraLia)grdImg.DataContext;
                }
                else
                {
                    DataGrid grd = (DataGrid)contextMenu.PlacementTarget;
                    toEdit = (NorraLia)grd.SelectedCells[0].Item;
                }

                if (toEdit != null)
                {
                    Log(Application.Current.Resources["MW_STATUSMSG_WEBHMI_OPEN"].ToString());
                    ProcessStartInfo sInfo = new()
                    {
                        FileName = "http://" + toEdit.deviceAddr,
                        UseShellExecute = true
                    };
                    _ = Process.Start(sInfo);
                }
                else
                    Log(Application.Current.Resources["MW_STATUSMSG_WEBHMI_ERROR"].ToString());
            }
            catch { }
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                _ = (PasswordBox)sender;
                // Position 7 of the selected row is the password standard column in the
                // constructor's mapping. The new password is passed on only while that cell holds
                // a TextBox. A sender that is not a PasswordBox throws, and the empty catch
                // ignores it.
                NorraLia? toEdit = (NorraLia)dg.SelectedItem;
                DataGridCell selectedPwdCel = DataGridHelper.GetCell(dg, dg.SelectedIndex, 7);
                if (selectedPwdCel != null)
                {
                    TextBox? txtBox = DataGridHelper.FindVisualChild<TextBox>(selectedPwdCel);
                    if (txtBox != null)
                        _project.UpdateCpPwd(toEdit, new NetworkCredential("", ((PasswordBox)sender).SecurePassword).Password);
                }
            }
            catch { }
        }

        private void OnPasswordShow(object sender, RoutedEventArgs e)
        {
            try
            {
                NorraLia selectedCP = (NorraLia)dg.SelectedItem;
                // devShowPwd and devHidePwd hold visibility names as strings and always take
                // opposite values. When hiding, the flags change before SwitchPwd2Hidden runs.
                // When showing, SwitchPwd2Visible runs before the flags change. With no selection
                // the cast gives null, the access throws, and the empty catch ignores it.
                if (selectedCP.devShowPwd == "Visible")
                {
                    selectedCP.devShowPwd = "Hidden";
                    selectedCP.devHidePwd = "Visible";
                    selectedCP.SwitchPwd2Hidden("");
                    RefreshGrid();
                }
                else
                {
                    selectedCP.SwitchPwd2Visible();
                    selectedCP.devShowPwd = "Visible";
                    selectedCP.devHidePwd = "Hidden";
                    RefreshGrid();
                }
            }
            catch { }
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button is handled. Setting PlacementTarget to the image is what lets
            // the context-menu handlers recognise an image click, and Handled keeps the click from
            // reaching the grid as well.
            if (e.ChangedButton == MouseButton.Left)
            {
                // binds the image to its context menu
                Image image = sender as Image;
                if (image != null)
                {
                    ContextMenu contextMenu = image.ContextMenu;
                    contextMenu.PlacementTarget = image;
                    contextMenu.IsOpen = true;
                    e.Handled = true;
                    if (image.BindingGroup != null)
                    {
                        if (image.BindingGroup.Owner != null)
                        {
                            // store the current row item for later use (could be deleted by user)
                            _currentRow = (DataGridRow)image.BindingGroup.Owner;
                        }
                    }
                }
            }
        }

        private void OnToggleCyclicalUpdate(object sender, RoutedEventArgs e)
        {
            MenuItem? item = sender as MenuItem;
            if (item != null)
            {
                // The check mark is flipped here and copied into the flag the timer reads.
                item.IsChecked = !item.IsChecked;
                _cycleUpdate = item.IsChecked;
            }
        }

        private void OnTogglePasswordOption(object sender, RoutedEventArgs e)
        {
            MenuItem? item = sender as MenuItem;
            if (item != null)
            {
                item.IsChecked = !item.IsChecked;
                _usePassword = item.IsChecked;
                // Switching modes discards the save path and password, so the next save asks for
                // both in the new file type.
                _project.SetSavePath("");
                Title = "Charge Point Manager";
                _project.SetPrjPwd(null);
            }
        }

        // Need to refresh the datagrid manually to update widths of the password
        // columns and their underlying text fields for masked and unmasked views
        private void RefreshGrid()
        {
            // The first call ends a pending cell edit and the second the row edit. Items.Refresh
            // throws while an item is still being edited.
            dg.CommitEdit();
            dg.CommitEdit();

            dg.Items.Refresh();
        }

        private void OnDataGridMouseDownHandler(object sender, MouseEventArgs e)
        {
            dg.CommitEdit();
            // The cast needs the event to carry button data, as mouse-button events do. It lets a
            // press in the grid open a device page in the same way as a double click.
            DataGridCell_MouseDoubleClick(sender, (MouseButtonEventArgs)e);
        }

        private void OnKeyDownHandler(object? sender, KeyEventArgs e)
        {
            // clear masked text, on the first key-stroke
            if (_bGotFocus)
            {
                // The flag is cleared before the try, so the masked text is cleared at most once
                // per focus even if a later step throws.
                _bGotFocus = false;
                try
                {
                    _ = (PasswordBox)sender;
                    NorraLia? toEdit = (NorraLia)dg.SelectedItem;
                    DataGridCell selectedPwdCel = DataGridHelper.GetCell(dg, dg.SelectedIndex, 7);
                    if (selectedPwdCel != null)
                    {
                        TextBox? txtBox = DataGridHelper.FindVisualChild<TextBox>(selectedPwdCel);
                        txtBox?.Clear();
                    }
                    // Clearing the masked text stops the asterisks from staying in front of the
                    // newly typed password.
                    toEdit.devShowPwdMasked = "";
                }
                catch { }
            }
        }

        private void OnKeyUpHandlerUnmask(object sender, KeyEventArgs e)
        {
            try
            {
                TextBox txtBox = (TextBox)sender;
                NorraLia? toEdit = (NorraLia)dg.SelectedItem;
                // Each key release sends the whole visible text to the project as the selected
                // device's password.
                _project.UpdateCpPwd(toEdit, txtBox.Text);
            }
            catch { }
        }

        private void OnGotFocus(object sender, RoutedEventArgs e)
        {
            _bGotFocus = true;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            MessageBoxResult ret = MessageBoxResult.Yes;
            // Keeps asking while changes are unsaved and the answer is Yes, so a save that was
            // cancelled asks again. No leaves the loop and lets the window close. Cancel sets
            // e.Cancel, which also leaves the loop. OnSave is called with null arguments because
            // it doesn't read them.
            while (_project.GetUnsavedChanges() && ret == MessageBoxResult.Yes)
            {
                ret = MessageBox.Show(Application.Current.Resources["MW_STATUSMSG_UNSAVED"].ToString(), Application.Current.Resources["MW_STATUSMSG_UNSAVED_TITLE"].ToString(), MessageBoxButton.YesNoCancel);
                if (ret == MessageBoxResult.Yes)
                    OnSave(null, null);
                else if (ret == MessageBoxResult.Cancel)
                    e.Cancel = true;
            }
        }

        // Open CP HMI by double click on text or symbol
        private void DataGridCell_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Three event sources are checked in turn: a text block named "IP", and a text block
            // named "IP2" found by hit-testing a DataGrid or a ContentControl source. A later
            // match replaces an earlier one.
            NorraLia toEdit = null;
            TextBlock? tb = e.Source as TextBlock;
            if (tb != null && tb.Name == "IP")
                toEdit = (NorraLia)tb.DataContext;

            // This local dg hides the grid field of the same name inside this method.
            DataGrid? dg = e.Source as DataGrid;
            if (dg != null)
            {
                TextBlock? tbs = dg.InputHitTest(e.GetPosition(dg)) as TextBlock;
                if (tbs != null && tbs.Name == "IP2")
                    toEdit = (NorraLia)tbs.DataContext;
            }

            ContentControl? cc = e.Source as ContentControl;
            if (cc != null)
            {
                TextBlock? tbc = cc.InputHitTest(e.GetPosition(cc)) as TextBlock;
                if (tbc != null && tbc.Name == "IP2")
                    toEdit = (NorraLia)tbc.DataContext;
            }

            if (toEdit != null)
            {
                Log(Application.Current.Resources["MW_STATUSMSG_WEBHMI_OPEN"].ToString());
                ProcessStartInfo sInfo = new()
                {
                    FileName = "http://" + toEdit.deviceAddr,
                    UseShellExecute = true
                };
                _ = Process.Start(sInfo);
            }
        }

        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ToolBar toolBar)
            {
                // Try to get root of toolbars overflow for setting its basic visual apprance.
                var overFlowGrid = toolBar.Template.FindName("PART_ToolBarOverflowPanel", toolBar) as System.Windows.Controls.Primitives.ToolBarOverflowPanel;
                if (overFlowGrid != null)
                    overFlowGrid.Background = Brushes.Gray;
            }
        }
    }
}

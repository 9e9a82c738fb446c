/*
 * Plain data holders with no behavior of their own: settings, login, dashboard, status and
 * firmware-update shapes, plus row classes for display. The settings shape nests three levels,
 * JsonSettingsRoot to groups, groups to sub_groups, and sub_groups to fields, while the dashboard
 * nests groups to fields. Most are structs, so assigning one copies its scalar members, but the
 * List and array members of both copies still point to the same collection instance.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Valritix
{
	/// <summary>
	/// Pairs one label with a list of label/value entries; entries is null until assigned, since a
	/// struct has no initializer here.
	/// </summary>
	public struct Status
	{
		public string label { get; set; }
		public List<StatusEntry> entries { get; set; }
	}
	public struct StatusEntry
	{
		public string label { get; set; }
		public string value { get; set; }
	}
	public struct JsonSettingsChargePointInfo
	{
		public List<JsonSettingsLanguage> languages { get; set; }
		public bool MultipleConnectors { get; set; }
		public bool OCPPWLEnabled { get; set; }
		public bool FLLEnabled { get; set; }
	}
	public struct JsonSettingsField
	{
		public object value { get; set; }
		/// <summary>
		/// The @ prefix lets the C# keyword default be used as the property name; the property's
		/// actual name is default.
		/// </summary>
		public object @default { get; set; }
		public string type { get; set; }
		public List<JsonSettingsOption> options { get; set; }

		public string label { get; set; }
		public string mode { get; set; }
		public string description { get; set; }
		public string key { get; set; }
		public JsonSettingsValidation validation { get; set; }
		/// <summary>
		/// Each parent pairs a name with a list of integers, the same shape as
		/// JasonDashboardParent, though the two types are not interchangeable.
		/// </summary>
		public List<JsonSettingsParent> parents { get; set; }
		public string optional { get; set; }
		public string text { get; set; }
		public string url { get; set; }
		public int? port { get; set; }
		public bool? isDownload { get; set; }
		public int? isNotAuthorized { get; set; }
		public string role { get; set; }
		public int? showIfNoParents { get; set; }
		public string text_clicked { get; set; }
		public string isHidden { get; set; }
	}

	public struct JsonSettingsGroup
	{
		public string key { get; set; }
		public string label { get; set; }
		public List<JsonSettingsSubGroup> sub_groups { get; set; }
		public string role { get; set; }
	}

	public struct JsonSettingsLanguage
	{
		public string key { get; set; }
		public int value { get; set; }
		public string lang { get; set; }
		public string label { get; set; }
		public bool active { get; set; }
	}

	public struct JsonSettingsOption
	{
		public int value { get; set; }
		public string label { get; set; }
	}

	public struct JsonSettingsParent
	{
		public string name { get; set; }
		public List<int> value { get; set; }
	}

	public struct JsonSettingsResult
	{
		public bool reboot_required { get; set; }
	}

	public struct JsonSettingsRoot
	{
		public string name { get; set; }
		public JsonSettingsResult result { get; set; }
		public List<JsonSettingsGroup> groups { get; set; }
		public JsonSettingsChargePointInfo ChargePointInfo { get; set; }
	}

	public struct JsonSettingsSubGroup
	{
		public string key { get; set; }
		public string label { get; set; }
		public List<JsonSettingsField> fields { get; set; }
		public string role { get; set; }
	}

	/// <summary>
	/// length and ranges hold integers, while range is a list of object, so its items need casting
	/// or type checks before numeric use.
	/// </summary>
	public struct JsonSettingsValidation
	{
		public List<int> length { get; set; }
		public List<object> range { get; set; }
		public List<List<int>> ranges { get; set; }
	}

	public struct JsonLoginRequest
	{
		public string username { get; set; }
		public string password { get; set; }
	}

	/// <summary>
	/// session is a struct, so reading it on a default reply yields a JsonSession whose id is null,
	/// not a null session.
	/// </summary>
	public struct JsonLoginReply
	{
		public bool logged_in { get; set; }
		public JsonSession session { get; set; }
		public bool change_default_pw { get; set; }
		public bool set_master_rfid { get; set; }
	}

	public struct JsonDashboardField
	{
		public object value { get; set; }
		public string label { get; set; }
		public string type { get; set; }
		public string unit { get; set; }
		public string mode { get; set; }
		public string description { get; set; }
		public string key { get; set; }
		public List<JasonDashboardParent> parents { get; set; }
	}

	public struct JsonDashboardGroup
	{
		public string key { get; set; }
		public string label { get; set; }
		public List<JsonDashboardField> fields { get; set; }
	}

	/// <summary>
	/// Used only by JsonDashboardField.parents; it has the same members as JsonSettingsParent but
	/// is a separate type.
	/// </summary>
	public struct JasonDashboardParent
	{
		public string name { get; set; }
		public List<int> value { get; set; }
	}

	public struct JsonDashboardReply
	{
		public string name { get; set; }
		public List<JsonDashboardGroup> groups { get; set; }
		public string ControllerTime_custom { get; set; }
		public bool settings_changed { get; set; }
	}

	public struct JsonSession
	{
		public string id { get; set; }
	}

	/// <summary>
	/// The string arrays and entryRegExTt start as null; entryTtMode and entrySrc default to the
	/// first (zero) value of their enums.
	/// </summary>
	public struct ValritixInfoSrc
	{
		public string swVer { get; set; }
		public string[] entryTag { get; set; }
		public string[] entryRegEx { get; set; }
		public string[] entryRegExLimiter { get; set; }
		public string entryRegExTt { get; set; }
		public entryTooltipMode entryTtMode { get; set; }
		public entrySource entrySrc { get; set; }
	}

	/// <summary>
	/// A class rather than a struct, so every holder of a reference sees the same entry when its
	/// fields change.
	/// </summary>
	public class ValritixInfoEntry
	{
		public string entryName { get; set; }
		public string entryTooltip { get; set; }
		public string entryValue { get; set; }
		public string[] _entryValPart;
		public string[] _entryValPartFull;
		public bool? entryResetValue { get; set; }
		public bool _shownInDatagrid;
		public string _resxName;
		public string _resxTooltip;
		/// <summary>
		/// Field initializers run before the constructor body, so every new entry starts with these
		/// defaults: width 100, max number 1 and column index -1.
		/// </summary>
		public int _entryMinWidth = 100;
		public int _entryMaxNo = 1;
		public int _colIdx = -1;
		public List<ValritixInfoSrc> entryFwVerSrc { get; set; }
		/// <summary>
		/// Fills both two-slot arrays with empty strings so that indexes 0 and 1 are non-null right
		/// after construction; entryFwVerSrc is still left null.
		/// </summary>
		public ValritixInfoEntry()
		{
			_entryValPart = new string[2];
			_entryValPart[0] = "";
			_entryValPart[1] = "";
			_entryValPartFull = new string[2];
			_entryValPartFull[0] = "";
			_entryValPartFull[1] = "";
		}
	}

	public class CPStatusElement
	{
		public string Group { get; set; }
		public string Value1 { get; set; }
		public string Value2 { get; set; }
		public string Descr { get; set; }
		public string Name { get; set; }
		public bool? IsExpanded { get; set; }
	}

	/// <summary>
	/// Holds the read value, the value to write and their display forms side by side, so one row
	/// can show both the current and the edited setting.
	/// </summary>
	public class CPSettingsElement
	{
		public string Group { get; set; }
		public string Subgroup { get; set; }
		public string ValueRead { get; set; }
		public string ValueWrite { get; set; }
		public string Descr { get; set; }
		public string Name { get; set; }
		public string Key { get; set; }
		public List<string> Enums { get; set; }
		public string Type { get; set; }
		/// <summary>
		/// ObservableCollection raises change notifications when pairs are added or removed, which
		/// lets a bound list refresh without being replaced.
		/// </summary>
		public ObservableCollection<KeyValuePair<string, int>> Options { get; set; }
		public string showText { get; set; }
		public string showEnum { get; set; }
		public string showTextWrite { get; set; }
		public string showEnumWrite { get; set; }
		public string Writable { get; set; }
		/// <summary>
		/// Uses the WPF SolidColorBrush type, which ties this class to the WPF media assemblies.
		/// </summary>
		public System.Windows.Media.SolidColorBrush ColorChanged { get; set; }
		public bool? ToWrite { get; set; }
		public bool? IsExpanded { get; set; }
		public bool? IsExpandedSave { get; set; }
		public int Uid { get; set; }
	}

	public struct CPStatusField
	{
		public string key { get; set; }
		public string label { get; set; }
	}

	/// <summary>
	/// The four columns c1 to c4 are plain strings, so any numeric content has to be parsed by the
	/// reader.
	/// </summary>
	public struct CPStatusItem
	{
		public string key { get; set; }
		public string c1 { get; set; }
		public string c2 { get; set; }
		public string c3 { get; set; }
		public string c4 { get; set; }
		public string name { get; set; }
		public string remoteAddress { get; set; }
	}

	public class CPStatusRoot
	{
		public List<CPStatusField> fields { get; set; }
		public List<CPStatusItem> items { get; set; }
	}

	/// <summary>
	/// Every member is nullable, so a value that was never set reads as null instead of zero or
	/// false.
	/// </summary>
	public class JsonFwUpdateState
	{
		public int? state { get; set; }
		public string label { get; set; }
		public int? currentPos { get; set; }
		public int? total { get; set; }
		public bool? rebooting { get; set; }
	}
}

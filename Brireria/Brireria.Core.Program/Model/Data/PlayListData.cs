/*
 * Models one program made of scenes, serialized with Newtonsoft under JsonProperty names, with
 * JsonIgnore values kept local. Several values pair an in-memory field with a "FromDb" backfill.
 * The backfill is returned only while the in-memory value is empty, zero or unset, and the
 * import-task setters discard it. The thumbnail path, OwnFileSize and TotalDuration are derived
 * when read: the thumbnail path probes the file system and the file size is cached as text.
 * Selection is tied to DeviceProgramSource, so a program from source 4 cannot be or stay selected.
 */
using Config;
using Newtonsoft.Json;
using Brireria.Base.Uitls;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Device.Program.Model;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace Brireria.Core.Program.Model.Data;

[Serializable]
public class PlayListData : ViewModelBase
{
	/// <summary>
	/// _importTaskStatusFromDb starts at this value, meaning no status has been backfilled, so
	/// ImportTaskStatus returns the in-memory value.
	/// </summary>
	public const int ImportTaskStatusNotBackfilled = -1;

	private const int ImportTaskStatusSuccess = 0;

	private const int ImportTaskFailCodeNone = 0;

	private const int ImportTaskFailCodeNotBackfilled = -1;

	private int _id;

	private string _uuid;

	private string _name;

	private string _pickpolicy;

	private int _programModel;

	private bool _isLongScreen;

	private string _thumbpath;

	private double _width;

	private double _height;

	private string _desc;

	private bool _isSchedule;

	private int _statusCode;

	private long _publishTime;

	private string _programId;

	private string _duration;

	private DeviceProgramType _deviceProgramType;

	/// <summary>
	/// Marks a USB plug-play program. IsSelected, IsUsbPlugPlayProgram and the DeviceProgramSource
	/// setter compare against the literal 4, which equals this constant.
	/// </summary>
	public const int UsbPlugPlayDeviceProgramSource = 4;

	private int _deviceProgramSource;

	private ObservableCollection<SceneData> _sceneItems;

	private string _importBySn = "";

	[JsonProperty("risplayScreen")]
	public string RisplayScreen { get; set; } = string.Empty;


	[JsonProperty("Series")]
	public string Series { get; set; } = string.Empty;


	[JsonProperty("equipment")]
	public string Equipment { get; set; } = string.Empty;


	[JsonIgnore]
	private string _importBySnFromDb = string.Empty;

	private int _importTaskStatus;

	private int _importTaskFailCode;

	[JsonIgnore]
	private int _importTaskStatusFromDb = -1;

	/// <summary>
	/// Starts at 0, yet the fail-code fallback stays off until a status has been backfilled,
	/// because the getter also checks _importTaskStatusFromDb.
	/// </summary>
	[JsonIgnore]
	private int _importTaskFailCodeFromDb;

	private int _foldEditMode;

	private ProgramGroupEnum groupType;

	[JsonIgnore]
	public DateTime DesktopUpdatetime { get; set; } = DateTime.Now;


	[JsonIgnore]
	public DateTime DesktopCreatetime { get; set; } = DateTime.Now;

	/// <summary>
	/// 编辑器里当前页的播放规则与播放次数（切页时复位），只在本地使用
	/// </summary>
	[JsonIgnore]
	public string Rules { get; set; } = string.Empty;

	[JsonIgnore]
	public int RepeatCount { get; set; } = 1;


	private string _ownFileSize = string.Empty;

	private string _resolution = string.Empty;

	private bool _isSuperWideScreen;

	/// <summary>
	/// -1 means no duration has been backfilled, so TotalDuration computes one.
	/// </summary>
	[JsonIgnore]
	private long _totalDurationFromDb = -1L;

	[JsonIgnore]
	private int _jtProgramIdFromDb = -1;

	public const long OwnFileSizeNotBackfilled = -1L;

	/// <summary>
	/// -1 means no size has been backfilled, so OwnFileSize computes one from the widgets.
	/// </summary>
	[JsonIgnore]
	private long _ownFileSizeFromDb = -1L;

	private bool _isProgramCheckPass = true;

	private string _programCheckErrorTip;

	public Action SelectedAction { get; set; }

	/// <summary>
	/// 是否选中当前节目
	/// </summary>
	private bool _IsSelected;

	private bool _isVisibility = true;
	private string _identifier;
	/// <summary>
	/// Starts with an empty scene collection, the "ORDER" policy and empty strings; Identifier,
	/// ProgramId and Duration start null.
	/// </summary>
	public PlayListData()
	{
		_sceneItems = new ObservableCollection<SceneData>();
		_uuid = "";
		_name = "";
		_pickpolicy = "ORDER";
		_programModel = 0;
		_isLongScreen = false;
		_thumbpath = "";
		_desc = "";
	}

	[JsonProperty("id")]
	public int Id
	{
		get
		{
			return _id;
		}
		set
		{
			_id = value;
		}
	}

	/// <summary>
	/// 节目UUID
	/// </summary>
	[JsonProperty("uuid")]
	public string Uuid
	{
		get
		{
			return _uuid;
		}
		set
		{
			_uuid = value;
		}
	}

	/// <summary>
	/// 节目描述
	/// </summary>
	[JsonProperty("desc")]
	public string Desc
	{
		get
		{
			return _desc;
		}
		set
		{
			_desc = value;
		}
	}

	/// <summary>
	/// 节目宽度
	/// </summary>
	[JsonProperty("width")]
	public double Width
	{
		set
		{
			SetProperty(ref _width, value);
		}
		get
		{
			return _width;
		}
	}

	/// <summary>
	/// 节目高度
	/// </summary>
	[JsonProperty("height")]
	public double Height
	{
		set
		{
			SetProperty(ref _height, value);
		}
		get
		{
			return _height;
		}
	}

	/// <summary>
	/// 缩略图路徑
	/// </summary>
	[JsonProperty("thumbpath")]
	public string Thumbpath
	{
		set
		{
			SetProperty(ref _thumbpath, value);
		}
		get
		{
			return GetThumbpath();
		}
	}

	/// <summary>
	/// The stored path is used when it is an https URL or an existing file. Otherwise, if there is
	/// at least one scene, the method tries "{first scene Uuid}.jpg" in this program's thumbnail
	/// folder, then the first scene's Thumbnail name in that folder, and returns empty if neither
	/// exists. Every read touches the file system.
	/// </summary>
	private string GetThumbpath()
	{
		if (!string.IsNullOrWhiteSpace(_thumbpath))
		{
			// A non-blank stored path that fails both tests falls through to the scene lookup, or
			// to an empty result when there are no scenes.
			if (IsHttpsUrl(_thumbpath) || FileHelper.IsExistFile(_thumbpath))
			{
				return _thumbpath;
			}
			if (SceneItems != null && SceneItems.Count > 0)
			{
				string thumbnailPath = CommonFolderHelper.GetThumbnailPath($"{SceneItems[0].Uuid}.jpg", Uuid);
				if (FileHelper.IsExistFile(thumbnailPath))
				{
					return thumbnailPath;
				}
				// A null Thumbnail becomes "" before the lookup, so this second probe still runs.
				string thumbnailPath2 = CommonFolderHelper.GetThumbnailPath(SceneItems[0].Thumbnail ?? "", Uuid);
				if (!FileHelper.IsExistFile(thumbnailPath2))
				{
					return string.Empty;
				}
				return thumbnailPath2;
			}
		}
		else if (SceneItems != null && SceneItems.Count > 0)
		{
			string thumbnailPath3 = CommonFolderHelper.GetThumbnailPath($"{SceneItems[0].Uuid}.jpg", Uuid);
			if (FileHelper.IsExistFile(thumbnailPath3))
			{
				return thumbnailPath3;
			}
			string thumbnailPath4 = CommonFolderHelper.GetThumbnailPath(SceneItems[0].Thumbnail ?? "", Uuid);
			if (!FileHelper.IsExistFile(thumbnailPath4))
			{
				return string.Empty;
			}
			return thumbnailPath4;
		}
		return string.Empty;
	}

	/// <summary>
	/// Returns true only for absolute URLs with the https scheme; http URLs, relative paths and
	/// text that does not parse all give false.
	/// </summary>
	public static bool IsHttpsUrl(string url)
	{
		if (Uri.TryCreate(url, UriKind.Absolute, out var result))
		{
			return result.Scheme == Uri.UriSchemeHttps;
		}
		return false;
	}

	/// <summary>
	/// 设备节目类型
	/// </summary>
	[JsonIgnore]
	public DeviceProgramType DeviceProgramType
	{
		get
		{
			return _deviceProgramType;
		}
		set
		{
			_deviceProgramType = value;
		}
	}

	/// <summary>
	/// 是否属于排期节目
	/// </summary>
	[JsonIgnore]
	public bool IsSchedule
	{
		get
		{
			return _isSchedule;
		}
		set
		{
			_isSchedule = value;
		}
	}

	/// <summary>
	/// 节目状态
	/// 0-未设置（正常），1-待发布，2-已发布，3-已过期
	/// </summary>
	[JsonIgnore]
	public int StatusCode
	{
		get
		{
			return _statusCode;
		}
		set
		{
			_statusCode = value;
			// The notification is raised by hand here because the setter writes the field directly
			// instead of going through SetProperty.
			RaisePropertyChanged("StatusCode");
		}
	}

	/// <summary>
	/// 发版时间
	/// </summary>
	[JsonIgnore]
	public long PublishTime
	{
		get
		{
			return _publishTime;
		}
		set
		{
			_publishTime = value;
		}
	}

	/// <summary>
	/// 节目ID
	/// 排期节目中使用
	/// </summary>
	public string ProgramId
	{
		get
		{
			return _programId;
		}
		set
		{
			_programId = value;
		}
	}

	/// <summary>
	/// 节目总时长，时分秒已0打底显示
	/// 排期节目中使用
	/// </summary>
	public string Duration
	{
		get
		{
			return _duration;
		}
		set
		{
			_duration = value;
		}
	}

	/// <summary>
	/// 导入时的设备SN号；回填值优先级低于内存中的值。
	/// </summary>
	[JsonProperty("importBySn")]
	public string ImportBySn
	{
		set
		{
			SetProperty(ref _importBySn, value);
		}
		get
		{
			// The in-memory SN wins; the backfilled SN is returned only while the in-memory one is
			// null or empty.
			if (string.IsNullOrEmpty(_importBySn) && !string.IsNullOrEmpty(_importBySnFromDb))
			{
				return _importBySnFromDb;
			}
			return _importBySn;
		}
	}

	/// <summary>
	/// 导入任务状态；-1 表示未回填。
	/// </summary>
	[JsonProperty("ImportTaskStatus")]
	public int ImportTaskStatus
	{
		set
		{
			// Any assignment, including one made by JSON deserialization, resets the backfilled
			// status to -1, so a backfill must be applied after such writes to take effect.
			SetProperty(ref _importTaskStatus, value);
			_importTaskStatusFromDb = -1;
		}
		get
		{
			// Only an in-memory 0 gives way to the backfill. With no assignment made and a
			// backfilled status of 2, the getter returns 2; once 0 is assigned, the backfill is
			// cleared and 0 is returned.
			if (_importTaskStatus == 0 && _importTaskStatusFromDb >= 0)
			{
				return _importTaskStatusFromDb;
			}
			return _importTaskStatus;
		}
	}

	/// <summary>
	/// 导入失败原因码；-1 表示未回填。
	/// </summary>
	[JsonProperty("ImportTaskFailCode")]
	public int ImportTaskFailCode
	{
		set
		{
			SetProperty(ref _importTaskFailCode, value);
			_importTaskFailCodeFromDb = -1;
		}
		get
		{
			// The backfilled code is used only while the in-memory code is 0 and a status has also
			// been backfilled. Assigning ImportTaskStatus therefore turns this fallback off too,
			// even though the backfilled code stays stored.
			if (_importTaskFailCode == 0 && _importTaskFailCodeFromDb >= 0 && _importTaskStatusFromDb >= 0)
			{
				return _importTaskFailCodeFromDb;
			}
			return _importTaskFailCode;
		}
	}

	[JsonIgnore]
	public string ImportBySnFromDb
	{
		get
		{
			return _importBySnFromDb;
		}
		set
		{
			_importBySnFromDb = value;
		}
	}

	[JsonIgnore]
	public int ImportTaskStatusFromDb
	{
		get
		{
			return _importTaskStatusFromDb;
		}
		set
		{
			_importTaskStatusFromDb = value;
		}
	}

	[JsonIgnore]
	public int ImportTaskFailCodeFromDb
	{
		get
		{
			return _importTaskFailCodeFromDb;
		}
		set
		{
			_importTaskFailCodeFromDb = value;
		}
	}

	/// <summary>
	/// 节目名称
	/// </summary>
	[JsonProperty("name")]
	public string Name
	{
		set
		{
			SetProperty(ref _name, value); 
		}
		get
		{
			return _name;
		}
	}

	/// <summary>
	/// 节目播放策略，ORDER | RANDOM
	/// </summary>
	[JsonProperty("pickPolicy")]
	public string PickPolicy
	{
		get
		{
			return _pickpolicy;
		}
		set
		{
			_pickpolicy = value;
		}
	}

	/// <summary>
	/// 是否长屏
	/// </summary>
	public int ProgramModel
	{
		set
		{
			SetProperty(ref _programModel, value); 
		}
		get
		{
			return _programModel;
		}
	}

	/// <summary>
	///  是否为文件夹编辑模式
	/// </summary>
	[JsonProperty("foldEditMode")]
	public int FoldEditMode
	{
		get
		{
			return _foldEditMode;
		}
		set
		{
			SetProperty(ref _foldEditMode, value);
		}
	}

	/// <summary>
	/// 场景
	/// </summary>
	[JsonProperty("sceneItems")]
	public ObservableCollection<SceneData> SceneItems
	{
		set
		{
			SetProperty(ref _sceneItems, value);
		}
		get
		{
			return _sceneItems;
		}
	}

	public ProgramGroupEnum GroupType
	{
		get
		{
			return groupType;
		}
		set
		{
			groupType = value;
			RaisePropertyChanged("GroupType");
		}
	}

	[JsonIgnore]
	public string OwnFileSize
	{
		get
		{
			// A size of "0" or blank counts as unknown. A backfilled size of 0 or more is used if
			// present, otherwise the size is computed. Either result is cached in the field, so
			// later reads skip both steps until OwnFileSize is assigned or UpdateOwnFileSize runs.
			// A computed size is at least 5120, so it is never cached as "0".
			if (_ownFileSize == "0" || string.IsNullOrWhiteSpace(_ownFileSize))
			{
				if (OwnFileSizeFromDb >= 0)
				{
					_ownFileSize = OwnFileSizeFromDb.ToString();
					return _ownFileSize;
				}
				long ownFileSize = GetOwnFileSize(this);
				_ownFileSize = ownFileSize.ToString();
				return ownFileSize.ToString();
			}
			return _ownFileSize;
		}
		set
		{
			_ownFileSize = value;
		}
	}

	/// <summary>
	/// Starts from 5120 and adds, for each scene that has a page, the size of the page's own
	/// widgets and of the widgets in each of its containers. PathList is shared across all scenes
	/// and containers, so a source with a recorded FileSize is counted once for the whole program.
	/// The method measures the model passed in, which need not be this instance.
	/// </summary>
	public long GetOwnFileSize(PlayListData model)
	{
		long num = 5120L;
		List<string> PathList = new List<string>();
		if (model.SceneItems != null && model.SceneItems.Count > 0)
		{
			foreach (SceneData sceneItem in model.SceneItems)
			{
				if (sceneItem.Page == null)
				{
					continue;
				}
				if (sceneItem.Page.Widgets != null && sceneItem.Page.Widgets.Count > 0)
				{
					num += GetWidgetsSize(PathList, sceneItem.Page.Widgets.ToList());
				}
				if (sceneItem.Page.WidgetContainers == null || sceneItem.Page.WidgetContainers.Count <= 0)
				{
					continue;
				}
				foreach (WidgetContainerData widgetContainer in sceneItem.Page.WidgetContainers)
				{
					if (widgetContainer.Contents?.Widgets != null && widgetContainer.Contents.Widgets.Count > 0)
					{
						num += GetWidgetsSize(PathList, widgetContainer.Contents.Widgets.ToList());
					}
				}
			}
		}
		return num;
	}

	/// <summary>
	/// A widget with no OriginalDataSource adds no bytes. A widget with a positive FileSize adds it
	/// unless its path is already in PathList. Otherwise the length of an existing file on disk is
	/// added without recording the path, so such files are counted each time they appear. Every
	/// widget, skipped ones included, then adds 1024. Example: A and B with FileSize 2000 and
	/// source "a", plus C with no source, give 2000 + 3 × 1024 = 5072.
	/// </summary>
	private static long GetWidgetsSize(List<string> PathList, List<WidgetData> widgets)
	{
		long num = 0L;
		foreach (WidgetData wItem in widgets)
		{
			if (string.IsNullOrEmpty(wItem.OriginalDataSource))
			{
				continue;
			}
			if (wItem.FileSize.HasValue && wItem.FileSize > 0)
			{
				if (PathList.FirstOrDefault((string x) => x == wItem.OriginalDataSource) != null)
				{
					continue;
				}
				num += wItem.FileSize.Value;
				PathList.Add(wItem.OriginalDataSource);
			}
			else
			{
				if (!File.Exists(wItem.OriginalDataSource))
				{
					continue;
				}
				FileInfo fileInfo = new FileInfo(wItem.OriginalDataSource);
				num += fileInfo.Length;
			}
		}
		return num + widgets.Count * 1024;
	}

	[JsonIgnore]
	public string Resolution
	{
		get
		{
			return _resolution;
		}
		set
		{
			// Only the placeholder "---" is stored as given; any other value is replaced with the
			// current Width and Height, so 1920 and 1080 give "1920×1080". The text is not
			// refreshed when Width or Height change later.
			if (value == "---")
			{
				_resolution = value;
			}
			else
			{
				_resolution = $"{Width}×{Height}";
			}
		}
	}

	[JsonIgnore]
	public bool IsSuperWideScreen
	{
		set
		{
			SetProperty(ref _isSuperWideScreen, value);
		}
		get
		{
			return _isSuperWideScreen;
		}
	}

	[JsonIgnore]
	public long TotalDurationFromDb
	{
		get
		{
			return _totalDurationFromDb;
		}
		set
		{
			_totalDurationFromDb = value;
		}
	}

	[JsonIgnore]
	public int JTProgramIdFromDb
	{
		get
		{
			return _jtProgramIdFromDb;
		}
		set
		{
			_jtProgramIdFromDb = value;
		}
	}

	[JsonIgnore]
	public long OwnFileSizeFromDb
	{
		get
		{
			return _ownFileSizeFromDb;
		}
		set
		{
			_ownFileSizeFromDb = value;
		}
	}

	/// <summary>
	/// 从数据库回填导入任务字段。
	/// </summary>
	public void ApplyImportTaskColumnsFromDatabase(string importBySn, int importTaskStatus, int importTaskFailCode)
	{
		// Values fill the FromDb fallbacks, so a value already set in memory still wins. An empty
		// SN or a negative status leaves current values unchanged. The fail code is applied only
		// together with a valid status.
		if (!string.IsNullOrEmpty(importBySn))
		{
			ImportBySnFromDb = importBySn;
		}
		if (importTaskStatus >= 0)
		{
			ImportTaskStatusFromDb = importTaskStatus;
			if (importTaskFailCode >= 0)
			{
				ImportTaskFailCodeFromDb = importTaskFailCode;
			}
		}
	}

	/// <summary>
	/// 从数据库回填 total_duration。
	/// </summary>
	public void ApplyTotalDurationFromDatabase(long totalDurationMs)
	{
		// Writes the field directly and raises no notification, so NotifyTotalDurationChanged must
		// follow for views to refresh. A negative value makes TotalDuration compute the duration
		// again.
		_totalDurationFromDb = totalDurationMs;
	}

	/// <summary>
	/// 通知 <see cref="TotalDuration"/> 已变更。
	/// </summary>
	public void NotifyTotalDurationChanged()
	{
		RaisePropertyChanged("TotalDuration");
	}

	[JsonIgnore]
	public long TotalDuration
	{
		get
		{
			// A backfilled duration of 0 or more wins over the computed one; the getter raises no
			// notification of its own.
			if (_totalDurationFromDb >= 0)
			{
				return _totalDurationFromDb;
			}
			return Utils.GetTotalDurationByPlayListData(this, false);
		}
	}

	public ProgramType ProgramType { get; set; }

	[JsonIgnore]
	public bool IsProgramCheckPass
	{
		set
		{
			SetProperty(ref _isProgramCheckPass, value);
		}
		get
		{
			return _isProgramCheckPass;
		}
	}

	[JsonIgnore]
	public string ProgramCheckErrorTip
	{
		set
		{
			SetProperty(ref _programCheckErrorTip, value);
		}
		get
		{
			return _programCheckErrorTip;
		}
	}

	[JsonIgnore]
	public bool IsSelected
	{
		set
		{
			// Selecting a program from source 4 is silently refused, while deselecting is always
			// allowed. SelectedAction runs after every accepted assignment, even one that leaves
			// the value unchanged, because the result of SetProperty is not checked.
			if (value && DeviceProgramSource == 4)
			{
				return;
			}
			SetProperty(ref _IsSelected, value);
			SelectedAction?.Invoke();
		}
		get
		{
			return _IsSelected;
		}
	}

	[JsonIgnore]
	public bool IsUsbPlugPlayProgram => DeviceProgramSource == 4;

	[JsonIgnore]
	public bool IsVisibility
	{
		set
		{
			SetProperty(ref _isVisibility, value);
		}
		get
		{
			return _isVisibility;
		}
	}

	[JsonIgnore]
	public string Identifier
	{
		get
		{
			return _identifier;
		}
		set
		{
			SetProperty(ref _identifier, value);
		}
	}

	[JsonIgnore]
	public int DeviceProgramSource
	{
		get
		{
			return _deviceProgramSource;
		}
		set
		{
			// When SetProperty returns false, nothing else runs, including the deselect below.
			if (!SetProperty(ref _deviceProgramSource, value))
			{
				return;
			}
			RaisePropertyChanged("IsUsbPlugPlayProgram");
			// Switching to source 4 while selected clears the field directly, then announces
			// IsSelected and calls SelectedAction, so listeners see the deselection.
			if (value == 4 && _IsSelected)
			{
				_IsSelected = false;
				RaisePropertyChanged("IsSelected");
				SelectedAction?.Invoke();
			}
		}
	}

	public void UpdateOwnFileSize()
	{
		// Recomputes the size unconditionally and stores it as text, replacing any cached or
		// backfilled value.
		OwnFileSize = GetOwnFileSize(this).ToString();
	}
}

using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using brireria.Core.Device.Control.Sys;
using brireria.Core.Device.Discovery;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Device.Product;
using Brireria.Bll.Model.Device;
using Brireria.Core.Device.DAL.DBModel;

namespace Brireria.Bll.Device;

/// <summary>
/// 设备列表：设备树（分组与设备）、设备发现、分组与设备的增删改，以及它们的持久化。
/// 发现逐个地址单播请求设备的发现应答，从不广播；找到的设备用保存的密码自动登录。
/// 设备树只在 UI 线程上修改，每次变化经 DeviceTreeChanged 交出根节点。
/// </summary>
public class DeviceListService : NormalSingleton<DeviceListService>
{
    /// <summary>
    /// 设备变化后延迟写库，合并短时间内的多次变化
    /// </summary>
    private static readonly TimeSpan PersistDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// 按 IP 搜索的版本，StopSearchDevices 使之前的搜索不再回调
    /// </summary>
    private static long _searchByIpsVersion;

    /// <summary>
    /// This is injected so tests can supply no adapters and never probe a real subnet.
    /// </summary>
    private readonly Func<NetworkInterface[]> _getNetworkInterfaces;
    /// <summary>
    /// Tree items keyed by Sn. One item per serial number.
    /// </summary>
    private readonly ConcurrentDictionary<string, TreeDeviceItemModel> _deviceItems = new();
    /// <summary>
    /// Groups keyed by Id, including the root.
    /// </summary>
    private readonly ConcurrentDictionary<string, TreeGroupItemModel> _groupItems = new();
    /// <summary>
    /// Keyed by Sn. The latest model replaces an earlier one, so several changes merge into one
    /// write.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceModel> _pendingPersist = new();
    private readonly object _treeLock = new();
    private readonly object _persistLock = new();
    /// <summary>
    /// Set to 1 while a delayed write is scheduled, 0 otherwise.
    /// </summary>
    private int _persistScheduled;
    /// <summary>
    /// Replaced by CancelPendingInit. Searches capture the token that is current when they start.
    /// </summary>
    private CancellationTokenSource _initCts = new();

    public DeviceListService() : this(NetworkInterface.GetAllNetworkInterfaces)
    {
    }

    /// <summary>
    /// getNetworkInterfaces：搜索其 /24 的网卡（测试不给网卡，从不探测真实网段）
    /// </summary>
    internal DeviceListService(Func<NetworkInterface[]> getNetworkInterfaces)
    {
        _getNetworkInterfaces = getNetworkInterfaces;
        // The root's Id is registered in _groupItems, so every parent lookup can fall back to it
        // or find it by id.
        DeviceTreeModel = new TreeGroupItemModel { Id = DeviceModel.GROUPROOTNODE, Name = DeviceModel.GROUPROOTNODE, Level = 0 };
        _groupItems[DeviceTreeModel.Id] = DeviceTreeModel;
    }

    /// <summary>
    /// 设备树的根节点
    /// </summary>
    public TreeGroupItemModel DeviceTreeModel { get; }

    /// <summary>
    /// 设备树变化（发现、状态变化）后交出根节点
    /// </summary>
    public event Action<TreeGroupItemModel> DeviceTreeChanged;

    #region 启动与搜索

    /// <summary>
    /// 从数据库恢复分组与设备，再做一次设备树的搜索（CancelPendingInit 取消尚未完成的搜索）
    /// </summary>
    public Task Init()
    {
        // The database is read on the calling thread. The tree is then built in a single UI-thread
        // call.
        var snapshot = LoadStartupSnapshot();
        OnUiThread(() =>
        {
            // Groups arrive ordered by Level, so a parent is added before its children. A group
            // whose parent is unknown goes under the root.
            foreach (var group in snapshot.Groups)
            {
                AddGroupItem(group);
            }

            // Devices are added after groups so their DeviceGroupId resolves. They stay Offline
            // until a search finds them.
            foreach (var device in snapshot.Devices)
            {
                AddDeviceItem(device);
            }
        });
        NLogHelper.LogInfo(LogModuleType.Device, $"设备列表恢复：{snapshot.Groups.Count} 个分组，{snapshot.Devices.Count} 台设备");
        RaiseTreeChanged();
        // This search uses the current token, so a later CancelPendingInit stops it from updating
        // the tree.
        return SearchDevicesAsync(_initCts.Token);
    }

    /// <summary>
    /// 取消启动时尚未完成的搜索
    /// </summary>
    public void CancelPendingInit()
    {
        // The token is swapped before the old one is cancelled, so searches started afterwards get
        // a fresh token.
        var old = Interlocked.Exchange(ref _initCts, new CancellationTokenSource());
        old.Cancel();
    }

    /// <summary>
    /// 设备树的搜索：重新找已知设备，并搜索每个在线、非回环 IPv4 网卡的 /24。
    /// 已知设备没有应答即离线。
    /// </summary>
    public Task SearchDevicesAsync() => SearchDevicesAsync(_initCts.Token);

    private async Task SearchDevicesAsync(CancellationToken token)
    {
        // Known devices are captured before discovery. Only these can be marked offline at the
        // end; devices added during the search are not.
        var known = _deviceItems.Values.Select(x => x.DeviceModel).ToList();
        var ips = known.Select(x => x.IpAddress).Where(x => !string.IsNullOrEmpty(x)).Concat(AdapterSubnetAddresses()).Distinct().ToList();
        NLogHelper.LogInfo(LogModuleType.DeviceDiscover, $"设备树搜索：{ips.Count} 个地址");
        var found = new ConcurrentDictionary<string, bool>();
        await Task.WhenAll(ips.Select(async ip =>
        {
            var device = await DiscoverAsync(ip).ConfigureAwait(false);
            // After cancellation the requests still run to completion, but their answers are
            // ignored.
            if (device != null && !token.IsCancellationRequested)
            {
                found[device.Sn] = true;
                await AddOrUpdateDeviceAsync(device).ConfigureAwait(false);
            }
        })).ConfigureAwait(false);
        if (token.IsCancellationRequested)
        {
            return;
        }

        // Only known devices that gave no answer and are not already offline are changed. Their
        // token is cleared.
        foreach (var device in known.Where(x => !found.ContainsKey(x.Sn) && x.Status != DeviceStatus.Offline))
        {
            device.Status = DeviceStatus.Offline;
            device.Token = null;
            RefreshItem(device);
        }

        RaiseTreeChanged();
    }

    /// <summary>
    /// 搜索一段 IP（同一 /24，起止含两端），找到的每台设备经 callback 交出；StopSearchDevices 后不再回调
    /// </summary>
    public static Task StartSearchByIps(string startIp, string endIp, Action<DeviceModel> callback)
    {
        // Any later start or stop increments the version, so only the newest search by IP delivers
        // results.
        long version = Interlocked.Increment(ref _searchByIpsVersion);
        NLogHelper.LogInfo(LogModuleType.DeviceDiscover, $"按IP搜索 {startIp}-{endIp}");
        return Task.WhenAll(DeviceDiscovery.ExpandRange(startIp, endIp).Select(async ip =>
        {
            var device = await DiscoverAsync(ip).ConfigureAwait(false);
            // The version is checked per result. A callback that is already running is not
            // stopped.
            if (device != null && Interlocked.Read(ref _searchByIpsVersion) == version)
            {
                callback?.Invoke(device);
            }
        }));
    }

    public static void StopSearchDevices()
    {
        Interlocked.Increment(ref _searchByIpsVersion);
    }

    /// <summary>
    /// 把按 IP 搜到并选中的地址加入设备树（指定 IP 的设备），并登录
    /// </summary>
    public async Task AddAppointIpDevices(List<string> ips)
    {
        // Addresses that give no answer are skipped without any result.
        await Task.WhenAll(ips.Select(async ip =>
        {
            var device = await DiscoverAsync(ip).ConfigureAwait(false);
            if (device != null)
            {
                // Once set, IsAppointIp is kept, because the merge ORs it in.
                device.IsAppointIp = true;
                await AddOrUpdateDeviceAsync(device).ConfigureAwait(false);
            }
        })).ConfigureAwait(false);
        RaiseTreeChanged();
    }

    /// <summary>
    /// 向一个地址请求发现应答，转为设备；没有设备时为 null
    /// </summary>
    private static async Task<DeviceModel> DiscoverAsync(string ip)
    {
        var result = await DeviceDiscovery.AskAsync(ip).ConfigureAwait(false);
        var answer = result.Data;
        // Sn keys the tree and the database, so an answer without one is dropped.
        if (!result.IsSuccess || answer == null || string.IsNullOrEmpty(answer.sn))
        {
            return null;
        }

        NLogHelper.LogDebug(LogModuleType.DeviceDiscover, $"发现设备 {answer.sn} {ip}");
        return new DeviceModel
        {
            Sn = answer.sn,
            IpAddress = ip,
            AliasName = answer.aliasName,
            ProductName = answer.productName,
            Platform = answer.platform,
            DisplayWidth = answer.width,
            DisplayHeight = answer.height,
            MaxWidth = answer.maxWidth,
            Key = answer.key,
            FtpPort = answer.ftpPort,
            TcpPort = answer.tcpPort,
            SyssetFtpPort = answer.syssetFtpPort,
            SyssetTcpPort = answer.syssetTcpPort,
            ModelId = answer.modelId,
            Privacy = answer.privacy,
            TerminalEntrancePortHttps = answer.terminalEntrancePortHttps,
            TerminalEntrancePortWebSocket = answer.terminalEntrancePortWebSocket,
            IpBeans = answer.ipBeans,
            AutoLogin = true,
            TimeOfDiscovery = DateTime.Now,
            CreatedTime = DateTime.Now,
        };
    }

    /// <summary>
    /// 找到的设备并入设备树（已知设备更新其地址与信息），允许自动登录时用保存的密码登录
    /// </summary>
    private async Task AddOrUpdateDeviceAsync(DeviceModel found)
    {
        var device = found;
        if (_deviceItems.TryGetValue(found.Sn, out var item))
        {
            // The existing model is updated in place. This keeps its tree item, password, group
            // and AutoLogin; a new device gets AutoLogin true.
            device = item.DeviceModel;
            device.IpAddress = found.IpAddress;
            device.AliasName = found.AliasName;
            device.ProductName = found.ProductName;
            device.Platform = found.Platform;
            device.DisplayWidth = found.DisplayWidth;
            device.DisplayHeight = found.DisplayHeight;
            device.MaxWidth = found.MaxWidth;
            device.Key = found.Key;
            device.ModelId = found.ModelId;
            device.TerminalEntrancePortHttps = found.TerminalEntrancePortHttps;
            device.TerminalEntrancePortWebSocket = found.TerminalEntrancePortWebSocket;
            device.IpBeans = found.IpBeans;
            device.IsAppointIp |= found.IsAppointIp;
        }

        // Login happens only when AutoLogin is set. After BatchLogout the device ends up Idle.
        bool loggedIn = device.AutoLogin && await LoginAsync(device, false, "DeviceListService").ConfigureAwait(false);
        if (loggedIn)
        {
            // 登录后读取固件支持的功能
            var functions = await new SysRepository(device).GetSupportedFunctionAsync().ConfigureAwait(false);
            // A failed read keeps the previous function config.
            device.SFConfig = functions.IsSuccess ? functions.Data : device.SFConfig;
        }

        device.Status = loggedIn ? DeviceStatus.Online : DeviceStatus.Idle;
        OnUiThread(() =>
        {
            // The check runs under the tree lock, and AddDeviceItem uses TryAdd, so two
            // discoveries of the same Sn add only one item.
            if (!_deviceItems.ContainsKey(device.Sn))
            {
                AddDeviceItem(device);
            }
        });
        RefreshItem(device);
        PersistLater(device);
        RaiseTreeChanged();
    }

    private static Task<bool> LoginAsync(DeviceModel device, bool isManualLogin, string tag)
    {
        // Continuations run asynchronously, so the awaiting code does not run inside the login
        // helper's callback.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        AutoLoginHelper.Instance.CheckAndAutoLogin(device, isManualLogin, done.SetResult, tag);
        return done.Task;
    }

    private IEnumerable<string> AdapterSubnetAddresses()
    {
        return _getNetworkInterfaces()
            .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(x => x.GetIPProperties().UnicastAddresses)
            .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x.Address))
            .SelectMany(x =>
            {
                var bytes = x.Address.GetAddressBytes();
                return Enumerable.Range(1, 254).Select(i => $"{bytes[0]}.{bytes[1]}.{bytes[2]}.{i}");
            });
    }

    #endregion

    #region 分组与设备

    /// <summary>
    /// 在 parent 下新建分组，callback 交出设备树根节点
    /// </summary>
    public void AddDeviceGroupModel(TreeGroupItemModel parent, string name, GroupType groupType, Action<TreeGroupItemModel> callback)
    {
        // The "N" format gives 32 hex digits with no dashes. OrderIndex equals the current number
        // of child groups, so the new group sorts last among groups.
        var group = new DeviceGroupModel
        {
            Id = Guid.NewGuid().ToString("N"),
            Pid = parent.Id,
            Name = name,
            Level = parent.Level + 1,
            GroupType = groupType,
            OrderIndex = parent.Children.Count(x => x.IsGroup),
        };
        // The database row is written before the tree changes. The callback receives the root, not
        // the new group.
        new DataAccessBase<DeviceGroupEntity>().Insert(new DeviceGroupEntity
        {
            Id = group.Id,
            Pid = group.Pid,
            Name = group.Name,
            Level = group.Level,
            GroupType = (int)group.GroupType,
            OrderIndex = group.OrderIndex,
        });
        OnUiThread(() => AddGroupItem(group));
        NLogHelper.LogInfo(LogModuleType.Device, $"新建分组 {name} 于 {parent.Name}");
        callback?.Invoke(DeviceTreeModel);
    }

    /// <summary>
    /// 重命名分组
    /// </summary>
    public void RenameDeviceGroup(TreeGroupItemModel group, string name)
    {
        group.Name = name;
        new DataAccessBase<DeviceGroupEntity>().ExecuteWriteSql("UPDATE DeviceGroup SET Name = @Name WHERE Id = @Id", new { Name = name, group.Id });
    }

    /// <summary>
    /// 解散分组：其下（含子分组）的设备移到它的上级分组，分组与子分组删除
    /// </summary>
    public void RemoveDeviceGroupModel(string id, Action<TreeGroupItemModel> callback)
    {
        OnUiThread(() =>
        {
            // The root cannot be dissolved. An unknown id does nothing.
            if (!_groupItems.TryGetValue(id, out var group) || group == DeviceTreeModel)
            {
                return;
            }

            // Devices from all nested levels move straight to the direct parent.
            var parent = ParentOf(group);
            // ToList is needed because moving a device changes the Children being walked.
            foreach (var device in Descendants(group).OfType<TreeDeviceItemModel>().ToList())
            {
                MoveDeviceItem(device, parent);
                PersistLater(device.DeviceModel);
            }

            var groupDb = new DataAccessBase<DeviceGroupEntity>();
            // The group itself is appended so it is deleted with its subgroups. The id is copied
            // to a local so the delete expression compares against a string.
            foreach (var removed in Descendants(group).OfType<TreeGroupItemModel>().Append(group).ToList())
            {
                _groupItems.TryRemove(removed.Id, out _);
                string removedId = removed.Id;
                groupDb.Delete(x => x.Id == removedId);
            }

            // Only the top group is detached. Its subgroups leave the tree with it.
            parent.Children.Remove(group);
            NLogHelper.LogInfo(LogModuleType.Device, $"解散分组 {group.Name}");
        });
        callback?.Invoke(DeviceTreeModel);
    }

    /// <summary>
    /// 把设备移到分组（拖到分组上）
    /// </summary>
    public void MoveDeviceToGroup(TreeDeviceItemModel device, TreeGroupItemModel group)
    {
        OnUiThread(() => MoveDeviceItem(device, group));
        // The move changes DeviceGroupId, so the device must be saved again.
        PersistLater(device.DeviceModel);
        RaiseTreeChanged();
    }

    /// <summary>
    /// 设备树中的分组（根节点的 ID 为 DeviceModel.GROUPROOTNODE）
    /// </summary>
    public TreeGroupItemModel QueryGroup(string id) => _groupItems.TryGetValue(id ?? string.Empty, out var group) ? group : null;

    /// <summary>
    /// 从设备树与数据库删除设备
    /// </summary>
    public void RemoveDeviceModelBySn(TreeDeviceItemModel device)
    {
        string sn = device.SN;
        OnUiThread(() =>
        {
            // TryRemove makes a second removal of the same device do nothing.
            if (_deviceItems.TryRemove(sn, out var item))
            {
                ParentOf(item).Children.Remove(item);
            }
        });
        // The pending write is dropped before the row is deleted, so a delayed write does not
        // insert the device again.
        _pendingPersist.TryRemove(sn, out _);
        new DataAccessBase<DeviceEntity>().Delete(x => x.Sn == sn);
        NLogHelper.LogInfo(LogModuleType.Device, $"删除设备 {sn}");
    }

    /// <summary>
    /// 删除分组下（含子分组）所有离线设备
    /// </summary>
    public void RemoveOfflineDevicesInGroup(TreeGroupItemModel group)
    {
        // ToList is needed because each removal changes the tree being walked.
        foreach (var device in Descendants(group).OfType<TreeDeviceItemModel>().Where(x => x.Status == DeviceStatus.Offline).ToList())
        {
            RemoveDeviceModelBySn(device);
        }
    }

    /// <summary>
    /// 批量删除离线设备，仍在线的不删
    /// </summary>
    public List<DeviceOperationResult> BatchRemoveOfflineDevices(List<TreeDeviceItemModel> devices)
    {
        return devices.Select(device =>
        {
            // A device that is no longer in the tree reports failure and is not removed again.
            bool success = device.Status == DeviceStatus.Offline && _deviceItems.ContainsKey(device.SN);
            if (success)
            {
                RemoveDeviceModelBySn(device);
            }

            return Result(device.DeviceModel, success, "Common_DeleteFailed");
        }).ToList();
    }

    /// <summary>
    /// 设备树中满足条件的设备
    /// </summary>
    public List<TreeDeviceItemModel> QueryTreeDevice(Func<TreeDeviceItemModel, bool> predicate)
    {
        return _deviceItems.Values.Where(predicate).ToList();
    }

    #endregion

    #region 设备设置与登录

    /// <summary>
    /// 修改设备别名（在设备上），结果（ResultData&lt;object&gt;）在 UI 线程上经 callback 交出
    /// </summary>
    public void Rename(DeviceModel device, string aliasName, Action<object> callback)
    {
        // The result is handed to the callback on the UI thread.
        _ = RenameAsync(device, aliasName).ContinueWith(x => UiDispatcherProvider.Post(() => callback?.Invoke(x.Result)), TaskScheduler.Default);
    }

    private async Task<ResultData<object>> RenameAsync(DeviceModel device, string aliasName)
    {
        var result = await new SysRepository(device).SetAliasAsync(aliasName).ConfigureAwait(false);
        NLogHelper.LogInfo(LogModuleType.Device, $"{device.Sn} 重命名为 {aliasName}：{result.IsSuccess} code={result.Code}");
        if (result.IsSuccess)
        {
            // The local name changes only after the device accepts it.
            device.AliasName = aliasName;
            RefreshItem(device);
            PersistLater(device);
        }

        return result;
    }

    /// <summary>
    /// 批量重命名：每台设备一个新名称
    /// </summary>
    public List<DeviceOperationResult> BatchRename(List<(DeviceModel Device, string AliasName)> renames)
    {
        // All renames run at once. The caller is blocked until every one finishes, and results
        // keep the input order. Code 72 gets its own failure reason.
        return Task.WhenAll(renames.Select(async x =>
        {
            var result = await RenameAsync(x.Device, x.AliasName).ConfigureAwait(false);
            return Result(x.Device, result.IsSuccess, result.Code == 72 ? "PureSymbolsNotAllowed" : "Device_RenameFailed");
        })).GetAwaiter().GetResult().ToList();
    }

    /// <summary>
    /// 更新本地记录的屏幕分辨率
    /// </summary>
    public void ResetScreenSize(DeviceModel device, int width, int height)
    {
        device.ScreenWidth = width;
        device.ScreenHeight = height;
        RefreshItem(device);
        PersistLater(device);
    }

    /// <summary>
    /// 批量登录：用输入的密码登录，成功后保存密码并自动登录
    /// </summary>
    public List<DeviceOperationResult> BatchLogin(List<DeviceModel> devices, string password)
    {
        return Task.WhenAll(devices.Select(async device =>
        {
            // Login uses a temporary model, so a wrong password is never stored on the saved
            // device.
            var login = new DeviceModel { Sn = device.Sn, IpAddress = device.IpAddress, TerminalEntrancePortHttps = device.TerminalEntrancePortHttps, Password = password };
            bool success = await LoginAsync(login, true, "BatchLogin").ConfigureAwait(false);
            if (success)
            {
                device.Password = password;
                device.Token = login.Token;
                device.Version = login.Version;
                device.AutoLogin = true;
                device.Status = DeviceStatus.Online;
                PersistLater(device);
            }

            return Result(device, success, "Device_LoginFailed");
        })).GetAwaiter().GetResult().Select(Refreshed).ToList();
    }

    /// <summary>
    /// 批量修改密码（设备需已登录），成功后保存新密码
    /// </summary>
    public List<DeviceOperationResult> BatchChangePassword(List<DeviceModel> devices, string oldPassword, string newPassword)
    {
        return Task.WhenAll(devices.Select(async device =>
        {
            // Every device is given the same old password.
            var result = await new SysRepository(device).ModifyPasswordAsync(oldPassword, newPassword).ConfigureAwait(false);
            if (result.IsSuccess)
            {
                device.Password = newPassword;
                PersistLater(device);
            }

            return Result(device, result.IsSuccess, "Device_ChangePwdFailed");
        })).GetAwaiter().GetResult().ToList();
    }

    /// <summary>
    /// 批量退出登录：设备仍在线，但未登录，之后不再自动登录
    /// </summary>
    public List<DeviceOperationResult> BatchLogout(List<DeviceModel> devices)
    {
        return Task.WhenAll(devices.Select(async device =>
        {
            var result = await new SysRepository(device).LogoutAsync().ConfigureAwait(false);
            if (result.IsSuccess)
            {
                // Turning off AutoLogin stops the next search from logging the device back in.
                device.Token = null;
                device.AutoLogin = false;
                device.Status = DeviceStatus.Idle;
                PersistLater(device);
            }

            return Result(device, result.IsSuccess, "Device_logoutFailed");
        })).GetAwaiter().GetResult().Select(Refreshed).ToList();
    }

    private static DeviceOperationResult Result(DeviceModel device, bool success, string failReason) => new DeviceOperationResult
    {
        Sn = device?.Sn,
        DeviceName = device?.AliasName,
        Success = success,
        FailReason = success ? null : failReason,
    };

    private DeviceOperationResult Refreshed(DeviceOperationResult result)
    {
        // A null Sn becomes an empty key, so it simply finds no item.
        if (_deviceItems.TryGetValue(result.Sn ?? string.Empty, out var item))
        {
            item.Refresh();
        }

        RaiseTreeChanged();
        return result;
    }

    #endregion

    #region 设备树（UI 线程）

    private void AddGroupItem(DeviceGroupModel group)
    {
        // A null or unknown Pid puts the group under the root. Level is taken from the real
        // parent, not the stored value.
        var parent = _groupItems.TryGetValue(group.Pid ?? string.Empty, out var p) ? p : DeviceTreeModel;
        var item = new TreeGroupItemModel { Id = group.Id, Pid = parent.Id, Name = group.Name, Level = parent.Level + 1, GroupType = group.GroupType };
        _groupItems[item.Id] = item;
        // Groups are kept ahead of devices. For example, with children [g1, g2, d1] the new group
        // is inserted at index 2.
        parent.Children.Insert(parent.Children.Count(x => x.IsGroup), item);
    }

    private void AddDeviceItem(DeviceModel device)
    {
        var item = new TreeDeviceItemModel { Id = device.Sn, DeviceModel = device };
        // For a duplicate Sn the first item is kept and nothing is added.
        if (_deviceItems.TryAdd(device.Sn, item))
        {
            var parent = _groupItems.TryGetValue(device.DeviceGroupId ?? string.Empty, out var p) ? p : DeviceTreeModel;
            SetParent(item, parent);
            parent.Children.Add(item);
        }
    }

    private void MoveDeviceItem(TreeDeviceItemModel device, TreeGroupItemModel group)
    {
        // The old parent must be found from Pid before SetParent overwrites it.
        ParentOf(device).Children.Remove(device);
        SetParent(device, group);
        group.Children.Add(device);
        NLogHelper.LogInfo(LogModuleType.Device, $"设备 {device.SN} 移到分组 {group.Name}");
    }

    private static void SetParent(TreeDeviceItemModel device, TreeGroupItemModel group)
    {
        device.Pid = group.Id;
        device.Level = group.Level + 1;
        // DeviceGroupId is the value that gets persisted.
        device.DeviceModel.DeviceGroupId = group.Id;
    }

    private TreeGroupItemModel ParentOf(TreeItemModel item) => _groupItems.TryGetValue(item.Pid ?? string.Empty, out var parent) ? parent : DeviceTreeModel;

    /// <summary>
    /// Depth-first order: each child comes before its own descendants.
    /// </summary>
    private static IEnumerable<TreeItemModel> Descendants(TreeItemModel item) => item.Children.SelectMany(x => Descendants(x).Prepend(x));

    private void RefreshItem(DeviceModel device)
    {
        if (_deviceItems.TryGetValue(device.Sn, out var item))
        {
            item.Refresh();
        }
    }

    /// <summary>
    /// This fires on the calling thread, which may be a pool thread.
    /// </summary>
    private void RaiseTreeChanged() => DeviceTreeChanged?.Invoke(DeviceTreeModel);

    /// <summary>
    /// 在 UI 线程上修改设备树（没有 UI 线程时就地执行，也一次只改一处）
    /// </summary>
    private void OnUiThread(Action action) => UiDispatcherProvider.Invoke(() =>
    {
        // The lock keeps changes one at a time even when there is no UI thread. It is re-entrant
        // on the same thread.
        lock (_treeLock)
        {
            action();
        }
    });

    #endregion

    #region 持久化

    private static DeviceStartupSnapshot LoadStartupSnapshot()
    {
        // Ordering by Level puts each parent before its children for AddGroupItem.
        var groups = new DataAccessBase<DeviceGroupEntity>().QueryBySql<DeviceGroupEntity>("SELECT * FROM DeviceGroup ORDER BY Level, OrderIndex")
            .Select(x => new DeviceGroupModel { Id = x.Id, Pid = x.Pid, Name = x.Name, Level = x.Level, GroupType = (GroupType)x.GroupType, OrderIndex = x.OrderIndex })
            .ToList();
        var devices = new DataAccessBase<DeviceEntity>().QueryBySql<DeviceEntity>("SELECT * FROM Device ORDER BY OrderIndex")
            .Select(x => new DeviceModel
            {
                Sn = x.Sn,
                AliasName = x.AliasName,
                IpAddress = x.IpAddress,
                ProductName = x.ProductName,
                ModelId = x.ModelId,
                TerminalEntrancePortHttps = x.TerminalEntrancePortHttps,
                TerminalEntrancePortWebSocket = x.TerminalEntrancePortWebSocket,
                ScreenWidth = x.ScreenWidth,
                ScreenHeight = x.ScreenHeight,
                Password = x.Password,
                AutoLogin = x.AutoLogin,
                IsAppointIp = x.IsAppointIp,
                DeviceGroupId = x.DeviceGroupId,
                OrderIndex = x.OrderIndex,
                CreatedTime = x.CreatedTime,
                Status = DeviceStatus.Offline,
            })
            .ToList();
        return new DeviceStartupSnapshot(groups, devices);
    }

    private void PersistLater(DeviceModel device)
    {
        _pendingPersist[device.Sn] = device;
        // Only the first change in a window schedules a write. Later changes join the pending set.
        if (Interlocked.Exchange(ref _persistScheduled, 1) == 0)
        {
            _ = Task.Delay(PersistDelay).ContinueWith(_ => PersistPending(), TaskScheduler.Default);
        }
    }

    private void PersistPending()
    {
        // The flag is cleared before writing, so changes made during the write schedule another
        // pass.
        Interlocked.Exchange(ref _persistScheduled, 0);
        // 延迟写与 Flush 一次一个：Flush 等正在进行的写落盘后再写余下的，写完才返回
        lock (_persistLock)
        {
            WritePending();
        }
    }

    private void WritePending()
    {
        if (_pendingPersist.IsEmpty)
        {
            return;
        }

        var db = new DataAccessBase<DeviceEntity>();
        // TryRemove claims each entry, so a device dropped by RemoveDeviceModelBySn in the
        // meantime is skipped.
        foreach (var sn in _pendingPersist.Keys)
        {
            if (!_pendingPersist.TryRemove(sn, out var device))
            {
                continue;
            }

            var entity = new DeviceEntity
            {
                Sn = device.Sn,
                AliasName = device.AliasName,
                IpAddress = device.IpAddress,
                ProductName = device.ProductName,
                ModelId = device.ModelId,
                TerminalEntrancePortHttps = device.TerminalEntrancePortHttps,
                TerminalEntrancePortWebSocket = device.TerminalEntrancePortWebSocket,
                ScreenWidth = device.ScreenWidth,
                ScreenHeight = device.ScreenHeight,
                Password = device.Password,
                AutoLogin = device.AutoLogin,
                IsAppointIp = device.IsAppointIp,
                DeviceGroupId = device.DeviceGroupId,
                OrderIndex = device.OrderIndex,
            };
            // If no row was updated, the device is new and gets inserted.
            if (!db.Update(entity))
            {
                db.Insert(entity);
            }
        }
    }

    /// <summary>
    /// 立即写入尚未落盘的设备（先等正在进行的延迟写落盘），最多等 timeout
    /// </summary>
    public Task FlushPendingDevicePersistAsync(TimeSpan timeout)
    {
        // On timeout the returned task throws TimeoutException, but the write keeps running.
        return Task.Run(PersistPending).WaitAsync(timeout);
    }

    #endregion
}

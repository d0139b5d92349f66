/*
 * Keeps string key-value settings in memory, one shared instance per file name, and persists them
 * as JSON under the "SpConfig" config folder. The constructor loads the file once, and reads then
 * touch only the in-memory dictionary. Each change rewrites the whole file, either on the
 * background queue or on the calling thread.
 */
using System.Collections.Concurrent;
using Config;
using Newtonsoft.Json;
using Brireria.Base.Log;
using static Brireria.Base.Log.LogModuleType;


namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 对标android shared preference的sp类
/// </summary>
public class SharePreference
{
    /// <summary>
    /// Instances are keyed by file name; since the constructor is protected, outside code obtains
    /// one through GetInstance.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SharePreference> _instances = new();

    public static SharePreference GetInstance(string fileName = "EvtavoSharePreference.json")
    {
        return _instances.GetOrAdd(fileName, key => new SharePreference(key));
    }
    
    private readonly string _filePath;

    private readonly ConcurrentDictionary<string, string> _keyValueDic = new ConcurrentDictionary<string, string>();

    private readonly object _locker = new object();

    protected SharePreference(string fileName)
    {
        _filePath = CommonFolderHelper.GetConfigPath(fileName, "SpConfig");
        InitData();
    }

    /// <summary>
    /// 存储数据
    /// </summary>
    private bool Save()
    {
        // The lock stops concurrent saves from writing the file at once; each writes a full
        // snapshot, so the last one to run decides the file content.
        lock (_locker)
        {
            //序列化字典并存储到文件
            string spString = JsonConvert.SerializeObject(_keyValueDic);
            FileManager.WriteToFile(_filePath, spString);
        }

        return true;
    }

    /// <summary>
    /// 存储键值
    /// </summary>
    /// <param name="key">key</param>
    /// <param name="value">value</param>
    public void SetValue(string key, string value)
    {
        _keyValueDic[key] = value;
        // Readers see the new value at once, but the file write is only queued and this method
        // returns first; SetValueSync writes before returning.
        TaskAsyncHelper.RunAsync(() =>
        {
            Save();
        });
    }

    /// <summary>
    /// 同步设置值
    /// </summary>
    /// <param name="key"></param>
    /// <param name="value"></param>
    public void SetValueSync(string key, string value)
    {
        _keyValueDic[key] = value;
        Save();
    }

    /// <summary>
    /// 移除kv键值
    /// </summary>
    public void RemoveValue(string key)
    {
        _keyValueDic.TryRemove(key, out _);
        TaskAsyncHelper.RunAsync(() =>
        {
            Save();
        });
    }

    /// <summary>
    /// 读取 
    /// </summary>
    public string GetValue(string key)
    {
        if (!_keyValueDic.TryGetValue(key, out string? value))
        {
            // A missing key reads as an empty string; TryGetValue tells a missing key from an
            // empty value.
            return string.Empty;
        }

        return value;
    }

    /// <summary>
    /// 尝试获取值
    /// </summary>
    /// <param name="key"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public bool TryGetValue(string key, out string value)
    {
        return _keyValueDic.TryGetValue(key, out value);
    }

    private void InitData()
    {
        try
        {
            NLogHelper.LogInfo(SETTING, "开始初始化数据InitData");
            // A null result skips the loop, and any exception is logged rather than thrown from
            // the constructor, so the instance then starts empty.
            var readFromFile = FileManager.ObjectFromFilePath<Dictionary<string, string>>(_filePath);
            if (readFromFile != null)
            {
                foreach (KeyValuePair<string, string> pair in readFromFile)
                {
                    _keyValueDic.TryAdd(pair.Key, pair.Value);
                    NLogHelper.LogDebug(SETTING, $"初始化数据InitData key={pair.Key}");
                }
            }

            NLogHelper.LogInfo(SETTING, "结束初始化数据InitData");
        }
        catch (Exception e)
        {
            NLogHelper.LogError(GENERAL, "SharePreference init error", e);
        }
    }


    public Dictionary<string, string> GetAllKeyValue()
    {
        // Returns a copy, so callers can change it without touching stored settings.
        return new Dictionary<string, string>(_keyValueDic);
    }
}

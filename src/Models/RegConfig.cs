/*
 * Stores settings as registry values under HKEY_CURRENT_USER\Software\<assembly name>, with one
 * subkey per group name, turning values into registry strings or numbers and back. The static
 * constructor opens or creates that root key only on Windows. Elsewhere hKey stays null, and every
 * registry method returns false, null or default. Read seeds a missing value through Write and
 * converts the stored text with StringToObject. ObjectToString is a separate text conversion for
 * scalars, sets and lists that Write does not use.
 */
namespace Ava6627DFU.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Microsoft.Win32; //RegistryKey

/// <summary>
/// Windows系统写入注册表，读取配置数据
/// 包含序列化存储功能，支持基础数据类型
/// 示例：RegConfig.Write("key", nameof(item), item);
/// </summary>
public static class RegConfig
{
    /// <summary>
    /// 注册客户端
    /// </summary>
    private static readonly RegistryKey? hKey;
    /// <summary>
    /// Runs once before first use. CreateSubKey opens the key if it exists and creates it if it is
    /// missing, and the writable flag lets later calls create subkeys and set values under it.
    /// </summary>
    static RegConfig()
    {
        if (OperatingSystem.IsWindows())
        {
            string appName = Assembly.GetExecutingAssembly().GetName().Name!;
            hKey = Registry.CurrentUser.CreateSubKey(@"Software\" + appName, true);
        }
    }

    /// <summary>
    /// 读写开关子键及值
    /// </summary>
    /// <typeparam name="T">目标类型枚举值</typeparam>
    /// <param name="key"></param>
    /// <param name="item"></param>
    /// <param name="def"></param>
    /// <returns></returns>
    public static T? Read<T>(string key, string item, object? def)
    {
        // Reads item under subkey key and converts it to T. A missing value is first written as
        // def (through Write, so collections are flattened and a null def writes nothing) and then
        // read back, so the first read also seeds the registry. An empty key or item gives
        // default(T).
        if (OperatingSystem.IsWindows())
        {
            if (hKey != null && !string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(item))
            {
                using RegistryKey? subKey = hKey.CreateSubKey(key, true);
                // The CreateSubKey call above creates the group subkey during a read too, so
                // reading an unknown group leaves an empty subkey behind.
                if (subKey == null) return default(T);
                var val = subKey.GetValue(item);
                if (val == null)
                {
                    Write(key, item, def!);
                }
                val = subKey.GetValue(item);
                if (val == null)
                {
                    return default(T);
                }
                else return StringToObject<T>(val.ToString() ?? string.Empty);
            }
            else return default(T);
        }
        else return default(T);
    }
    /// <summary>
    /// 写入值
    /// </summary>
    /// <param name="key"></param>
    /// <param name="item"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static bool Write(string key, string item, object value)
    {
        if (OperatingSystem.IsWindows())
        {
            // A null value, an empty key or item, or a missing root key returns false without
            // touching the registry.
            if (hKey != null && !string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(item) && value != null)
            {
                using RegistryKey? subKey = hKey.CreateSubKey(key, true);
                if (subKey == null) return false;
                // Collections of int, uint, float, double and string are flattened to one comma-separated
                // string, e.g. [1, 2, 3] is stored as "1,2,3". Items must not contain commas,
                // since reading splits on every comma.
                if (value is ICollection<int>)
                    value = string.Join(",", (ICollection<int>)value);

                if (value is ICollection<uint>)
                    value = string.Join(",", (ICollection<uint>)value);

                if (value is ICollection<float>)
                    value = string.Join(",", (ICollection<float>)value);

                if (value is ICollection<double>)
                    value = string.Join(",", (ICollection<double>)value);

                if (value is ICollection<string>)
                    value = string.Join(",", (ICollection<string>)value);

                // Values not flattened above go to SetValue as they are, which stores an int as a
                // DWORD and most other types as their text.
                subKey.SetValue(item, value);
                return true;
            }
            else return false;
        }
        else return false;
    }

    /// <summary>
    /// 判断指定项是否存在
    /// </summary>
    /// <param name="key">RegistryKey</param>
    /// <returns></returns>
    public static bool IsRegistryKeyExist(string key)
    {
        // Answers whether key names a direct child of the root key with exactly matching case.
        if (OperatingSystem.IsWindows())
        {
            if (hKey == null || string.IsNullOrEmpty(key)) return false;
            using RegistryKey? subKey = hKey.OpenSubKey(key, true);
            if (subKey == null) return false;
            var names = hKey.GetSubKeyNames();
            if (names == null) return false;
            // Windows opens subkeys regardless of case and follows nested paths, but this loop
            // compares the root's direct child names with ==. So "setup" for an existing "Setup",
            // or a path like "a\b", returns false.
            foreach (var item in names)
            {
                if (item == key) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 删除指定项
    /// </summary>
    /// <param name="key">RegistryKey</param>
    /// <param name="valueName">ValueName</param>
    /// <returns></returns>
    public static bool DeleteRegistryKey(string key, string valueName)
    {
        // Removes the single value named valueName from subkey key, not the subkey itself. Returns
        // true only when a value with exactly that name was found and deleted, and false when the
        // subkey or the value is missing.
        if (OperatingSystem.IsWindows())
        {
            if (hKey == null || string.IsNullOrEmpty(key)) return false;
            using RegistryKey? subKey = hKey.OpenSubKey(key, true);
            if (subKey == null) return false;
            var names = subKey.GetValueNames();
            if (names == null) return false;
            foreach (var item in names)
            {
                if (item == valueName)
                {
                    subKey.DeleteValue(valueName);
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// 获取注册表的指定KEY中的所有值名称
    /// </summary>
    /// <param name="key">根路径</param>
    /// <returns></returns>
    public static string[]? GetSubKeyNames(string key)
    {
        // Returns the value names, not the subkey names, of the given subkey. Returns null when
        // key is empty or the subkey cannot be opened.
        if (OperatingSystem.IsWindows())
        {
            if (hKey == null || string.IsNullOrEmpty(key)) return null;

            using RegistryKey? subKey = hKey.OpenSubKey(key, true);
            if (subKey == null) return null;
            var result = subKey.GetValueNames();
            return result;
        }
        else return null;
    }

    /// <summary>
    /// 对象类型转字符串
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static string? ObjectToString(object obj)
    {
        // Matches exact runtime types only, so a type not listed here, such as List<uint> or a
        // subclass of List<int>, yields an empty string. A null object yields null.
        if (obj == null) return null;

        string str = string.Empty;
        try
        {
            if (obj.GetType() == typeof(int))
                str = ((int)obj).ToString();
            else if (obj.GetType() == typeof(short))
                str = ((short)obj).ToString();
            else if (obj.GetType() == typeof(ushort))
                str = ((UInt16)obj).ToString();
            else if (obj.GetType() == typeof(uint))
                str = ((uint)obj).ToString();
            else if (obj.GetType() == typeof(long))
                str = ((long)obj).ToString();
            else if (obj.GetType() == typeof(ulong))
                str = ((ulong)obj).ToString();
            else if (obj.GetType() == typeof(float))
                str = ((float)obj).ToString();
            else if (obj.GetType() == typeof(double))
                str = ((double)obj).ToString();
            else if (obj.GetType() == typeof(string))
                str = (string)obj;
            else if (obj.GetType() == typeof(HashSet<string>))
            {
                foreach (string s in (HashSet<string>)obj)
                    str += s + ",";
                // Items are joined with a trailing comma that TrimEnd removes. TrimEnd also strips
                // the commas of trailing empty items, so List<string> { "a", "" } becomes "a".
                // List<int> { 1, 2, 3 } gives "1,2,3", and an empty set gives "".
                str = str.TrimEnd(',');
            }
            else if (obj.GetType() == typeof(HashSet<Int32>))
            {
                foreach (int i in (HashSet<Int32>)obj)
                    str += i.ToString() + ",";
                str = str.TrimEnd(',');
            }
            else if (obj.GetType() == typeof(HashSet<UInt32>))
            {
                foreach (UInt32 ui in(HashSet<UInt32>)obj)
                    str += ui.ToString() + ",";
                str = str.TrimEnd(',');
            }
            else if (obj.GetType() == typeof(HashSet<float>))
            {
                foreach (float f in (HashSet<float>)obj)
                    str += f.ToString() + ",";
                str = str.TrimEnd(',');
            }
            else if (obj.GetType() == typeof(HashSet<double>))
            {
                foreach (double d in (HashSet<double>)obj)
                    str += d.ToString() + ",";
                str = str.TrimEnd(',');
            }
            else if (obj.GetType() == typeof(List<string>))
            {
                foreach (string s in (List<string>)obj)
                    str += s + ",";
                str = str.TrimEnd(',');
            }
            else if (obj.GetType() == typeof(List<Int32>))
            {
                foreach (int i in (List<Int32>)obj)
                    str += i.ToString() + ",";
                str = str.TrimEnd(',');
            }
            else if (obj.GetType() == typeof(List<double>))
            {
                foreach (double d in (List<double>)obj)
                    str += d.ToString() + ",";
                str = str.TrimEnd(',');
            }
        }
        catch { }
        return str;
    }
    /// <summary>
    /// 字符串转类型(OJBECT)
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="s"></param>
    /// <returns></returns>
    public static T? StringToObject<T>(string s)
    {
        // A null or empty string returns default(T), which for the set and list types is null
        // rather than an empty collection.
        if (string.IsNullOrEmpty(s)) return default(T);
        object? o = null;
        try
        {
            // Scalars go through Convert, which throws on bad or out-of-range text such as "70000"
            // for short. The catch below then returns default(T).
            if (typeof(T).Equals(typeof(int)))
                o = System.Convert.ToInt32(s);
            else if (typeof(T).Equals(typeof(short)))
                o = System.Convert.ToInt16(s);
            else if (typeof(T).Equals(typeof(UInt16)))
                o = System.Convert.ToUInt16(s);
            else if (typeof(T).Equals(typeof(UInt32)))
                o = System.Convert.ToUInt32(s);
            else if (typeof(T).Equals(typeof(long)))
                o = System.Convert.ToInt64(s);
            else if (typeof(T).Equals(typeof(ulong)))
                o = System.Convert.ToUInt64(s);
            else if (typeof(T).Equals(typeof(float)))
                o = System.Convert.ToSingle(s);
            else if (typeof(T).Equals(typeof(double)))
                o = System.Convert.ToDouble(s);
            else if (typeof(T).Equals(typeof(string)))
                o = s;
            else if (typeof(T).Equals(typeof(HashSet<string>)))
            {
                // String items are kept as split, including empty ones, so "a,,b" yields three
                // entries.
                o = new HashSet<string>();
                if (s.Length > 0)
                    o = s.Split(',').ToHashSet<string>();
            }
            else if (typeof(T).Equals(typeof(HashSet<Int32>)))
            {
                o = new HashSet<Int32>();
                if (s.Length > 0)
                {
                    string[] arr = s.Split(',');
                    foreach (var item in arr)
                    {
                        int v;
                        // TryParse skips items that do not parse, and duplicates collapse, so
                        // "1,x,3,3" gives the set {1, 3}.
                        if (Int32.TryParse(item, out v))
                            ((HashSet<Int32>)o).Add(v);
                    }
                }
            }
            else if (typeof(T).Equals(typeof(HashSet<UInt32>)))
            {
                o = new HashSet<UInt32>();
                if (s.Length > 0)
                {
                    string[] arr = s.Split(',');
                    foreach (var item in arr)
                    {
                        uint v;
                        if (UInt32.TryParse(item, out v))
                            ((HashSet<UInt32>)o).Add(v);
                    }
                }
            }
            else if (typeof(T).Equals(typeof(HashSet<float>)))
            {
                o = new HashSet<float>();
                if (s.Length > 0)
                {
                    string[] arr = s.Split(',');
                    foreach (var item in arr)
                    {
                        float v;
                        if (float.TryParse(item, out v))
                            ((HashSet<float>)o).Add(v);
                    }
                }
            }
            else if (typeof(T).Equals(typeof(HashSet<double>)))
            {
                o = new HashSet<double>();
                if (s.Length > 0)
                {
                    string[] arr = s.Split(',');
                    foreach (var item in arr)
                    {
                        double v;
                        if (double.TryParse(item, out v))
                            ((HashSet<double>)o).Add(v);
                    }
                }
            }
            else if (typeof(T).Equals(typeof(List<string>)))
            {
                o = new List<string>();
                if (s.Length > 0)
                    o = s.Split(",".ToCharArray()).ToList<string>();
            }
            else if (typeof(T).Equals(typeof(List<Int32>)))
            {
                o = new List<Int32>();
                if (s.Length > 0)
                {
                    // Unlike the sets, lists convert with Convert, so one bad item such as the x
                    // in "1,x,3" throws and the whole result becomes default(T).
                    List<string> ss = s.Split(',').ToList<string>();
                    foreach (string str in ss)
                    {
                        ((List<Int32>)o).Add(System.Convert.ToInt32(str));
                    }
                }
            }
            else if (typeof(T).Equals(typeof(List<double>)))
            {
                o = new List<double>();
                if (s.Length > 0)
                {
                    List<string> ss = s.Split(',').ToList<string>();
                    foreach (string str in ss)
                        ((List<double>)o).Add(System.Convert.ToDouble(str));
                }
            }
            // A T not handled above leaves o null. The cast then gives null for reference types
            // and throws for value types, which the catch turns into default(T).
            return (T?)o;
        }
        catch
        {
            return default(T);
        }
    }
}

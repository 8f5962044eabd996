/*
 * Stores favourite portals, keyed by rounded world position, in an in-memory set that is backed by
 * a line-per-key file in the BepInEx config folder. Init must run before Toggle, because it sets
 * the file path, loads existing entries and moves over any old config value. Every Toggle rewrites
 * the whole file.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PortalMap;

/// <summary>
/// 포탈별 즐겨찾기. 포탈 위치(반올림한 좌표)를 키로 삼아
/// config 폴더 아래의 별도 파일에 한 줄에 하나씩 저장합니다.
/// </summary>
public static class PortalFavorites
{
    private const string FileName = "com.solmelix.potalmap.favorites.dat";
    /// <summary>
    /// Holds "x:y:z" keys made by KeyOf; as a set, it stores each key only once.
    /// </summary>
    private static readonly HashSet<string> Favorites = new();
    private static readonly UTF8Encoding Utf8NoBom = new(false);
    private static string _path;

    public static void Init(ConfigFile config)
    {
        _path = Path.Combine(Paths.ConfigPath, FileName);

        // 예전에 즐겨찾기를 담던 config 항목. 값을 옮긴 뒤 비웁니다.
        var legacy = PortalMapConfig.Bind(config,
            "1 - General", "Favorite portals (internal)", "",
            "(더 이상 사용 안 함) 즐겨찾기는 config 폴더의 " + FileName + " 파일에 저장됩니다.",
            false);

        // An existing file always wins, and any old config value is then discarded without being
        // merged.
        if (File.Exists(_path))
        {
            try
            {
                // Lines are trimmed and blank ones are skipped; if reading fails partway, the
                // entries already added are kept.
                foreach (var line in File.ReadAllLines(_path, Utf8NoBom))
                    if (!string.IsNullOrWhiteSpace(line)) Favorites.Add(line.Trim());
            }
            catch (Exception ex)
            {
                PortalMapPlugin.Log.LogWarning($"즐겨찾기 파일을 읽지 못했습니다: {ex.Message}");
            }
        }
        else
        {
            // 파일이 아직 없을 때만 옛 config 항목의 값으로 채웁니다.
            foreach (var e in ZdoStringListField.SplitRaw(legacy.Value)) Favorites.Add(e);
            // Writes the file only when there was something to migrate, so an empty old value
            // creates no file.
            if (Favorites.Count > 0) Save();
        }

        // Cleared whether or not migration happened, so the old entry ends up empty after the
        // first run.
        if (legacy.Value != "") legacy.Value = "";
    }

    public static bool IsFavorite(ZDO zdo) => Favorites.Contains(KeyOf(zdo));

    public static void Toggle(ZDO zdo)
    {
        var key = KeyOf(zdo);
        // Remove returns false when the key was absent, which turns a single call into an
        // add-or-remove toggle.
        if (!Favorites.Remove(key)) Favorites.Add(key);
        Save();
    }

    private static void Save()
    {
        try
        {
            // Line order follows the set's enumeration order, so it can differ from the order
            // entries were added.
            File.WriteAllLines(_path, Favorites.ToArray(), Utf8NoBom);
        }
        catch (Exception ex)
        {
            PortalMapPlugin.Log.LogWarning($"즐겨찾기 파일을 저장하지 못했습니다: {ex.Message}");
        }
    }

    /// <summary>
    /// 포탈 위치를 정수로 반올림한 "x:y:z" 문자열을 키로 씁니다.
    /// </summary>
    private static string KeyOf(ZDO zdo)
    {
        // Example: position (12.4, 3.6, -7.6) gives "12:4:-8". Portals that round to the same
        // whole coordinates share one favourite.
        var pos = zdo.GetPosition();
        return $"{Mathf.RoundToInt(pos.x)}:{Mathf.RoundToInt(pos.y)}:{Mathf.RoundToInt(pos.z)}";
    }
}

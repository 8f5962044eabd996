using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace PortalMap
{
    public static class PortalFavorites
    {
        public static void Init(ConfigFile config)
        {
            _stored = PortalMapConfig.Bind(config, "1 - General", "Favorite portals (internal)", "",
                "즐겨찾기한 포탈 좌표 목록 - 자동 관리됨, 직접 수정하지 마세요.", false);
            foreach (string key in ZdoStringListField.SplitRaw(_stored.Value)) Favorites.Add(key);
        }

        public static bool IsFavorite(ZDO zdo) => Favorites.Contains(KeyOf(zdo));

        public static void Toggle(ZDO zdo)
        {
            string key = KeyOf(zdo);
            if (!Favorites.Remove(key)) Favorites.Add(key);
            _stored.Value = ZdoStringListField.JoinRaw(Favorites);
        }

        // 동기화하지 않는 클라이언트 로컬 설정에 좌표 키로 저장되므로 다른 클라이언트와 공유되지 않는다.
        private static string KeyOf(ZDO zdo)
        {
            Vector3 pos = zdo.GetPosition();
            return $"{Mathf.RoundToInt(pos.x)}:{Mathf.RoundToInt(pos.y)}:{Mathf.RoundToInt(pos.z)}";
        }

        private static ConfigEntry<string> _stored = null!;
        private static readonly HashSet<string> Favorites = new();
    }
}

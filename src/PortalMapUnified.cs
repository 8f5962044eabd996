using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Guilds;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;


namespace PortalMap
{
    public static class PortalPinAssets
    {
        private static Sprite _icon;
        private static bool _loaded;
        public static Sprite Icon
        {
            get { if (!_loaded) Load(); return _icon; }
        }
        private static void Load()
        {
            _loaded = true;
            try
            {
                Sprite reused = TryReuseAlreadyLoadedBundle();
                if (reused != null)
                {
                    _icon = reused;
                    PortalMapPlugin.Log.LogInfo("[PortalPinAssets] reused an already-loaded 'potal' asset bundle from another mod instead of loading our own copy (avoided AssetBundle collision).");
                    return;
                }

                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                // Match the embedded bundle by its ".potal" suffix only.
                string resource = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(".potal", System.StringComparison.OrdinalIgnoreCase));
                if (resource == null)
                {
                    PortalMapPlugin.Log.LogWarning("[PortalPinAssets] embedded 'potal' asset bundle not found.");
                    return;
                }

                using (System.IO.Stream s = asm.GetManifestResourceStream(resource))
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    s.CopyTo(ms);
                    AssetBundle bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                    if (bundle == null)
                    {
                        PortalMapPlugin.Log.LogWarning("[PortalPinAssets] AssetBundle.LoadFromMemory returned null.");
                        return;
                    }
                    // Prefer the asset named "potal", otherwise take the first
                    // usable sprite the bundle carries.
                    _icon = LoadNamedAsset(bundle, "potal") ?? ExtractSprite(bundle);
                    bundle.Unload(false);
                    if (_icon == null)
                        PortalMapPlugin.Log.LogWarning("[PortalPinAssets] no usable sprite found in 'potal' bundle - falling back to vanilla pin icon.");
                }
            }
            catch (System.Exception ex) { PortalMapPlugin.Log.LogWarning("[PortalPinAssets] failed to load 'potal' asset bundle: " + ex.Message); }
        }
        /// <summary>
        /// Scans AssetBundle.GetAllLoadedAssetBundles() for a bundle already
        /// carrying a usable "potal" asset before we load our own copy, so
        /// that two mods shipping the same bundle don't collide.
        /// </summary>
        private static Sprite TryReuseAlreadyLoadedBundle()
        {
            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle == null) continue;
                try
                {
                    Sprite sprite = LoadNamedAsset(bundle, "potal");
                    if (sprite != null) return sprite;
                }
                catch (System.Exception ex)
                {
                    PortalMapPlugin.Log.LogDebug("[PortalPinAssets] skipped a loaded bundle while scanning for a reusable 'potal' asset: " + ex.Message);
                }
            }
            return null;
        }
        
        /// <summary>
        /// Loads a bundle asset by exact name and normalizes it to a Sprite,
        /// covering the common shapes a bundle can carry:
        /// native Sprite, bare Texture2D, or a prefab whose root or
        /// descendants holds the icon (SpriteRenderer / UI.Image /
        /// MeshRenderer .mainTexture). Shared by both the reuse-existing-bundle
        /// and loaded-own-bundle paths.
        /// </summary>
        private static Sprite LoadNamedAsset(AssetBundle bundle, string name)
        {
            Sprite direct = bundle.LoadAsset<Sprite>(name);
            if (direct != null) return direct;

            Texture2D tex = bundle.LoadAsset<Texture2D>(name);
            if (tex != null) return TextureToSprite(tex);

            GameObject prefab = bundle.LoadAsset<GameObject>(name);
            if (prefab != null)
            {
                SpriteRenderer sr = prefab.GetComponentInChildren<SpriteRenderer>(true);
                if (sr != null && sr.sprite != null) return sr.sprite;
                Image image = prefab.GetComponentInChildren<Image>(true);
                if (image != null && image.sprite != null) return image.sprite;
                MeshRenderer mr = prefab.GetComponentInChildren<MeshRenderer>(true);
                if (mr != null && mr.sharedMaterial != null)
                {
                    Texture2D tmat = mr.sharedMaterial.mainTexture as Texture2D;
                    if (tmat != null) return TextureToSprite(tmat);
                }
            }
            return null;
        }
        /// <summary>
        /// Pulls the first usable Sprite out of our own freshly-loaded bundle:
        /// a Sprite, else a Texture2D, else a prefab whose
        /// SpriteRenderer / UI.Image / MeshRenderer carries one.
        /// </summary>
        private static Sprite ExtractSprite(AssetBundle bundle)
        {
            Sprite[] sprites = bundle.LoadAllAssets<Sprite>();
            if (sprites.Length > 0) return sprites[0];

            Texture2D[] textures = bundle.LoadAllAssets<Texture2D>();
            if (textures.Length > 0) return TextureToSprite(textures[0]);

            foreach (GameObject p in bundle.LoadAllAssets<GameObject>())
            {
                SpriteRenderer sr = p.GetComponentInChildren<SpriteRenderer>(true);
                if (sr != null && sr.sprite != null) return sr.sprite;
                Image image = p.GetComponentInChildren<Image>(true);
                if (image != null && image.sprite != null) return image.sprite;
                MeshRenderer mr = p.GetComponentInChildren<MeshRenderer>(true);
                if (mr != null && mr.sharedMaterial != null)
                {
                    Texture2D t = mr.sharedMaterial.mainTexture as Texture2D;
                    if (t != null) return TextureToSprite(t);
                }
            }
            return null;
        }
        private static Sprite TextureToSprite(Texture2D tex)
        {
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }
    }
    
    [HarmonyPatch]
    public static class PortalProximityVfx
    {
        public static ConfigEntry<bool> Enabled;
        public static void Init(ConfigFile config)
        {
            Enabled = PortalMapConfig.Bind(config, "6 - Portal Proximity VFX",
                "Enable VFX on proximity without paired target", true,
                "If on, a portal's glow VFX turns on when a teleportable player is nearby, even if the portal has no paired/connected target portal.",
                synchronized: true);
        }
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.UpdatePortal))]
        [HarmonyPostfix]
        private static void ForceGlowOnProximity(TeleportWorld __instance)
        {
            if (!Enabled.Value) return;
            ZNetView nview = __instance.m_nview;
            if (nview == null || !nview.IsValid() || __instance.m_proximityRoot == null) return;
            if (__instance.m_target_found == null) return;
            if (!PortalMapGeneralConfig.IsEligiblePortal(__instance.gameObject)) return;
            Player closestPlayer = Player.GetClosestPlayer(__instance.m_proximityRoot.position, __instance.m_activationRange);
            bool nearbyLocalTeleportable = closestPlayer != null &&
                                           (closestPlayer.IsTeleportable(__instance.m_allowAllItems) || __instance.m_allowAllItems);
            if (nearbyLocalTeleportable)
            {
                __instance.m_target_found.SetActive(true);
            }
        }
    }
    
    [HarmonyPatch]
    public static class PortalTagValidation
    {
        // 다른 포탈이 이미 같은 이름(대소문자 무시)을 쓰는 경우 새 이름 설정을
        // 거부하고 다른 이름을 입력하라는 메시지를 띄움.
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.SetText))]
        [HarmonyPrefix]
        private static bool OnSetText(TeleportWorld __instance, string text)
        {
            ZNetView nview = __instance.m_nview;
            if (nview == null || !nview.IsValid() || Player.m_localPlayer == null) return true;
            if (!PortalMapGeneralConfig.IsEligiblePortal(__instance.gameObject)) return true;
            if (string.IsNullOrWhiteSpace(text) || ZDOMan.instance == null) return true;

            ZDO myZdo = nview.GetZDO();
            bool duplicateExists = ZDOMan.instance.GetPortalList()
                .Any(other => other.m_uid != myZdo.m_uid
                              && PortalMapGeneralConfig.IsEligiblePortal(other)
                              && string.Equals(other.GetString(ZDOVars.s_tag, ""), text, System.StringComparison.OrdinalIgnoreCase));
            if (!duplicateExists) return true;

            bool korean = IsKorean();
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                korean
                    ? "이미 사용 중인 포탈 이름입니다: \"" + text + "\" — 다른 이름을 입력해주세요."
                    : "Portal name already in use: \"" + text + "\" — please choose a different name.");
            return false;
        }
        
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.RPC_SetTag))]
        [HarmonyPrefix]
        private static bool GuardRpcSetTag(TeleportWorld __instance, long sender)
        {
            ZNetView nview = __instance.m_nview;
            if (nview == null || !nview.IsValid()) return true;
            if (!PortalMapGeneralConfig.IsEligiblePortal(__instance.gameObject)) return true;

            ZDO zdo = nview.GetZDO();
            if (!PlayerIdentity.TryGetOnlinePlayerIdentity(sender, out long senderCharId, out _)) return false;
            PlayerIdentity.TryGetOnlineNormalizedId(sender, out string senderIdNormalized);
            return PortalAccessEvaluator.CanManage(zdo, senderCharId, senderIdNormalized);
        }
        private static bool IsKorean()
        {
            return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Korean";
        }
    }
    
    public static class PortalTeleporter
    {
        public static bool TryTeleport(ZDOID portalId)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(portalId);
            Player player = Player.m_localPlayer;
            if (zdo == null || player == null) return false;
            if (!player.IsTeleportable(CanCarryAllItems(zdo)))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return false;
            }
            if (!PortalAccessEvaluator.HasAccess(zdo))
            {
                player.Message(MessageHud.MessageType.Center, "이 포탈은 이용 권한이 없습니다.");
                return false;
            }
            if (!PortalFuel.TryConsume(player))
            {
                return false;
            }
            Vector3 pos = zdo.GetPosition();
            Quaternion rot = zdo.GetRotation();
            Vector3 targetPos = pos + rot * Vector3.forward + Vector3.up;
            player.TeleportTo(targetPos, rot, distantTeleport: true);
            return true;
        }
        // Any item may be carried as the ore setting allows: never when Blocked,
        // always with All, when the entry portal is a stone portal with StoneToAll,
        // and with StoneToStone only when the destination is a stone portal too.
        private static bool CanCarryAllItems(ZDO destination)
        {
            StoneOreMode mode = PortalMapGeneralConfig.StoneOreTransport.Value;
            if (mode == StoneOreMode.Blocked) return false;
            if (mode == StoneOreMode.All) return true;
            ZDO origin = ZDOMan.instance.GetZDO(PortalMapSession.EntryPortalId);
            if (origin == null || !PortalMapGeneralConfig.IsStonePortal(origin)) return false;
            return mode == StoneOreMode.StoneToAll || PortalMapGeneralConfig.IsStonePortal(destination);
        }
    }
    
    [HarmonyPatch]
    public static class PortalTracking
    {
        private static readonly Dictionary<ZDOID, Minimap.PinData> Pins = new Dictionary<ZDOID, Minimap.PinData>();
        private static readonly Dictionary<Minimap.PinData, ZDOID> PinToZdoId = new Dictionary<Minimap.PinData, ZDOID>();

        public static IEnumerable<ZDOID> GetVisiblePortalIds() => Pins.Keys;
        public static bool TryGetClosestPortalPin(Vector3 worldPoint, float radius, out ZDOID portalId)
        {
            portalId = ZDOID.None;
            foreach (Minimap.PinData pin in Pins.Values) { pin.m_save = true; }
            Minimap.PinData closest = Minimap.instance.GetClosestPin(worldPoint, radius);
            foreach (Minimap.PinData pin in Pins.Values) { pin.m_save = false; }
            if (closest == null) return false;
            return PinToZdoId.TryGetValue(closest, out portalId);
        }
        /// <summary>
        /// Per-frame memo of the local player's guild member ids.
        /// RefreshPin/GetDisplayPosition can run many times within one frame,
        /// so they share one snapshot.
        /// </summary>
        private static int _guildSnapshotFrame = -1;
        private static HashSet<string> _guildSnapshotCache;
        /// <summary>
        /// Per-frame memo of GetClusterCandidates(). GetDisplayPosition runs
        /// once per RefreshPin call, and RefreshPin can run many times
        /// within one frame.
        /// </summary>
        private static int _clusterCandidatesFrame = -1;
        private static List<ZDO> _clusterCandidatesCache = new List<ZDO>();
        /// <summary>
        /// Rebuilds a single portal's minimap pin (position and name), or
        /// removes it when the local player has no access.
        /// </summary>
        public static void RefreshPin(ZDO zdo)
        {
            if (Pins.TryGetValue(zdo.m_uid, out var existing))
            {
                Minimap.instance.RemovePin(existing);
                Pins.Remove(zdo.m_uid);
                PinToZdoId.Remove(existing);
            }

            if (!PortalAccessEvaluator.HasAccess(zdo, GetGuildSnapshotForThisFrame())) return;
            Vector3 displayPos = GetDisplayPosition(zdo);
            Minimap.PinData pin = CreatePin(displayPos, PortalZdoFields.GetDisplayName(zdo));
            Pins[zdo.m_uid] = pin;
            PinToZdoId[pin] = zdo.m_uid;
        }
        private static HashSet<string> GetGuildSnapshotForThisFrame()
        {
            if (_guildSnapshotFrame != Time.frameCount)
            {
                _guildSnapshotFrame = Time.frameCount;
                _guildSnapshotCache = PortalAccessEvaluator.SnapshotMyGuildMemberIds();
            }
            return _guildSnapshotCache;
        }
        /// <summary>
        /// Memoizes the pre-declutter candidate set (eligible portals the
        /// local player has access to) for the duration of a frame,
        /// mirroring GetGuildSnapshotForThisFrame's own memo.
        /// </summary>
        private static List<ZDO> GetClusterCandidates()
        {
            if (_clusterCandidatesFrame != Time.frameCount)
            {
                _clusterCandidatesFrame = Time.frameCount;
                HashSet<string> guildMemberIds = GetGuildSnapshotForThisFrame();
                _clusterCandidatesCache = ZDOMan.instance.GetPortalList()
                    .Where(other => PortalMapGeneralConfig.IsEligiblePortal(other) &&
                                    PortalAccessEvaluator.HasAccess(other, guildMemberIds))
                    .ToList();
            }
            return _clusterCandidatesCache;
        }
        private static Vector3 GetDisplayPosition(ZDO zdo)
        {
            Vector3 basePos = zdo.GetPosition();
            if (!PortalMapGeneralConfig.DeclutterPortalPins.Value || ZDOMan.instance == null) return basePos;

            // Nearby portal pins overlap on the minimap, so spread this
            // portal's own minimap pin (not the ZDO position or portal teleport
            // destination) away from the cluster center.
            float clusterRadius = PortalMapGeneralConfig.PinClusterRadius.Value;
            var cluster = GetClusterCandidates()
                .Where(other => Vector3.Distance(other.GetPosition(), basePos) < clusterRadius)
                // Order by m_uid.ToString() so every client computes the same
                // spread order for a given cluster.
                .OrderBy(other => other.m_uid.ToString())
                .ToList();
            if (cluster.Count <= 1) return basePos;

            int index = cluster.FindIndex(other => other.m_uid == zdo.m_uid);
            float angle = index * (360f / cluster.Count) * Mathf.Deg2Rad;
            Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * PortalMapGeneralConfig.PinSpreadRadius.Value;
            return basePos + offset;
        }
        private static Minimap.PinData CreatePin(Vector3 pos, string name)
        {
            Minimap.PinData pin = Minimap.instance.AddPin(pos, Minimap.PinType.Icon4, name, false, false);
            if (PortalPinAssets.Icon != null) pin.m_icon = PortalPinAssets.Icon;
            return pin;
        }
        
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
        [HarmonyPostfix]
        private static void ForcePortalNameColor()
        {
            foreach (var kvp in Pins)
            {
                var pin = kvp.Value;
                ZDO zdo = ZDOMan.instance.GetZDO(kvp.Key);
                if (zdo == null) continue;

                bool stone = PortalMapGeneralConfig.IsStonePortal(zdo);
                Color target = stone
                    ? PortalMapGeneralConfig.StonePortalColor
                    : PortalModeExtensions.GetColor(PortalZdoFields.GetMode(zdo));

                if (pin.m_NamePinData?.PinNameText != null && pin.m_NamePinData.PinNameText.color != target)
                    pin.m_NamePinData.PinNameText.color = target;
                if (stone && pin.m_iconElement != null && pin.m_iconElement.color != target)
                    pin.m_iconElement.color = target;
            }
        }
        
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.RPC_SetTag))]
        [HarmonyPostfix]
        private static void OnPortalTagChanged(TeleportWorld __instance)
        {
            var nview = __instance.m_nview;
            if (nview == null || !nview.IsValid()) return;
            if (!PortalMapGeneralConfig.IsEligiblePortal(__instance.gameObject)) return;
            RefreshPin(nview.GetZDO());
        }
        private static void InitializeNewPortal(ZDO zdo)
        {
            PortalZdoFields.SetMode(zdo, PortalMapGeneralConfig.DefaultPortalMode.Value);
            PortalZdoFields.SetOwner(zdo, Player.m_localPlayer.GetPlayerID(), Player.m_localPlayer.GetPlayerName(), PlayerIdentity.GetMyNormalizedId());
        }
        // A portal placed by the local player gets its default mode and owner
        // once its creator is set. Awake below covers portals whose creator
        // was already set by the time Awake runs.
        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        [HarmonyPostfix]
        private static void OnPieceCreatorSet(Piece __instance, long uid)
        {
            TeleportWorld tw = __instance.GetComponent<TeleportWorld>();
            if (tw == null || Player.m_localPlayer == null || uid != Player.m_localPlayer.GetPlayerID()) return;
            ZNetView nview = tw.m_nview;
            if (nview == null || !nview.IsValid() || !PortalMapGeneralConfig.IsEligiblePortal(tw.gameObject)) return;

            ZDO zdo = nview.GetZDO();
            if (PortalZdoFields.IsInitialized(zdo)) return;
            InitializeNewPortal(zdo);
            RefreshPin(zdo);
        }
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Awake))]
        [HarmonyPostfix]
        private static void OnPortalAwake(TeleportWorld __instance)
        {
            ZNetView nview = __instance.m_nview;
            if (nview == null || !nview.IsValid()) return;
            if (!PortalMapGeneralConfig.IsEligiblePortal(__instance.gameObject)) return;

            ZDO zdo = nview.GetZDO();
            Piece piece = __instance.GetComponent<Piece>();
            if (piece != null && Player.m_localPlayer != null && piece.GetCreator() == Player.m_localPlayer.GetPlayerID())
            {
                if (!PortalZdoFields.IsInitialized(zdo))
                {
                    InitializeNewPortal(zdo);
                }
                else if (PortalZdoFields.GetOwnerCharId(zdo) != Player.m_localPlayer.GetPlayerID())
                {
                    // The stored owner differs from the creator: hand the
                    // portal back to the local player who built it.
                    PortalZdoFields.SetOwner(zdo, Player.m_localPlayer.GetPlayerID(), Player.m_localPlayer.GetPlayerName(), PlayerIdentity.GetMyNormalizedId());
                }
                else
                {
                    PortalZdoFields.EnsureOwnerInitialized(nview, zdo);
                }
            }
            RefreshPin(zdo);
        }
        // Prefix, so the portal's ZDO id can still be read before the
        // object is destroyed.
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy))]
        [HarmonyPrefix]
        private static void OnPortalDestroyed(GameObject go)
        {
            if (go == null) return;
            TeleportWorld tw = go.GetComponent<TeleportWorld>();
            if (tw == null || tw.m_nview == null) return;
            var zdoId = tw.m_nview.GetZDO()?.m_uid ?? ZDOID.None;
            if (zdoId == ZDOID.None) return;
            if (Pins.TryGetValue(zdoId, out var pin))
            {
                if (Minimap.instance != null) Minimap.instance.RemovePin(pin);
                Pins.Remove(zdoId);
                PinToZdoId.Remove(pin);
            }
        }
        
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        [HarmonyPostfix]
        private static void OnGameStart()
        {
            Pins.Clear();
            PinToZdoId.Clear();
            PeriodicPinSync.started = false;
        }
        
        // Re-syncs all portal pins every two seconds so that pins follow
        // changes in the portal list and in access rights.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.Start))]
        private static class PeriodicPinSync
        {
            internal static bool started;
            [HarmonyPostfix]
            private static void Postfix(Minimap __instance)
            {
                if (started) return;
                started = true;
                __instance.StartCoroutine(Loop());
            }
            private static IEnumerator Loop()
            {
                yield return null;
                while (true)
                {
                    SyncAllPins();
                    yield return new WaitForSeconds(2.0f);
                }
            }
        }
        private static void SyncAllPins()
        {
            if (Minimap.instance == null || ZDOMan.instance == null) return;

            HashSet<string> guildMemberIds = GetGuildSnapshotForThisFrame();
            HashSet<ZDOID> validPortalIds = new HashSet<ZDOID>();
            foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
            {
                if (!PortalMapGeneralConfig.IsEligiblePortal(zdo)) continue;
                validPortalIds.Add(zdo.m_uid);
                bool shouldShow = PortalAccessEvaluator.HasAccess(zdo, guildMemberIds);
                bool shown = Pins.ContainsKey(zdo.m_uid);
                // A shown pin is also rebuilt when its decluttered position moved, e.g. because
                // a portal joined or left its cluster.
                if (shouldShow != shown || (shown && Pins[zdo.m_uid].m_pos != GetDisplayPosition(zdo))) RefreshPin(zdo);
            }
            // Clean up pins whose portals are no longer in the portal list.
            foreach (ZDOID staleId in Pins.Keys.Except(validPortalIds).ToList())
            {
                if (Pins.TryGetValue(staleId, out var pin))
                {
                    Minimap.instance.RemovePin(pin);
                    Pins.Remove(staleId);
                    PinToZdoId.Remove(pin);
                }
            }
        }
    }
    
    // === Portal mode / owner / tag persistence ===
    public static class PortalZdoFields
    {
        private const string ModeKey = "PotalMap PortalMode";
        private const string OwnerCharIdKey = "PotalMap OwnerCharId";
        private const string OwnerNameKey = "PotalMap OwnerName";
        private const string OwnerIdNormalizedKey = "PotalMap OwnerIdNormalized";
        private const string TagsKey = "PotalMap Tags";

        public static bool IsInitialized(ZDO zdo) => zdo.GetLong(OwnerCharIdKey, 0L) != 0L;
        public static PortalMode GetMode(ZDO zdo) => (PortalMode)zdo.GetInt(ModeKey, 0);
        public static void SetMode(ZDO zdo, PortalMode mode) => zdo.Set(ModeKey, (int)mode);
        public static long GetOwnerCharId(ZDO zdo) => zdo.GetLong(OwnerCharIdKey, 0L);
        public static string GetOwnerName(ZDO zdo) => zdo.GetString(OwnerNameKey, "");
        public static string GetOwnerIdNormalized(ZDO zdo) => zdo.GetString(OwnerIdNormalizedKey, "");
        public static void SetOwner(ZDO zdo, long charId, string name, string idNormalized)
        {
            zdo.Set(OwnerCharIdKey, charId);
            zdo.Set(OwnerNameKey, name);
            zdo.Set(OwnerIdNormalizedKey, idNormalized);
        }
        /// <summary>
        /// Idempotently (re)applies local-player ownership metadata.
        /// If the portal is already ours, only a missing or stale normalized
        /// id is backfilled. Otherwise ownership is taken only for a portal
        /// that is not yet initialized or that the local player created.
        /// </summary>
        public static void EnsureOwnerInitialized(ZNetView nview, ZDO zdo)
        {
            if (Player.m_localPlayer == null) return;
            if (IsInitialized(zdo) && GetOwnerCharId(zdo) == Player.m_localPlayer.GetPlayerID())
            {
                // Owner is already ours; backfill the normalized id in place
                // if it is missing or stale.
                var myNormalizedId = PlayerIdentity.GetMyNormalizedId();
                if (GetOwnerIdNormalized(zdo) != myNormalizedId)
                {
                    var oldNormalizedId = GetOwnerIdNormalized(zdo);
                    SetOwner(zdo, GetOwnerCharId(zdo), GetOwnerName(zdo), myNormalizedId);
                    PortalMapPlugin.Log.LogInfo($"[PortalZdoFields] Backfilled stale OwnerIdNormalized for portal {zdo.m_uid} ('{oldNormalizedId}' -> '{myNormalizedId}').");
                }
                return;
            }
            // Not ours -- only take it over if it is brand new or we are the
            // actual placer of this portal.
            if (IsInitialized(zdo))
            {
                var piece = nview.GetComponent<Piece>();
                if (piece == null || piece.GetCreator() != Player.m_localPlayer.GetPlayerID()) return;
            }
            nview.ClaimOwnership();
            SetOwner(zdo, Player.m_localPlayer.GetPlayerID(), Player.m_localPlayer.GetPlayerName(), PlayerIdentity.GetMyNormalizedId());
        }
        public static IReadOnlyList<string> GetTags(ZDO zdo) => ZdoStringListField.Read(zdo, TagsKey);
        public static void SetTags(ZDO zdo, IEnumerable<string> tags) => ZdoStringListField.Write(zdo, TagsKey, tags);

        /// <summary>
        /// Pin/context-menu display name: the portal's tag, or "Portal" when
        /// the tag is empty.
        /// </summary>
        public static string GetDisplayName(ZDO zdo)
        {
            string tag = zdo.GetString(ZDOVars.s_tag, "");
            return string.IsNullOrEmpty(tag) ? "Portal" : tag;
        }
    }
    // === sender별 × key별 쿨다운 ===
    public static class RpcCooldownGuard
    {
        // Collects entries idle longer than this on the periodic cleanup pass.
        private const float StaleAfterSeconds = 120f;
        // Throttles the cleanup pass, not the per-call check itself.
        private const float CleanupIntervalSeconds = 60f;
        private static readonly Dictionary<(long sender, string key), float> LastAccepted =
            new Dictionary<(long, string), float>();
        private static float _lastCleanup;

        public static bool TryConsume(long sender, string key, float cooldownSeconds)
        {
            float now = Time.time;
            if (now - _lastCleanup > CleanupIntervalSeconds)
            {
                CleanupStaleEntries(now);
                _lastCleanup = now;
            }

            var dictKey = (sender, key);
            if (LastAccepted.TryGetValue(dictKey, out float last) && now - last < cooldownSeconds)
            {
                return false;
            }
            LastAccepted[dictKey] = now;
            return true;
        }
        
        // Entries are only overwritten on their own key's next call --
        // senders/keys that are never seen again would otherwise accumulate
        // forever with no removal path at all.
        private static void CleanupStaleEntries(float now)
        {
            List<(long sender, string key)> stale = null;
            foreach (var kvp in LastAccepted)
            {
                if (now - kvp.Value <= StaleAfterSeconds) continue;
                if (stale == null) stale = new List<(long, string)>();
                stale.Add(kvp.Key);
            }
            if (stale == null) return;
            foreach (var key in stale) LastAccepted.Remove(key);
        }
    }
    // A 0x1f (ASCII unit separator) delimited string list stored as a single ZDO
    // string entry, exposed as an IReadOnlyList<string>
    // instead of ad-hoc string.Split/string.Join at every call site.
    public static class ZdoStringListField
    {
        private const char Delimiter = '\u001f';
        public static IReadOnlyList<string> Read(ZDO zdo, string key) => SplitRaw(zdo.GetString(key, ""));
        public static void Write(ZDO zdo, string key, IEnumerable<string> values) => zdo.Set(key, JoinRaw(values));
        public static IReadOnlyList<string> SplitRaw(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return System.Array.Empty<string>();
            return raw.Split(Delimiter);
        }
        public static string JoinRaw(IEnumerable<string> values) => string.Join(Delimiter.ToString(), values);
    }
}

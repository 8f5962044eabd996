using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PortalMap;

// Owns the left-side portal browser panel shown on the large map during a portal session:
// - Injects a portal list under Minimap.m_largeRoot.
// - Keeps the list grouped by mode and sorted by name, with favorites at top and stone portals last.
// - Supports gamepad selection, favorite toggling, and teleporting.
[HarmonyPatch]
public static class PortalBrowserPanel
{
    // State --------------------------
    public static ConfigEntry<bool> Enabled = null!;
    private static GameObject? _panel;
    private static Transform? _portalListParent;
    private static ScrollRect? _scrollRect;

    // Keep rows + id so highlight/refresh work without hidden internal dictionaries.
    private static readonly List<(ZDOID Id, GameObject Row)> _rows = new();
    private static ZDOID _selectedId;

    private static readonly Color SelectedRowColor = new(1f, 1f, 1f, 0.35f);
    private static readonly Color DefaultRowColor = new(1f, 1f, 1f, 0.05f);

    // Own group order (guild first).
    private static readonly PortalMode[] GroupOrder = { PortalMode.Guild, PortalMode.Private, PortalMode.Public };
    private static readonly Color FavoriteColor = new(1f, 0.65f, 0.2f); // orange

    // ----- Config registration -----
    public static void Init(ConfigFile config)
    {
        Enabled = PortalMapConfig.Bind(config, "5 - Portal Browser",
            "Enable portal browser panel",
            true,
            "If off, the portal name list on the left side of the large map is not shown.",
            true);
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
    [HarmonyPostfix]
    private static void OnSetMapMode(Minimap.MapMode mode)
    {
        if (!Enabled.Value) return;

        // MapMode.Large + PortalMapSession.Active is the signal that the portal map is shown.
        if (mode == Minimap.MapMode.Large && PortalMapSession.Active)
        {
            EnsurePanel();
            _panel!.SetActive(true);
            RefreshPortalList();
        }
        else if (_panel != null)
        {
            _panel.SetActive(false);
        }
    }


    // ----- Panel construction (runtime, no prefab) -----
    private static void EnsurePanel()
    {
        if (_panel != null) return;

        _panel = new GameObject("PortalMapBrowserPanel", typeof(RectTransform));
        // Parent under Minimap.m_largeRoot so native maximized-map visibility logic handles hide/show automatically.
        _panel.transform.SetParent(Minimap.instance.m_largeRoot.transform, false);

        var rect = (RectTransform)_panel.transform;
        rect.anchorMin = new Vector2(0, 0.5f);
        rect.anchorMax = new Vector2(0, 0.5f);
        rect.pivot = new Vector2(0, 0.5f);
        rect.anchoredPosition = new Vector2(20, 0);
        rect.sizeDelta = new Vector2(190, 720);

        var bg = _panel.AddComponent<Image>();
        bg.color = new Color(0, 0, 0, 0.75f);

        var panelLayout = _panel.AddComponent<VerticalLayoutGroup>();
        panelLayout.padding = new RectOffset(8, 8, 8, 8);
        panelLayout.spacing = 4;
        panelLayout.childControlHeight = true;
        panelLayout.childForceExpandHeight = false;

        AddHeader(_panel.transform, "Portal_Map");

        _portalListParent = BuildPortalListScroll(_panel.transform);
    }
    
    // Vertical scroll view (mouse wheel / gamepad axis via ScrollRect) filling remaining panel height below the header — rows are added without limit.
    private static RectTransform BuildPortalListScroll(Transform parent)
    {
        var scrollObj = new GameObject("PortalListScroll", typeof(RectTransform));
        scrollObj.transform.SetParent(parent, false);
        scrollObj.AddComponent<LayoutElement>().flexibleHeight = 1;

        // Invisible background keeps the masked viewport area clickable when scrolling.
        scrollObj.AddComponent<Image>().color = new Color(1, 1, 1, 0.01f);
        scrollObj.AddComponent<RectMask2D>();

        var contentObj = new GameObject("Content", typeof(RectTransform));
        contentObj.transform.SetParent(scrollObj.transform, false);
        var contentRect = (RectTransform)contentObj.transform;
        contentRect.anchorMin = new Vector2(0, 1);
        contentRect.anchorMax = new Vector2(1, 1);
        contentRect.pivot = new Vector2(0.5f, 1);
        contentRect.anchoredPosition = Vector2.zero;
        contentRect.sizeDelta = Vector2.zero;

        var contentLayout = contentObj.AddComponent<VerticalLayoutGroup>();
        contentLayout.spacing = 2;
        contentLayout.childControlHeight = true;
        contentLayout.childForceExpandHeight = false;

        // ContentSizeFitter so Content height tracks its inner rows; ScrollRect scrolls it inside the mask.
        var fitter = contentObj.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Thin vertical scrollbar along the right edge of the list.
        var scrollbarObj = new GameObject("Scrollbar", typeof(RectTransform));
        scrollbarObj.transform.SetParent(scrollObj.transform, false);
        var scrollbarRect = (RectTransform)scrollbarObj.transform;
        scrollbarRect.anchorMin = new Vector2(1, 0);
        scrollbarRect.anchorMax = new Vector2(1, 1);
        scrollbarRect.pivot = new Vector2(1, 1);
        scrollbarRect.sizeDelta = new Vector2(6, 0);
        scrollbarRect.anchoredPosition = Vector2.zero;
        // Faint track; AutoHide hides the bar unless Content height > viewport.
        scrollbarObj.AddComponent<Image>().color = new Color(1, 1, 1, 0.08f);

        var scrollbar = scrollbarObj.AddComponent<Scrollbar>();
        scrollbar.direction = Scrollbar.Direction.BottomToTop;

        var handleObj = new GameObject("Handle", typeof(RectTransform));
        handleObj.transform.SetParent(scrollbarObj.transform, false);
        var handleImage = handleObj.AddComponent<Image>();
        handleImage.color = new Color(1, 1, 1, 0.25f);
        var handleRect = (RectTransform)handleObj.transform;
        handleRect.anchorMin = Vector2.zero;
        handleRect.anchorMax = Vector2.one;
        handleRect.sizeDelta = Vector2.zero;
        scrollbar.handleRect = handleRect;
        scrollbar.targetGraphic = handleImage;

        var scrollRect = scrollObj.AddComponent<ScrollRect>();
        scrollRect.horizontal = false;
        scrollRect.vertical = true;
        scrollRect.movementType = ScrollRect.MovementType.Clamped;
        scrollRect.viewport = (RectTransform)scrollObj.transform;
        scrollRect.content = contentRect;
        scrollRect.verticalScrollbar = scrollbar;
        scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        scrollRect.verticalScrollbarSpacing = -3f;
        _scrollRect = scrollRect;

        return contentRect;
    }

    private static void AddHeader(Transform parent, string text)
    {
        var headerObj = new GameObject("Header", typeof(RectTransform));
        headerObj.transform.SetParent(parent, false);
        var headerText = headerObj.AddComponent<Text>();
        headerText.font = UiRowFactory.GetFont();
        headerText.text = text;
        headerText.fontSize = 27;
        headerText.color = new Color(1f, 0.85f, 0.4f);
        headerObj.AddComponent<LayoutElement>().minHeight = 34;
    }

    private static void AddBlankLine(Transform parent)
    {
        var obj = new GameObject("BlankLine", typeof(RectTransform));
        obj.transform.SetParent(parent, false);
        obj.AddComponent<LayoutElement>().minHeight = 13;
    }

    // ----- Sorted portal rows -----

    // Resolves the tracked visible portal ids to their ZDOs, skipping any that are no longer loaded.
    private static IEnumerable<(ZDOID id, ZDO zdo)> GetVisiblePortals()
    {
        foreach (var id in PortalTracking.GetVisiblePortalIds())
        {
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null) yield return (id, zdo);
        }
    }

    // Clear & rebuild when panel shows or user toggles favorites.
    private static void RefreshPortalList()
    {
        if (_portalListParent == null) return;

        foreach (Transform child in _portalListParent)
            Object.Destroy(child.gameObject);
        _rows.Clear();

        var portals = GetVisiblePortals()
            .Select(p => (p.id, p.zdo, name: PortalZdoFields.GetDisplayName(p.zdo), mode: PortalZdoFields.GetMode(p.zdo)))
            .ToList();
        portals.Sort((a, b) => string.Compare(a.name, b.name, System.StringComparison.CurrentCulture));

        bool isFirstSection = true;

        var favorites = portals.Where(p => PortalFavorites.IsFavorite(p.zdo)).ToList();
        if (favorites.Count > 0)
        {
            AddSectionHeader(_portalListParent, "즐겨찾기", FavoriteColor);
            foreach (var (id, zdo, name, mode) in favorites)
                CreatePortalRow(id, zdo, $"{GroupLabel(mode)} - {name}");
            isFirstSection = false;
        }

        foreach (var mode in GroupOrder)
        {
            var group = portals.Where(p => p.mode == mode && !PortalFavorites.IsFavorite(p.zdo) && !PortalMapGeneralConfig.IsStonePortal(p.zdo)).ToList();
            if (group.Count == 0) continue;

            if (!isFirstSection) AddBlankLine(_portalListParent);
            isFirstSection = false;
            AddSectionHeader(_portalListParent, GroupLabel(mode), mode.GetColor());
            foreach (var (id, zdo, name, _) in group)
                CreatePortalRow(id, zdo, name);
        }

        var stonePortals = portals.Where(p => PortalMapGeneralConfig.IsStonePortal(p.zdo) && !PortalFavorites.IsFavorite(p.zdo)).ToList();
        if (stonePortals.Count > 0)
        {
            if (!isFirstSection) AddBlankLine(_portalListParent);
            isFirstSection = false;
            AddSectionHeader(_portalListParent, "---Stone Portal---", PortalMapGeneralConfig.StonePortalColor);
            foreach (var (id, zdo, name, _) in stonePortals)
                CreatePortalRow(id, zdo, name);
        }

        // Start at top; keep the previous selection if it still exists after rebuild, otherwise select the first row.
        if (_scrollRect != null) _scrollRect.verticalNormalizedPosition = 1f;

        if (_rows.Count > 0 && !_rows.Exists(r => r.Id == _selectedId))
        {
            _selectedId = _rows[0].Id;
        }
        UpdateSelectionHighlight();
        ScrollToSelection();
    }

    // One-line Korean labels — rows show name only, group header carries mode.
    private static string GroupLabel(PortalMode mode) => mode switch
    {
        PortalMode.Guild   => "길드",
        PortalMode.Private => "개인",
        PortalMode.Public  => "공개",
        _                  => mode.ToString(),
    };

    // Divider + header for one group.
    private static void AddSectionHeader(Transform parent, string text, Color color)
    {
        // Subtle divider so groups are visually distinct beyond color.
        var dividerObj = new GameObject("Divider", typeof(RectTransform));
        dividerObj.transform.SetParent(parent, false);
        dividerObj.AddComponent<Image>().color = new Color(1, 1, 1, 0.15f);
        dividerObj.AddComponent<LayoutElement>().minHeight = 1;

        var headerObj = new GameObject("SectionHeader", typeof(RectTransform));
        headerObj.transform.SetParent(parent, false);
        var headerText = headerObj.AddComponent<Text>();
        headerText.font = UiRowFactory.GetFont();
        headerText.text = text;
        headerText.fontSize = 20;
        headerText.color = color;
        headerObj.AddComponent<LayoutElement>().minHeight = 24;
    }

    private static void CreatePortalRow(ZDOID id, ZDO zdo, string label)
    {
        var row = UiRowFactory.CreateRow(_portalListParent!, label,
            () => TeleportTo(id),
            () => ToggleFavorite(zdo));

        // Narrow column needs smaller label text; also tighten row height.
        var text = row.transform.Find("Label").GetComponent<Text>();
        text.fontSize = 17;
        var layout = row.GetComponent<LayoutElement>();
        layout.minHeight = 20;
        layout.preferredHeight = 20;

        _rows.Add((id, row));
    }

    private static void ToggleFavorite(ZDO zdo)
    {
        PortalFavorites.Toggle(zdo);
        RefreshPortalList();
    }

    private static void TeleportTo(ZDOID portalId)
    {
        // Same path a map pin click uses: on a successful teleport, close the map to Small.
        if (PortalTeleporter.TryTeleport(portalId)) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
    }

    // ----- Gamepad selection in the list (DPad/left stick navigates, A teleports, Y toggles favorite) -----
    // Keyboard/mouse scrolling is handled natively by ScrollRect (see BuildPortalListScroll).
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
    [HarmonyPostfix]
    private static void OnMinimapUpdate()
    {
        if (!Enabled.Value || _panel == null || !_panel.activeSelf || !ZInput.IsExclusiveGamepadActive()) return;
        if (_rows.Count == 0) return;

        if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown"))
            MoveSelection(1);
        else if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp"))
            MoveSelection(-1);

        if (ZInput.GetButtonDown("JoyButtonA"))
        {
            TeleportTo(_selectedId);
        }
        else if (ZInput.GetButtonDown("JoyButtonY"))
        {
            var zdo = ZDOMan.instance.GetZDO(_selectedId);
            if (zdo != null) ToggleFavorite(zdo);
        }
    }

    private static void MoveSelection(int delta)
    {
        int index = _rows.FindIndex(r => r.Id == _selectedId);
        int next = Mathf.Clamp((index < 0 ? 0 : index) + delta, 0, _rows.Count - 1);
        if (_rows[next].Id == _selectedId) return;

        _selectedId = _rows[next].Id;
        UpdateSelectionHighlight();
        ScrollToSelection();
    }

    private static void UpdateSelectionHighlight()
    {
        foreach (var (id, row) in _rows)
            row.GetComponent<Image>().color = id == _selectedId ? SelectedRowColor : DefaultRowColor;
    }

    // Keep selected row inside list viewport. ScrollRect can already have scrolled, so the row offset
    // must be compared against Content.anchoredPosition and the viewport height.
    private static void ScrollToSelection()
    {
        if (_scrollRect == null) return;

        int index = _rows.FindIndex(r => r.Id == _selectedId);
        if (index < 0) return;

        RectTransform content = _scrollRect.content;
        RectTransform viewport = _scrollRect.viewport;

        // Layout dirty flag may lag behind child changes; force rebuild so rect.y offsets are current before comparing.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);

        var row = (RectTransform)_rows[index].Row.transform;
        float rowTop = -row.anchoredPosition.y;
        float rowBottom = rowTop + row.rect.height;
        float viewTop = content.anchoredPosition.y;
        float viewBottom = viewTop + viewport.rect.height;

        if (rowTop < viewTop)
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, rowTop);
        else if (rowBottom > viewBottom)
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, rowBottom - viewport.rect.height);
    }
}

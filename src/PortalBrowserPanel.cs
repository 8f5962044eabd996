/*
 * Builds and maintains a portal list panel on the large map, opened and closed from a Harmony
 * postfix on the map-mode change. The panel is built once and reused. Each refresh destroys every
 * row and rebuilds the sections from the currently visible portals, in this order: favourites,
 * access-type groups, then stone portals. The rows are recorded in `_rows` in display order. Mouse
 * clicks and gamepad input both act through the shared `_selectedId`. That selection, and the set
 * of collapsed section keys, survive rebuilds because they are static.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PortalMap
{
    [HarmonyPatch]
    public static class PortalBrowserPanel
    {
        /// <summary>
        /// Bound in `Init`. The patches read it before doing anything, so `Init` must run before
        /// the map first changes mode.
        /// </summary>
        public static ConfigEntry<bool> Enabled = null!;
        private static GameObject? _panel;
        private static Transform? _portalListParent;
        /// <summary>
        /// Mirrors the visible portal rows, top to bottom. Gamepad movement and highlighting work
        /// by index into this list, so rows inside collapsed sections are not in it.
        /// </summary>
        private static readonly List<(ZDOID id, GameObject row)> _rows = new();
        private static ScrollRect? _scrollRect;
        /// <summary>
        /// The selection is kept by portal id rather than by row, so it survives the list being
        /// rebuilt. It may refer to a portal that no longer has a row.
        /// </summary>
        private static ZDOID _selectedId;

        private static readonly Color SelectedRowColor = new Color(1f, 1f, 1f, 0.35f);
        /// <summary>
        /// Matches the background alpha that `UiRowFactory.CreateRow` gives a new row, so
        /// deselected rows look unchanged.
        /// </summary>
        private static readonly Color DefaultRowColor = new Color(1f, 1f, 1f, 0.05f);
        private static readonly PortalMode[] GroupOrder = { PortalMode.Guild, PortalMode.Private, PortalMode.Public };
        private static readonly Color FavoriteColor = new Color(1f, 0.65f, 0.2f);
        /// <summary>
        /// Holds the keys of folded sections: "fav", "stone", or a `PortalMode` name. Being static,
        /// the folding persists across map openings.
        /// </summary>
        private static readonly HashSet<string> _collapsed = new HashSet<string>();

        public static void Init(ConfigFile config)
        {
            Enabled = PortalMapConfig.Bind(config, "5 - Portal Browser", "Enable portal browser panel", true,
                "If off, the portal name list on the left side of the large map is not shown.");
        }

        [HarmonyPatch(typeof(Minimap), "SetMapMode")]
        [HarmonyPostfix]
        private static void OnSetMapMode(Minimap.MapMode mode)
        {
            // With the setting off the panel is never shown, and one built earlier is hidden.
            // The panel is shown only on the large map while a session is active. Any other mode
            // hides it, and switching to the small map after a teleport lands here too.
            if (Enabled.Value && mode == Minimap.MapMode.Large && PortalMapSession.Active)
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

        private static void EnsurePanel()
        {
            if (_panel != null) return;

            _panel = new GameObject("PortalMapBrowserPanel", typeof(RectTransform));
            // Parenting to the large map root means the panel is hidden whenever that root is
            // hidden.
            _panel.transform.SetParent(Minimap.instance.m_largeRoot.transform, false);

            var rect = (RectTransform)_panel.transform;
            // Anchored to the middle of the left edge, inset 20 units, and sized 190 by 720.
            rect.anchorMin = new Vector2(0f, 0.5f);
            rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(20f, 0f);
            rect.sizeDelta = new Vector2(190f, 720f);

            var bg = _panel.AddComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.75f);

            var layout = _panel.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(8, 8, 8, 8);
            layout.spacing = 4;
            layout.childControlHeight = true;
            // Children keep their preferred heights, so the scroll area's flexible height takes up
            // the rest of the panel below the header.
            layout.childForceExpandHeight = false;

            AddHeader(_panel.transform, "Portal_Map");

            _portalListParent = BuildPortalListScroll(_panel.transform);
        }

        private static RectTransform BuildPortalListScroll(Transform parent)
        {
            var scroll = new GameObject("PortalListScroll", typeof(RectTransform));
            scroll.transform.SetParent(parent, false);
            scroll.AddComponent<LayoutElement>().flexibleHeight = 1f;
            // A nearly transparent image gives the viewport a raycast target, so drag and wheel
            // events over empty space still reach the ScrollRect.
            var bg = scroll.AddComponent<Image>();
            bg.color = new Color(1f, 1f, 1f, 0.01f);
            // Clips rows that lie outside the viewport.
            scroll.AddComponent<RectMask2D>();

            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(scroll.transform, false);
            var contentRect = (RectTransform)content.transform;
            // Content is anchored to the top and stretched to full width. Its pivot is at the top,
            // so a positive anchored y scrolls the list downward, which `ScrollToSelection` relies
            // on.
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            contentRect.sizeDelta = Vector2.zero;
            var contentLayout = content.AddComponent<VerticalLayoutGroup>();
            contentLayout.spacing = 2;
            contentLayout.childControlHeight = true;
            contentLayout.childForceExpandHeight = false;
            var fitter = content.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // The fitter sets the content height to the layout's preferred height, and the
            // ScrollRect uses that height to compute its scroll range.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scrollbarGo = new GameObject("Scrollbar", typeof(RectTransform));
            scrollbarGo.transform.SetParent(scroll.transform, false);
            var sbRect = (RectTransform)scrollbarGo.transform;
            // The scrollbar is a 6-unit strip pinned to the right edge over the full height.
            sbRect.anchorMin = new Vector2(1f, 0f);
            sbRect.anchorMax = new Vector2(1f, 1f);
            sbRect.pivot = new Vector2(1f, 1f);
            sbRect.sizeDelta = new Vector2(6f, 0f);
            sbRect.anchoredPosition = Vector2.zero;
            var sbBg = scrollbarGo.AddComponent<Image>();
            sbBg.color = new Color(1f, 1f, 1f, 0.08f);
            var sb = scrollbarGo.AddComponent<Scrollbar>();
            sb.direction = Scrollbar.Direction.BottomToTop;
            var handle = new GameObject("Handle", typeof(RectTransform));
            handle.transform.SetParent(scrollbarGo.transform, false);
            var handleImg = handle.AddComponent<Image>();
            handleImg.color = new Color(1f, 1f, 1f, 0.25f);
            var handleRect = (RectTransform)handle.transform;
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            handleRect.sizeDelta = Vector2.zero;
            sb.handleRect = handleRect;
            sb.targetGraphic = handleImg;

            var scrollRect = scroll.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.viewport = (RectTransform)scroll.transform;
            scrollRect.content = contentRect;
            scrollRect.verticalScrollbar = sb;
            // With AutoHide, the scrollbar is hidden while the content fits inside the viewport.
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            scrollRect.verticalScrollbarSpacing = -3f;
            // Kept so refreshes and gamepad navigation can reset the scroll position or adjust it.
            _scrollRect = scrollRect;

            return contentRect;
        }

        private static void AddHeader(Transform parent, string text)
        {
            var go = new GameObject("Header", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var label = go.AddComponent<Text>();
            label.font = UiRowFactory.GetFont();
            label.text = text;
            label.fontSize = 27;
            label.color = new Color(1f, 0.85f, 0.4f);
            go.AddComponent<LayoutElement>().minHeight = 34f;
        }

        private static void AddBlankLine(Transform parent)
        {
            var go = new GameObject("BlankLine", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var le = go.AddComponent<LayoutElement>();
            le.minHeight = 13f;
        }

        /// <summary>
        /// Portal ids whose ZDO cannot be obtained locally are silently skipped.
        /// </summary>
        private static IEnumerable<(ZDOID id, ZDO zdo)> GetVisiblePortals()
        {
            foreach (var id in PortalTracking.GetVisiblePortalIds())
            {
                var zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null) yield return (id, zdo);
            }
        }

        /// <summary>
        /// `keepScroll` is true only when a section is folded or unfolded. Every other refresh
        /// jumps back to the top before scrolling to the selection.
        /// </summary>
        private static void RefreshPortalList(bool keepScroll = false)
        {
            if (_portalListParent == null) return;

            // Destroying every child also removes the dividers, headers and blank lines. `_rows`
            // is cleared in step so that no stale references remain. Destroy waits for the end of
            // the frame, so each child is first deactivated to keep it out of the forced layout
            // rebuild in `ScrollToSelection`.
            foreach (Transform child in _portalListParent)
            {
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            _rows.Clear();

            var portals = GetVisiblePortals()
                .Select(p => (p.id, p.zdo, name: PortalZdoFields.GetDisplayName(p.zdo), mode: PortalZdoFields.GetMode(p.zdo)))
                .ToList();
            // All sections reuse this name order, because each one filters the sorted list.
            portals.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.CurrentCulture));

            // Tracks whether a section has already been drawn, so a blank line separates sections
            // without leading the list.
            var firstSection = true;

            // Favourites are taken regardless of mode or stone status. Their labels carry the
            // group label because they leave their group.
            var favorites = portals.Where(p => PortalFavorites.IsFavorite(p.zdo)).ToList();
            if (favorites.Count > 0)
            {
                AddSectionHeader(_portalListParent, "fav", "즐겨찾기", FavoriteColor);
                if (!_collapsed.Contains("fav"))
                {
                   foreach (var (id, zdo, name, mode) in favorites)
                        CreatePortalRow(id, zdo, $"{GroupLabel(mode)} - {name}");
                }
                firstSection = false;
            }

            foreach (var mode in GroupOrder)
            {
                // A portal appears in at most one group section: it must have this mode and be
                // neither a favourite nor a stone portal.
                var group = portals
                    .Where(p => p.mode == mode)
                    .Where(p => !PortalFavorites.IsFavorite(p.zdo))
                    .Where(p => !PortalMapGeneralConfig.IsStonePortal(p.zdo))
                    .ToList();
                if (group.Count == 0) continue;
                if (!firstSection) AddBlankLine(_portalListParent);
                firstSection = false;
                AddSectionHeader(_portalListParent, mode.ToString(), GroupLabel(mode), mode.GetColor());
                if (!_collapsed.Contains(mode.ToString()))
                {
                    foreach (var (id, zdo, name, _) in group)
                        CreatePortalRow(id, zdo, name);
                }
            }

            // A stone portal that is also a favourite is listed only under favourites.
            var stonePortals = portals
                .Where(p => PortalMapGeneralConfig.IsStonePortal(p.zdo))
                .Where(p => !PortalFavorites.IsFavorite(p.zdo))
                .ToList();
            if (stonePortals.Count > 0)
            {
                if (!firstSection) AddBlankLine(_portalListParent);
                firstSection = false;
                AddSectionHeader(_portalListParent, "stone", "---Stone Portal---", PortalMapGeneralConfig.StonePortalColor);
                if (!_collapsed.Contains("stone"))
                {
                    foreach (var (id, zdo, name, _) in stonePortals)
                        CreatePortalRow(id, zdo, name);
                }
            }

            if (_scrollRect != null && !keepScroll)
                _scrollRect.verticalNormalizedPosition = 1f;

            // If the selected portal has no row, for example because it disappeared or its section
            // is folded, selection falls back to the first visible row. If there are no rows, the
            // stale id is left as it is.
            if (_rows.Count > 0 && !_rows.Exists(r => r.id == _selectedId))
            {
                _selectedId = _rows[0].id;
            }
            UpdateSelectionHighlight();
            ScrollToSelection();
        }

        /// <summary>
        /// Any mode without a specific label falls back to its enum name.
        /// </summary>
        private static string GroupLabel(PortalMode mode) => mode switch
        {
            PortalMode.Public => "공개",
            PortalMode.Private => "개인",
            PortalMode.Guild => "길드",
            _ => mode.ToString(),
        };

        private static void AddSectionHeader(Transform parent, string key, string text, Color color)
        {
            var separator = new GameObject("Divider", typeof(RectTransform));
            separator.transform.SetParent(parent, false);
            var sepImage = separator.AddComponent<Image>();
            sepImage.color = new Color(1f, 1f, 1f, 0.15f);
            var sepLayout = separator.AddComponent<LayoutElement>();
            sepLayout.minHeight = 1f;

            var go = new GameObject("SectionHeader", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var label = go.AddComponent<Text>();
            label.font = UiRowFactory.GetFont();
            // The arrow reflects the fold state when the header is built. Every click rebuilds the
            // list, so the arrow is never updated in place.
            var collapsed = _collapsed.Contains(key);
            label.text = (collapsed ? "► " : "▼ ") + text;
            label.fontSize = 20;
            label.color = color;
            go.AddComponent<LayoutElement>().minHeight = 24f;

            var button = go.AddComponent<Button>();
            button.targetGraphic = label;
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() =>
            {
                // `Remove` returns false when the key was absent, so one line toggles the fold.
                if (!_collapsed.Remove(key)) _collapsed.Add(key);
                // Rebuilds while keeping the scroll offset, although `ScrollToSelection` may still
                // move it to reveal the selected row.
                RefreshPortalList(true);
            });
        }

        private static void CreatePortalRow(ZDOID id, ZDO zdo, string label)
        {
            // Passes a left-click teleport action and a right-click favourite toggle. The id and
            // ZDO are captured per row.
            var row = UiRowFactory.CreateRow(_portalListParent!, label,
                () => TeleportTo(id),
                () => ToggleFavorite(zdo));
            // Depends on the factory naming the text child "Label". The factory's defaults of 24
            // height and size-14 font are overridden here.
            var txt = row.transform.Find("Label").GetComponent<Text>();
            txt.fontSize = 17;
            var le = row.GetComponent<LayoutElement>();
            le.minHeight = 20f;
            le.preferredHeight = 20f;
            _rows.Add((id, row));
        }

        private static void ToggleFavorite(ZDO zdo)
        {
            PortalFavorites.Toggle(zdo);
            // A full rebuild is needed because favouriting moves the portal between sections. It
            // also resets the scroll to the top.
            RefreshPortalList();
        }

        private static void TeleportTo(ZDOID portalId)
        {
            // The map returns to the small view only when the teleport succeeds, which in turn
            // hides this panel through `OnSetMapMode`.
            if (PortalTeleporter.TryTeleport(portalId))
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        }

        [HarmonyPatch(typeof(Minimap), "Update")]
        [HarmonyPostfix]
        private static void OnMinimapUpdate()
        {
            if (!Enabled.Value || _panel == null || !_panel.activeSelf) return;
            // Gamepad handling runs only while the gamepad is the exclusive input, so mouse use
            // never triggers these bindings.
            if (!ZInput.IsExclusiveGamepadActive()) return;
            if (_rows.Count == 0) return;

            // Movement is processed before the A and Y buttons, so a move and a press in the same
            // frame act on the newly selected row.
            if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown")) MoveSelection(1);
            else if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp")) MoveSelection(-1);

            if (ZInput.GetButtonDown("JoyButtonA"))
            {
                TeleportTo(_selectedId);
            }
            else if (ZInput.GetButtonDown("JoyButtonY"))
            {
                // The ZDO is looked up again because only the id is stored. A portal whose ZDO is
                // gone is ignored.
                var zdo = ZDOMan.instance.GetZDO(_selectedId);
                if (zdo != null) ToggleFavorite(zdo);
            }
        }

        private static void MoveSelection(int delta)
        {
            var i = _rows.FindIndex(r => r.id == _selectedId);
            // Clamped to the list bounds. With 5 rows and index 4 selected, +1 gives 5, which
            // clamps to 4, and the early return skips redundant work. If the selection has no row,
            // i is treated as 0, so moving down selects index 1.
            var next = Mathf.Clamp((i < 0 ? 0 : i) + delta, 0, _rows.Count - 1);
            if (_rows[next].id == _selectedId) return;
            _selectedId = _rows[next].id;
            UpdateSelectionHighlight();
            ScrollToSelection();
        }

        private static void UpdateSelectionHighlight()
        {
            foreach (var (id, row) in _rows)
            {
                var image = row.GetComponent<Image>();
                // Every row is repainted, which clears the previous highlight without having to
                // track which row held it.
                image.color = id == _selectedId ? SelectedRowColor : DefaultRowColor;
            }
        }

        private static void ScrollToSelection()
        {
            if (_scrollRect == null) return;
            var i = _rows.FindIndex(r => r.id == _selectedId);
            if (i < 0) return;

            var content = _scrollRect.content;
            var viewport = _scrollRect.viewport;
            // A forced layout rebuild is needed because rows created in this same call have no
            // positions yet until the layout group runs.
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);

            var row = (RectTransform)_rows[i].row.transform;
            // The negated anchored y is taken as the row's offset down from the content top.
            // Adding the row height gives its lower edge in the same downward units.
            var rowTop = -row.anchoredPosition.y;
            var rowBottom = rowTop + row.rect.height;

            // Content y is the current scroll offset, so the visible band runs from it down by the
            // viewport height.
            var viewTop = content.anchoredPosition.y;
            var viewBottom = viewTop + viewport.rect.height;

            // Scrolls only as far as needed. With a viewport of 600, a content y of 0, a row
            // offset of 700 and a height of 20, the bottom is 720, which exceeds 600, so the
            // content y becomes 120. A row above the band is aligned to the top instead.
            if (rowTop < viewTop)
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, rowTop);
            else if (rowBottom > viewBottom)
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, rowBottom - viewport.rect.height);
        }
    }
}

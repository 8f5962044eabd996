/*
 * Creates the basic list rows used by the panels and supplies a shared font. Each row is an
 * image-backed object with a stretched text child named "Label", which callers look up by that
 * name. A left-click button and a right-click handler are attached only when their actions are
 * given. The checkbox variant builds on a plain row, adding its own button and keeping its checked
 * state in a closure.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PortalMap
{
    public static class UiRowFactory
    {
        private static Font? _font;

        /// <summary>
        /// The font is created once and cached. If the OS Arial is unavailable, it falls back to
        /// Unity's built-in Arial.
        /// </summary>
        public static Font GetFont()
        {
            if (_font != null) return _font;
            _font = Font.CreateDynamicFontFromOSFont("Arial", 14);
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            return _font;
        }

        public static GameObject CreateRow(Transform parent, string label, Action? onClick, Action? onRightClick = null)
        {
            var row = new GameObject("Row", typeof(RectTransform));
            row.transform.SetParent(parent, false);
            var rowImage = row.AddComponent<Image>();
            rowImage.color = new Color(1f, 1f, 1f, 0.05f);
            var le = row.AddComponent<LayoutElement>();
            le.minHeight = 24f;
            le.preferredHeight = 24f;

            // Rows with no click action get no Button, which leaves the checkbox variant free to
            // add its own.
            if (onClick != null)
            {
                var button = row.AddComponent<Button>();
                button.targetGraphic = rowImage;
                button.onClick.AddListener(() => onClick());
            }

            var labelGo = new GameObject("Label", typeof(RectTransform));
            labelGo.transform.SetParent(row.transform, false);
            var labelText = labelGo.AddComponent<Text>();
            labelText.font = GetFont();
            labelText.text = label;
            labelText.fontSize = 14;
            labelText.color = Color.white;
            var rt = (RectTransform)labelGo.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // The label fills the row with 6 units of horizontal padding on each side.
            rt.offsetMin = new Vector2(6f, 0f);
            rt.offsetMax = new Vector2(-6f, 0f);

            if (onRightClick != null)
            {
                var router = row.AddComponent<RightClickRouter>();
                router.OnRightClick = onRightClick;
            }

            return row;
        }

        public static GameObject CreateCheckboxRow(Transform parent, string label, bool initialChecked, Action<bool> onToggle)
        {
            var state = initialChecked;
            // Passing an empty label and no action yields a bare row. `Refresh` then writes the
            // real text.
            var row = CreateRow(parent, "", null);
            var button = row.AddComponent<Button>();
            button.targetGraphic = row.GetComponent<Image>();

            void Refresh() => row.transform.Find("Label").GetComponent<Text>().text = (state ? "[x] " : "[ ] ") + label;
            Refresh();

            // The state is flipped and the label redrawn before the callback is invoked, so the
            // callback sees the new value.
            button.onClick.AddListener(() => { state = !state; Refresh(); onToggle(state); });
            return row;
        }

        /// <summary>
        /// A Button reacts only to the left mouse button, so this component forwards right clicks
        /// on the same row to a separate action.
        /// </summary>
        private sealed class RightClickRouter : MonoBehaviour, IPointerClickHandler
        {
            public Action? OnRightClick;

            public void OnPointerClick(PointerEventData eventData)
            {
                if (eventData.button == PointerEventData.InputButton.Right)
                    OnRightClick?.Invoke();
            }
        }
    }
}

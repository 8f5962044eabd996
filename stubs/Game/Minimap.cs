// Stand-in for the game's map, not the game: small and large modes, pins with their name text and
// icon, a plain screen-to-world mapping (screen x, y give world x, z), and the map's click actions,
// each with an effect the host can see.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Ping, None }

    public class PinNameData
    {
        public Text PinNameText;
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public Sprite m_icon;
        public PinNameData m_NamePinData;
        public Image m_iconElement;
    }

    public static Minimap instance;
    public GameObject m_smallRoot, m_largeRoot;
    public float m_removeRadius = 128f;
    public float m_largeZoom = 0.1f;
    public MapMode m_mode = MapMode.None;
    public readonly List<PinData> m_pins = new List<PinData>();
    public PinType m_selectedType = PinType.Icon0;
    /// <summary>Set when the pin name input was opened.</summary>
    public bool m_nameInputShown;

    private void Awake()
    {
        instance = this;
        m_smallRoot = new GameObject("small", typeof(RectTransform));
        m_largeRoot = new GameObject("large", typeof(RectTransform));
        m_smallRoot.transform.SetParent(transform, false);
        m_largeRoot.transform.SetParent(transform, false);
        m_largeRoot.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => m_mode = MapMode.Small;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => UpdatePins();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        if (pin.m_iconElement != null) Destroy(pin.m_iconElement.gameObject);
        if (pin.m_NamePinData != null) Destroy(pin.m_NamePinData.PinNameText.gameObject);
    }

    /// <summary>Counts only pins with m_save, measured on the ground plane.</summary>
    public PinData GetClosestPin(Vector3 pos, float radius)
    {
        float Dist(PinData p) => Vector3.Distance(new Vector3(p.m_pos.x, 0f, p.m_pos.z), new Vector3(pos.x, 0f, pos.z));
        return m_pins.Where(p => p.m_save && Dist(p) < radius).OrderBy(Dist).FirstOrDefault();
    }

    public Vector3 ScreenToWorldPoint(Vector3 mousePos) => new Vector3(mousePos.x, 0f, mousePos.y);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        foreach (var pin in m_pins)
        {
            if (pin.m_NamePinData == null)
            {
                pin.m_NamePinData = new PinNameData { PinNameText = new GameObject("PinName").AddComponent<Text>() };
                pin.m_iconElement = new GameObject("PinIcon").AddComponent<Image>();
            }
            pin.m_NamePinData.PinNameText.text = pin.m_name;
            pin.m_iconElement.sprite = pin.m_icon;
        }
    }

    private Vector3 PointerWorld() => ScreenToWorldPoint(ZInput.pointerPosition);
    private float ClickRadius() => m_removeRadius * (m_largeZoom * 2f);

    /// <summary>A left click checks or unchecks the saved pin under the pointer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        var pin = GetClosestPin(PointerWorld(), ClickRadius());
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick() => AddPin(PointerWorld(), m_selectedType, "", true, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapMiddleClick() => AddPin(PointerWorld(), PinType.Ping, "", false, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePinUnderPointer()
    {
        var pin = GetClosestPin(PointerWorld(), ClickRadius());
        if (pin != null) RemovePin(pin);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPinNameInput(Vector3 pos) => m_nameInputShown = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectIcon(PinType type) => m_selectedType = type;
}

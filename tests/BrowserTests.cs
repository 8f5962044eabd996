/*
 * Checks the portal browser panel that the large map shows after a portal is entered, reading its
 * list the way a player sees it. Helpers find the panel under the minimap's large root, gather
 * section headers and rows from its scroll content, and act by invoking an item's onClick, sending
 * a right-button pointer click, or pressing a ZInput button and stepping one frame. Favourites are
 * checked both in the list and in their file under the fixture's config directory.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PortalMap.Tests;

public class BrowserTests : GameTest
{
    private static readonly Color Highlight = new(1f, 1f, 1f, 0.35f);
    private string FavoritesFile => Path.Combine(W.ConfigDir, "com.solmelix.potalmap.favorites.dat");

    public BrowserTests(World world) : base(world) { }

    private static Transform Panel => Minimap.instance.m_largeRoot.transform.Find("PortalMapBrowserPanel");
    private static Transform[] Items => Panel.Find("PortalListScroll").Find("Content").Cast<Transform>()
        .Where(t => t.gameObject.name is "SectionHeader" or "Row").ToArray();
    private static string Label(Transform t) => (t.gameObject.name == "Row" ? t.Find("Label") : t).GetComponent<Text>().text;

    /// <summary>The list as the player reads it, after the frame that drops the old rows.</summary>
    private static string[] Lines()
    {
        Step();
        return Items.Select(Label).ToArray();
    }

    private static Transform Line(string label) => Items.First(t => Label(t) == label);
    private static void Click(string label) => Line(label).GetComponent<Button>().onClick.Invoke();
    private static void RightClick(string label)
        => Line(label).GetComponent<IPointerClickHandler>().OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Right });
    /// <summary>
    /// Single throws unless exactly one item has the highlight colour; items without an Image give
    /// null, which never equals it.
    /// </summary>
    private static string Selected() => Label(Items.Single(t => t.GetComponent<Image>()?.color == Highlight));

    private static void Pad(string button)
    {
        ZInput.Press(button);
        Step();
    }

    /// <summary>
    /// Secret is private to W.Other and the first test expects it unlisted; the unnamed portal at
    /// x=300 is listed as Portal.
    /// </summary>
    private GameObject PlaceSet()
    {
        var entry = Place("portal_wood", Vector3.zero, "Entry");
        Place("portal_wood", new Vector3(100f, 0f, 0f), "Beta");
        Place("portal_wood", new Vector3(200f, 0f, 0f), "Alpha");
        Place("portal_wood", new Vector3(300f, 0f, 0f));
        Place("portal_wood", new Vector3(400f, 0f, 0f), "Mine", PortalMode.Private);
        Place("portal_wood", new Vector3(500f, 0f, 0f), "Hall", PortalMode.Guild);
        Place("portal_stone", new Vector3(600f, 0f, 0f), "Rock");
        Place("portal_wood", new Vector3(700f, 0f, 0f), "Fav");
        Place("portal_wood", new Vector3(800f, 0f, 0f), "Secret", PortalMode.Private, W.Other);
        return entry;
    }

    [Fact]
    public void The_browser_lists_portals_by_section_and_acts_on_clicks_and_the_gamepad()
    {
        var entry = PlaceSet();
        Enter(entry);
        Assert.True(Panel.gameObject.activeSelf);
        Assert.Equal("Portal_Map", Panel.Find("Header").GetComponent<Text>().text);
        // Hall (Guild) sits under 길드, Mine (Private) under 개인, the mode-less wood portals under 공개
        // in name order, and Rock in its own stone-portal section.
        Assert.Equal(new[] { "▼ 길드", "Hall", "▼ 개인", "Mine", "▼ 공개", "Alpha", "Beta", "Entry", "Fav", "Portal", "▼ ---Stone Portal---", "Rock" }, Lines());

        RightClick("Fav");
        // The favourite gets a section on top, its row prefixed with the section it came from;
        // removing the last favourite drops that section.
        Assert.Equal(new[] { "▼ 즐겨찾기", "공개 - Fav", "▼ 길드", "Hall" }, Lines().Take(4));
        RightClick("공개 - Fav");
        Assert.DoesNotContain("▼ 즐겨찾기", Lines());

        Click("Alpha");
        // The player lands at Alpha's (200, 0, 0) raised one unit and moved one along z, and the
        // panel and large map close.
        Assert.True(Vector3.Distance(new Vector3(200f, 1f, 1f), Me.transform.position) < 0.001f);
        Assert.False(Panel.gameObject.activeSelf);
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);

        Enter(entry);
        ZInput.UsingGamepad = true;
        var rows = Lines().Where(l => !l.StartsWith("▼")).ToList();
        // Headers are skipped, so the stick moves the highlight to the next row.
        var next = rows[rows.IndexOf(Selected()) + 1];
        Pad("JoyLStickDown");
        Assert.Equal(next, Selected());
        Pad("JoyButtonY");
        Assert.EndsWith(" - " + next, Lines()[1]);
        Pad("JoyButtonY");
        // The second Y removes the favourite again; after A the map is small and the player has
        // left Alpha's arrival point.
        Pad("JoyButtonA");
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
        Assert.NotEqual(new Vector3(200f, 1f, 1f), Me.transform.position);
    }

    [Fact]
    public void No_browser_when_switched_off_or_when_the_map_opens_without_a_portal()
    {
        var entry = Place("portal_wood", Vector3.zero);
        Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        Assert.True(Panel == null || !Panel.gameObject.activeSelf);
        Minimap.instance.SetMapMode(Minimap.MapMode.Small);

        PortalBrowserPanel.Enabled.Value = false;
        Enter(entry);
        Assert.True(PortalMapSession.Active);
        Assert.True(Panel == null || !Panel.gameObject.activeSelf);
    }

    [Fact]
    public void Sections_fold_and_the_gamepad_selection_stops_at_the_list_ends()
    {
        Enter(PlaceSet());
        // Found by its ending, since the marker before 공개 turns from ▼ to ► when folded.
        Click(Lines().Single(l => l.EndsWith("공개")));
        Assert.Equal(new[] { "▼ 길드", "Hall", "▼ 개인", "Mine", "► 공개", "▼ ---Stone Portal---", "Rock" }, Lines());
        Click("► 공개");
        Assert.Contains("Alpha", Lines());

        var view = (RectTransform)Panel.Find("PortalListScroll");
        var content = (RectTransform)view.Find("Content");
        view.sizeDelta = new Vector2(0f, 60f);
        ZInput.UsingGamepad = true;
        Pad("JoyDPadUp");
        Pad("JoyDPadUp");
        Assert.Equal("Hall", Selected());
        // With 공개 unfolded there are 8 rows, Hall through Rock, so 12 presses down overrun the
        // last index, 7, and the selection stays on Rock.
        for (var i = 0; i < 12; i++) Pad("JoyDPadDown");
        Assert.Equal("Rock", Selected());

        // Favouriting the last row lists it first: the list scrolls up to where it now stands.
        Pad("JoyButtonY");
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        var top = -((RectTransform)Line("공개 - Rock")).anchoredPosition.y;
        // The row's top, measured down from the content's top, must lie between the scroll offset
        // and 40 below it, within the 60-high view.
        Assert.InRange(top, content.anchoredPosition.y, content.anchoredPosition.y + 40f);
        Pad("JoyButtonY");
    }

    [Fact]
    public void Favourites_are_kept_in_their_file_and_read_back_at_start()
    {
        // The fixture started with favourites only in the old setting: they moved to the file.
        Assert.Contains("9000:0:9000", File.ReadAllLines(FavoritesFile));
        Assert.Equal("", W.Plugin.Config["1 - General", "Favorite portals (internal)"].BoxedValue);

        var entry = Place("portal_wood", Vector3.zero, "Entry");
        Place("portal_wood", new Vector3(123.4f, 0f, 56.6f), "Far");
        Enter(entry);
        Lines();
        RightClick("Far");
        // The key is the position rounded to whole units: (123.4, 0, 56.6) gives 123:0:57.
        Assert.Contains("123:0:57", File.ReadAllLines(FavoritesFile));
        RightClick("공개 - Far");
        Assert.DoesNotContain("123:0:57", File.ReadAllLines(FavoritesFile));

        // A key written before the next start is a favourite after it.
        File.AppendAllLines(FavoritesFile, new[] { "300:0:0" });
        PortalFavorites.Init(new ConfigFile(Path.Combine(W.ConfigDir, PortalMapPlugin.ModGuid + ".cfg")));
        Place("portal_wood", new Vector3(300f, 0f, 0f), "Kept");
        Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        Enter(entry);
        // Kept stands at (300, 0, 0), matching the appended 300:0:0, so it opens the favourites
        // section.
        Assert.Equal(new[] { "▼ 즐겨찾기", "공개 - Kept" }, Lines().Take(2));
        RightClick("공개 - Kept");
    }
}

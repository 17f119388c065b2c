/*
 * Adds a Search tab to the avatar panel by cloning the panel's own last tab, page arrow and page
 * number text. While the tab is open, the panel's avatarCrates list is swapped for a filtered
 * list. Ensure builds the tab and two keyboards once per panel and keeps them in a PanelState
 * keyed by the panel's Pointer. OpenSearch captures the game's list and installs the filtered one;
 * each key press changes the query, and Refresh refills the filtered list in place and has the
 * panel re-page it. Leave, OnGameTab, Suspend and Resume hand the game's list back or take it
 * again, and ShowKeys either swaps the stats, details, control and favourite pages for the big
 * keyboard or places the small one under the slots. A static _guard flag stops the tab switch made
 * by OpenSearch itself from being treated as leaving Search.
 */
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;
using Il2CppSLZ.UI;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSystem.Collections.Generic;

namespace BodyMallSearch;

///<summary>Everything added to the Body Mall screen by copying what the
///game already builds, so the tab and the letters look and feel exactly
///like the game's own.</summary>
internal static partial class Search
{
    /// <summary>
    /// Per-panel search state keyed by the panel's Pointer. Entries whose Panel no longer resolves
    /// are pruned in Ensure before a new one is added.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<nint, PanelState> _states = new();
    /// <summary>
    /// Lower-cased, tag-stripped name, pallet title and pallet author for each crate Pointer. Info
    /// fills it lazily, and Resume empties it so a list taken again is read afresh.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<nint, string[]> _cache = new();
    /// <summary>
    /// Set only around OpenSearch's own SwitchTab(0) call, so OnGameTab ignores that switch instead
    /// of undoing the search being opened.
    /// </summary>
    private static bool _guard;

    ///<summary>Size of the small keyboard used on the Body Log page.</summary>
    private const float MiniW = 79f, MiniH = 35f;

    ///<summary>The longest search text that can be typed.</summary>
    private const int MaxQuery = 30;

    ///<summary>Search state for one open Body Mall screen.</summary>
    private sealed class PanelState
    {
        internal AvatarsPanelView Panel;
        internal bool Broken;         // tried and failed, never built again
        internal GameObject Keys;
        internal ButtonReferenceHolder Tab;
        internal TextMeshProUGUI Field;
        internal TextMeshProUGUI Count;
        internal bool Active;         // the filtered list is the one the panel shows
        internal bool Suspended;      // the game's list was handed back for a while
        /// <summary>
        /// True while either keyboard is up. ShowKeys returns early when asked for the state it is
        /// already in.
        /// </summary>
        internal bool KeysShown;
        /// <summary>
        /// Set only once ShowKeys has saved and hidden the pages, so restoring them happens only
        /// after they were actually hidden.
        /// </summary>
        internal bool HidStats;
        /// <summary>
        /// Whether the favourite page was up when the keyboard opened. AfterSelect uses it to
        /// decide whether to close the keyboard or re-hide pages.
        /// </summary>
        internal bool SlotsOn;
        // the small keyboard for the Body Log case
        internal GameObject Mini;
        internal bool MiniShown;
        internal List<AvatarCrate> Original;   // the game's own list, handed back on leaving
        internal List<AvatarCrate> Filtered;   // the list handed to the panel in its place
        internal bool StatsOn, DetailsOn, ControlOn;   // what was on screen before, put back on leaving
        /// <summary>
        /// Raw typed text of at most MaxQuery characters; Type never lets it start with a space or
        /// hold two spaces in a row.
        /// </summary>
        internal string Query = "";
    }

    ///<summary>Builds keys, the text box and labels from copies of the
    ///mall's own page arrow and page number text.</summary>
    private sealed partial class Parts
    {
        internal GameObject Arrow;
        /// <summary>
        /// The template every Label call clones, so it must be set before any key, field text or
        /// count line is built.
        /// </summary>
        internal TextMeshProUGUI PageText;

        /// <summary>
        /// Builds one key: a button face from Face, with its click event replaced so that only this
        /// key's action runs. The action is wrapped in Safe, which logs an exception once under
        /// "key &lt;label&gt;" instead of letting it escape the click. The label is centred on top
        /// and is one unit smaller than the face on each axis.
        /// </summary>
        internal void Key(Transform parent, string label, Vector2 pos, Vector2 size, float font, System.Action press)
        {
            GameObject face = Face(parent, "Key " + label, pos, size);
            Button btn = face.GetComponent<Button>();
            if (btn != null)
            {
                // Replacing the event object means only the listener added next fires, not
                // anything the copied button carried.
                btn.onClick = new Button.ButtonClickedEvent();
                btn.onClick.AddListener(new System.Action(() => Safe(press, "key " + label)));
                btn.interactable = true;
            }
            Label(face.transform, Vector2.zero, size - new Vector2(1, 1), font).text = label;
        }

        ///<summary>The text box: the game's own button face, so it has the
        ///same 3D border and edge lines as everything else, with its clicking
        ///taken away.</summary>
        internal void Box(Transform parent, Vector2 pos, Vector2 size)
        {
            GameObject face = Face(parent, "Field", pos, size);
            // Colliders are disabled and hover is turned off so the pointer neither presses nor
            // highlights the box; the text is a separate Label that Build places on top.
            foreach (var c in face.GetComponentsInChildren<BoxCollider>(true)) c.enabled = false;
            Button btn = face.GetComponent<Button>();
            if (btn != null) btn.onClick = new Button.ButtonClickedEvent();
            var hover = face.GetComponent<Il2CppSLZ.Bonelab.ButtonHoverClick>();
            if (hover != null) hover.enabled = false;
        }

        /// <summary>
        /// Clones the page number text and recentres it at pos inside the parent. Auto-sizing runs
        /// from 1 up to font, so long text shrinks before it is cut short with an ellipsis.
        /// </summary>
        internal TextMeshProUGUI Label(Transform parent, Vector2 pos, Vector2 size, float font)
        {
            var go = Object.Instantiate(PageText.gameObject, parent, false);
            go.name = "Label";
            go.SetActive(true);
            var t = go.GetComponent<TextMeshProUGUI>();
            var rt = t.rectTransform;
            // Centre pivot and anchors make pos an offset from the parent's centre, which is how
            // KeyRows and Build lay everything out.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
            t.enableAutoSizing = true;
            t.fontSizeMin = 1f;
            t.fontSizeMax = font;
            t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            // Not a raycast target, so pointer hits reach the key's button underneath rather than
            // the text.
            t.raycastTarget = false;
            return t;
        }
    }

    /// <summary>
    /// Returns null for a null panel or for one that Ensure never recorded.
    /// </summary>
    private static PanelState Get(AvatarsPanelView p)
    {
        if (p == null) return null;
        return _states.TryGetValue(p.Pointer, out var x) ? x : null;
    }

    ///<summary>Put the Search tab and its letters onto a newly opened Body
    ///Mall screen before anyone can see it.</summary>
    internal static void Ensure(AvatarsPanelView panel)
    {
        // Each panel is handled at most once, even when building failed, because its entry is
        // stored before Build runs.
        if (panel == null || _states.ContainsKey(panel.Pointer)) return;
        var dead = new System.Collections.Generic.List<nint>();
        // An entry whose Panel compares null, or throws when read, is dropped; the keys are
        // collected first because the dictionary cannot change while it is being enumerated.
        foreach (var kv in _states)
        {
            try { if (kv.Value.Panel == null) dead.Add(kv.Key); }
            catch { dead.Add(kv.Key); }
        }
        foreach (var p in dead) _states.Remove(p);
        var x = new PanelState { Panel = panel };
        // Stored before Build so a failed build still leaves an entry, marked Broken, and Ensure
        // never tries that panel again.
        _states[panel.Pointer] = x;
        try { Build(x); }
        catch (System.Exception e)
        {
            // a screen whose layout this version does not recognise is left
            // as the game built it, never with a half-made tab hanging off it
            x.Broken = true;
            Log.Info("an avatar screen without the Body Mall layout was left as it is (" + e.Message + ")");
        }
    }

    private static void Build(PanelState x)
    {
        var panel = x.Panel;
        var tabs = panel.tabButtons;
        // Any missing piece throws back to Ensure, which marks the panel Broken.
        if (tabs == null || tabs.Length < 3 || panel.canvas == null || panel.statsPage == null
            || panel.itemButtons == null) throw new System.Exception("missing tabs, canvas or stats page");
        var canvas = panel.canvas.transform;

        // the keyboard: copies of the page arrow and the page number text
        Transform arrow = FindDeep(canvas, "button_next") ?? FindDeep(canvas, "button_back");
        TextMeshProUGUI pageText = null;
        // The panel's pageText is tried first. An exception while reading it counts as not found,
        // so the name search below runs.
        try { if (panel.pageText != null) pageText = panel.pageText.GetComponent<TextMeshProUGUI>(); }
        catch { }
        if (pageText == null)
        {
            var tc = FindDeep(canvas, "txt_pageCount");
            if (tc != null) pageText = tc.GetComponent<TextMeshProUGUI>();
        }
        if (arrow == null || pageText == null) throw new System.Exception("no page arrow or page number text to copy");

        // a copy of the last tab's prefab, sitting right beside it
        var last = tabs[tabs.Length - 1];
        var tabRow = last.transform.parent;
        // Cloned into the same row so the row's grid lays it out as the last tab.
        var go = Object.Instantiate(last.gameObject, tabRow, false);
        go.name = "button_Tab_Search";
        x.Tab = go.GetComponent<ButtonReferenceHolder>();
        if (x.Tab != null && x.Tab.tmp != null) x.Tab.tmp.text = "Search";
        // the copy starts out without the copied tab's highlight
        if (x.Tab != null && x.Tab.highlight != null) x.Tab.highlight.enabled = false;
        var btn = go.GetComponent<Button>();
        // The clone gets a fresh event so a press runs only OpenSearch, not the action of the tab
        // it was copied from.
        btn.onClick = new Button.ButtonClickedEvent();
        btn.onClick.AddListener(new System.Action(() => Safe(() => OpenSearch(x), "search tab")));

        // the rack is exactly as wide as the mall screen it was drawn for,
        // so the extra tab means every tab has to shrink to fit
        var rack = tabRow.GetComponent<GridLayoutGroup>();
        if (rack != null)
        {
            // n already includes the new tab, because the clone is a child of this row.
            int n = tabRow.childCount;
            var rt = tabRow.TryCast<RectTransform>();
            float w = rt != null ? rt.rect.width : 0f;
            // A measured width under 50 is treated as unusable, and a fixed width is used instead.
            if (w < 50f) w = 184f;
            // Worked example with w = 184, spacing 2 and n = 4: slot = (184 - 0.5 - 6) / 4 =
            // 44.375. If cellSize.x was 50, then k = 0.8875, and every tab is scaled by that so
            // its contents fit the narrower cell. Because k is capped at 1, tabs only ever shrink.
            float slot = (w - 0.5f - rack.spacing.x * (n - 1)) / n;
            float k = Mathf.Min(1f, slot / rack.cellSize.x);
            // written back: the mall re-lays its rack on every button press
            // and would shrink the new tab again in the same instant
            rack.cellSize = new Vector2(slot, rack.cellSize.y);
            for (int i = 0; i < n; i++)
                tabRow.GetChild(i).localScale = new Vector3(k, k, 1f);
        }

        var parts = new Parts { Arrow = arrow.gameObject, PageText = pageText };
        float fieldW = 88.1f;
        // A root sized to the area the big keyboard is laid out in; Place moves it each time the
        // keyboard is shown.
        GameObject keys = NewRoot(canvas, "BodyMallSearch Keys", new Vector2(89f, 164f));
        keys.transform.localPosition = new Vector3(46f, 6f, 0f);
        x.Keys = keys;
        parts.Box(keys.transform, new Vector2(0f, 68f), new Vector2(fieldW, 13f));
        // Sits on the box at the same spot and is 4 units narrower, so the text clears the box's
        // border.
        x.Field = parts.Label(keys.transform, new Vector2(0f, 68f), new Vector2(fieldW - 4f, 11f), 7f);
        // KeyRows returns the lowest row's y. With top 50 and step 15 that is 50 - 3 * 15 = 5,
        // which puts Done at -10 and the count line at -23.
        float yy = KeyRows(x, parts, keys.transform, 8.1f, 1f, 13f, 50f, 15f, 6.5f);
        yy -= 15f;   // 15 units below the lowest row
        // Done only hides the keyboard; the filtered list stays until the player picks another
        // tab.
        parts.Key(keys.transform, "Done", new Vector2(0f, yy), new Vector2(fieldW, 13f),
            5.5f, () => ShowKeys(x, false));
        yy -= 13f;
        x.Count = parts.Label(keys.transform, new Vector2(0f, yy), new Vector2(fieldW, 9f), 5f);
        // Hidden until ShowKeys chooses which keyboard to show.
        keys.SetActive(false);

        // the smaller one for the same letters, for the Body Log case
        GameObject mini = NewRoot(canvas, "BodyMallSearch Small Keys",
            new Vector2(MiniW, MiniH));
        x.Mini = mini;
        // The same rows with the same handlers acting on the same PanelState, at a smaller pitch,
        // key height and step. Its bottom y is not needed because it has no Done key or count
        // line.
        KeyRows(x, parts, mini.transform, 7.2f, 1f, 8f, 13.5f, 9f, 5f);
        mini.SetActive(false);
        // Sets the tab's caption and the field's placeholder for the empty query.
        ShowField(x);
        Log.Info("search tab added to the Body Mall screen.");
    }

    ///<summary>Four rows of keys, each set in from the last like a real
    ///keyboard's, over the width of eleven keys. Key sizes are measured in
    ///key widths. Returns the y of the lowest row.</summary>
    private static float KeyRows(PanelState x, Parts parts, Transform root, float pitch, float gap,
        float h, float top, float step, float font)
    {
        // full is the width of eleven keys minus the one trailing gap, and left is its left edge,
        // so every row is centred on the root.
        float full = 11 * pitch - gap;
        float left = -full / 2f;
        void AddKeyRow(string chars, float from, float yy)
        {
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                // c is declared inside the loop, so each key's lambda captures its own character.
                parts.Key(root, c.ToString(), KeyPosition(from + i, 1, yy), KeySize(1), font,
                    () => Type(x, c));
            }
        }
        // Centre of a key that starts `from` key widths in and spans `keys` widths. With pitch 8.1
        // and gap 1, full = 88.1 and left = -44.05, so the first key's centre is -44.05 + 3.55 =
        // -40.5.
        Vector2 KeyPosition(float from, float keys, float yy) =>
            new Vector2(left + from * pitch + (keys * pitch - gap) / 2f, yy);
        Vector2 KeySize(float keys) => new Vector2(keys * pitch - gap, h);

        float y = top;
        AddKeyRow("1234567890", 0, y);
        // Del takes the eleventh slot of the top row, after the ten digits.
        parts.Key(root, "Del", KeyPosition(10, 1, y), KeySize(1), font * 0.7f, () => Back(x));
        y -= step;
        AddKeyRow("QWERTYUIOP", .5f, y);
        y -= step;
        AddKeyRow("ASDFGHJKL", .75f, y);
        y -= step;
        // Clear is 1.25 keys wide at the row's start. That is why ZXCVBNM starts 1.25 in, and why
        // Space starts at 8.25 (1.25 plus 7 letters) and spans the last 2.75 keys to the edge.
        parts.Key(root, "Clear", KeyPosition(0, 1.25f, y), KeySize(1.25f), font * 0.7f, () => SetQuery(x, ""));
        AddKeyRow("ZXCVBNM", 1.25f, y);
        parts.Key(root, "Space", KeyPosition(8.25f, 2.75f, y), KeySize(2.75f), font * 0.7f, () => Type(x, ' '));
        return y;
    }

    ///<summary>An empty UI object parented to the mall screen, exactly the
    ///size the keyboard rows are laid out in.</summary>
    private static GameObject NewRoot(Transform canvas, string name, Vector2 size)
    {
        var root = new GameObject(name) { layer = 5 };
        var rt = root.AddComponent<RectTransform>();
        // Passing false for worldPositionStays keeps the local values set below instead of
        // preserving the new object's world position.
        rt.SetParent(canvas, false);
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.localRotation = Quaternion.identity;
        rt.localScale = Vector3.one;
        return root;
    }

    ///<summary>Depth-first search for a child of the given name.</summary>
    private static Transform FindDeep(Transform t, string name)
    {
        // Returns the first match in depth-first order, checking each node before its children, or
        // null when nothing matches.
        if (t == null) return null;
        if (t.name == name) return t;
        for (int i = 0; i < t.childCount; i++)
        {
            var found = FindDeep(t.GetChild(i), name);
            if (found != null) return found;
        }
        return null;
    }

    ///<summary>Opening the Search tab: the game's list is swapped for the
    ///filtered one and the keyboard is shown.</summary>
    private static void OpenSearch(PanelState x)
    {
        if (x.Broken) return;
        var panel = x.Panel;
        // Only the first open captures the list. Opening again while active just reshows the
        // keyboard and refreshes.
        if (!x.Active)
        {
            _guard = true;
            // Switches to tab 0 first so that Original is the list the panel holds on that tab.
            // The finally block clears the guard even if the switch throws.
            try { panel.SwitchTab(0); }
            finally { _guard = false; }
            x.Original = panel.avatarCrates;
            // If the panel has no list after the switch, Search does not become active.
            if (x.Original == null) return;
            x.Filtered = new List<AvatarCrate>();
            x.Active = true;
            // From here the panel pages through Filtered, which Refresh refills in place rather
            // than replacing.
            panel.avatarCrates = x.Filtered;
        }
        Highlight(x, true);
        ShowKeys(x, true);
        Refresh(x, true);
    }

    ///<summary>Any tab other than Search puts the avatars back as the game
    ///has them.</summary>
    internal static void OnGameTab(AvatarsPanelView panel)
    {
        if (_guard) return;
        Leave(panel);
    }

    ///<summary>Hand the screen back exactly as the game built it.</summary>
    internal static void Leave(AvatarsPanelView panel)
    {
        var x = Get(panel);
        if (x == null || x.Broken) return;
        // The game's list goes back only while Search is active; Suspended is cleared because
        // there is nothing left to resume.
        if (x.Active)
        {
            if (x.Original != null) panel.avatarCrates = x.Original;
            x.Active = false;
            x.Suspended = false;
        }
        ShowKeys(x, false);
        Highlight(x, false);
    }

    private static void Highlight(PanelState x, bool on)
    {
        // while Search is open none of the game's tabs is the current one,
        // so each of their highlights is switched off directly
        try { if (x.Tab != null && x.Tab.highlight != null) x.Tab.highlight.enabled = on; }
        catch { }
        // When turning off, only the Search tab's highlight changes; the game's own tab highlights
        // are left as they are.
        if (!on) return;
        try
        {
            var tabs = x.Panel.tabButtons;
            for (int i = 0; i < tabs.Length; i++)
                if (tabs[i] != null && tabs[i].highlight != null)
                    tabs[i].highlight.enabled = false;
        }
        catch { }
    }

    ///<summary>The big keyboard takes the place of the stats, details and
    ///Body Log pages, which are hidden while it shows and put back as they
    ///were afterwards.</summary>
    private static void ShowKeys(PanelState x, bool on)
    {
        // The early return keeps a second call from overwriting the saved page states with
        // already-hidden ones.
        if (x.Keys == null || on == x.KeysShown) return;
        var p = x.Panel;
        // the Body Log case: the small keyboard goes under the log slots
        // where it fits, and the log page stays as it is
        if (on && x.Mini != null && Active(p.favoritePage) && PlaceMini(x))
        {
            x.SlotsOn = true;
            x.Mini.SetActive(true);
            x.MiniShown = true;
            x.KeysShown = true;
            ShowField(x);
            return;
        }
        // Hiding the small keyboard leaves HidStats and the pages alone, since no page was hidden
        // for it.
        if (!on && x.MiniShown)
        {
            x.Mini.SetActive(false);
            x.MiniShown = false;
            x.KeysShown = false;
            ShowField(x);
            return;
        }
        if (on)
        {
            Place(x);
            // Each page's current state is saved before all four are hidden, so closing puts back
            // exactly what was on screen.
            x.StatsOn = Active(p.statsPage);
            x.DetailsOn = Active(p.detailsPage);
            x.ControlOn = Active(p.statControl);
            x.SlotsOn = Active(p.favoritePage);
            SetActive(p.statsPage, false);
            SetActive(p.detailsPage, false);
            SetActive(p.statControl, false);
            SetActive(p.favoritePage, false);
            x.HidStats = true;
            x.Keys.SetActive(true);
        }
        else
        {
            x.Keys.SetActive(false);
            if (x.HidStats)
            {
                SetActive(p.statsPage, x.StatsOn);
                SetActive(p.detailsPage, x.DetailsOn);
                SetActive(p.statControl, x.ControlOn);
                SetActive(p.favoritePage, x.SlotsOn);
                x.HidStats = false;
            }
        }
        x.KeysShown = on;
    }

    ///<summary>The keyboard goes where the stats page was (or would have
    ///been): the same spot as that page relative to the mall screen,
    ///falling back to a fixed spot when that one looks wrong.</summary>
    private static void Place(PanelState x)
    {
        try
        {
            var p = x.Panel;
            var canvas = p.canvas.transform;
            var rt = x.Keys.GetComponent<RectTransform>();
            // The stats page's world position, converted into coordinates local to the canvas.
            Vector3 at = canvas.InverseTransformPoint(p.statsPage.transform.position);
            // An x within 10 units of centre, or any coordinate beyond 150, is taken as a wrong
            // layout and replaced by the same fixed spot Build used.
            if (Mathf.Abs(at.x) < 10 || Mathf.Abs(at.x) > 150 || Mathf.Abs(at.y) > 150)
                at = new Vector3(46f, 6f, 0f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.localPosition = new Vector3(at.x, at.y, 0f);
            rt.localRotation = Quaternion.identity;
        }
        catch (System.Exception e) { Log.Once("place", "keyboard placement failed: " + e.Message); }
    }

    ///<summary>Lays the small keyboard under the Body Log slots, sized and
    ///centred in the space between them and the bottom of the stats page's
    ///area -- and declines (so the big one is used) if there is too little
    ///room or anything goes wrong.</summary>
    private static bool PlaceMini(PanelState x)
    {
        try
        {
            var p = x.Panel;
            var c = p.canvas.transform;
            // Starts at MaxValue so the first slot found sets it; afterwards it holds the lowest
            // slot edge seen.
            float bottom = float.MaxValue;   // lowest point of the slot buttons, in screen units
            float left = 0f;                 // centre of them from the screen's left edge
            int n = 0;
            var slots = p.slotButtons;
            if (slots != null)
                foreach (var slot in slots)
                {
                    if (slot == null || !slot.gameObject.activeInHierarchy) continue;
                    var rt = slot.transform.TryCast<RectTransform>();
                    if (rt == null) continue;
                    Rect r = rt.rect;
                    // Two opposite corners of the slot's rect are mapped into canvas space. The
                    // smaller of their y values is the slot's bottom even if the mapping flips an
                    // axis.
                    Vector3 a = c.InverseTransformPoint(rt.TransformPoint(new Vector3(r.x, r.y, 0f)));
                    Vector3 b = c.InverseTransformPoint(rt.TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f)));
                    bottom = Mathf.Min(bottom, Mathf.Min(a.y, b.y));
                    // Sums the slot centres; the division by n below turns this into their mean x.
                    left += (a.x + b.x) * 0.5f;
                    n++;
                }
            // With no active slot to measure, the small keyboard is declined.
            if (n < 1) return false;
            left /= n;
            // the keyboard goes no lower than the bottom of the stats page's
            // area and no wider than it
            float floor = -76f;
            float floorLeft = float.MinValue, floorRight = float.MaxValue;
            var stats = p.statsPage != null ? p.statsPage.transform.TryCast<RectTransform>() : null;
            if (stats != null)
            {
                Rect r0 = stats.rect;
                if (r0.height > 40f)
                {
                    Vector3 a0 = c.InverseTransformPoint(stats.TransformPoint(new Vector3(r0.x, r0.y, 0f)));
                    Vector3 b0 = c.InverseTransformPoint(stats.TransformPoint(new Vector3(r0.x + r0.width, r0.y + r0.height, 0f)));
                    floor = Mathf.Min(a0.y, b0.y);
                    floorLeft = Mathf.Min(a0.x, b0.x);
                    floorRight = Mathf.Max(a0.x, b0.x);
                }
            }
            // room between that floor and the top of the keyboard, which
            // sits 1.5 units under the slots
            float room = bottom - 1.5f - floor;
            if (room < 26f)
            {
                Log.Info($"Body Mall Search: only {room:F0} units under the Body Log slots, using the big keyboard");
                return false;
            }
            // Shrinks the keyboard only when room is under MiniH (35); the check above means the
            // scale never falls below 26/35.
            float scale = Mathf.Min(1f, room / MiniH);
            // sideways room: the screen's own width
            float inL = -92f, inR = 92f;
            var canvasRT = c.TryCast<RectTransform>();
            if (canvasRT != null)
            {
                Rect rr = canvasRT.rect;
                if (rr.width > 50f) { inL = rr.xMin; inR = rr.xMax; }
            }
            // and within the stats page's sides
            if (floorRight != float.MaxValue)
            {
                inL = Mathf.Max(inL, floorLeft);
                inR = Mathf.Min(inR, floorRight);
            }
            // keep a clear margin off every wall so nothing sits flush
            const float Margin = 3f;
            inL += Margin;
            inR -= Margin;
            // The width limit applies only when more than 30 units remain. The scale is then
            // capped to fit that width, and the centre is clamped so both halves stay inside. For
            // example, inL = -89 and inR = 89 allow 178 units, more than 79, so the scale is
            // unaffected.
            if (inR - inL > 30f)
            {
                scale = Mathf.Min(scale, (inR - inL) / MiniW);
                float halfW = MiniW * scale / 2f;
                left = Mathf.Clamp(left, inL + halfW, inR - halfW);
            }
            var mini = x.Mini.GetComponent<RectTransform>();
            mini.localScale = new Vector3(scale, scale, 1f);
            // Puts the top edge 1.5 units under the slots, so the centre sits half the scaled
            // height below that.
            mini.localPosition = new Vector3(left, bottom - 1.5f - MiniH * scale / 2f, 0f);
            mini.localRotation = Quaternion.identity;
            return true;
        }
        catch (System.Exception e)
        {
            Log.Once("placemini", "small keyboard placement failed: " + e.Message);
            return false;
        }
    }

    ///<summary>After a pick while the big keyboard shows: on the Body Log
    ///page the keyboard goes away so the page comes back; elsewhere the
    ///pages the game showed again are hidden once more.</summary>
    internal static void AfterSelect(AvatarsPanelView panel)
    {
        var x = Get(panel);
        // Acts only while the big keyboard is showing.
        if (x == null || !x.KeysShown || x.MiniShown) return;
        // When the favourite page was up before, closing the keyboard puts every saved page back.
        if (x.SlotsOn) { ShowKeys(x, false); return; }
        // Otherwise the keyboard stays and the pages the game reopened are hidden again; HidStats
        // and the saved states are kept for the later restore.
        SetActive(panel.statsPage, false);
        SetActive(panel.detailsPage, false);
        SetActive(panel.statControl, false);
    }

    private static bool Active(GameObject g)
    {
        // An exception while reading the object counts as inactive.
        try { return g != null && g.activeSelf; }
        catch { return false; }
    }

    private static void SetActive(GameObject g, bool on)
    {
        try { if (g != null) g.SetActive(on); }
        catch { }
    }

    ///<summary>Hand the game's real list back for a while; Resume puts the
    ///search back as it was.</summary>
    internal static void Suspend(AvatarsPanelView panel)
    {
        var x = Get(panel);
        // Ignored unless a search is active and not already suspended, so repeated calls keep the
        // first handback.
        if (x == null || !x.Active || x.Suspended) return;
        if (x.Original != null) panel.avatarCrates = x.Original;
        x.Suspended = true;
    }

    internal static void Resume(AvatarsPanelView panel)
    {
        var x = Get(panel);
        if (x == null || !x.Suspended) return;
        x.Suspended = false;
        if (!x.Active) return;
        // Whatever list the panel holds now becomes the new Original, and cached crate text is
        // dropped so it is read again.
        x.Original = panel.avatarCrates;
        panel.avatarCrates = x.Filtered;
        _cache.Clear();
        // firstPage is false, so the current page is kept when it still exists after filtering.
        Refresh(x, false);
    }

    private static void Type(PanelState x, char c)
    {
        string q = x.Query;
        // A space is ignored at the start and right after another space, so words stay
        // single-spaced.
        if (c == ' ' && (q.Length == 0 || q.EndsWith(" "))) return;
        if (q.Length >= MaxQuery) return;
        SetQuery(x, q + c);
    }

    ///<summary>Backspace (Del): removes the last typed character.</summary>
    private static void Back(PanelState x)
    {
        // Does nothing on an empty query; otherwise it drops exactly one character.
        if (x.Query.Length == 0) return;
        SetQuery(x, x.Query.Substring(0, x.Query.Length - 1));
    }

    /// <summary>
    /// Every query change goes through here so the field and the list are redrawn together. When
    /// Search is not active, Refresh only updates the field.
    /// </summary>
    private static void SetQuery(PanelState x, string q)
    {
        x.Query = q;
        Refresh(x, true);
    }

    private static void ShowField(PanelState x)
    {
        // the tab shows the typed text while the small keyboard is up,
        // otherwise the word "Search"
        try
        {
            if (x.Tab != null && x.Tab.tmp != null)
                x.Tab.tmp.text = x.MiniShown && x.Query.Length > 0
                    ? x.Query + "_" : "Search";
        }
        catch { }
        if (x.Field == null) return;
        // An empty query shows a dimmed placeholder, and typed text gets a trailing underscore as
        // a cursor.
        if (x.Query.Length == 0)
        {
            x.Field.text = "Type a name";
            x.Field.color = new Color(1f, 1f, 1f, 0.45f);
        }
        else
        {
            x.Field.text = x.Query + "_";
            x.Field.color = Color.white;
        }
    }

    ///<summary>Avatar name, then its pallet's name and author, lower case
    ///with rich-text markup stripped -- read once and remembered.</summary>
    private static string[] Info(AvatarCrate c)
    {
        // Each part is read in its own try, so a failing title still leaves the pallet parts. A
        // part that fails stays empty, and the result is cached either way.
        if (_cache.TryGetValue(c.Pointer, out var v)) return v;
        string name = "", pallet = "", author = "";
        try { name = Plain(c.Title); } catch { }
        try
        {
            var p = c.Pallet;
            if (p != null)
            {
                pallet = Plain(p.Title);
                author = Plain(p.Author);
            }
        }
        catch { }
        v = new[] { name, pallet, author };
        _cache[c.Pointer] = v;
        return v;
    }

    /// <summary>
    /// Drops everything from '&lt;' through the next '&gt;': "&lt;b&gt;Big&lt;/b&gt; Guy " becomes
    /// "big guy". A '&gt;' outside a tag is kept, and a '&lt;' with no closing '&gt;' drops the
    /// rest of the string.
    /// </summary>
    private static string Plain(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var b = new System.Text.StringBuilder(s.Length);
        bool tag = false;
        foreach (char ch in s)
        {
            if (ch == '<') { tag = true; continue; }
            if (ch == '>' && tag) { tag = false; continue; }
            if (!tag) b.Append(ch);
        }
        return b.ToString().ToLowerInvariant().Trim();
    }

    private static void Refresh(PanelState x, bool firstPage)
    {
        // An inactive or unset search only redraws the field and leaves the panel's list alone.
        if (!x.Active || x.Original == null || x.Filtered == null)
        {
            ShowField(x);
            return;
        }
        var panel = x.Panel;
        string q = x.Query.Trim().ToLowerInvariant();
        // With no words, every non-null crate is kept at relevance 0 in the game's order.
        string[] words = q.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        var shown = new System.Collections.Generic.List<(int relevance, int order, AvatarCrate crate)>();
        int n = x.Original.Count;
        for (int i = 0; i < n; i++)
        {
            AvatarCrate c = x.Original[i];
            if (c == null) continue;
            if (words.Length == 0)
            {
                shown.Add((0, i, c));
                continue;
            }
            string[] info = Info(c);
            bool inAny = true, inName = true;
            // Every word must appear in the name, pallet or author. inName stays true only if
            // every word is found in the name itself.
            foreach (var w in words)
            {
                bool here = info[0].Contains(w);
                if (!here) inName = false;
                if (!here && !info[1].Contains(w) && !info[2].Contains(w)) { inAny = false; break; }
            }
            if (!inAny) continue;
            // Rank 0 means the name starts with the whole query, 1 that it contains it, 2 that
            // each word is in the name separately, and 3 that some word matched only the pallet or
            // author. For the query "red bot", "red bot mk2" ranks 0, "big red bot" 1 and "bot
            // red" 2.
            int rel = info[0].StartsWith(q) ? 0 : info[0].Contains(q) ? 1 : inName ? 2 : 3;
            shown.Add((rel, i, c));
        }
        // Ties are broken by the original index, because List.Sort is not stable and would
        // otherwise shuffle equal ranks.
        shown.Sort((a, b) => a.relevance != b.relevance
            ? a.relevance.CompareTo(b.relevance)
            : a.order.CompareTo(b.order));
        // Refilled in place because the panel already holds this same list object.
        x.Filtered.Clear();
        foreach (var s in shown) x.Filtered.Add(s.crate);
        if (firstPage) panel.currentPage = 0;
        panel.ConfigureForAllAvatars();
        // A current page at or past the page count, with at least one page assumed, falls back to
        // page 0.
        if (panel.currentPage >= System.Math.Max(1, panel.numberOfPages))
            panel.currentPage = 0;
        panel.UpdatePageText(panel.currentPage, panel.numberOfPages);
        panel.UpdatePageItems(panel.currentPage, panel.itemButtons.Length);
        ShowField(x);
        if (x.Count != null)
            x.Count.text = shown.Count == 0 ? "No avatars match"
                : shown.Count == 1 ? "1 avatar" : shown.Count + " avatars";
    }

    /// <summary>
    /// Wraps UI callbacks so an exception is logged once for each label and never propagates into
    /// the button's click handling.
    /// </summary>
    private static void Safe(System.Action a, string what)
    {
        try { a(); }
        catch (System.Exception e) { Log.Once(what, $"search {what} failed: {e}"); }
    }
}

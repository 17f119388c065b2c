/*
 * Stand-in for the game's avatar screen (the "Body Mall") and the warehouse types that it lists. It
 * lays the screen out as the game's own does and does the game's part of each method for real, so
 * the mod's hooks run around it. The hooked methods are kept from inlining so Harmony reaches them.
 */
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSystem.Collections.Generic;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Pallet : Il2CppObjectBase
    {
        public string Title, Author;
    }

    public class AvatarCrate : Il2CppObjectBase
    {
        public string Title;
        public Pallet Pallet;
    }
}

namespace Il2CppSLZ.Bonelab
{
    public class ButtonHoverClick : Behaviour
    {
    }
}

namespace Il2CppSLZ.UI
{
    using Il2CppSLZ.Bonelab;
    using Il2CppSLZ.Marrow.Warehouse;

    public class ButtonReferenceHolder : MonoBehaviour
    {
        public TextMeshProUGUI tmp;
        public Image highlight;
    }

    public class AvatarsPanelView : MonoBehaviour
    {
        private static readonly string[] TabNames = { "All", "A-M", "N-Z" };

        public GameObject canvas, statsPage, detailsPage, statControl, favoritePage;
        public ButtonReferenceHolder[] tabButtons, itemButtons;
        public Button[] slotButtons;
        public TextMeshProUGUI pageText;
        public List<AvatarCrate> avatarCrates;
        public int currentPage, numberOfPages;
        private readonly System.Collections.Generic.List<AvatarCrate> _avatars = new();
        private int _tab;

        /// <summary>
        /// The screen with its tabs, eight item buttons, page arrows and the stats, details, stat
        /// control and Body Log pages; the Body Log holds rows of three slots from its top down.
        /// </summary>
        public static AvatarsPanelView Create(System.Collections.Generic.IEnumerable<AvatarCrate> avatars, int slotRows)
        {
            var root = new GameObject("AvatarsPanel");
            var p = root.AddComponent<AvatarsPanelView>();
            p._avatars.AddRange(avatars);
            p.canvas = Ui(root.transform, "canvas", 0, 0, 184, 200);
            var c = p.canvas.transform;
            var row = Ui(c, "tabs", 0, 92, 184, 12);
            var grid = row.AddComponent<GridLayoutGroup>();
            grid.spacing = new Vector2(2f, 0f);
            grid.cellSize = new Vector2(60f, 12f);
            p.tabButtons = new ButtonReferenceHolder[TabNames.Length];
            for (int i = 0; i < TabNames.Length; i++)
            {
                int tab = i;
                p.tabButtons[i] = Holder(row.transform, "button_Tab_" + TabNames[i], 0, 0, 60, 12, () => p.SwitchTab(tab));
                p.tabButtons[i].tmp.text = TabNames[i];
            }
            p.itemButtons = new ButtonReferenceHolder[8];
            for (int i = 0; i < 8; i++)
            {
                int item = i;
                p.itemButtons[i] = Holder(c, "button_Item" + (i + 1), -46, 72 - 18 * i, 84, 16, () => p.SelectItem(item));
            }
            Arrow(c, "button_back", -70, () => p.Page(-1));
            Arrow(c, "button_next", -22, () => p.Page(1));
            p.pageText = Ui(c, "txt_pageCount", -46, -80, 20, 10).AddComponent<TextMeshProUGUI>();
            p.statsPage = Ui(c, "page_Stats", 46, 6, 89, 164);
            p.detailsPage = Ui(c, "page_Details", 46, 50, 89, 60);
            p.statControl = Ui(c, "page_StatControl", 46, -40, 89, 30);
            p.favoritePage = Ui(c, "page_BodyLog", 46, 6, 89, 164);
            p.slotButtons = new Button[slotRows * 3];
            for (int i = 0; i < p.slotButtons.Length; i++)
                p.slotButtons[i] = Ui(p.favoritePage.transform, "button_Slot" + (i + 1), -29 + 29 * (i % 3), 68 - 24 * (i / 3), 26, 22)
                    .AddComponent<Button>();
            p.favoritePage.SetActive(false);
            Ui(c, "button_BodyLog", 46, -90, 40, 8).AddComponent<Button>().onClick.AddListener(p.ToggleBodyLog);
            return p;
        }

        private static GameObject Ui(Transform parent, string name, float x, float y, float w, float h)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            return go;
        }

        private static ButtonReferenceHolder Holder(Transform parent, string name, float x, float y, float w, float h, Action press)
        {
            var go = Ui(parent, name, x, y, w, h);
            go.AddComponent<Button>().onClick.AddListener(press);
            var b = go.AddComponent<ButtonReferenceHolder>();
            b.tmp = Ui(go.transform, "txt", 0, 0, w, h).AddComponent<TextMeshProUGUI>();
            b.highlight = Ui(go.transform, "highlight", 0, 0, w, h).AddComponent<Image>();
            b.highlight.enabled = false;
            return b;
        }

        private static void Arrow(Transform parent, string name, float x, Action press)
        {
            var go = Ui(parent, name, x, -80, 12, 10);
            go.AddComponent<Button>().onClick.AddListener(press);
            go.AddComponent<BoxCollider>().size = new Vector3(12f, 10f, 1f);
            go.AddComponent<ButtonHoverClick>();
            Ui(go.transform, "icon", 0, 0, 12, 10).AddComponent<Image>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Activate()
        {
            Open();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable()
        {
            Open();
        }

        private void Open()
        {
            gameObject.SetActive(true);
            SwitchTab(0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deactivate()
        {
            gameObject.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDisable()
        {
            gameObject.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchTab(int tab)
        {
            _tab = tab;
            for (int i = 0; i < tabButtons.Length; i++) tabButtons[i].highlight.enabled = i == tab;
            currentPage = 0;
            CalculateSceneList();
        }

        /// <summary>Tab 0 lists every avatar, the others those whose title starts in their half of the alphabet.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalculateSceneList()
        {
            avatarCrates = new List<AvatarCrate>();
            foreach (var a in _avatars)
            {
                bool firstHalf = a.Title.Length > 0 && char.ToUpperInvariant(a.Title[0]) >= 'A' && char.ToUpperInvariant(a.Title[0]) <= 'M';
                if (_tab == 0 || (_tab == 1) == firstHalf) avatarCrates.Add(a);
            }
            ConfigureForAllAvatars();
            if (currentPage >= numberOfPages) currentPage = 0;
            UpdatePageText(currentPage, numberOfPages);
            UpdatePageItems(currentPage, itemButtons.Length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPalletAdded(AvatarCrate[] crates)
        {
            _avatars.AddRange(crates);
            CalculateSceneList();
        }

        public void ConfigureForAllAvatars()
        {
            numberOfPages = (avatarCrates.Count + itemButtons.Length - 1) / itemButtons.Length;
        }

        public void UpdatePageText(int page, int pages)
        {
            pageText.text = (page + 1) + "/" + Math.Max(1, pages);
        }

        public void UpdatePageItems(int page, int perPage)
        {
            for (int i = 0; i < itemButtons.Length; i++)
            {
                int k = page * perPage + i;
                bool on = i < perPage && k < avatarCrates.Count;
                itemButtons[i].gameObject.SetActive(on);
                itemButtons[i].tmp.text = on ? avatarCrates[k].Title : "";
            }
        }

        private void Page(int step)
        {
            int to = currentPage + step;
            if (to < 0 || to >= numberOfPages) return;
            currentPage = to;
            UpdatePageText(currentPage, numberOfPages);
            UpdatePageItems(currentPage, itemButtons.Length);
        }

        /// <summary>Picking an avatar brings its stats, details and stat control back.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectItem(int item)
        {
            statsPage.SetActive(true);
            detailsPage.SetActive(true);
            statControl.SetActive(true);
        }

        // The Body Log takes the place of the stats, details and stat control pages.
        private void ToggleBodyLog()
        {
            bool on = !favoritePage.activeSelf;
            favoritePage.SetActive(on);
            statsPage.SetActive(!on);
            detailsPage.SetActive(!on);
            statControl.SetActive(!on);
        }
    }
}

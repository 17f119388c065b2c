/*
 * The example host. It does the loader's part (starts the mod through the loader stand-in), the
 * game's part (an avatar screen with the avatars of a file) and the player's part (actions read
 * from standard input), and prints the screen as text after each action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.UI;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace BodyMallSearch.Example
{
    public class Host
    {
        private static bool _loaded;
        public readonly AvatarsPanelView Panel;

        /// <summary>Avatars come one a line as "title;pallet title;pallet author".</summary>
        public Host(IEnumerable<string> avatars, int slotRows = 2)
        {
            // The loader starts each mod once in the game's life, and its hooks stay.
            if (!_loaded)
            {
                _loaded = true;
                MelonMod.Load(typeof(Mod).Assembly);
            }
            Panel = AvatarsPanelView.Create(avatars.Where(l => l.Trim().Length > 0).Select(Avatar), slotRows);
        }

        private static AvatarCrate Avatar(string line)
        {
            var f = line.Split(';').Select(s => s.Trim()).ToArray();
            return new AvatarCrate
            {
                Title = f[0],
                Pallet = new Pallet { Title = f.Length > 1 ? f[1] : "", Author = f.Length > 2 ? f[2] : "" }
            };
        }

        /// <summary>Carries out one action and returns what the player sees after it.</summary>
        public string Act(string line)
        {
            var w = line.Trim().Split(' ', 2);
            string arg = w.Length > 1 ? w[1].Trim() : "";
            switch (w[0])
            {
                case "open": Panel.Activate(); break;
                case "close": Panel.Deactivate(); break;
                case "rescan": Panel.CalculateSceneList(); break;
                case "add": Panel.OnPalletAdded(new[] { Avatar(arg) }); break;
                case "press":
                    string fault = Press(arg);
                    if (fault != null) return fault;
                    break;
                default: return "actions: open, close, press NAME, rescan, add title;pallet title;pallet author";
            }
            return Screen();
        }

        /// <summary>
        /// Presses as a pointer would: only a button that shows, takes clicks and has its collider on.
        /// Returns why nothing was pressed, or null.
        /// </summary>
        public string Press(string name)
        {
            var named = Panel.gameObject.GetComponentsInChildren<Button>(true).Where(b => b.name == name).ToArray();
            if (named.Length == 0) return "no button named " + name;
            var hit = named.FirstOrDefault(b => b.gameObject.activeInHierarchy && b.interactable
                && b.GetComponent<BoxCollider>()?.enabled != false);
            if (hit == null) return name + " is not showing";
            hit.onClick.Invoke();
            return null;
        }

        public string Screen()
        {
            if (!Panel.gameObject.activeSelf) return "(the avatar screen is closed)";
            var row = Panel.tabButtons[0].transform.parent;
            var tabs = new List<string>();
            for (int i = 0; i < row.childCount; i++)
            {
                var t = row.GetChild(i).GetComponent<ButtonReferenceHolder>();
                tabs.Add(t.highlight.enabled ? "*" + t.tmp.text + "*" : t.tmp.text);
            }
            var grid = row.GetComponent<GridLayoutGroup>();
            var s = $"tabs: {string.Join(" | ", tabs)}   (cells {grid.cellSize.x:0.#} wide, row {row.TryCast<RectTransform>().sizeDelta.x:0})\n";
            var items = Panel.itemButtons.Where(b => b.gameObject.activeSelf).Select(b => b.tmp.text);
            s += $"page {Panel.pageText.text}: {string.Join(" | ", items)}\n";
            var keys = Root("BodyMallSearch Keys");
            var mini = Root("BodyMallSearch Small Keys");
            bool big = keys != null && keys.gameObject.activeSelf, small = mini != null && mini.gameObject.activeSelf;
            if (big || small)
            {
                // The field's text and the count line are the labels that sit right on the keyboard.
                var labels = Enumerable.Range(0, keys.childCount).Select(keys.GetChild)
                    .Where(c => c.name == "Label").Select(c => c.GetComponent<TextMeshProUGUI>().text).ToArray();
                s += $"search field: {labels[0]}   count: {labels[1]}\n";
            }
            var shown = new List<string>();
            if (big) shown.Add("big keyboard");
            if (small) shown.Add("small keyboard");
            if (Panel.statsPage.activeSelf) shown.Add("stats");
            if (Panel.detailsPage.activeSelf) shown.Add("details");
            if (Panel.statControl.activeSelf) shown.Add("stat control");
            if (Panel.favoritePage.activeSelf) shown.Add("Body Log");
            return s + "showing: " + string.Join(", ", shown);
        }

        /// <summary>The object of that name right under the screen's canvas, or null.</summary>
        public Transform Root(string name)
        {
            var c = Panel.canvas.transform;
            return Enumerable.Range(0, c.childCount).Select(c.GetChild).FirstOrDefault(t => t.name == name);
        }
    }

    public static class Program
    {
        /// <summary>Arguments: the avatars file, then optionally how many rows of slots the Body Log has.</summary>
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: example AVATARS_FILE [BODY_LOG_SLOT_ROWS]");
                return;
            }
            var host = new Host(File.ReadAllLines(args[0]), args.Length > 1 ? int.Parse(args[1]) : 2);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                Console.WriteLine(host.Act(line));
            }
        }
    }
}

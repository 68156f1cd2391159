/*
 * Builds and draws an IMGUI palette of build pieces, read by reflection from the item in the local
 * player's right hand. RefreshFromHammer walks that item's shared data down to its piece list and
 * turns raw names and categories into German labels. It then sorts the entries by a fixed category
 * ranking, and falls back to a short fixed list, looked up through the scene's prefab registry,
 * when nothing is read. DrawBrowser uses GUILayout and so must run inside OnGUI; it renders a
 * toggle, a search box and a grouped list. Clicking an entry sets the selected prefab and the
 * names that other code reads.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimAxiom
{
    public sealed class BuildPiecesBrowser : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so the most recently awakened component is the one exposed here.
        /// </summary>
        public static BuildPiecesBrowser Instance { get; private set; }

        /// <summary>
        /// Starts open. Toggling it from the palette button to open also triggers a fresh read.
        /// </summary>
        public bool IsOpen { get; set; } = true;
        /// <summary>
        /// These defaults name a wall piece until the first refresh. SelectedPrefab stays null
        /// until a refresh selects an entry, and RefreshFromHammer checks it to decide whether to
        /// pick one.
        /// </summary>
        public string SelectedPrefabName { get; private set; } = "wood_wall";
        public string SelectedDisplayName { get; private set; } = "Holzwand";
        public GameObject SelectedPrefab { get; private set; } = null;
        public string StatusText { get; private set; } = "Bereit";
        /// <summary>
        /// Public field bound to the search box; a null value is treated as empty.
        /// </summary>
        public string Search = string.Empty;

        private readonly List<BuildPieceInfo> _pieces = new List<BuildPieceInfo>();
        private Vector2 _scroll = Vector2.zero;
        /// <summary>
        /// Real-time timestamp of the last refresh, used by Update to throttle retries.
        /// </summary>
        private float _lastRefresh = 0f;
        
        private GUIStyle _categoryStyle;
        private GUIStyle _entryButton;
        private GUIStyle _selectedButton;
        private GUIStyle _labelSmall;
        private Texture2D _emptyIcon;
        private Texture2D _selectedBg;

        private void Awake() { Instance = this; }

        private void Update()
        {
            if (BuilderMode.Instance == null || !BuilderMode.Instance.IsActive) return;
            // Retries only while the list is empty and at most every 3 seconds of real time. Every
            // refresh leaves at least the fallback entries, so this fires only before the first
            // refresh; later refreshes come from the buttons.
            if (Time.realtimeSinceStartup - _lastRefresh > 3f && _pieces.Count == 0)
            {
                RefreshFromHammer();
            }
        }

        // -------------------------------------------------------------
        // IMGUI DRAWING BROWSER
        // -------------------------------------------------------------

        public void DrawBrowser()
        {
            // Styles need GUI.skin, which is only valid inside OnGUI, so they are built on the
            // first draw.
            EnsureStyles();

            GUILayout.BeginVertical();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(IsOpen ? "Palette" : "Palette öffnen", GUILayout.Height(28f)))
            {
                IsOpen = !IsOpen;
                if (IsOpen) RefreshFromHammer();
            }
            if (GUILayout.Button("↻", GUILayout.Width(38f), GUILayout.Height(28f))) RefreshFromHammer();
            GUILayout.EndHorizontal();

            GUILayout.Label("Aktiv: " + SelectedDisplayName, _labelSmall);

            // A closed palette still shows the toggle and the active name. The early EndVertical
            // keeps Begin and End calls balanced, which IMGUI requires.
            if (!IsOpen)
            {
                GUILayout.EndVertical();
                return;
            }

            GUILayout.Space(4f);
            Search = GUILayout.TextField(Search ?? string.Empty, GUILayout.Height(26f));

            // Scroll height follows the screen, leaving 225 pixels for other controls with a floor
            // of 140; a 1080-pixel screen gives 855.
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(Mathf.Max(140f, Screen.height - 225f)));

            string lastCategory = null;
            // The pieces are already sorted by category, so a header is printed whenever the
            // category differs from the previous entry's.
            foreach (var p in GetFilteredPieces())
            {
                if (p.Category != lastCategory)
                {
                    GUILayout.Space(8f);
                    GUILayout.Label(p.Category, _categoryStyle);
                    lastCategory = p.Category;
                }

                // Selection is matched by prefab name, so entries that share a prefab name
                // highlight together.
                bool selected = p.PrefabName == SelectedPrefabName;
                GUILayout.BeginHorizontal(selected ? GUI.skin.box : GUIStyle.none);

                // Icon
                GUILayout.Label(p.Icon != null ? p.Icon : _emptyIcon, GUILayout.Width(42f), GUILayout.Height(42f));

                // Button
                if (GUILayout.Button(p.DisplayName, selected ? _selectedButton : _entryButton, GUILayout.Height(42f)))
                {
                    SelectPiece(p);
                }
                
                GUILayout.EndHorizontal();
            }

            GUILayout.EndScrollView();

            GUILayout.Label(StatusText, _labelSmall);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Also shows the chosen name in the status line.
        /// </summary>
        private void SelectPiece(BuildPieceInfo p)
        {
            SelectedPrefabName = p.PrefabName;
            SelectedDisplayName = p.DisplayName;
            SelectedPrefab = p.Prefab;
            StatusText = p.DisplayName;
        }

        private void EnsureStyles()
        {
            // _entryButton serves as the built flag for all the styles.
            if (_entryButton != null) return;

            _selectedBg = MakeTex(new Color(0.08f, 0.28f, 0.58f, 1f));

            _categoryStyle = new GUIStyle(GUI.skin.label);
            _categoryStyle.fontSize = 14;
            _categoryStyle.normal.textColor = new Color(0.85f, 0.92f, 1.0f, 1f);

            _labelSmall = new GUIStyle(GUI.skin.label);
            _labelSmall.normal.textColor = Color.white;

            _entryButton = new GUIStyle(GUI.skin.button);
            _entryButton.normal.textColor = Color.white;
            _entryButton.hover.textColor = Color.white;

            _selectedButton = new GUIStyle(GUI.skin.button);
            _selectedButton.normal.background = _selectedBg;
            _selectedButton.hover.background = _selectedBg;
            _selectedButton.active.background = _selectedBg;
            _selectedButton.normal.textColor = Color.white;
            _selectedButton.hover.textColor = Color.white;
            _selectedButton.active.textColor = Color.white;

            _emptyIcon = MakeTex(new Color(0.12f, 0.12f, 0.12f, 1f));
        }

        /// <summary>
        /// Makes a one-pixel texture of a solid colour, which GUIStyle stretches as a background or
        /// the list shows as an empty icon.
        /// </summary>
        private static Texture2D MakeTex(Color c)
        {
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Trims the query and matches it case-insensitively as a substring of the display name,
        /// prefab name or category; an empty query yields every piece. The filter is lazy, so it is
        /// re-evaluated on every draw.
        /// </summary>
        private IEnumerable<BuildPieceInfo> GetFilteredPieces()
        {
            string q = (Search ?? string.Empty).Trim().ToLowerInvariant();
            foreach (var p in _pieces)
            {
                if (q.Length == 0 || p.DisplayName.ToLowerInvariant().Contains(q) || p.PrefabName.ToLowerInvariant().Contains(q) || p.Category.ToLowerInvariant().Contains(q))
                    yield return p;
            }
        }

        // -------------------------------------------------------------
        // HAMMER PIECE EXTRACTION
        // -------------------------------------------------------------

        public void RefreshFromHammer()
        {
            // The timestamp is set first, so a failing read still counts toward the retry
            // throttle.
            _lastRefresh = Time.realtimeSinceStartup;
            _pieces.Clear();

            try
            {
                // GetField returns null for a null object, so a missing item or member ends the
                // chain with a null piece list instead of throwing.
                object rightItem = GetRightItem();
                object shared = GetField(rightItem, "m_shared");
                object buildPieces = GetField(shared, "m_buildPieces");
                var pieces = GetField(buildPieces, "m_pieces") as System.Collections.IEnumerable;

                if (pieces != null)
                {
                    foreach (var o in pieces)
                    {
                        // Entries that aren't GameObjects, or that lack a component of the runtime
                        // type named Piece, are skipped.
                        GameObject pieceGo = o as GameObject;
                        if (pieceGo == null) continue;

                        var pieceComp = pieceGo.GetComponent(AccessTools.TypeByName("Piece"));
                        if (pieceComp == null) continue;

                        string rawName = GetField(pieceComp, "m_name") as string;
                        // Convert.ToString turns the category value, whatever its type, into text;
                        // a null value gives an empty string.
                        string rawCat = Convert.ToString(GetField(pieceComp, "m_category"));
                        var icon = TryGetIcon(pieceComp);

                        // The prefab name is passed so that an empty raw name can fall back to it
                        // and categories can be derived from it.
                        string niceName = CleanDisplayName(rawName, pieceGo.name);
                        string niceCat = CleanCategory(rawCat, pieceGo.name);

                        _pieces.Add(new BuildPieceInfo(niceCat, niceName, pieceGo.name, icon, pieceGo));
                    }
                }
            }
            catch (Exception ex)
            {
                StatusText = "Hammer-Bauteile konnten nicht gelesen werden: " + ex.Message;
            }

            // The fallback entries are also used when the read threw partway through and left
            // nothing.
            if (_pieces.Count == 0) AddFallbackPieces();

            // Sorts by category rank, then by category name, then by display name; the name
            // comparisons ignore case.
            _pieces.Sort((a, b) =>
            {
                int wa = CategoryOrder(a.Category), wb = CategoryOrder(b.Category);
                if (wa != wb) return wa.CompareTo(wb);
                int c = string.Compare(a.Category, b.Category, StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
                return string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            });

            // An existing selection is kept. Otherwise the remembered prefab name is reselected,
            // or else the first entry; because fallback entries can have null prefabs, this can
            // run again on later refreshes.
            if (SelectedPrefab == null)
            {
                var sel = _pieces.Find(p => p.PrefabName == SelectedPrefabName) ?? (_pieces.Count > 0 ? _pieces[0] : null);
                if (sel != null) SelectPiece(sel);
            }

            // This overwrites any error or fallback message set above.
            StatusText = _pieces.Count + " Bauteile geladen.";
        }

        /// <summary>
        /// Ranks a category by substrings of its lowercase form; unknown categories get 70. For
        /// example, "Graustein" contains "stein" and gets 20, "Türen &amp; Tore" gets 40, and
        /// "Bauen" gets 70.
        /// </summary>
        private static int CategoryOrder(string cat)
        {
            string c = (cat ?? string.Empty).ToLowerInvariant();
            if (c.Contains("holz")) return 10;
            if (c.Contains("stein")) return 20;
            if (c.Contains("dach")) return 30;
            if (c.Contains("tür") || c.Contains("tor")) return 40;
            if (c.Contains("möbel")) return 50;
            if (c.Contains("craft")) return 60;
            if (c.Contains("sonst")) return 90;
            return 70;
        }

        /// <summary>
        /// Strips key prefixes, replaces English words by plain case-sensitive substring, turns
        /// underscores into spaces, collapses runs of spaces and capitalizes the first letter. For
        /// example, $piece_wood_wall becomes wood_wall, then Holz_Wand, then Holz Wand. "$piece_"
        /// is removed before "piece_" so that no stray $ remains.
        /// </summary>
        private static string CleanDisplayName(string raw, string prefabName)
        {
            string s = string.IsNullOrEmpty(raw) ? prefabName : raw;
            s = s.Replace("$piece_", "").Replace("$item_", "").Replace("piece_", "").Replace("item_", "");
            s = s.Replace("wood", "Holz").Replace("stone", "Stein").Replace("blackmarble", "Schwarzmarmor");
            s = s.Replace("wall", "Wand").Replace("floor", "Boden").Replace("beam", "Balken").Replace("pole", "Pfosten").Replace("roof", "Dach");
            s = s.Replace("door", "Tür").Replace("gate", "Tor").Replace("stairs", "Treppe").Replace("ladder", "Leiter");
            s = s.Replace('_', ' ');
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            s = s.Trim();
            // Falls back to the prefab name when cleaning leaves nothing.
            if (s.Length == 0) return prefabName;
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// The prefab name is checked first and in order, so grausten wins over stone and wood wins
        /// over roof; prefab wood_roof, for example, gives Holz. Only unmatched prefab names fall
        /// through to the raw category, whose underscores become spaces if no keyword matches.
        /// </summary>
        private static string CleanCategory(string raw, string prefabName)
        {
            string p = (prefabName ?? string.Empty).ToLowerInvariant();
            if (p.Contains("grausten") || p.Contains("graustein")) return "Graustein";
            if (p.Contains("wood")) return "Holz";
            if (p.Contains("stone") || p.Contains("blackmarble") || p.Contains("marble")) return "Stein";
            if (p.Contains("roof")) return "Dach";
            if (p.Contains("door") || p.Contains("gate")) return "Türen & Tore";
            if (string.IsNullOrEmpty(raw)) return "Sonstiges";
            string r = raw.ToLowerInvariant();
            if (r.Contains("building")) return "Bauen";
            if (r.Contains("crafting")) return "Crafting";
            if (r.Contains("furniture")) return "Möbel";
            if (r.Contains("misc")) return "Sonstiges";
            return raw.Replace('_', ' ');
        }

        /// <summary>
        /// Returns null when the m_icon field is missing or isn't a Sprite.
        /// </summary>
        private static Texture2D TryGetIcon(object piece)
        {
            try {
                object iconObj = GetField(piece, "m_icon");
                var sprite = iconObj as Sprite;
                if (sprite != null) return sprite.texture;
            } catch { }
            return null;
        }

        /// <summary>
        /// m_localPlayer is read as a static field with GetValue(null). Exceptions here propagate
        /// to the catch in RefreshFromHammer.
        /// </summary>
        private static object GetRightItem()
        {
            Type playerType = AccessTools.TypeByName("Player");
            var localPlayer = AccessTools.Field(playerType, "m_localPlayer")?.GetValue(null);
            return AccessTools.Method(playerType, "GetRightItem")?.Invoke(localPlayer, null);
        }

        /// <summary>
        /// Searches instance and static fields, public or not, on the object's runtime type. It
        /// returns null for a null object or an unknown name.
        /// </summary>
        private static object GetField(object obj, string name)
        {
            if (obj == null) return null;
            var f = obj.GetType().GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static);
            return f == null ? null : f.GetValue(obj);
        }

        /// <summary>
        /// Adds eight fixed entries with no icons. Their prefabs are looked up now and may be null
        /// if the scene registry isn't available yet.
        /// </summary>
        private void AddFallbackPieces()
        {
            AddFallback("Holz", "Holzwand", "wood_wall");
            AddFallback("Holz", "Holzboden 2x2", "wood_floor");
            AddFallback("Holz", "Holzbalken", "wood_beam");
            AddFallback("Holz", "Holzpfosten", "wood_pole");
            AddFallback("Stein", "Steinwand", "stone_wall_2x1");
            AddFallback("Stein", "Steinboden", "stone_floor");
            AddFallback("Dach", "Strohdach 26", "piece_roof");
            AddFallback("Möbel", "Werkbank", "piece_workbench");
            StatusText = "Fallback-Liste geladen.";
        }

        private void AddFallback(string category, string display, string prefabName)
        {
            GameObject prefab = FindPrefab(prefabName);
            _pieces.Add(new BuildPieceInfo(category, display, prefabName, null, prefab));
        }

        /// <summary>
        /// Calls GetPrefab(string) on the static instance of the runtime type named ZNetScene. It
        /// returns null if the type, the instance or the prefab is missing, or if the call throws.
        /// </summary>
        public static GameObject FindPrefab(string name)
        {
            try
            {
                Type t = AccessTools.TypeByName("ZNetScene");
                if (t == null) return null;
                object scene = AccessTools.Field(t, "instance")?.GetValue(null);
                if (scene == null) return null;
                return AccessTools.Method(t, "GetPrefab", new[] { typeof(string) })?.Invoke(scene, new object[] { name }) as GameObject;
            }
            catch { return null; }
        }

        /// <summary>
        /// Holds one palette entry, and its fields can't be changed after construction; Prefab may
        /// be null for fallback entries.
        /// </summary>
        private sealed class BuildPieceInfo
        {
            public readonly string Category;
            public readonly string DisplayName;
            public readonly string PrefabName;
            public readonly Texture2D Icon;
            public readonly GameObject Prefab;

            public BuildPieceInfo(string category, string displayName, string prefabName, Texture2D icon, GameObject prefab)
            {
                Category = category;
                DisplayName = displayName;
                PrefabName = prefabName;
                Icon = icon;
                Prefab = prefab;
            }
        }
    }
}

/*
 * Keeps the studio's keyboard shortcuts in the BepInEx config: a fixed list of built-in actions,
 * each with a key and Ctrl, Alt and Shift flags, plus a growable list of numbered user slots that
 * also carry a name and an action string. Every public method except IsKnownAction first calls
 * Initialize, which binds all entries once, migrates older saved defaults and binds the user slots
 * already counted. User slots are bound lazily through EnsureCustomSlot on first use. Callers poll
 * IsShortcutDown or IsCustomShortcutDown each frame, and the setters write the entry and save the
 * config straight away.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimAxiom.UI.Studio
{
    internal static class StudioShortcutBindings
    {
        /// <summary>
        /// Built-in bindings keyed by action id, with one config entry for the key and one for each
        /// modifier; lookups are case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<KeyCode>> Keys = new Dictionary<string, ConfigEntry<KeyCode>>();
        private static readonly Dictionary<string, ConfigEntry<bool>> Ctrl = new Dictionary<string, ConfigEntry<bool>>();
        private static readonly Dictionary<string, ConfigEntry<bool>> Alt = new Dictionary<string, ConfigEntry<bool>>();
        private static readonly Dictionary<string, ConfigEntry<bool>> Shift = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// User-slot entries keyed by slot number starting at 1; a slot can stay bound here beyond
        /// CustomCount after a delete.
        /// </summary>
        private static readonly Dictionary<int, ConfigEntry<KeyCode>> CustomKeys = new Dictionary<int, ConfigEntry<KeyCode>>();
        private static readonly Dictionary<int, ConfigEntry<bool>> CustomCtrl = new Dictionary<int, ConfigEntry<bool>>();
        private static readonly Dictionary<int, ConfigEntry<bool>> CustomAlt = new Dictionary<int, ConfigEntry<bool>>();
        private static readonly Dictionary<int, ConfigEntry<bool>> CustomShift = new Dictionary<int, ConfigEntry<bool>>();
        private static readonly Dictionary<int, ConfigEntry<string>> CustomActions = new Dictionary<int, ConfigEntry<string>>();
        private static readonly Dictionary<int, ConfigEntry<string>> CustomNames = new Dictionary<int, ConfigEntry<string>>();
        /// <summary>
        /// Stored schema number of the defaults; Initialize raises it to 3 after migrating.
        /// </summary>
        private static ConfigEntry<int> MigrationVersion;
        /// <summary>
        /// Number of user slots in use; slots 1 through CustomCount are live.
        /// </summary>
        private static ConfigEntry<int> CustomCount;
        private static bool _initialized;

        /// <summary>
        /// ActionIds, Labels and DefaultKeys are parallel, so index i in each describes the same
        /// action and all three must keep the same length and order.
        /// </summary>
        public static readonly string[] ActionIds = { "Select", "Move", "SelectionMove", "Rotate", "ExtrudeTool", "Extrude", "Build", "Terrain", "Vegetation", "BlueprintCreate", "BlueprintLibrary", "ToggleBrowser", "Deselect", "Copy", "Paste", "Delete", "Undo", "Redo", "ViewportFullscreen", "BrowserFullscreen" };
        public static readonly string[] Labels = { "Auswahl", "Move-Menü", "Auswahl verschieben", "Drehen", "Extrude-Modus öffnen", "Extrudieren (nur im Extrude-Modus)", "Baumodus ein/aus", "Terrain", "Vegetation", "Blueprint erstellen", "Blueprint-Bibliothek", "Build-Browser ein/aus", "Auswahl aufheben", "Kopieren", "Einfügen", "Löschen", "Oberer Pfeil: Rückgängig", "Oberer Pfeil: Wiederholen", "Viewport-Vollbild", "Build-Browser-Vollbild" };
        /// <summary>
        /// KeyCode.None leaves an action unbound by default, e.g. Select, Terrain and both
        /// Blueprint actions.
        /// </summary>
        private static readonly KeyCode[] DefaultKeys = { KeyCode.None, KeyCode.M, KeyCode.G, KeyCode.R, KeyCode.None, KeyCode.E, KeyCode.B, KeyCode.None, KeyCode.None, KeyCode.None, KeyCode.None, KeyCode.None, KeyCode.O, KeyCode.C, KeyCode.V, KeyCode.Delete, KeyCode.Y, KeyCode.Z, KeyCode.F11, KeyCode.Tab };

        /// <summary>
        /// Runs once, and returns early if it has already run or no plugin instance exists yet, in
        /// which case a later call tries again. Config.Bind returns the saved value when the entry
        /// exists and otherwise creates it with the given default.
        /// </summary>
        public static void Initialize()
        {
            if (_initialized || Plugin.Instance == null) return;
            MigrationVersion = Plugin.Instance.Config.Bind("Shortcuts", "BindingsVersion", 0, "Interne Migration der Shortcut-Standardbelegungen.");
            // Version 0 configs get their unbound keys refilled from defaults, and anything below
            // 3 also gets Undo and Redo forced to Ctrl+Y and Ctrl+Z; a saved version 2, for
            // example, triggers only the second step.
            bool legacyRedo = MigrationVersion.Value < 1;
            bool repairRedo = MigrationVersion.Value < 3;
            for (int i = 0; i < ActionIds.Length; i++)
            {
                string id = ActionIds[i];
                var key = Plugin.Instance.Config.Bind("Shortcuts", id, DefaultKeys[i], "Shortcut für " + Labels[i] + ". Backspace im Menü hebt die Belegung auf.");
                Keys[id] = key;
                // Ctrl defaults to on only for Copy, Paste, Undo and Redo, giving Ctrl+C, Ctrl+V,
                // Ctrl+Y and Ctrl+Z.
                Ctrl[id] = Plugin.Instance.Config.Bind("Shortcuts", id + "Ctrl", id == "Copy" || id == "Paste" || id == "Undo" || id == "Redo", "Ctrl-Modifikator für " + Labels[i] + ".");
                Alt[id] = Plugin.Instance.Config.Bind("Shortcuts", id + "Alt", false, "Alt-Modifikator für " + Labels[i] + ".");
                Shift[id] = Plugin.Instance.Config.Bind("Shortcuts", id + "Shift", false, "Shift-Modifikator für " + Labels[i] + ".");
                // Only actions that have a default key are refilled, so Select stays unbound while
                // an unbound Move goes back to M.
                if (legacyRedo && key.Value == KeyCode.None && DefaultKeys[i] != KeyCode.None) key.Value = DefaultKeys[i];
                if (repairRedo && (id == "Undo" || id == "Redo"))
                {
                    // Overwrites whatever the user had set for Undo and Redo, modifiers included.
                    key.Value = id == "Undo" ? KeyCode.Y : KeyCode.Z;
                    Ctrl[id].Value = true;
                    Alt[id].Value = false;
                    Shift[id].Value = false;
                }
            }
            // Writes the version and saves only when a migration ran, so later starts skip both
            // steps.
            if (legacyRedo || repairRedo)
            {
                MigrationVersion.Value = 3;
                Plugin.SaveConfigNow();
            }

            CustomCount = Plugin.Instance.Config.Bind("EigeneShortcuts", "Anzahl", 0, "Anzahl gespeicherter EigeneShortcuts.");
            // A negative saved count is treated as no slots.
            if (CustomCount.Value < 0) CustomCount.Value = 0;
            _initialized = true;
            // Binds every slot already counted so its saved values are loaded.
            for (int slot = 1; slot <= CustomCount.Value; slot++) EnsureCustomSlot(slot);
        }

        /// <summary>
        /// Binds only the entries missing from the dictionaries, so repeat calls cost little. Slot
        /// numbers below 1 are ignored and CustomCount is left unchanged. Config keys follow the
        /// slot number, e.g. Shortcut2Ctrl for slot 2.
        /// </summary>
        private static void EnsureCustomSlot(int slot)
        {
            if (Plugin.Instance == null || slot < 1) return;
            if (!CustomKeys.ContainsKey(slot)) CustomKeys[slot] = Plugin.Instance.Config.Bind("EigeneShortcuts", "Shortcut" + slot + "Shortcut", KeyCode.None, "Shortcut für Shortcut " + slot + ".");
            if (!CustomCtrl.ContainsKey(slot)) CustomCtrl[slot] = Plugin.Instance.Config.Bind("EigeneShortcuts", "Shortcut" + slot + "Ctrl", false, "Ctrl-Modifikator für Shortcut " + slot + ".");
            if (!CustomAlt.ContainsKey(slot)) CustomAlt[slot] = Plugin.Instance.Config.Bind("EigeneShortcuts", "Shortcut" + slot + "Alt", false, "Alt-Modifikator für Shortcut " + slot + ".");
            if (!CustomShift.ContainsKey(slot)) CustomShift[slot] = Plugin.Instance.Config.Bind("EigeneShortcuts", "Shortcut" + slot + "Shift", false, "Shift-Modifikator für Shortcut " + slot + ".");
            if (!CustomNames.ContainsKey(slot)) CustomNames[slot] = Plugin.Instance.Config.Bind("EigeneShortcuts", "Shortcut" + slot + "Name", "Shortcut " + slot, "Anzeigename.");
            if (!CustomActions.ContainsKey(slot)) CustomActions[slot] = Plugin.Instance.Config.Bind("EigeneShortcuts", "Shortcut" + slot + "Aktionen", "", "Stabiles Ziel der Schaltfläche.");
        }

        /// <summary>
        /// True only on the frame the bound key goes down while the held modifiers match the flags
        /// exactly: with Ctrl+C bound, both C alone and Ctrl+Shift+C return false. Unknown ids and
        /// unbound actions return false.
        /// </summary>
        public static bool IsShortcutDown(string id)
        {
            Initialize();
            ConfigEntry<KeyCode> key;
            ConfigEntry<bool> ctrl, alt, shift;
            if (!Keys.TryGetValue(id, out key) || key.Value == KeyCode.None || !Ctrl.TryGetValue(id, out ctrl) || !Alt.TryGetValue(id, out alt) || !Shift.TryGetValue(id, out shift)) return false;
            // Left and right modifier keys count the same.
            bool ctrlDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool altDown = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool shiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            return ctrlDown == ctrl.Value && altDown == alt.Value && shiftDown == shift.Value && Input.GetKeyDown(key.Value);
        }

        public static KeyCode GetKey(string id) { Initialize(); ConfigEntry<KeyCode> key; return Keys.TryGetValue(id, out key) ? key.Value : KeyCode.None; }
        /// <summary>
        /// Builds a display string in the fixed order Ctrl, Alt, Shift and then the KeyCode name,
        /// e.g. Ctrl+Shift+Z; unknown or unbound actions show Nicht belegt.
        /// </summary>
        public static string GetBindingLabel(string id)
        {
            Initialize();
            ConfigEntry<KeyCode> key; if (!Keys.TryGetValue(id, out key) || key.Value == KeyCode.None) return "Nicht belegt";
            ConfigEntry<bool> ctrl, alt, shift; string prefix = "";
            if (Ctrl.TryGetValue(id, out ctrl) && ctrl.Value) prefix += "Ctrl+";
            if (Alt.TryGetValue(id, out alt) && alt.Value) prefix += "Alt+";
            if (Shift.TryGetValue(id, out shift) && shift.Value) prefix += "Shift+";
            return prefix + key.Value;
        }

        /// <summary>
        /// Binds the key with no modifiers.
        /// </summary>
        public static void SetKey(string id, KeyCode key) { SetBinding(id, key, false, false, false); }
        /// <summary>
        /// Modifiers are forced off when the key is None, so clearing a binding also drops its
        /// flags. An unknown id changes nothing but still saves.
        /// </summary>
        public static void SetBinding(string id, KeyCode key, bool ctrl, bool alt, bool shift)
        {
            Initialize(); ConfigEntry<KeyCode> entry;
            if (Keys.TryGetValue(id, out entry)) entry.Value = key;
            ConfigEntry<bool> modifier;
            if (Ctrl.TryGetValue(id, out modifier)) modifier.Value = key != KeyCode.None && ctrl;
            if (Alt.TryGetValue(id, out modifier)) modifier.Value = key != KeyCode.None && alt;
            if (Shift.TryGetValue(id, out modifier)) modifier.Value = key != KeyCode.None && shift;
            Plugin.SaveConfigNow();
        }
        public static string GetCustomName(int slot) { Initialize(); EnsureCustomSlot(slot); return CustomNames[slot].Value; }
        public static void SetCustomName(int slot, string name) { Initialize(); EnsureCustomSlot(slot); CustomNames[slot].Value = name ?? ""; Plugin.SaveConfigNow(); }
        public static int GetCustomCount() { Initialize(); return CustomCount == null ? 0 : CustomCount.Value; }
        /// <summary>
        /// Increments the count, binds the new slot and returns its number, e.g. 3 when two slots
        /// existed. Returns 0 when the count was never bound because no plugin instance existed.
        /// </summary>
        public static int AddCustom() { Initialize(); if (CustomCount == null) return 0; int slot = ++CustomCount.Value; EnsureCustomSlot(slot); Plugin.SaveConfigNow(); return slot; }

        /// <summary>
        /// Removes a slot by moving every later slot down one place, then blanking the last slot
        /// and decrementing the count. With three slots, deleting slot 1 moves 2 to 1 and 3 to 2,
        /// blanks 3 and leaves a count of 2. Slot numbers outside 1 to the count are ignored.
        /// </summary>
        public static void DeleteCustom(int slot)
        {
            Initialize();
            if (CustomCount == null || slot < 1 || slot > CustomCount.Value) return;
            for (int i = slot; i < CustomCount.Value; i++)
            {
                // Makes sure the source slot is bound before copying from it; the target slot was
                // already bound by Initialize or AddCustom.
                EnsureCustomSlot(i + 1);
                CustomKeys[i].Value = CustomKeys[i + 1].Value; CustomCtrl[i].Value = CustomCtrl[i + 1].Value; CustomAlt[i].Value = CustomAlt[i + 1].Value; CustomShift[i].Value = CustomShift[i + 1].Value; CustomActions[i].Value = CustomActions[i + 1].Value; CustomNames[i].Value = CustomNames[i + 1].Value;
            }
            // The last slot keeps its config entries but now holds blank values.
            CustomKeys[CustomCount.Value].Value = KeyCode.None; CustomCtrl[CustomCount.Value].Value = false; CustomAlt[CustomCount.Value].Value = false; CustomShift[CustomCount.Value].Value = false;
            CustomActions[CustomCount.Value].Value = string.Empty; CustomNames[CustomCount.Value].Value = string.Empty; CustomCount.Value--; Plugin.SaveConfigNow();
        }
        public static KeyCode GetCustomKey(int slot) { Initialize(); EnsureCustomSlot(slot); return CustomKeys.ContainsKey(slot) ? CustomKeys[slot].Value : KeyCode.None; }
        public static void SetCustomKey(int slot, KeyCode key) { SetCustomBinding(slot, key, false, false, false); }
        /// <summary>
        /// Follows the same rule as SetBinding: modifiers stay off while the key is None.
        /// </summary>
        public static void SetCustomBinding(int slot, KeyCode key, bool ctrl, bool alt, bool shift)
        {
            Initialize(); EnsureCustomSlot(slot);
            if (CustomKeys.ContainsKey(slot)) CustomKeys[slot].Value = key;
            if (CustomCtrl.ContainsKey(slot)) CustomCtrl[slot].Value = key != KeyCode.None && ctrl;
            if (CustomAlt.ContainsKey(slot)) CustomAlt[slot].Value = key != KeyCode.None && alt;
            if (CustomShift.ContainsKey(slot)) CustomShift[slot].Value = key != KeyCode.None && shift;
            Plugin.SaveConfigNow();
        }
        public static string GetCustomBindingLabel(int slot)
        {
            Initialize(); EnsureCustomSlot(slot); if (GetCustomKey(slot) == KeyCode.None) return "Nicht belegt";
            string prefix = ""; if (CustomCtrl[slot].Value) prefix += "Ctrl+"; if (CustomAlt[slot].Value) prefix += "Alt+"; if (CustomShift[slot].Value) prefix += "Shift+";
            return prefix + CustomKeys[slot].Value;
        }
        /// <summary>
        /// Applies the same test as IsShortcutDown, exact modifiers plus key down this frame, to a
        /// user slot; an unbound slot returns false.
        /// </summary>
        public static bool IsCustomShortcutDown(int slot)
        {
            Initialize(); EnsureCustomSlot(slot);
            KeyCode key = CustomKeys[slot].Value; if (key == KeyCode.None) return false;
            bool ctrlDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool altDown = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool shiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            return ctrlDown == CustomCtrl[slot].Value && altDown == CustomAlt[slot].Value && shiftDown == CustomShift[slot].Value && Input.GetKeyDown(key);
        }
        /// <summary>
        /// A null stored value is returned as an empty string.
        /// </summary>
        public static string GetCustomActions(int slot) { Initialize(); EnsureCustomSlot(slot); return CustomActions.ContainsKey(slot) ? CustomActions[slot].Value ?? string.Empty : string.Empty; }
        public static void SetCustomActions(int slot, string actions) { Initialize(); EnsureCustomSlot(slot); if (CustomActions.ContainsKey(slot)) CustomActions[slot].Value = actions ?? string.Empty; Plugin.SaveConfigNow(); }
        /// <summary>
        /// Restores every built-in action to its default key and Ctrl flag and unbinds all user
        /// slots, keeping slot names and action strings. Each SetBinding and SetCustomBinding call
        /// also saves on its own before the final save.
        /// </summary>
        public static void ResetAllBindingsToDefaults()
        {
            Initialize();
            for (int i = 0; i < ActionIds.Length; ++i)
            {
                string id = ActionIds[i];
                SetBinding(id, DefaultKeys[i], id == "Copy" || id == "Paste" || id == "Undo" || id == "Redo", false, false);
            }
            for (int slot = 1; slot <= GetCustomCount(); ++slot)
            {
                SetCustomBinding(slot, KeyCode.None, false, false, false);
            }
            Plugin.SaveConfigNow();
        }
        /// <summary>
        /// Matches ids ignoring case, unlike the dictionary lookups above. Reads only the static
        /// list, so it needs no Initialize.
        /// </summary>
        public static bool IsKnownAction(string id)
        {
            for (int index = 0; index < ActionIds.Length; ++index)
            {
                if (string.Equals(ActionIds[index], id, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}

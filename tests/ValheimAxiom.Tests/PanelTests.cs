using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimAxiom.UI.Studio;
using Xunit;
using Xunit.Abstractions;

namespace ValheimAxiom.Tests
{
    public class PanelTests
    {
        private readonly ITestOutputHelper _out;
        public PanelTests(ITestOutputHelper output) { _out = output; }

        [Fact]
        public void ProbeRects()
        {
            Game.StartEditor();
            Game.Ui("Tool_Vegetation");
            Game.Ui("Multi-select / brush >");
            Dump();
            Game.Ui("VegetationBackToTools");
            Game.Ui("Tool_Terrain");
            Game.Ui("TerrainGridSettingsOpen");
            Game.Ui("TerrainGridColorPickerOpen");
            Dump();
        }

        private void Dump()
        {
            foreach (RectTransform r in Resources.FindObjectsOfTypeAll<RectTransform>())
            {
                if (!r.gameObject.activeInHierarchy) continue;
                if (!(r.name.StartsWith("Brush_") || r.name.StartsWith("TerrainSlider") || r.name.StartsWith("TerrainGridColorWheel") || r.name.Contains("Tile"))) continue;
                Vector3[] c = new Vector3[4]; r.GetWorldCorners(c);
                _out.WriteLine(r.name + " " + c[0] + " " + c[2]);
            }
        }

        [Fact]
        public void ProbePick()
        {
            Game.StartEditor();
            Game.Ui("Tool_Build");
            Game.Ui("BuildBrowserDockToggle");
            Game.Frames(30);
            Game.Ui("Shortcuts");
            Game.Ui("AddCustom");
            object w = typeof(WorkspaceCanvasModule).GetField("_activeInstance", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Func<string, object> f = n => typeof(WorkspaceCanvasModule).GetField(n, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(w);
            _out.WriteLine("picking " + f("_pickingShortcutTarget") + " target " + f("_pickedTarget"));
            Game.Ui("Wood floor");
            _out.WriteLine("picking " + f("_pickingShortcutTarget") + " target " + f("_pickedTarget"));
            foreach (string t in EventSystem.ActiveTexts()) _out.WriteLine(t);
            foreach (Text t in Resources.FindObjectsOfTypeAll<Text>()) if (t.text == "Wood floor") _out.WriteLine("TXT " + t.name + " parent " + t.transform.parent.name + "/" + t.transform.parent.parent.name + " active " + t.gameObject.activeInHierarchy);
            Host.KeyDown(KeyCode.LeftAlt); Game.Frames(1);
            _out.WriteLine("picking " + f("_pickingShortcutTarget") + " target " + f("_pickedTarget"));
            Host.KeyDown(KeyCode.P); Game.Frames(1);
            _out.WriteLine("picking " + f("_pickingShortcutTarget") + " target " + f("_pickedTarget"));
            foreach (Exception e in Host.Exceptions) _out.WriteLine("EXC " + e);
        }

        [Fact]
        public void ProbeArrow()
        {
            Game.StartEditor();
            MethodInfo tf = typeof(EventSystem).GetMethod("TargetFor", BindingFlags.Static | BindingFlags.NonPublic);
            foreach (Text t in Resources.FindObjectsOfTypeAll<Text>())
                if (t.text == "‹" || t.name == "‹") { var g = (GameObject)tf.Invoke(null, new object[] { t.gameObject }); _out.WriteLine(t.name + " in " + t.transform.parent.name + " act " + t.gameObject.activeInHierarchy + " -> " + (g == null ? "null" : g.name)); }
        }

        [Fact]
        public void ProbeFov()
        {
            Game.StartEditor();
            Game.Key(KeyCode.F9); Game.Frames(3);
            Game.Ui("ScreenshotFovValue");
            var sel = EventSystem.current.currentSelectedGameObject;
            _out.WriteLine("sel " + (sel == null ? "null" : sel.name + " " + sel.GetComponent<InputField>().text + " f=" + sel.GetComponent<InputField>().isFocused));
            EventSystem.TypeText("90"); Game.Frames(1);
            _out.WriteLine("after type " + sel.GetComponent<InputField>().text);
            Game.Key(KeyCode.Return);
            foreach (string t in EventSystem.ActiveTexts()) if (t.Contains("°")) _out.WriteLine(t);
            _out.WriteLine("cam fov " + Camera.main.fieldOfView);
            foreach (Exception e in Host.Exceptions) _out.WriteLine("EXC " + e);
        }

        [Fact]
        public void ProbeLiterals()
        {
            Game.Start();
            StudioLanguage.Set("English");
            Regex german = new Regex(@"[äöüÄÖÜß]|\b(und|der|die|das|nicht|wählen|anklicken|AN|AUS|Zurück|Einstellungen|EINSTELLUNGEN|Ziel|Taste|Auswahl|aktiv|keine?|mit|für|oder|auf|zum|zur|bei|Beim|gewählt|Pinsel|Farbe|Vorschau|Richtung|fixieren|Weltzeit|Wetter|Bauteil|belegt|Eigener|geöffnet|gesetzt|abgebrochen|übernommen)\b");
            foreach (string line in System.IO.File.ReadAllLines("/tmp/panels/lits.txt"))
            {
                string src = line.Replace("\\n", "\n");
                string tr = StudioLanguage.Translate(src);
                if (tr == src) _out.WriteLine(src.Replace("\n", "\\n") + "  =>  " + tr.Replace("\n", "\\n"));
            }
        }

        [Fact]
        public void ProbeGermanTexts()
        {
            Game.StartEditor();
            foreach (string tool in new[] { "Tool_Select", "Tool_Move", "Tool_Rotate", "Tool_Extrude", "Tool_Build", "Tool_Terrain", "Tool_Vegetation", "Tool_Blueprint erstellen", "Tool_Blueprints" })
            {
                EventSystem.ClickElement(tool); Game.Frames(3);
            }
            var seen = new HashSet<string>();
            Regex german = new Regex(@"[äöüÄÖÜß]|\b(und|der|die|das|nicht|wählen|anklicken|AN|AUS|Zurück|Einstellungen|Ziel|Taste|Auswahl|aktiv|keine?|mit|für|oder|auf|zum|zur|bei|Beim|gewählt|Löschen|Pinsel|Farbe|Vorschau|Richtung|fixieren|Weltzeit|Wetter|Bauteil)\b");
            foreach (Text t in Resources.FindObjectsOfTypeAll<Text>())
            {
                string s = t.text;
                if (string.IsNullOrEmpty(s) || !german.IsMatch(s) || !seen.Add(s)) continue;
                _out.WriteLine(t.name + " | " + s.Replace("\n", "\\n"));
            }
        }
    }
}

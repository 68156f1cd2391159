/*
 * Keeps editor text in the chosen language, defines the editor's colours, and lets panels be
 * dragged, resized and snapped inside a workspace. A Harmony prefix on the `Text.text` setter
 * sends each registered `Text` through `StudioLanguage.Assign`. `Assign` remembers the string the
 * code assigned and swaps in a translation. Translations come from an embedded tab-separated
 * resource and from the game's own piece localization tables. `StudioPanelController` turns
 * pointer drags into a top-down `Rect`, clamps it to the workspace, and writes it back to the
 * `RectTransform`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ValheimAxiom;

namespace ValheimAxiom.UI.Studio {
	internal static class StudioLanguage {
		/// <summary>
		/// Source is the string the code assigned and Display is its translation; Display stays
		/// null until the first Assign.
		/// </summary>
		private sealed class Entry {
			public string Source;
			public string Display;
		}

		private static readonly Dictionary<Text, Entry> Texts = new Dictionary<Text, Entry>();
		/// <summary>
		/// English holds the text to show when the language is English; German is the reverse map,
		/// used for any other setting.
		/// </summary>
		private static readonly Dictionary<string, string> English = new Dictionary<string, string>(StringComparer.Ordinal);
		private static readonly Dictionary<string, string> German = new Dictionary<string, string>(StringComparer.Ordinal);
		private static Regex EnglishPattern;
		private static Regex GermanPattern;
		/// <summary>
		/// A null _language also means the maps have not been loaded yet, so EnsureLoaded uses it
		/// as its loaded flag.
		/// </summary>
		private static ConfigEntry<string> _language;
		/// <summary>
		/// Set writes translated text back through the patched setter, so Assign must be muted
		/// meanwhile or it would cache the translation as a new source.
		/// </summary>
		private static bool _refreshing;
		/// <summary>
		/// Any stored value other than "English" counts as German.
		/// </summary>
		public static bool IsEnglish { get { EnsureLoaded(); return _language.Value == "English"; } }

		private static void EnsureLoaded() {
			if (_language != null) return;
			_language = Plugin.Instance.Config.Bind("Interface", "Language", "English", "Editor language: Deutsch or English.");
			using (Stream stream = typeof(StudioLanguage).Assembly.GetManifestResourceStream("ValheimAxiom.StudioTranslations.tsv"))
			using (StreamReader reader = new StreamReader(stream)) {
				string line;
				while ((line = reader.ReadLine()) != null) {
					// Each line is source, tab, translation. Lines without exactly one tab, or
					// with an empty source, are skipped.
					string[] parts = line.Split('\t');
					if (parts.Length != 2 || parts[0].Length == 0) continue;
					string source = parts[0].Replace("\\n", "\n"), translation = parts[1].Replace("\\n", "\n");
					// A repeated source overwrites the earlier English entry, but in the reverse
					// map the first source kept for a translation wins.
					English[source] = translation; if (!German.ContainsKey(translation)) German[translation] = source;
				}
			}
			// Native entries load after the resource, so they overwrite resource entries with the
			// same keys.
			LoadNativePieceTranslations();
			// The patterns are built only once, after both maps are filled.
			EnglishPattern = MakePattern(English.Keys); GermanPattern = MakePattern(German.Keys);
		}
		/// <summary>
		/// Reads the game's localization CSV assets through reflection. Only rows whose key starts
		/// with "piece_" are used. Any exception is logged, and entries added before it remain.
		/// </summary>
		private static void LoadNativePieceTranslations() {
			try {
				Type type = AccessTools.TypeByName("Localization"); object instance = AccessTools.Property(type, "instance").GetValue(null, null);
				UnityEngine.Object settings = Resources.Load("LocalizationSettings");
				IEnumerable files = AccessTools.Property(settings.GetType(), "Localizations").GetValue(settings, null) as IEnumerable;
				MethodInfo parser = AccessTools.Method(type, "DoQuoteLineSplit");
				foreach (object item in files) {
					using (StringReader csv = new StringReader(((TextAsset)item).text)) {
						// The header row locates the English and German columns by name, with
						// quotes stripped; a file lacking either column is skipped.
						string[] header = csv.ReadLine().Split(',');
						int englishIndex = Array.FindIndex(header, h => h.Trim().Trim('"') == "English");
						int germanIndex = Array.FindIndex(header, h => h.Trim().Trim('"') == "German");
						if (englishIndex < 0 || germanIndex < 0) continue;
						// The header has already been consumed from the reader, so the game's
						// parser yields only data rows.
						foreach (List<string> cells in parser.Invoke(instance, new object[] { csv }) as IEnumerable<List<string>>) {
							if (cells.Count <= Math.Max(englishIndex, germanIndex) || !cells[0].StartsWith("piece_", StringComparison.Ordinal)) continue;
							string english = cells[englishIndex].Trim(), german = cells[germanIndex].Trim();
							if (english.Length == 0) continue;
							// A missing German name falls back to the English one, so German mode
							// still shows a name.
							if (german.Length == 0) german = english;
							English[german] = english; German[english] = german;
							// The "$"-prefixed key entries let raw localization tokens translate
							// straight to either language.
							English["$" + cells[0]] = english; German["$" + cells[0]] = german;
						}
					}
				}
			} catch (Exception ex) { UnityEngine.Debug.LogWarning("[AxiomLanguage] Native piece translations: " + ex.Message); }
		}
		/// <summary>
		/// Keys are escaped and ordered longest first, so a longer phrase beats its own prefix. The
		/// lookarounds forbid a letter, digit or underscore on either side, so only whole words
		/// match. With keys "Stone" and "Stone Wall", "Stone Wall 2" matches "Stone Wall", and
		/// "Stones" matches nothing.
		/// </summary>
		private static Regex MakePattern(IEnumerable<string> keys) { return new Regex(@"(?<![\p{L}\p{N}_])(?:" + string.Join("|", keys.OrderByDescending(k => k.Length).Select(Regex.Escape)) + @")(?![\p{L}\p{N}_])", RegexOptions.Compiled); }
		internal static void Register(Text text) { Texts[text] = new Entry(); text.gameObject.AddComponent<StudioLocalizedTextLifetime>(); }
		/// <summary>
		/// The reference check still removes a destroyed Text, which Unity's overloaded null test
		/// would report as null.
		/// </summary>
		internal static void Unregister(Text text) { if ((object)text != null) Texts.Remove(text); }
		/// <summary>
		/// Returns the untranslated string when one is cached, otherwise the current text, and ""
		/// for a null Text.
		/// </summary>
		internal static string Source(Text text) { Entry entry; return text != null && Texts.TryGetValue(text, out entry) ? entry.Source ?? text.text : text != null ? text.text : ""; }
		internal static void Assign(Text text, ref string value) {
			Entry entry; if (_refreshing || !Texts.TryGetValue(text, out entry)) return;
			// The text component of an InputField is left alone so typed input is never rewritten.
			// Reassigning the same source reuses the cached Display without translating again.
			InputField input = text.GetComponentInParent<InputField>(); if (input != null && input.textComponent == text) return; if (entry.Source == value && entry.Display != null) { value = entry.Display; return; }
			entry.Source = value; value = Translate(value); entry.Display = value;
		}
		internal static string Translate(string source) { if (string.IsNullOrEmpty(source)) return source; EnsureLoaded();
			// An exact match of the whole string wins first.
			Dictionary<string, string> map = IsEnglish ? English : German; string exact; if (map.TryGetValue(source, out exact)) return exact;
			// Otherwise each whole-word key inside the string is replaced. For example, with a map
			// holding "Wall"→"Mauer", "Wall 3" becomes "Mauer 3". The regex is case-sensitive, so
			// every match is exactly a key and the lookup cannot miss.
			return (IsEnglish ? EnglishPattern : GermanPattern).Replace(source, match => map[match.Value]);
		}
		/// <summary>
		/// Anything other than "English" is stored as "Deutsch". The setting is saved, then every
		/// registered text is retranslated from its cached Source.
		/// </summary>
		internal static void Set(string language) { EnsureLoaded(); _language.Value = language == "English" ? "English" : "Deutsch"; Plugin.Instance.Config.Save(); _refreshing = true;
			try {
				// The snapshot from ToArray allows entries to be removed inside the loop. Unity's
				// null test catches components destroyed without OnDestroy having cleaned up.
				foreach (KeyValuePair<Text,Entry> pair in Texts.ToArray()) { if (pair.Key == null) { Texts.Remove(pair.Key); continue; } InputField input = pair.Key.GetComponentInParent<InputField>(); if (input != null && input.textComponent == pair.Key) continue; pair.Value.Display = Translate(pair.Value.Source); pair.Key.text = pair.Value.Display; }
			} finally { _refreshing = false; }
		}
	}
	/// <summary>
	/// Lives on the Text's GameObject and drops the registry entry when that object is destroyed.
	/// </summary>
	internal sealed class StudioLocalizedTextLifetime : MonoBehaviour { private void OnDestroy() { StudioLanguage.Unregister(GetComponent<Text>()); } }
	/// <summary>
	/// Runs before every assignment to any Text.text. Through the ref parameter Assign can replace
	/// the string; unregistered texts pass through unchanged.
	/// </summary>
	[HarmonyPatch(typeof(Text), "text", MethodType.Setter)] internal static class StudioTextLanguagePatch { private static void Prefix(Text __instance, ref string value) { StudioLanguage.Assign(__instance, ref value); } }
	internal static class StudioPalette {
		public static readonly Color Background = new Color(0.094f, 0.094f, 0.094f, 0.98f);
		public static readonly Color Panel = new Color(0.157f, 0.157f, 0.157f, 0.98f);
		public static readonly Color PanelAlt = new Color(0.188f, 0.188f, 0.188f, 0.98f);
		public static readonly Color Header = new Color(0.188f, 0.188f, 0.188f, 1f);
		public static readonly Color HeaderActive = new Color(0.22f, 0.22f, 0.22f, 1f);
		public static readonly Color Button = new Color(0.251f, 0.251f, 0.251f, 1f);
		public static readonly Color ButtonHover = new Color(0.314f, 0.314f, 0.314f, 1f);
		public static readonly Color Tile = new Color(0.204f, 0.204f, 0.204f, 0.96f);
		public static readonly Color Line = new Color(0.122f, 0.122f, 0.122f, 1f);
		public static readonly Color Border = new Color(0.059f, 0.059f, 0.059f, 0.95f);
		public static readonly Color Accent = new Color(0.345f, 0.612f, 0.819f, 1f);
		public static readonly Color AccentSoft = new Color(0.251f, 0.42f, 0.573f, 0.88f);
		public static readonly Color Operator = new Color(0.961f, 0.475f, 0.165f, 1f);
		public static readonly Color Text = new Color(0.902f, 0.902f, 0.902f, 1f);
		public static readonly Color MutedText = new Color(0.651f, 0.651f, 0.651f, 1f);
		public static readonly Color UnavailableText = new Color(0.82f, 0.38f, 0.34f, 1f);
		public static readonly Color UnavailableTile = new Color(0.18f, 0.1f, 0.1f, 0.88f);
		public static readonly Color AxisPositiveX = new Color(0.878f, 0.263f, 0.231f, 1f);
		public static readonly Color AxisNegativeX = new Color(0.545f, 0.133f, 0.122f, 1f);
		public static readonly Color AxisPositiveY = new Color(0.502f, 0.737f, 0.271f, 1f);
		public static readonly Color AxisNegativeY = new Color(0.294f, 0.451f, 0.176f, 1f);
		public static readonly Color AxisPositiveZ = new Color(0.267f, 0.502f, 0.737f, 1f);
		public static readonly Color AxisNegativeZ = new Color(0.153f, 0.255f, 0.529f, 1f);
		/// <summary>
		/// These aliases are the positive-direction colours.
		/// </summary>
		public static readonly Color AxisX = AxisPositiveX;
		public static readonly Color AxisY = AxisPositiveY;
		public static readonly Color AxisZ = AxisPositiveZ;
		public static readonly Color SelectionOverlay = new Color(0.345f, 0.612f, 0.819f, 0.3f);
		/// <summary>
		/// Scaling gives components above 1 (about 0.61, 0.97, 1.28, alpha 1.35) for an emission
		/// colour.
		/// </summary>
		public static readonly Color SelectionEmission = new Color(0.45f, 0.72f, 0.95f, 1f) * 1.35f;
		public static readonly Color HoverOverlay = new Color(0.961f, 0.475f, 0.165f, 0.2f);
		public static readonly Color DragSelectFill = new Color(0.345f, 0.612f, 0.819f, 0.12f);
		public static readonly Color DragSelectBorder = new Color(0.345f, 0.612f, 0.819f, 0.85f);

		/// <summary>
		/// Matches the axis letter without regard to case; an unknown letter gets the normal text
		/// colour.
		/// </summary>
		public static Color GetAxisColor(char axis, bool positive = true) {
			switch (char.ToUpperInvariant(axis)) {
			case 'X': return positive ? AxisPositiveX : AxisNegativeX;
			case 'Y': return positive ? AxisPositiveY : AxisNegativeY;
			case 'Z': return positive ? AxisPositiveZ : AxisNegativeZ;
			default: return Text;
			}
		}
	}
}

namespace ValheimAxiom.UI.Studio {
	/// <summary>
	/// Panel rects are kept in top-down space: the Rect's y is the negated anchoredPosition.y.
	/// Drags are computed from the starting rect and mouse, so each frame applies the total delta
	/// instead of accumulating error.
	/// </summary>
	internal sealed class StudioPanelController : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IBeginDragHandler, UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IEndDragHandler {
		private enum ResizeMode {
			None,
			Move,
			Left,
			Right,
			Top,
			Bottom,
			TopLeft,
			TopRight,
			BottomLeft,
			BottomRight
		}

		/// <summary>
		/// Pointer presses this far below the top, and not on an edge, move the panel.
		/// </summary>
		private const float HeaderHeight = 28f;
		/// <summary>
		/// Width of the band along each border that resizes the panel.
		/// </summary>
		private const float EdgeSize = 8f;
		private const float SnapDistance = 16f;
		private RectTransform _rect;
		private RectTransform _workspace;
		private Vector2 _minSize;
		private bool _dragging;
		private ResizeMode _resizeMode;
		private Vector2 _startMouse;
		private Rect _startRect;

		/// <summary>
		/// Raised from Hide, including when the close button is clicked.
		/// </summary>
		public event Action<StudioPanelController> Closed;

		public string Id { get; private set; }
		public Button CloseButton { get; private set; }

		/// <summary>
		/// Must be called before any pointer input; while _rect is null, hit tests and drags do
		/// nothing.
		/// </summary>
		public void Initialize(string id, RectTransform workspace, Vector2 minSize) {
			Id = id;
			_workspace = workspace;
			_minSize = minSize;
			_rect = GetComponent<RectTransform>();
		}

		public void AttachCloseButton(Button closeButton) {
			CloseButton = closeButton;
			if (CloseButton != null) {
				CloseButton.onClick.AddListener(Hide);
			}
		}

		public void Show() {
			gameObject.SetActive(true);
			// Clamping on show fixes panels left outside a workspace that shrank while they were
			// hidden.
			ClampToWorkspace();
		}

		public void Hide() {
			gameObject.SetActive(false);
			if (Closed != null) {
				Closed(this);
			}
		}

		public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData) {
			// Pressing a panel brings it to the front.
			transform.SetAsLastSibling();
			_resizeMode = HitTest(eventData.position);
		}

		public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData eventData) {
			if (_rect == null || _workspace == null) {
				return;
			}

			_dragging = true;
			_startMouse = eventData.position;
			_startRect = GetRect();
			_resizeMode = HitTest(eventData.position);
		}

		public void OnDrag(UnityEngine.EventSystems.PointerEventData eventData) {
			if (!_dragging || _rect == null) {
				return;
			}

			// Screen y grows upward but the rect's y grows downward, so delta.y is subtracted from
			// y. Dragging a top edge up moves y up and adds the same amount to height.
			Vector2 delta = eventData.position - _startMouse;
			Rect rect = _startRect;

			switch (_resizeMode) {
			case ResizeMode.Move:
				rect.x += delta.x;
				rect.y -= delta.y;
				break;
			case ResizeMode.Left:
				rect.x += delta.x;
				rect.width -= delta.x;
				break;
			case ResizeMode.Right:
				rect.width += delta.x;
				break;
			case ResizeMode.Top:
				rect.y -= delta.y;
				rect.height += delta.y;
				break;
			case ResizeMode.Bottom:
				rect.height -= delta.y;
				break;
			case ResizeMode.TopLeft:
				rect.x += delta.x;
				rect.width -= delta.x;
				rect.y -= delta.y;
				rect.height += delta.y;
				break;
			case ResizeMode.TopRight:
				rect.width += delta.x;
				rect.y -= delta.y;
				rect.height += delta.y;
				break;
			case ResizeMode.BottomLeft:
				rect.x += delta.x;
				rect.width -= delta.x;
				rect.height -= delta.y;
				break;
			case ResizeMode.BottomRight:
				rect.width += delta.x;
				rect.height -= delta.y;
				break;
			}

			// Size is clamped first so the position clamp works with the final size.
			rect = ClampSize(rect);
			rect = ClampPosition(rect);
			ApplyRect(rect);
		}

		public void OnEndDrag(UnityEngine.EventSystems.PointerEventData eventData) {
			_dragging = false;
			SnapToScreenEdges();
		}

		private ResizeMode HitTest(Vector2 screenPosition) {
			if (_rect == null) {
				return ResizeMode.None;
			}

			Vector2 localPoint;
			// A null camera is passed, which suits a screen-space overlay canvas.
			if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rect, screenPosition, null, out localPoint)) {
				return ResizeMode.None;
			}

			// Local coordinates are measured from the pivot. Treating x as distance from the left
			// and -y as distance from the top matches the edges only for a top-left pivot.
			float width = _rect.rect.width;
			float height = _rect.rect.height;
			float x = localPoint.x;
			float yFromTop = -localPoint.y;

			bool onLeft = x <= EdgeSize;
			bool onRight = x >= width - EdgeSize;
			bool onTop = yFromTop <= EdgeSize;
			bool onBottom = yFromTop >= height - EdgeSize;

			// Corners are tested before edges, and edges before the header. On a 300×200 panel,
			// local (4,-100) gives Left, (150,-20) gives Move, and (150,-100) gives None, so
			// dragging the body does nothing.
			if (onTop && onLeft) {
				return ResizeMode.TopLeft;
			}
			if (onTop && onRight) {
				return ResizeMode.TopRight;
			}
			if (onBottom && onLeft) {
				return ResizeMode.BottomLeft;
			}
			if (onBottom && onRight) {
				return ResizeMode.BottomRight;
			}
			if (onLeft) {
				return ResizeMode.Left;
			}
			if (onRight) {
				return ResizeMode.Right;
			}
			if (onTop) {
				return ResizeMode.Top;
			}
			if (onBottom) {
				return ResizeMode.Bottom;
			}
			if (yFromTop <= HeaderHeight) {
				return ResizeMode.Move;
			}

			return ResizeMode.None;
		}

		private Rect GetRect() {
			Vector2 anchored = _rect.anchoredPosition;
			Vector2 size = _rect.sizeDelta;
			return new Rect(anchored.x, -anchored.y, size.x, size.y);
		}

		private void ApplyRect(Rect rect) {
			_rect.anchoredPosition = new Vector2(rect.x, -rect.y);
			_rect.sizeDelta = new Vector2(rect.width, rect.height);
		}

		/// <summary>
		/// When a left or top edge pushes past the minimum, the origin is moved back so the
		/// opposite edge stays fixed. For example, with x=100, width=200, minimum 150, a left drag
		/// of +80 gives x=180, width=120. The x is then moved back 30 to 150, with width 150, so
		/// the right edge stays at 300.
		/// </summary>
		private Rect ClampSize(Rect rect) {
			if (rect.width < _minSize.x) {
				if (_resizeMode == ResizeMode.Left || _resizeMode == ResizeMode.TopLeft || _resizeMode == ResizeMode.BottomLeft) {
					rect.x -= (_minSize.x - rect.width);
				}
				rect.width = _minSize.x;
			}

			if (rect.height < _minSize.y) {
				if (_resizeMode == ResizeMode.Top || _resizeMode == ResizeMode.TopLeft || _resizeMode == ResizeMode.TopRight) {
					rect.y -= (_minSize.y - rect.height);
				}
				rect.height = _minSize.y;
			}

			return rect;
		}

		/// <summary>
		/// A panel larger than the workspace is shrunk first; then its origin is clamped so it
		/// stays fully inside. With an 800-wide workspace, a 300-wide panel at x=600 moves to
		/// x=500.
		/// </summary>
		private Rect ClampPosition(Rect rect) {
			Rect bounds = GetWorkspaceBounds();

			if (rect.width > bounds.width) {
				rect.width = bounds.width;
			}
			if (rect.height > bounds.height) {
				rect.height = bounds.height;
			}

			rect.x = Mathf.Clamp(rect.x, bounds.xMin, bounds.xMax - rect.width);
			rect.y = Mathf.Clamp(rect.y, bounds.yMin, bounds.yMax - rect.height);
			return rect;
		}

		private Rect GetWorkspaceBounds() {
			if (_workspace == null) {
				// Without a workspace, the screen size in pixels is used as the bounds.
				return new Rect(0f, 0f, Screen.width, Screen.height);
			}

			Vector2 size = _workspace.rect.size;
			return new Rect(0f, 0f, size.x, size.y);
		}

		private void ClampToWorkspace() {
			ApplyRect(ClampPosition(ClampSize(GetRect())));
		}

		/// <summary>
		/// Each edge within SnapDistance of a workspace edge snaps to it. The right-edge test runs
		/// after the left snap and can override it when the panel is almost as wide as the
		/// workspace. On an 800-wide workspace, a 300-wide panel at x=10 snaps to 0, and at x=490
		/// it snaps to 500.
		/// </summary>
		private void SnapToScreenEdges() {
			Rect rect = GetRect();
			Rect bounds = GetWorkspaceBounds();

			if (Mathf.Abs(rect.x - bounds.xMin) <= SnapDistance) {
				rect.x = bounds.xMin;
			}
			if (Mathf.Abs(bounds.xMax - (rect.x + rect.width)) <= SnapDistance) {
				rect.x = bounds.xMax - rect.width;
			}
			if (Mathf.Abs(rect.y - bounds.yMin) <= SnapDistance) {
				rect.y = bounds.yMin;
			}
			if (Mathf.Abs(bounds.yMax - (rect.y + rect.height)) <= SnapDistance) {
				rect.y = bounds.yMax - rect.height;
			}

			// Clamping again keeps snapped results inside the workspace.
			ApplyRect(ClampPosition(rect));
		}
	}
}

/*
 * Holds the workspace canvas module's per-instance and shared static state: dock widths, selection
 * labels, snap markers, build and vegetation catalog caches, preview caches, camera and quick-save
 * settings, and shortcut capture. It also defines small nested data types and thin wrappers that
 * forward to StudioSelectionHover or raise the module's events. Alongside these are a component
 * that resets structural inspection when its panel is disabled, and a colour-wheel input that
 * turns pointer positions into hue and saturation. It ends with a Harmony patch on
 * TerrainComp.ApplyToHeightmap. Its prefix records exact target heights wherever a level delta
 * exceeds 8, and its postfix writes those heights back after the original method runs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using ValheimAxiom.Studio.Selection;

namespace ValheimAxiom.UI.Studio
{
	public sealed partial class WorkspaceCanvasModule
	{
		/// <summary>
		/// Pairs a display label with a prefab name; it is the element type of the build and
		/// vegetation catalog caches below.
		/// </summary>
		private sealed class BuildCatalogEntry
		{
			public readonly string Label;
			public readonly string PrefabName;

			public BuildCatalogEntry(string label, string prefabName)
			{
				Label = label;
				PrefabName = prefabName;
			}
		}

		/// <summary>
		/// Value stored in _prefabPreviewUiCache, keyed case-insensitively by prefab name: a
		/// preview texture plus the UV rectangle to show from it.
		/// </summary>
		private sealed class PrefabPreviewCacheEntry
		{
			public readonly Texture Texture;
			public readonly Rect UvRect;

			public PrefabPreviewCacheEntry(Texture texture, Rect uvRect)
			{
				Texture = texture;
				UvRect = uvRect;
			}
		}

		/// <summary>
		/// Links one RawImage and its fallback Text to the prefab and label they show; instances
		/// are kept in _prefabPreviewBindings.
		/// </summary>
		private sealed class PrefabPreviewBinding
		{
			public readonly RawImage Image;
			public readonly Text Fallback;
			public readonly string PrefabName;
			public readonly string Label;

			public PrefabPreviewBinding(RawImage image, Text fallback, string prefabName, string label)
			{
				Image = image;
				Fallback = fallback;
				PrefabName = prefabName;
				Label = label;
			}
		}

		/// <summary>
		/// One flag per nature-related component kind; a default instance has every flag false.
		/// </summary>
		private struct NatureComponentFlags
		{
			public bool TreeBase;
			public bool TreeLog;
			public bool Sapling;
			public bool Plant;
			public bool Pickable;
			public bool StaticPickup;

			public bool HasAnyNatureComponent
			{
				// True as soon as any single flag is set, so a default struct reports false.
				get { return TreeBase || TreeLog || Sapling || Plant || Pickable || StaticPickup; }
			}
		}

		/// <summary>
		/// One piece of a blueprint preview: its transform, with rotation held as Euler angles, and
		/// its prefab name.
		/// </summary>
		private struct BlueprintPreviewPiece
		{
			public Vector3 Position;
			public Vector3 RotationEuler;
			public Vector3 Scale;
			public string Prefab;
		}

		private enum MaterialBrowserMode
		{
			Build,
			Vegetation
		}

		/// <summary>
		/// Binds one extrude direction, stored as an int and cast to
		/// StudioSelectionHover.ExtrudeDirection on each call, to the owning module so UI callbacks
		/// can change that direction's count.
		/// </summary>
		private sealed class ExtrudeDirectionControl
		{
			public int Direction;
			public WorkspaceCanvasModule Owner;

			internal float GetCount()
			{
				return StudioSelectionHover.GetExtrudeDirectionCount((StudioSelectionHover.ExtrudeDirection)Direction);
			}

			/// <summary>
			/// Highlights the direction before storing the count, then refreshes the owner's text.
			/// Mathf.RoundToInt rounds halves to even, so 2.5 becomes 2.
			/// </summary>
			internal void SetCount(float value)
			{
				StudioSelectionHover.SetExtrudeHighlightedDirection((StudioSelectionHover.ExtrudeDirection)Direction);
				StudioSelectionHover.SetExtrudeDirectionCount((StudioSelectionHover.ExtrudeDirection)Direction, Mathf.RoundToInt(value));
				Owner.RefreshExtrudeSettingsText();
			}

			internal void OnSliderChanged(float value)
			{
				// While the owner has this flag set, slider callbacks are ignored, so programmatic
				// slider updates do not write counts back into StudioSelectionHover.
				if (Owner._updatingExtrudeCountInputs)
				{
					return;
				}
				StudioSelectionHover.SetExtrudeHighlightedDirection((StudioSelectionHover.ExtrudeDirection)Direction);
				// Maps the slider quadratically, giving finer control at low counts. For example,
				// 0.1 gives 0.5, which rounds to 0; 0.5 gives 12.5, which rounds to 12; and 1.0
				// gives 50.
				int count = Mathf.RoundToInt(value * value * 50f);
				StudioSelectionHover.SetExtrudeDirectionCount((StudioSelectionHover.ExtrudeDirection)Direction, count);
				Owner.RefreshExtrudeSettingsText();
			}

			/// <summary>
			/// Steps go through the owner's ChangeExtrudeCount rather than StudioSelectionHover
			/// directly, so the owner handles the change.
			/// </summary>
			internal void Decrease()
			{
				Owner.ChangeExtrudeCount(Direction, -1);
			}

			internal void Increase()
			{
				Owner.ChangeExtrudeCount(Direction, 1);
			}
		}

		/// <summary>
		/// The left and right docks each keep a current width and a layout reference width, and
		/// both start at the dock's default.
		/// </summary>
		private float _leftDockWidth = LeftDockDefaultWidth;
		private float _leftDockLayoutReferenceWidth = LeftDockDefaultWidth;
		private float _rightDockWidth = RightDockDefaultWidth;
		private float _rightDockLayoutReferenceWidth = RightDockDefaultWidth;
		private readonly List<GameObject> _selectionNumberLabels = new List<GameObject>();
		private Quaternion _selectionLabelLastCameraRotation = Quaternion.identity;
		/// <summary>
		/// Starts at -10 seconds, well before any real timestamp.
		/// </summary>
		private float _selectionLabelLastCameraMoveTime = -10f;
		private readonly List<GameObject> _snapPointMarkers = new List<GameObject>();
		/// <summary>
		/// Markers start hidden. The empty signature is the starting value for comparison before
		/// any marker set has been recorded.
		/// </summary>
		private bool _snapPointMarkersHidden = true;
		private string _snapPointMarkerLastSignature = string.Empty;
		private readonly List<GameObject> _viewportOverlayObjects = new List<GameObject>();
		private int _polygonSelectionPointCount = 4;
		private string _moveSourceSnapLastSignature = string.Empty;
		private string _lastContextPanelSignature = string.Empty;
		private string _lastSelectionInspectorSignature = string.Empty;
		/// <summary>
		/// An empty array rather than null, so readers can iterate it before the first selection is
		/// cached.
		/// </summary>
		private StudioSelectionHover.SelectionInfo[] _cachedSelectionInfos = new StudioSelectionHover.SelectionInfo[0];
		private int _blueprintLibraryViewMode = 2;
		private float _blueprintLibraryWidth = BlueprintLibraryWidth;
		private string _blueprintCreateDialogPreviewPath = string.Empty;
		private readonly List<PrefabPreviewBinding> _prefabPreviewBindings = new List<PrefabPreviewBinding>(32);
		/// <summary>
		/// Static, so the catalog caches and counts below are shared by every module instance; keys
		/// ignore case.
		/// </summary>
		private static readonly Dictionary<string, BuildCatalogEntry[]> _runtimeBuildCatalogCache = new Dictionary<string, BuildCatalogEntry[]>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// -1 is a sentinel; it can never equal a real prefab count, which is never negative.
		/// </summary>
		private static int _runtimeBuildCatalogPrefabCount = -1;
		private static readonly HashSet<string> _blueprintCatalogPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private static readonly Dictionary<string, List<string>> NativeVegetationBiomes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		private static readonly Color StudioBackground = StudioPalette.Background;
		private static readonly Color StudioTop = StudioPalette.PanelAlt;
		private static readonly Color StudioPanel = StudioPalette.Panel;
		private static readonly Color StudioPanelDark = StudioPalette.Background;
		private static readonly Color StudioPanelHeader = StudioPalette.Header;
		private static readonly Color StudioBlue = StudioPalette.Accent;
		private static readonly Color StudioBlueSoft = StudioPalette.AccentSoft;
		private static readonly Color StudioTile = StudioPalette.Tile;
		private static readonly Color StudioLine = StudioPalette.Line;
		private static readonly Color StudioOrange = StudioPalette.Operator;
		private static readonly Color StudioUnavailableText = StudioPalette.UnavailableText;
		private static readonly Color StudioUnavailableTile = StudioPalette.UnavailableTile;
		/// <summary>
		/// Static preview caches shared across instances. PointerUiHits is a single reusable list
		/// with a starting capacity of 32.
		/// </summary>
		private static readonly Dictionary<string, Texture2D> _blueprintPreviewTextureCache = new Dictionary<string, Texture2D>(64, StringComparer.OrdinalIgnoreCase);
		private static readonly Dictionary<string, PrefabPreviewCacheEntry> _prefabPreviewUiCache = new Dictionary<string, PrefabPreviewCacheEntry>(256, StringComparer.OrdinalIgnoreCase);
		private static readonly List<RaycastResult> PointerUiHits = new List<RaycastResult>(32);

		/// <summary>
		/// The capacities are only starting sizes; each list grows as needed.
		/// </summary>
		private readonly List<Button> _buildCategoryButtons = new List<Button>(10);
		private readonly List<Button> _buildProgressButtons = new List<Button>(8);
		private readonly List<Button> _vegetationBiomeButtons = new List<Button>(12);
		private readonly List<Button> _buildHolzSubmenuButtons = new List<Button>(8);
		private readonly List<Button> _buildTileButtons = new List<Button>(64);
		private readonly List<string> _buildTileKeys = new List<string>(64);
		private string _buildSearchText = string.Empty;
		private float _lastMaterialBrowserGridWidth = -1f;
		private float _buildBrowserHeight = BottomDockDefaultHeight;
		private string _activeBuildCategory = "Holz";
		private string _activeBuildProgress = "Alles";
		private string _selectedBuildPrefabName = string.Empty;
		private string _selectedBuildLabel = string.Empty;
		private string _selectedBuildKey = string.Empty;
		/// <summary>
		/// -1 means no frame has been handled yet, since real frame counts are never negative.
		/// </summary>
		private int _lastBuildShortcutFrameHandled = -1;
		private float _lastPrefabPreviewRefreshTime = -10f;
		private int _lastVegetationCategoryEntryCount = -1;

		private bool _showTools = true;
		private bool _showInspector = true;
		private bool _showBrowser = true;
		/// <summary>
		/// Stored as fractions. The percent getters multiply by 100 and round, so 0.25 shows as 25,
		/// 1.0 as 100 and 0.08 as 8.
		/// </summary>
		private float _cameraZoomMultiplier = 0.25f;
		private float _cameraMoveSpeedMultiplier = 1.0f;
		private float _cameraPanSpeedMultiplier = 0.08f;
		private float _selectionRangeMeters = 50f;
		/// <summary>
		/// Index into QuickSaveIntervalsMinutes, whose nine entries run from 1 to 120 minutes.
		/// </summary>
		private int _quickSaveIntervalIndex = DefaultQuickSaveIntervalIndex;
		private static readonly int[] QuickSaveIntervalsMinutes = new int[] { 1, 5, 10, 15, 20, 25, 30, 60, 120 };
		private bool _blueprintUseSelectionCenter = true;
		private bool _blueprintIncludeScale = true;
		private string _blueprintFolderPath = string.Empty;
		private string _blueprintBrowserPath = string.Empty;
		private string _blueprintNameText = string.Empty;
		private string _blueprintNewFolderName = string.Empty;
		private string _blueprintNewClassName = string.Empty;
		private string _blueprintRenameText = string.Empty;
		private string _blueprintSelectedPath = string.Empty;
		private readonly List<string> _blueprintForwardHistory = new List<string>(8);
		private readonly List<Button> _windowButtons = new List<Button>();
		private readonly List<Button> _toolButtons = new List<Button>();
		private string _activeToolLabel = "Tools";
		private string _openTopMenu = string.Empty;
		/// <summary>
		/// Resets all extrude counts first, then refreshes the displayed text so it matches the
		/// reset values.
		/// </summary>
		private void ResetExtrudeCountsAndRefresh() { StudioSelectionHover.ResetExtrudeCounts(); RefreshExtrudeSettingsText(); }
		private float GetSelectionRangeMeters() { return _selectionRangeMeters; }
		/// <summary>
		/// Raises the event only when it has subscribers; with none, the request does nothing.
		/// </summary>
		private void RequestDeleteSelection() { if (DeleteSelectionRequested != null) DeleteSelectionRequested(); }
		private void RequestRepairSelection() { if (RepairSelectionRequested != null) RepairSelectionRequested(); }
		private void DecreaseQuickSaveInterval() { AdjustEditorQuickSaveInterval(-1); }
		private void IncreaseQuickSaveInterval() { AdjustEditorQuickSaveInterval(1); }
		/// <summary>
		/// Behaves exactly like IncreaseQuickSaveInterval, stepping the index by +1 through
		/// AdjustEditorQuickSaveInterval.
		/// </summary>
		private void CycleQuickSaveInterval() { AdjustEditorQuickSaveInterval(1); }
		private void CloseCameraSettingsPanel() { if (_cameraSettingsPanel != null) _cameraSettingsPanel.SetActive(false); }
		/// <summary>
		/// Returns a whole percentage as a float, for example 0.25 → 25f.
		/// </summary>
		private float GetZoomMultiplierPercent() { return Mathf.RoundToInt(_cameraZoomMultiplier * 100f); }
		private void OnZoomMultiplierPercentChanged(float value) { SetZoomMultiplierPercent(Mathf.RoundToInt(value)); }
		private float GetCameraMoveSpeedPercent() { return Mathf.RoundToInt(_cameraMoveSpeedMultiplier * 100f); }
		private void OnCameraMoveSpeedPercentChanged(float value) { SetCameraMoveSpeedPercent(Mathf.RoundToInt(value)); }
		private float GetCameraPanSpeedPercent() { return Mathf.RoundToInt(_cameraPanSpeedMultiplier * 100f); }
		private void OnCameraPanSpeedPercentChanged(float value) { SetCameraPanSpeedPercent(Mathf.RoundToInt(value)); }
		private float GetScreenshotCameraFov() { return _screenshotCameraFov; }
		/// <summary>
		/// The screenshot panel reads and writes the same camera speed and zoom fields as the
		/// camera panel, so both panels always show the same values.
		/// </summary>
		private float GetScreenshotMoveSpeedPercent() { return Mathf.RoundToInt(_cameraMoveSpeedMultiplier * 100f); }
		private void OnScreenshotMoveSpeedPercentChanged(float value) { SetCameraMoveSpeedPercent(Mathf.RoundToInt(value)); }
		private float GetScreenshotZoomPercent() { return Mathf.RoundToInt(_cameraZoomMultiplier * 100f); }
		private void OnScreenshotZoomPercentChanged(float value) { SetZoomMultiplierPercent(Mathf.RoundToInt(value)); }
		private void ActivateSelectTool() { ActivateNamedTool("Select"); }
		private float GetSelectionPanelRangeMeters() { return _selectionRangeMeters; }
		private float GetPolygonSelectionPointCount() { return _polygonSelectionPointCount; }
		private void RequestDeleteSelectionFromPanel() { if (DeleteSelectionRequested != null) DeleteSelectionRequested(); }
		private void RequestRepairSelectionFromPanel() { if (RepairSelectionRequested != null) RepairSelectionRequested(); }
		/// <summary>
		/// Static, because it reads only StudioSelectionHover.UndoHistoryLimit and no instance
		/// state.
		/// </summary>
		private static float GetUndoHistoryLimit() { return StudioSelectionHover.UndoHistoryLimit; }
		private readonly List<Button> _holzSubcategoryButtons = new List<Button>(8);
		private string _activeHolzSubcategory = "Alle";
		/// <summary>
		/// Default screenshot field of view, returned by GetScreenshotCameraFov.
		/// </summary>
		private float _screenshotCameraFov = 65f;
		private int _lastCustomShortcutFrame = -1;
		private string _shortcutCaptureId = string.Empty;
		private int _shortcutCaptureStartedFrame = -1;
		private readonly Dictionary<string, Button> _shortcutButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<int, Button> _customKeyButtons = new Dictionary<int, Button>();
		/// <summary>
		/// Hue, saturation and value of the terrain colour picker. TerrainColorWheelInput reports
		/// only hue and saturation, so the value is kept separately.
		/// </summary>
		private float _terrainPickerHue = 0.58f;
		private float _terrainPickerSaturation = 0.54f;
		private float _terrainPickerValue = 0.92f;
		/// <summary>
		/// Fixed-size arrays with five, two and two slots; unset slots stay null.
		/// </summary>
		private readonly Button[] _terrainModeButtons = new Button[5];
		private readonly Button[] _terrainShapeButtons = new Button[2];
		private readonly Button[] _terrainDigShapeButtons = new Button[2];
		private string _activeVegetationCategory = "Bäume";
		private string _activeVegetationBiome = "Wiesen";
		private string _selectedVegetationPrefabName = string.Empty;
		private string _selectedVegetationLabel = string.Empty;
		private string _selectedVegetationKey = string.Empty;
		/// <summary>
		/// Four parallel arrays with six slots each: count text, slider, minus button and plus
		/// button.
		/// </summary>
		private readonly Text[] _extrudeDirectionCountTexts = new Text[6];
		private readonly Slider[] _extrudeCountSliders = new Slider[6];
		private readonly Button[] _extrudeCountMinusButtons = new Button[6];
		private readonly Button[] _extrudeCountPlusButtons = new Button[6];
		/// <summary>
		/// Key and label arrays are paired by index, with seven entries each.
		/// </summary>
		private static readonly string[] HolzSubcategories = new[] { "Alle", "Wände", "Böden", "Balken", "Türen", "Treppen", "Palisaden" };
		private static readonly string[] HolzSubcategoryLabels = new[] { "Alle", "Wände", "Böden", "Balken", "Türen", "Treppen", "Palisaden" };
		/// <summary>
		/// Nine category keys paired by index with nine display labels.
		/// </summary>
		private static readonly string[] VegetationCategories = new[] { "Bäume", "Saplings", "Stämme & Stümpfe", "Sträucher", "Gräser & Pflanzen", "Steine & Felsen", "Pilze & Beeren", "Deko-Natur", "Sonstiges" };
		private static readonly string[] VegetationCategoryLabels = new[] { "🌲 Bäume", "Saplings", "Stämme", "🌿 Sträucher", "🍀 Gräser", "◆ Steine", "🍄 Beeren", "✿ Deko", "☰ Sonstiges" };
		private static readonly Dictionary<string, BuildCatalogEntry[]> _runtimeVegetationCatalogCache = new Dictionary<string, BuildCatalogEntry[]>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Two-level cache: the outer key and the inner key each select a catalog, and both levels
		/// ignore case.
		/// </summary>
		private static readonly Dictionary<string, Dictionary<string, BuildCatalogEntry[]>> _runtimeVegetationBiomeCatalogCache = new Dictionary<string, Dictionary<string, BuildCatalogEntry[]>>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Ten biome keys paired by index with ten tab labels.
		/// </summary>
		private static readonly string[] VegetationBiomes = new[] { "Wiesen", "Schwarzwald", "Sumpf", "Berge", "Plains", "Meer", "Mistlands", "Ashlands", "Deep North", "Sonstiges" };
		private static readonly string[] VegetationBiomeTabLabels = new[] { "Wiesen", "Schwarzwald", "Sumpf", "Berge", "Plains", "Meer", "Mistlands", "Ashlands", "Deep North", "Sonstiges" };
		/// <summary>
		/// -1 sentinel, never equal to a real prefab count.
		/// </summary>
		private static int _runtimeVegetationCatalogPrefabCount = -1;
	}
	/// <summary>
	/// When the panel is disabled, it clears the structural preview flag and deselects everything
	/// if a StudioSelectionHover instance exists.
	/// </summary>
	internal sealed class StructuralInspectionPanelLifetime : MonoBehaviour
		{
			private void OnDisable()
			{
				StudioStructuralIntegrityPreview.MenuActive = false;
				StudioSelectionHover.Instance?.DeselectAllFromShortcut();
				// OnDisable also runs when a parent is deactivated, which leaves activeSelf true.
				// Switching the object off here keeps the panel hidden when that parent comes
				// back.
				if (this.gameObject.activeSelf)
				{
					this.gameObject.SetActive(false);
				}
			}
		}
	/// <summary>
	/// Turns pointer presses and drags inside a circular area of its RectTransform into a hue and
	/// saturation, which it passes to the callback supplied through Initialize.
	/// </summary>
	internal sealed class TerrainColorWheelInput : MonoBehaviour, IPointerDownHandler, IEventSystemHandler, IDragHandler
	{
		private Action<float, float> _onColorChanged;
		private RectTransform _rect;

		public void OnPointerDown(PointerEventData eventData)
		{
			UpdateFromPointer(eventData);
		}
		/// <summary>
		/// Caches the RectTransform. UpdateFromPointer retries the lookup if the cached value is
		/// null, so input that arrives before Initialize still finds the rect but is dropped until
		/// a callback is set.
		/// </summary>
		public void Initialize(Action<float, float> onColorChanged)
		{
			_onColorChanged = onColorChanged;
			_rect = base.transform as RectTransform;
		}
		public void OnDrag(PointerEventData eventData)
		{
			UpdateFromPointer(eventData);
		}
		private void UpdateFromPointer(PointerEventData eventData)
		{
			if (_rect == null)
			{
				_rect = base.transform as RectTransform;
			}
			if (_rect == null || _onColorChanged == null)
			{
				return;
			}
			Vector2 localPoint;
			// Converts the screen position into the rect's local space using the camera that
			// handled the press. If the conversion fails, the event is ignored.
			if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rect, eventData.position, eventData.pressEventCamera, out localPoint))
			{
				return;
			}
			Rect rect = _rect.rect;
			// Measured from rect.center rather than the pivot, so the wheel's centre is right even
			// when the pivot is off-centre.
			Vector2 offset = new Vector2(localPoint.x - rect.center.x, localPoint.y - rect.center.y);
				float distance = offset.magnitude;
				// The usable radius is 48% of the shorter side; a 200×150 rect gives 72. Points
				// beyond it, or within 0.001 of the centre, where the angle is undefined, are
				// ignored.
				float usableRadius = Mathf.Min(rect.width, rect.height) * 0.48f;
				if (distance > usableRadius || distance < 0.001f)
				{
					return;
				}
				// Atan2 returns -π to π, and dividing by 2π gives -0.5 to 0.5; Repeat wraps this
				// into 0 to 1. An offset of (0, 1) gives 0.25, and (0, -1) gives -0.25, which
				// wraps to 0.75.
				float hue = Mathf.Repeat(Mathf.Atan2(offset.y, offset.x) / (Mathf.PI * 2f), 1f);
				// Saturation grows linearly from the centre, so a point 36 units out on a 72-unit
				// radius gives 0.5.
				float saturation = Mathf.Clamp01(distance / usableRadius);
				_onColorChanged(hue, saturation);
			}
		}
	}

	namespace ValheimAxiom.Studio.Terrain
	{
	/// <summary>
	/// Harmony passes __state from the prefix to the postfix of the same call; ___m_levelDelta and
	/// ___m_smoothDelta are the TerrainComp fields of those names.
	/// </summary>
	[HarmonyPatch(typeof(TerrainComp), "ApplyToHeightmap")]
	internal static class StudioExactTerrainHeightPatch
	{
		/// <summary>
		/// Runs before ApplyToHeightmap. For each qualifying index it stores height plus level
		/// delta plus smooth delta; for example, 10 + 12 + 0.5 gives 22.5. The dictionary is
		/// created only when the first qualifying index appears.
		/// </summary>
		private static void Prefix(System.Collections.Generic.List<float> heights,
			float[] ___m_levelDelta,
			float[] ___m_smoothDelta,
			ref System.Collections.Generic.Dictionary<int, float> __state)
		{
			// Without both delta arrays nothing is recorded, and the postfix leaves the heights
			// alone.
			if (___m_levelDelta == null || ___m_smoothDelta == null)
			{
				return;
			}

			// Limited to the shortest of the three collections, so every index used is valid in
			// all of them.
			int count = Math.Min(heights.Count, Math.Min(___m_levelDelta.Length, ___m_smoothDelta.Length));
			for (int index = 0; index < count; index++)
			{
				float raise = ___m_levelDelta[index];
				// NaN, infinite and small deltas are skipped, including a delta of exactly ±8;
				// only those points keep the original method's result.
				if (float.IsNaN(raise) || float.IsInfinity(raise) || Math.Abs(raise) <= 8f)
				{
					continue;
				}

				if (__state == null)
				{
					__state = new System.Collections.Generic.Dictionary<int, float>();
				}

				__state[index] = heights[index] + raise + ___m_smoothDelta[index];
			}
		}

		/// <summary>
		/// Runs after the original method and overwrites each recorded index with the height
		/// computed in the prefix, replacing whatever the original wrote there.
		/// </summary>
		private static void Postfix(System.Collections.Generic.List<float> heights,
			System.Collections.Generic.Dictionary<int, float> __state)
		{
			// A null state means no index qualified, so the original heights stay untouched.
			if (__state == null)
			{
				return;
			}

			foreach (System.Collections.Generic.KeyValuePair<int, float> exact in __state)
			{
				heights[exact.Key] = exact.Value;
			}
		}
	}
	}

/*
 * Holds the state of a Unity UI workspace canvas: fixed layout sizes for the top bar, status bar,
 * docks, blueprint library and tutorial cards; references to the canvas, panels, texts, sliders,
 * buttons and input fields; and assorted flags, counters and timers. Static fields belong to the
 * type, so the catalog scan state, cached component types, the color wheel texture, the viewport
 * rectangle and the editor menu placement are shared by every instance, while everything else
 * belongs to one instance. Apart from the constants and _lastEditorMenuLabel, no field has an
 * initializer, so references start null, bools false and numbers zero.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using ValheimAxiom.Studio.Selection;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        private GameObject _blueprintFolderDialog;
        /// <summary>
        /// Static, so every WorkspaceCanvasModule sees this same value, and making a new instance
        /// does not reset it.
        /// </summary>
        private static bool _runtimeBuildCatalogScanned;
        private static bool _catalogEnglish;
        private float _nextMissingPreviewRetry;
        /// <summary>
        /// A static slot typed as the module itself holds at most one instance at a time, however
        /// many instances exist.
        /// </summary>
        private static WorkspaceCanvasModule _activeInstance;
        /// <summary>
        /// Together with StatusBarHeight this takes 54 + 36 = 90 units of height; StatusBarHeight
        /// and PanelHeaderHeight are both 36.
        /// </summary>
        private const float TopBarHeight = 54f;
        private const float StatusBarHeight = 36f;
        /// <summary>
        /// The default of 238 lies inside the 180 to 440 span set by the two constants below it, so
        /// a dock at its default width already meets both limits.
        /// </summary>
        private const float LeftDockDefaultWidth = 238f;
        private const float LeftDockMinWidth = 180f;
        private const float LeftDockMaxWidth = 440f;
        /// <summary>
        /// As with the docks, the default of 520 falls between the 360 minimum and the 860 maximum
        /// below it.
        /// </summary>
        private const float BlueprintLibraryWidth = 520f;
        private const float BlueprintLibraryMinWidth = 360f;
        private const float BlueprintLibraryMaxWidth = 860f;
        /// <summary>
        /// Unlike the library width, this height has no minimum or maximum constant beside it.
        /// </summary>
        private const float BlueprintLibraryHeight = 760f;
        /// <summary>
        /// The default of 270 lies between the 220 minimum and the 480 maximum below it.
        /// </summary>
        private const float RightDockDefaultWidth = 270f;
        private const float RightDockMinWidth = 220f;
        private const float RightDockMaxWidth = 480f;
        /// <summary>
        /// A single fixed width of 330, with no minimum or maximum pair like the left and right
        /// docks have.
        /// </summary>
        private const float OverviewDockWidth = 330f;
        /// <summary>
        /// The default of 260 lies between the 150 minimum and the 420 maximum below it.
        /// </summary>
        private const float BottomDockDefaultHeight = 260f;
        private const float BottomDockMinHeight = 150f;
        private const float BottomDockMaxHeight = 420f;
        private const float PanelHeaderHeight = 36f;
        private const float DockMargin = 10f;
        /// <summary>
        /// Rect is a value type and starts as all zeros, so its value alone cannot show whether it
        /// was ever assigned; the static bool beside it starts false.
        /// </summary>
        private static Rect _currentViewportScreenRect;
        private static bool _hasCurrentViewportScreenRect;
        /// <summary>
        /// Static, so one value is shared by every instance, not one per module.
        /// </summary>
        private static bool _modalUiOpen;
        private GameObject _root;
        private Canvas _canvas;
        private RectTransform _workspace;
        private GameObject _topBar;
        private Text _leftDockTitleText;
        private GameObject _leftDock;
        private GameObject _rightDock;
        private GameObject _overviewDock;
        private GameObject _tutorialOverlay;
        private bool _tutorialOpen;
        private ScrollRect _tutorialScrollRect;
        private RectTransform _tutorialScrollContentRect;
        /// <summary>
        /// A card of width 508 with 28 of padding on each side needs 508 + 2 × 28 = 564 units; a
        /// card's height of 172 plus one gap of 14 comes to 186.
        /// </summary>
        private const float TutorialCardGap = 14f;
        private const float TutorialCardWidth = 508f;
        private const float TutorialCardHeight = 172f;
        private const float TutorialContentPad = 28f;
        private GameObject _bottomDock;
        private GameObject _statusBar;
        private GameObject _viewportFrame;
        private Button _deselectViewportButton;
        private Image _viewportFrameImage;
        private GameObject _topMenuDropdown;
        private Button _undoToolbarButton;
        private Button _redoToolbarButton;
        private Text _topMenuTitleText;
        private Transform _topMenuDropdownBody;
        private GameObject _selectionRectangle;
        private RectTransform _selectionRectangleRect;
        private Text _statusText;
        private Text _locationStatusText;
        private Text _rotationStatusText;
        private Text _fpsStatusText;
        private Text _memoryStatusText;
        private float _statusTelemetryNextUpdate;
        private float _statusFpsAccumulator;
        private int _statusFpsFrames;
        private int _statusFpsValue;
        private GameObject _screenshotCameraOverlay;
        private Text _screenshotFovValueText;
        private Slider _screenshotFovSlider;
        private Text _screenshotMoveSpeedValueText;
        private Slider _screenshotMoveSpeedSlider;
        private Text _screenshotZoomValueText;
        private Slider _screenshotZoomSlider;
        private bool _updatingScreenshotFovSlider;
        private bool _screenshotModeActive;
        private bool _screenshotSettingsOpen;
        private GameObject _shortcutsOverlay;
        private bool _shortcutsOpen;
        private Button _shortcutCaptureButton;
        private bool _runningShortcutAction;
        private Transform _customRowsContent;
        private bool _pickingShortcutTarget;
        private string _pickedTarget;
        private string _pickedLabel;
        private int _replaceCustomSlot;
        private Button _resetShortcutsButton;
        private GameObject _editorSettingsPanel;
        /// <summary>
        /// Static like the editor menu fields below it, so its value outlasts any single instance.
        /// </summary>
        private static bool _hasEditorMenuThisSession;
        /// <summary>
        /// Kept for the session by CaptureEditorMenu: where the floating editor menu stood, whether
        /// it was open and which menu was open. The start setting picks the main menu or that one.
        /// </summary>
        private static Vector2 _editorMenuPosition;
        private static bool _editorMenuWasOpen;
        /// <summary>
        /// Starts as string.Empty rather than null, unlike the other reference fields here.
        /// </summary>
        private static string _lastEditorMenuLabel = string.Empty;
        private static bool _startWithLastEditorMenu;
        private GameObject _structuralSettingsPanel;
        private GameObject _terrainContextPanel;
        private GameObject _terrainSettingsPanel;
        private GameObject _terrainGridSettingsPanel;
        private GameObject _terrainColorPickerPanel;
        private Button _terrainGridToggleButton;
        private Button _terrainGridSettingsVisibilityButton;
        private Button _terrainGridColorPickerButton;
        private Image _terrainGridColorPreview;
        private Image _terrainColorPickerPreview;
        private RawImage _terrainColorWheelImage;
        private Text _terrainColorWheelMarker;
        private float _terrainColorWheelSize;
        private Text _terrainGridCellSizeValueText;
        private Text _terrainGridExtentValueText;
        private Slider _terrainGridCellSizeSlider;
        private Slider _terrainGridExtentSlider;
        private Slider _terrainGridAlphaSlider;
        private Slider _terrainColorValueSlider;
        /// <summary>
        /// Static, so one texture reference is shared by every instance, while the wheel image and
        /// marker fields beside it belong to each instance.
        /// </summary>
        private static Texture2D _terrainColorWheelTexture;
        private Text _terrainModeValueText;
        private Text _terrainRadiusValueText;
        private Text _terrainRiseValueText;
        private Text _terrainLowerValueText;
        private Text _terrainDigDepthValueText;
        private Text _terrainDigWidthValueText;
        private Text _terrainDigWidthLabel;
        private Text _terrainDigDepthLabel;
        private Text _terrainDigRadiusLabel;
        private Text _terrainDigRadiusValueText;
        private GameObject _terrainBrushSettingsPanel;
        private GameObject _terrainDigSettingsPanel;
        private Slider _terrainRadiusSlider;
        private Slider _terrainRiseSlider;
        private Slider _terrainLowerSlider;
        private Slider _terrainDigDepthSlider;
        private Slider _terrainDigWidthSlider;
        private Slider _terrainDigRadiusSlider;
        private bool _updatingTerrainInputs;
        private GameObject _terrainSubmenuPanel;
        /// <summary>
        /// Starts as the enum's zero value, because the field has no initializer.
        /// </summary>
        private MaterialBrowserMode _materialBrowserMode;
        private GameObject _vegetationContextPanel;
        private Text _buildBrowserTitleText;
        private static float _nextVegetationCachePublish;
        private static bool _runtimeVegetationCatalogScanned;
        /// <summary>
        /// These scan fields are all static, so the prefab list, the position reached in it, the
        /// completion flag and the result buckets stay the same across instances; the int index
        /// starts at 0 and the bool at false.
        /// </summary>
        private static List<GameObject> _vegetationScanPrefabs;
        private static int _vegetationScanIndex;
        private static bool _vegetationScanComplete;
        /// <summary>
        /// Keyed by one string, giving a list of BuildCatalogEntry for each key.
        /// </summary>
        private static Dictionary<string, List<BuildCatalogEntry>> _vegetationScanBuckets;
        /// <summary>
        /// Keyed by two strings in turn, the outer and then the inner dictionary, before reaching a
        /// list of BuildCatalogEntry.
        /// </summary>
        private static Dictionary<string, Dictionary<string, List<BuildCatalogEntry>>> _vegetationBiomeScanBuckets;
        /// <summary>
        /// The initial burst of 320 is exactly ten times this per-frame count of 32.
        /// </summary>
        private const int VegetationScanPrefabsPerFrame = 32;
        private const int VegetationScanInitialBurst = 320;
        /// <summary>
        /// Six static Type fields sit with one static bool; being static, any Type stored here is
        /// shared by every instance, and the bool starts false.
        /// </summary>
        private static Type _cachedTreeBaseType;
        private static Type _cachedTreeLogType;
        private static Type _cachedSaplingType;
        private static Type _cachedPlantType;
        private static Type _cachedPickableType;
        private static Type _cachedStaticPickupType;
        private static bool _natureComponentTypesResolved;
        private GameObject _vegetationBrushPanel;
        private Text _vegetationBrushSummary;
        private Slider _vegetationBrushRadiusSlider;
        /// <summary>
        /// Three parallel groups of Text fields follow, one each for the browser, create and
        /// library views, and each group holds a path, a preview title, preview details and a
        /// selected path; the three rename inputs further down follow the same split.
        /// </summary>
        private Text _blueprintFolderPreviewText;
        private Text _blueprintBrowserPathText;
        private Text _blueprintPreviewTitleText;
        private Text _blueprintPreviewMetaText;
        private Text _blueprintSelectedPathText;
        private Text _blueprintCreatePathText;
        private Text _blueprintCreatePreviewTitleText;
        private Text _blueprintCreatePreviewMetaText;
        private Text _blueprintCreateSelectedPathText;
        private Text _blueprintLibraryPathText;
        private Text _blueprintLibraryPreviewTitleText;
        private Text _blueprintLibraryPreviewMetaText;
        private Text _blueprintLibrarySelectedPathText;
        private Transform _blueprintBrowserListRoot;
        private Transform _blueprintCreateListRoot;
        private GameObject _blueprintPreviewCard;
        private RawImage _blueprintPreviewImage;
        private GameObject _blueprintCreateDialogOverlay;
        private GameObject _blueprintCreateDialogPanel;
        private RawImage _blueprintCreateDialogPreviewImage;
        private Text _blueprintCreateDialogInfoText;
        private Text _blueprintCreateDialogFolderText;
        private InputField _blueprintCreateDialogNameInput;
        private Button _blueprintCreateDialogCaptureButton;
        private Text _blueprintCreateDialogCaptureButtonText;
        /// <summary>
        /// Each of these six flags pairs by name with a widget field above: bottom dock, left dock,
        /// right dock, top bar, status bar and viewport frame.
        /// </summary>
        private bool _restoreBottomDockAfterBlueprintStudio;
        private bool _restoreLeftDockAfterBlueprintStudio;
        private bool _restoreRightDockAfterBlueprintStudio;
        private bool _restoreTopBarAfterBlueprintStudio;
        private bool _restoreStatusBarAfterBlueprintStudio;
        private bool _restoreViewportFrameAfterBlueprintStudio;
        private Text _blueprintCreateDialogControlHintText;
        private bool _blueprintCreateDialogCaptured;
        private StudioSelectionHover _currentSelectionHover;
        private Camera _currentEditorCamera;
        private Text _selectedNameText;
        private Text _positionValueText;
        private Text _rotationValueText;
        private Text _scaleValueText;
        private Text _integrityValueText;
        private Text _materialValueText;
        private RectTransform _selectionNumberLayer;
        /// <summary>
        /// Vector3 is a value type and starts at zero, so its value alone cannot show whether a
        /// camera position was stored; the bool below it starts false.
        /// </summary>
        private Vector3 _selectionLabelLastCameraPosition;
        private bool _selectionLabelHasCameraState;
        private RectTransform _snapPointMarkerLayer;
        private float _nextSnapPointMarkerRefreshTime;
        private Text _worldSelectionToggleText;
        private Text _selectWorldSelectionToggleText;
        private Text _selectSelectionNumbersToggleText;
        private Text _selectThroughDepthToggleText;
        private Text _selectFourPointToggleText;
        private Text _selectConnectedSnapToggleText;
        private Text _blueprintConnectedSnapToggleText;
        private Text _selectPolygonPointCountValueText;
        private Slider _selectPolygonPointCountSlider;
        private bool _updatingPolygonPointCountSliders;
        private Text _zoomValueText;
        private Slider _zoomSlider;
        private bool _updatingZoomSlider;
        private Text _cameraMoveSpeedValueText;
        private Slider _cameraMoveSpeedSlider;
        private bool _updatingCameraMoveSpeedSlider;
        private Text _cameraPanSpeedValueText;
        private Slider _cameraPanSpeedSlider;
        private bool _updatingCameraPanSpeedSlider;
        private Text _selectionRangeValueText;
        private Text _selectSelectionRangeValueText;
        private Slider _selectionRangeSlider;
        private Slider _selectSelectionRangeSlider;
        private bool _updatingSelectionRangeSliders;
        private Text _editorQuickSaveValueText;
        private Text _editorQuickSaveNextText;
        /// <summary>
        /// A const int of 1; used as an index into a C# array or list, it would pick the second
        /// entry, since indexing starts at zero.
        /// </summary>
        private const int DefaultQuickSaveIntervalIndex = 1;
        private Text _undoHistoryValueText;
        private Slider _undoHistorySlider;
        private bool _updatingUndoHistorySlider;
        private Text _moveSnapValueText;
        private Text _moveSnapAxesValueText;
        private Text _moveSourceSnapStatusText;
        private Transform _moveSourceSnapGridRoot;
        private Text _moveSnapPointNumbersValueText;
        private float _nextMoveSettingsUiRefreshTime;
        private float _nextExtrudeSettingsUiRefreshTime;
        private float _nextSelectionInfoUiRefreshTime;
        private Text _moveFreeValueText;
        private Text _pasteLocationValueText;
        private Text _rotationStepValueText;
        private Text _rotationPanelStepValueText;
        private Slider _rotationStepSlider;
        private Slider _rotationPanelStepSlider;
        private bool _updatingRotationStepSliders;
        private Text _editorTimeValueText;
        private Text _editorWeatherValueText;
        private Text _realGameLookText;
        private GameObject _cameraSettingsPanel;
        private ScrollRect _inspectorScrollRect;
        private RectTransform _inspectorScrollContentRect;
        private GameObject _moveSettingsPanel;
        private GameObject _mainToolsPanel;
        private GameObject _selectContextPanel;
        private GameObject _moveContextPanel;
        private GameObject _rotateContextPanel;
        private GameObject _extrudeContextPanel;
        private Text _rotationWheelValueText;
        private Text _rotationGizmoValueText;
        private Text _rotationDragSnapValueText;
        private GameObject _buildContextPanel;
        private GameObject _blueprintContextPanel;
        private GameObject _blueprintLibraryOnlyPanel;
        private RectTransform _blueprintLibraryPanelRect;
        private RectTransform _blueprintLibraryListViewportRect;
        private RectTransform _blueprintLibraryContentRect;
        private ScrollRect _blueprintLibraryScrollRect;
        private Text _blueprintLibraryViewValueText;
        private InputField _blueprintNameInput;
        private InputField _blueprintFolderInput;
        private InputField _blueprintNewFolderInput;
        private InputField _blueprintRenameInput;
        private InputField _blueprintCreateRenameInput;
        private InputField _blueprintLibraryRenameInput;
        private InputField _blueprintClassInput;
        private Text _blueprintCenterValueText;
        private Text _blueprintScaleValueText;
        /// <summary>
        /// A single fixed height, with no minimum or maximum constant beside it.
        /// </summary>
        private const float InspectorScrollContentHeight = 1150f;
        private RawImage _piecePreviewImage;
        private Text _piecePreviewLabel;
        private Text _piecePreviewFallbackText;
        private GameObject _buildHolzSubmenuPanel;
        private Transform _materialTileLayer;
        /// <summary>
        /// With the using directive for UnityEngine.UI at the top, the qualified names from here on
        /// denote the same types as the short names ScrollRect, InputField, Button and Text used
        /// earlier.
        /// </summary>
        private UnityEngine.UI.ScrollRect _materialScrollRect;
        private RectTransform _materialScrollViewportRect;
        private RectTransform _materialTileContentRect;
        private UnityEngine.UI.InputField _buildSearchInput;
        private bool _showLockedBuildPieces;
        private UnityEngine.UI.Button _lockedBuildPiecesToggle;
        private int _prefabPreviewLoadCursor;
        private bool _prefabPreviewLoadPending;
        /// <summary>
        /// At 256 this is 128 times NaturePreviewIconsPerFrame, which is 2.
        /// </summary>
        private const int PrefabPreviewIconsPerFrame = 256;
        private const int NaturePreviewIconsPerFrame = 2;
        private float _nextVegetationCatalogUiRefresh;
        /// <summary>
        /// A compile-time constant, so every instance uses the same 48, and changing it means
        /// rebuilding.
        /// </summary>
        private const int MaxSelectionNumberLabels = 48;
        private UnityEngine.UI.Button _selectToolButton;
        private UnityEngine.UI.Button _buildBrowserDockToggle;
        private UnityEngine.UI.Button _buildVanillaSnapToggle;
        private UnityEngine.UI.Button _moveToolButton;
        private UnityEngine.UI.Text _extrudeSizeValueText;
        private UnityEngine.UI.Text _extrudePreviewCountText;
        private UnityEngine.UI.Text _extrudeActiveDirectionText;
        private bool _updatingExtrudeCountInputs;
        private UnityEngine.UI.Text _remainingBuildText;
        private UnityEngine.UI.Button _worldTimePauseButton;
        private UnityEngine.UI.Button _worldTimePlayButton;
        private UnityEngine.UI.Text _worldTimeStateText;
        /// <summary>
        /// These view and option flags are plain per-instance bools with no initializer, so each
        /// starts false until something assigns it.
        /// </summary>
        private bool _showOverview;
        private bool _buildBrowserDockEnabled;
        private bool _browserFullscreen;
        private bool _viewportFullscreen;
        private bool _restoreViewportFullscreenAfterBrowser;
        private bool _allowWorldObjectSelection;
        private bool _selectionNumberLabelsVisible;
        private bool _moveSnapPointNumbersVisible;
        private bool _realGameLook;
    }
}

/*
 * Holds the static settings, caches and small record types that the StudioSelectionHover editor
 * module's partial files share: the tool mode, snapping, rotation, time and weather options,
 * preview image caches, and the per-object records for moved, deleted, copied and extruded pieces.
 * All fields are static, so every instance and every partial of the class reads and writes one
 * shared copy. The nested classes are plain data holders with no behaviour beyond two small
 * comparers and the HoverTarget equality rules. The two pixel-offset tables list screen offsets in
 * rings of non-decreasing distance from a centre pixel.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ValheimAxiom.Core;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        private static StudioToolMode _toolMode = StudioToolMode.Select;
        private static string _activeBuildPrefabName = string.Empty;
        private static string _activeBuildDisplayName = string.Empty;
        /// <summary>
        /// The keys compare ignoring letter case, so two names that differ only in case share one
        /// stored rotation.
        /// </summary>
        private static readonly Dictionary<string, Quaternion> _lastCommittedBuildRotations = new Dictionary<string, Quaternion>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These three toggles are public and static, so code outside this class can flip them at
        /// any time.
        /// </summary>
        public static bool DebugLogging = false;
        public static bool DragSelectThroughObjects = false;
        public static bool FourPointSelectionMode = false;
        private static int _polygonSelectionPointCount = 4;
        private static readonly Dictionary<string, float> _hotClickLogTimes = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static int _undoHistoryLimit = DefaultUndoHistoryLimit;
        private static bool _moveSnapToObject = true;
        private static bool _buildVanillaSnapEnabled = true;
        private static bool _moveSnapAxisX = true;
        private static bool _moveSnapAxisY = true;
        private static bool _moveSnapAxisZ = true;
        private static bool _moveFreePlacement = false;
        private static bool _pasteAtOriginalLocation = false;
        /// <summary>
        /// At 22.5 degrees, a full turn takes 360 / 22.5 = 16 steps.
        /// </summary>
        private static float _rotationStepDegrees = 22.5f;
        private static bool _rotationWheelEnabled = true;
        private static bool _rotationGizmoEnabled = true;
        private static bool _rotationDragSnapToStep = true;
        private static bool _worldTimePaused = false;
        private static bool _editorTimeOverride = false;
        /// <summary>
        /// Written as hours over 24, so 12f / 24f gives 0.5, and hour 18 would be 18f / 24f = 0.75.
        /// </summary>
        private static float _editorDayFraction = 12f / 24f;
        private static bool _editorVisualPreviewEnabled = true;
        private static string _editorWeatherMode = "Auto";
        private static bool _editorDevCommandsActivated = false;
        /// <summary>
        /// These caches start with room for 64 entries. The prefab caches use the default ordinal
        /// string comparer and are case-sensitive, while the blueprint cache ignores case.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> _selectionPreviewCache = new Dictionary<int, Texture2D>(64);
        private static readonly Dictionary<string, Texture2D> _prefabPreviewCache = new Dictionary<string, Texture2D>(64);
        private static readonly Dictionary<string, Sprite> _prefabPreviewSpriteCache = new Dictionary<string, Sprite>(64);
        private static readonly Dictionary<string, Texture2D> _blueprintPreviewCache = new Dictionary<string, Texture2D>(64, StringComparer.OrdinalIgnoreCase);
        private static bool _editorTimeVisualStateCaptured = false;
        private static bool _editorWeatherVisualStateCaptured = false;
        internal static bool _editorForcedWeatherActive = false;
        internal static bool _editorForcedTimeActive = false;
        private static string _lastAppliedEditorWeatherEnv = string.Empty;
        /// <summary>
        /// NaN compares unequal to every float, itself included, so no equality check against this
        /// field succeeds until a real day fraction is stored.
        /// </summary>
        internal static float _lastAppliedEditorDayFraction = float.NaN;
        /// <summary>
        /// These collections are keyed by int. Each one records what a weather-related object
        /// looked like before it was changed, so the value can be set back.
        /// </summary>
        private static readonly Dictionary<int, bool> _editorWeatherParticleOriginalActive = new Dictionary<int, bool>();
        private static readonly Dictionary<int, float> _editorWeatherAudioOriginalVolume = new Dictionary<int, float>();
        private static readonly HashSet<int> _editorWeatherStoppedParticles = new HashSet<int>();
        private static readonly HashSet<int> _forcedStructuralSupportIds = new HashSet<int>();
        private static readonly Color PinnedSnapReferenceOverlayColor = new Color(0.62f, 0.08f, 1f, 0.48f);
        /// <summary>
        /// Unity's Color times a float scales all four components, alpha included, so this gives
        /// (2.4, 0.5, 4.4, 2). These values go past 1, unlike the half-transparent overlay colour
        /// above.
        /// </summary>
        private static readonly Color PinnedSnapReferenceEmissionColor = new Color(1.2f, 0.25f, 2.2f, 1f) * 2f;

        /// <summary>
        /// Sorts an array of indices by the distance of the RaycastHit each index points to,
        /// nearest first. With stores the hit array and returns the same object, so one instance
        /// can be reused and passed straight into a sort call. Compare reads _hits directly, so
        /// With must be called first.
        /// </summary>
        private sealed class HitDistanceComparer : IComparer<int>
        {
            private RaycastHit[] _hits;

            public HitDistanceComparer With(RaycastHit[] hits)
            {
                _hits = hits;
                return this;
            }

            public int Compare(int a, int b)
            {
                return _hits[a].distance.CompareTo(_hits[b].distance);
            }
        }
        private sealed class ConnectedRotationAnchor
        {
            public Vector3 LocalPoint;
        }

        /// <summary>
        /// Groups mesh parts that share one source material. CombineInstance is Unity's input
        /// struct for Mesh.CombineMeshes.
        /// </summary>
        private sealed class BlueprintGhostMaterialBatch
        {
            public Material Source;
            public readonly List<CombineInstance> Parts = new List<CombineInstance>(32);
        }

        /// <summary>
        /// Objects holds one before-and-after record per moved object. PlacementRedoStates holds
        /// deletion-style records, and the flag marks batches whose undo reverts a fresh editor
        /// placement.
        /// </summary>
        private sealed class MoveSelectionBatch
        {
            public bool RevertNewEditorPlacementOnUndo;
            public readonly List<MoveObjectState> Objects = new List<MoveObjectState>(64);
            public readonly List<DeletedObjectState> PlacementRedoStates = new List<DeletedObjectState>(64);
        }

        private sealed class MovePlacementCandidate
        {
            public GameObject Target;
            public Vector3 Point;
            public Vector3 Normal;
            public readonly List<Vector3> SnapPoints = new List<Vector3>(64);
        }

        private sealed class MoveSnapTarget
        {
            public GameObject GameObject;
            public Bounds Bounds;
            public readonly List<Vector3> SnapPoints = new List<Vector3>(16);
        }

        /// <summary>
        /// Keeps both the starting and the final position, rotation and local scale of one object,
        /// so either state can be written back.
        /// </summary>
        private sealed class MoveObjectState
        {
            public GameObject GameObject;
            public Transform Transform;
            public string DisplayName;
            public Vector3 StartPosition;
            public Quaternion StartRotation;
            public Vector3 StartLocalScale;
            public Vector3 EndPosition;
            public Quaternion EndRotation;
            public Vector3 EndLocalScale;
        }

        private sealed class EditorHeldStructuralState
        {
            public WearNTear Wear;
            public bool WasEnabled;
        }

        private sealed class ClipboardObjectState
        {
            public string PrefabName;
            public string DisplayName;
            public Vector3 OffsetFromCenter;
            public Quaternion Rotation;
            public Vector3 LocalScale;
        }

        private sealed class DeletedSelectionBatch
        {
            public readonly List<DeletedObjectState> Objects = new List<DeletedObjectState>(64);
        }

        /// <summary>
        /// Parent and SiblingIndex together place the object in the transform hierarchy.
        /// WasActiveSelf and the renderer, collider and child lists keep each enabled or active
        /// flag one by one, so each can be restored to its own earlier value instead of all being
        /// switched on.
        /// </summary>
        private sealed class DeletedObjectState
        {
            public GameObject GameObject;
            public string DisplayName;
            public string PrefabName;
            public bool WasHardDestroyed;
            public Transform Parent;
            public int SiblingIndex;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 LocalScale;
            public bool WasActiveSelf;
            public readonly List<RendererDeletedState> Renderers = new List<RendererDeletedState>(16);
            public readonly List<ColliderDeletedState> Colliders = new List<ColliderDeletedState>(16);
            public readonly List<ChildGameObjectDeletedState> ChildGameObjects = new List<ChildGameObjectDeletedState>(16);
        }

        private sealed class ChildGameObjectDeletedState
        {
            public GameObject GameObject;
            public bool WasActiveSelf;
        }

        private sealed class RendererDeletedState
        {
            public Renderer Renderer;
            public bool WasEnabled;
        }

        private sealed class ColliderDeletedState
        {
            public Collider Collider;
            public bool WasEnabled;
        }

        /// <summary>
        /// Names the three kinds of recorded edit.
        /// </summary>
        private enum UndoActionType
        {
            Delete,
            Move,
            Terrain
        }

        /// <summary>
        /// Equality and hashing look only at the GameObject, so two targets with the same object
        /// but a different Piece or WearNTear count as equal.
        /// </summary>
        private struct HoverTarget : IEquatable<HoverTarget>
        {
            public readonly GameObject GameObject;
            public readonly Piece Piece;
            public readonly WearNTear WearNTear;

            public HoverTarget(GameObject gameObject, Piece piece, WearNTear wearNTear)
            {
                GameObject = gameObject;
                Piece = piece;
                WearNTear = wearNTear;
            }

            /// <summary>
            /// Unity overloads != for its objects, so a destroyed GameObject makes this false even
            /// though the field still holds a reference.
            /// </summary>
            public bool IsValid => GameObject != null;
            /// <summary>
            /// ReferenceEquals skips Unity's overloaded comparison. A destroyed object still equals
            /// itself, and two targets with null GameObjects are equal.
            /// </summary>
            public bool Equals(HoverTarget other) => ReferenceEquals(GameObject, other.GameObject);
            public override bool Equals(object obj) => obj is HoverTarget && Equals((HoverTarget)obj);
            /// <summary>
            /// Null, or a destroyed object under Unity's comparison, hashes to 0. Equal targets
            /// still share a hash because both go through the same check.
            /// </summary>
            public override int GetHashCode() => GameObject != null ? GameObject.GetInstanceID() : 0;
        }

        /// <summary>
        /// There are 25 offsets: the centre, then rings at distances 1, about 1.41, 2, about 2.83,
        /// 3 and 4 pixels, four points each.
        /// </summary>
        private static readonly Vector2[] PixelOffsets = new Vector2[]
        {
            new Vector2( 0f,  0f), new Vector2( 1f,  0f), new Vector2(-1f,  0f), new Vector2( 0f,  1f), new Vector2( 0f, -1f),
            new Vector2( 1f,  1f), new Vector2(-1f,  1f), new Vector2( 1f, -1f), new Vector2(-1f, -1f),
            new Vector2( 2f,  0f), new Vector2(-2f,  0f), new Vector2( 0f,  2f), new Vector2( 0f, -2f),
            new Vector2( 2f,  2f), new Vector2(-2f,  2f), new Vector2( 2f, -2f), new Vector2(-2f, -2f),
            new Vector2( 3f,  0f), new Vector2(-3f,  0f), new Vector2( 0f,  3f), new Vector2( 0f, -3f),
            new Vector2( 4f,  0f), new Vector2(-4f,  0f), new Vector2( 0f,  4f), new Vector2( 0f, -4f)
        };

        /// <summary>
        /// This table has the same 25 offsets plus eight at about 4.47 pixels and four at 6 pixels,
        /// 37 in all, so it reaches further from the centre than PixelOffsets.
        /// </summary>
        private static readonly Vector2[] ClickPixelOffsets = new Vector2[]
        {
            new Vector2( 0f,  0f),
            new Vector2( 1f,  0f), new Vector2(-1f,  0f), new Vector2( 0f,  1f), new Vector2( 0f, -1f),
            new Vector2( 1f,  1f), new Vector2(-1f,  1f), new Vector2( 1f, -1f), new Vector2(-1f, -1f),
            new Vector2( 2f,  0f), new Vector2(-2f,  0f), new Vector2( 0f,  2f), new Vector2( 0f, -2f),
            new Vector2( 2f,  2f), new Vector2(-2f,  2f), new Vector2( 2f, -2f), new Vector2(-2f, -2f),
            new Vector2( 3f,  0f), new Vector2(-3f,  0f), new Vector2( 0f,  3f), new Vector2( 0f, -3f),
            new Vector2( 4f,  0f), new Vector2(-4f,  0f), new Vector2( 0f,  4f), new Vector2( 0f, -4f),
            new Vector2( 4f,  2f), new Vector2(-4f,  2f), new Vector2( 4f, -2f), new Vector2(-4f, -2f),
            new Vector2( 2f,  4f), new Vector2(-2f,  4f), new Vector2( 2f, -4f), new Vector2(-2f, -4f),
            new Vector2( 6f,  0f), new Vector2(-6f,  0f), new Vector2( 0f,  6f), new Vector2( 0f, -6f)
        };

        /// <summary>
        /// Sorts RaycastHit values directly by distance, nearest first. HitDistanceComparer sorts
        /// indices instead.
        /// </summary>
        private static readonly IComparer<RaycastHit> PlacementHitComparer = Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));
        private static readonly HashSet<int> _softDeletedObjectIds = new HashSet<int>();

        /// <summary>
        /// Starts with room for 4096 entries and maps an int key to a cached yes-or-no answer.
        /// </summary>
        private static readonly Dictionary<int, bool> _playerBuildPieceCache = new Dictionary<int, bool>(4096);

        /// <summary>
        /// These static scratch lists are shared across all callers, so their contents stay from an
        /// earlier use unless they are cleared first.
        /// </summary>
        private static readonly List<Piece> _pieceSnapChildrenScratch = new List<Piece>(16);
        private static readonly List<Transform> _pieceSnapTransformsScratch = new List<Transform>(32);

        /// <summary>
        /// The starting camera distance of 7.5 lies inside the 2.5 minimum and 18 maximum below.
        /// The target and smoothed copies of both the angles and the distance start equal, so
        /// nothing moves until a target changes.
        /// </summary>
        private static Vector2 _blueprintCaptureStudioLookAngles = new Vector2(18f, -28f);
        private static Vector2 _blueprintCaptureStudioSmoothedLookAngles = new Vector2(18f, -28f);
        private static float _blueprintCaptureStudioCameraDistance = 7.5f;
        private static float _blueprintCaptureStudioTargetCameraDistance = 7.5f;
        private static float _blueprintCaptureStudioSmoothedCameraDistance = 7.5f;
        private static float _blueprintCaptureStudioMinDistance = 2.5f;
        private static float _blueprintCaptureStudioMaxDistance = 18f;
        private static float _blueprintCaptureStudioObjectRadius = 2.5f;
        /// <summary>
        /// These two lists are static and shared, and they are filled and emptied across calls.
        /// </summary>
        private static readonly List<PlanBuildBlueprintPiece> _blueprintCaptureStudioSourcePieces = new List<PlanBuildBlueprintPiece>();
        private static readonly List<Mesh> _blueprintCaptureStudioGeneratedMeshes = new List<Mesh>();
        /// <summary>
        /// Shader.PropertyToID turns the property name into an int once, so later material calls
        /// can pass the id instead of the string.
        /// </summary>
        private static readonly int BlueprintCaptureStudioSnowLevelPropertyId = Shader.PropertyToID("_SnowLevel");

        private static readonly Vector3 BlueprintCaptureStudioOrigin = new Vector3(125000f, 9800f, 125000f);

        /// <summary>
        /// A public snapshot of one selected object. It carries plain values plus a preview
        /// texture, and its Rotation is a Vector3 rather than a Quaternion.
        /// </summary>
        public struct SelectionInfo
        {
            public int Index;
            public int InstanceId;
            public string Name;
            public string PieceName;
            public bool HasWearNTear;
            public Vector3 Position;
            public Vector3 CenterPosition;
            public Vector3 Rotation;
            public Vector3 Scale;
            public float SupportValue;
            public int SupportPercent;
            public string SupportLabel;
            public Texture2D PreviewTexture;
        }

        public struct SourceSnapInfo
        {
            public int Index;
            public Vector3 WorldPosition;
            public bool Active;
        }

        /// <summary>
        /// Select is value 0 and also the starting value of _toolMode.
        /// </summary>
        public enum StudioToolMode
        {
            Select,
            Move
        }
        /// <summary>
        /// Success, Count, Path and Error are filled in by the caller. The struct itself enforces
        /// no link between them.
        /// </summary>
        public struct BlueprintSaveResult
        {
            public bool Success;
            public int Count;
            public string Path;
            public string Error;
        }

        /// <summary>
        /// All three caches ignore case in their keys. The nature caches start with room for 512
        /// entries.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _prefabSearchCache =
            new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Sprite> _naturePreviewSpriteCache =
            new Dictionary<string, Sprite>(512, StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Texture2D> _naturePreviewTextureCache =
            new Dictionary<string, Texture2D>(512, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The six values are 0 to 5 in the declared order, with the positive direction before the
        /// negative one on each axis.
        /// </summary>
        public enum ExtrudeDirection
        {
            PositiveX,
            NegativeX,
            PositiveY,
            NegativeY,
            PositiveZ,
            NegativeZ
        }

        /// <summary>
        /// Seven sizes in ascending order, from 0.5 up to 8.
        /// </summary>
        private static readonly float[] ExtrudeCommonAxisSizes = new float[] { 0.5f, 1f, 2f, 3f, 4f, 6f, 8f };
        /// <summary>
        /// Both arrays are created once and later only have their elements changed.
        /// </summary>
        private static readonly bool[] _extrudeDirectionEnabled = new bool[ExtrudeDirectionCount];
        private static readonly int[] _extrudeDirectionCounts = new int[ExtrudeDirectionCount];
        private static ExtrudeDirection _extrudeHighlightedDirection = ExtrudeDirection.PositiveX;

        private sealed class ExtrudeSourceState
        {
            public string PrefabName;
            public string DisplayName;
            public Vector3 WorldPosition;
            public Vector3 StepSize;
            public Vector3 LocalBoundsCenter;
            public Quaternion Rotation;
            public Vector3 LocalScale;
            public Vector3[] SnapPointOffsets;
        }

        /// <summary>
        /// A component that lets a GameObject carry an ExtrudeDirection value.
        /// </summary>
        private sealed class ExtrudeGizmoMarker : MonoBehaviour
        {
            public ExtrudeDirection Direction;
        }
        /// <summary>
        /// Public static brush settings that code outside the class can read or set. The species
        /// list is readonly as a field, but its contents can still change.
        /// </summary>
        public static float VegetationBrushRadius = 8f;
        public static float VegetationBrushDensity = 6f;
        public static float VegetationBrushSpacing = 2f;
        public static bool VegetationBrushRandomize = true;
        public static readonly List<string> VegetationBrushSpecies = new List<string>();
        /// <summary>
        /// None comes first, so a default or zeroed MoveAxis is None.
        /// </summary>
        private enum MoveAxis
        {
            None,
            X,
            Y,
            Z
        }
	        /// <summary>
	        /// Pairs a world position with the int id of the object it belongs to.
	        /// </summary>
	        private struct ConnectedSnapPoint
        {
            public int ObjectId;
            public Vector3 Position;
        }
        /// <summary>
        /// Holds one blueprint piece with its prefab, display name, crafting station name,
        /// position, rotation and scale.
        /// </summary>
        private struct PlanBuildBlueprintPiece
        {
            public string PrefabName;
            public string DisplayName;
            public string CraftingStation;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }
    }
}

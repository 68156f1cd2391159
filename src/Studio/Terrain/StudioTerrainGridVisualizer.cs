/*
 * Draws a square grid of lines that follow the ground around a point, with one LineRenderer per
 * grid line kept under a hidden root object. Callers set cell size, extent and color with
 * Configure, show or hide the grid with SetVisible, and pass a center to UpdateGrid as often as
 * they like. UpdateGrid rebuilds only when the snapped center moves to another cell or Configure
 * or Invalidate has cleared the cache. Each line's points take their heights from
 * ValheimTerrainBridge.RaycastGroundHeight. Line objects are reused between rebuilds, and only
 * Destroy frees them along with the root and the material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAxiom.Studio.Terrain
{
    internal sealed class StudioTerrainGridVisualizer
    {
        /// <summary>
        /// Pool of renderers that only grows, one per drawn line; unused entries are emptied rather
        /// than removed until Destroy.
        /// </summary>
        private readonly List<LineRenderer> _lines = new List<LineRenderer>();
        /// <summary>
        /// Raises every sampled point this far above the raycast height so the lines sit just over
        /// the surface.
        /// </summary>
        private const float GroundOffset = 0.04f;

        private GameObject _root;
        private Material _lineMaterial;
        private float _cellSize = 2.0f;
        private float _extent = 32.0f;
        private Color _color = new Color(0.42f, 0.67f, 0.92f, 0.5f);
        private bool _hasGridCache;
        /// <summary>
        /// Holds the snapped center of the last rebuild, with world x in x and world z in y.
        /// </summary>
        private Vector2 _lastGridCenter;

        public void SetVisible(bool visible)
        {
            if (!visible)
            {
                if (_root != null)
                    _root.SetActive(false);
                return;
            }

            EnsureRoot();
            if (_root != null)
                _root.SetActive(true);
        }

        public void Configure(float cellSize, float extent, Color color)
        {
            // Out-of-range input is pulled into range, so a cell size of 0.5 becomes 1 and an
            // extent of 100 becomes 64.
            float sanitizedCellSize = Mathf.Clamp(cellSize, 1.0f, 8.0f);
            float sanitizedExtent = Mathf.Clamp(extent, 16.0f, 64.0f);

            // The cache is cleared only when a value really changes, so calling this every frame
            // with the same settings triggers no rebuild.
            if (!Mathf.Approximately(_cellSize, sanitizedCellSize) ||
                !Mathf.Approximately(_extent, sanitizedExtent) ||
                _color != color)
            {
                _hasGridCache = false;
            }

            _cellSize = sanitizedCellSize;
            _extent = sanitizedExtent;
            _color = color;
        }

        public void Invalidate()
        {
            _hasGridCache = false;
        }

        public void UpdateGrid(Vector3 center)
        {
            EnsureRoot();
            if (_root == null)
                return;

            float cellSize = _cellSize;
            if (cellSize < 0.1f)
                cellSize = 2.0f;

            float extent = _extent;
            // Snapping to the nearest cell means a center x of 5.3 with 2-unit cells gives
            // round(2.65) * 2 = 6.
            float snappedCenterX = Mathf.Round(center.x / cellSize) * cellSize;
            float snappedCenterZ = Mathf.Round(center.z / cellSize) * cellSize;
            // While the center stays inside the same snapped cell, the earlier lines are kept.
            // Terrain edits therefore need Invalidate.
            if (_hasGridCache &&
                Mathf.Approximately(_lastGridCenter.x, snappedCenterX) &&
                Mathf.Approximately(_lastGridCenter.y, snappedCenterZ))
            {
                return;
            }

            _lastGridCenter = new Vector2(snappedCenterX, snappedCenterZ);
            _hasGridCache = true;

            // The bounds use the raw center, not the snapped one. For x = 5.3, extent 32 and cell
            // 2: floor(-13.35) * 2 = -28 and ceil(18.65) * 2 = 38, which gives 34 vertical lines.
            float minX = Mathf.Floor((center.x - extent) / cellSize) * cellSize;
            float maxX = Mathf.Ceil((center.x + extent) / cellSize) * cellSize;
            float minZ = Mathf.Floor((center.z - extent) / cellSize) * cellSize;
            float maxZ = Mathf.Ceil((center.z + extent) / cellSize) * cellSize;

            int verticalCount = Mathf.RoundToInt((maxX - minX) / cellSize) + 1;
            int horizontalCount = Mathf.RoundToInt((maxZ - minZ) / cellSize) + 1;
            int totalLines = verticalCount + horizontalCount;

            EnsureLineCount(totalLines);

            int lineIndex = 0;
            Color baseColor = _color;
            // Minor lines keep 55% of the configured alpha. Major lines get a color 18% closer to
            // white with the full alpha.
            baseColor.a *= 0.55f;
            Color majorColor = Color.Lerp(_color, Color.white, 0.18f);
            majorColor.a = _color.a;

            // The 0.001 tolerance keeps accumulated float error from dropping the last line at
            // maxX.
            for (float x = minX; x <= maxX + 0.001f; x += cellSize)
            {
                // A line is major when its world coordinate is a multiple of five cells. Negative
                // multiples such as -10 also give a remainder of 0.
                Color lineColor = Mathf.RoundToInt(x / cellSize) % 5 == 0 ? majorColor : baseColor;
                // Passing true means the line runs along z at a fixed x.
                ApplyLine(lineIndex++, lineColor, SampleGroundLine(x, minZ, maxZ, true, cellSize));
            }

            for (float z = minZ; z <= maxZ + 0.001f; z += cellSize)
            {
                Color lineColor = Mathf.RoundToInt(z / cellSize) % 5 == 0 ? majorColor : baseColor;
                ApplyLine(lineIndex++, lineColor, SampleGroundLine(z, minX, maxX, false, cellSize));
            }

            // Lines left over from an earlier, larger grid are cleared so they stop drawing.
            for (int i = lineIndex; i < _lines.Count; i++)
            {
                if (_lines[i] != null)
                {
                    _lines[i].positionCount = 0;
                }
            }
        }

        public void Destroy()
        {
            for (int i = 0; i < _lines.Count; i++)
            {
                if (_lines[i] != null)
                    UnityEngine.Object.Destroy(_lines[i].gameObject);
            }
            _lines.Clear();

            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
            }

            _hasGridCache = false;

            if (_lineMaterial != null)
            {
                UnityEngine.Object.Destroy(_lineMaterial);
                _lineMaterial = null;
            }
        }

        private void EnsureRoot()
        {
            if (_root != null)
                return;

            _root = new GameObject("ValheimStudio_TerrainGrid");
            _root.hideFlags = HideFlags.HideAndDontSave;

            // If neither shader is found, no material is created and the lines keep the renderer's
            // default.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
                shader = Shader.Find("Unlit/Color");

            if (shader != null)
            {
                _lineMaterial = new Material(shader);
                _lineMaterial.hideFlags = HideFlags.HideAndDontSave;
            }
        }

        private void EnsureLineCount(int count)
        {
            while (_lines.Count < count)
            {
                // Parenting to _root requires the root to exist. UpdateGrid checks it before
                // calling this method.
                GameObject lineObj = new GameObject("GridLine_" + _lines.Count);
                lineObj.transform.SetParent(_root.transform, false);
                lineObj.hideFlags = HideFlags.HideAndDontSave;

                LineRenderer line = lineObj.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                line.widthMultiplier = 0.08f;
                line.numCapVertices = 2;
                line.numCornerVertices = 2;
                // View alignment makes each line face the camera, at 0.08 units wide.
                line.alignment = LineAlignment.View;
                if (_lineMaterial != null)
                    line.material = _lineMaterial;

                _lines.Add(line);
            }
        }

        private static Vector3[] SampleGroundLine(float fixedCoord, float rangeMin, float rangeMax, bool vertical, float cellSize)
        {
            // One segment per cell, clamped to between 4 and 64. A range of 66 with 2-unit cells
            // gives 33 segments and 34 points.
            int segments = Mathf.Clamp(Mathf.CeilToInt((rangeMax - rangeMin) / Mathf.Max(0.5f, cellSize)), 4, 64);
            Vector3[] points = new Vector3[segments + 1];

            for (int i = 0; i <= segments; i++)
            {
                float t = segments == 0 ? 0f : (float)i / segments;
                float varying = Mathf.Lerp(rangeMin, rangeMax, t);
                float x = vertical ? fixedCoord : varying;
                float z = vertical ? varying : fixedCoord;
                float y = ValheimTerrainBridge.RaycastGroundHeight(x, z, 0.0f) + GroundOffset;
                points[i] = new Vector3(x, y, z);
            }

            return points;
        }

        private void ApplyLine(int index, Color color, Vector3[] points)
        {
            // An out-of-range index, a destroyed renderer, or fewer than two points leave the line
            // unchanged.
            if (index < 0 || index >= _lines.Count)
                return;
            if (points == null || points.Length < 2)
                return;

            LineRenderer line = _lines[index];
            if (line == null)
                return;

            line.startColor = color;
            line.endColor = color;
            line.positionCount = points.Length;
            for (int i = 0; i < points.Length; i++)
                line.SetPosition(i, points[i]);
        }
    }
}

/*
 * Builds an isolated "studio" view of the selected blueprint, orbits a camera around it, renders
 * PNG previews and tears the studio down again. CreateBlueprintCaptureStudioRenderClones copies
 * the selected pieces' mesh and skinned renderers onto the studio layer under the object root,
 * skipping renderers that fail several spatial checks. UpdateBlueprintCaptureStudio and
 * ApplyBlueprintCaptureStudioCameraLate then place the camera each frame from shared static orbit
 * state. CaptureBlueprintPreviewStudioToPath renders that same pose into a texture.
 * EndBlueprintCaptureStudio restores the camera's saved settings and destroys every object, light,
 * material and mesh the studio created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Rendering;
using ValheimAxiom.Core;
using ValheimAxiom.UI.Studio;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        // End & cleanup.
        public void EndBlueprintCaptureStudio(Camera camera)
        {
            // Cleared first, so ApplyBlueprintCaptureStudioCameraLate and
            // UpdateBlueprintCaptureStudio return early from now on and stop forcing the orbit
            // pose and white background.
            _blueprintCaptureStudioActive = false;
            if (_blueprintCaptureStudioCameraStabilizer != null) UnityEngine.Object.Destroy(_blueprintCaptureStudioCameraStabilizer);
            _blueprintCaptureStudioCameraStabilizer = null;
            _blueprintCaptureStudioCamera = null;
            // Camera settings are restored only when a saved copy exists. Otherwise the camera
            // keeps whatever the studio last wrote to it, because the orbit code sets position,
            // clear flags, background and culling mask on every call.
            if (camera != null && _blueprintCaptureStudioCameraSaved)
            {
                camera.transform.position = _blueprintCaptureStudioCameraSavedPosition;
                camera.transform.rotation = _blueprintCaptureStudioCameraSavedRotation;
                camera.clearFlags = _blueprintCaptureStudioCameraSavedClearFlags;
                camera.backgroundColor = _blueprintCaptureStudioCameraSavedBackground;
                camera.cullingMask = _blueprintCaptureStudioCameraSavedCullingMask;
                // A saved field of view of 1 or less, such as the default zero, is treated as "not
                // saved" and leaves the current field of view as it is.
                if (_blueprintCaptureStudioCameraSavedFov > 1f) camera.fieldOfView = _blueprintCaptureStudioCameraSavedFov;
            }
            // Reset so that a later End without a new save cannot apply stale values.
            _blueprintCaptureStudioCameraSaved = false;
            // When the shared root exists, only it is destroyed, together with whatever is
            // parented under it. Otherwise the room and object roots are destroyed one by one.
            if (_blueprintCaptureStudioRoot != null) UnityEngine.Object.Destroy(_blueprintCaptureStudioRoot);
            else
            {
                if (_blueprintCaptureStudioRoomRoot != null) UnityEngine.Object.Destroy(_blueprintCaptureStudioRoomRoot);
                if (_blueprintCaptureStudioObjectRoot != null) UnityEngine.Object.Destroy(_blueprintCaptureStudioObjectRoot);
            }
            // The lights are destroyed through their GameObjects, so both the Light component and
            // its holder object go.
            if (_blueprintCaptureStudioKeyLight != null) UnityEngine.Object.Destroy(_blueprintCaptureStudioKeyLight.gameObject);
            if (_blueprintCaptureStudioFillLight != null) UnityEngine.Object.Destroy(_blueprintCaptureStudioFillLight.gameObject);
            if (_blueprintCaptureStudioRoomMaterial != null) UnityEngine.Object.Destroy(_blueprintCaptureStudioRoomMaterial);
            _blueprintCaptureStudioRoot = null;
            _blueprintCaptureStudioRoomRoot = null;
            _blueprintCaptureStudioObjectRoot = null;
            _blueprintCaptureStudioKeyLight = null;
            _blueprintCaptureStudioFillLight = null;
            _blueprintCaptureStudioRoomMaterial = null;
            // Only the source list is cleared here. The scene objects it referred to are not the
            // studio's, so they are not destroyed.
            _blueprintCaptureStudioSourcePieces.Clear();
            // Everything in this list was created by the studio (instantiated copies and baked
            // skinned meshes), so it is destroyed. Shared source meshes are never added to it and
            // survive.
            for (int i = 0; i < _blueprintCaptureStudioGeneratedMeshes.Count; i++)
            {
                if (_blueprintCaptureStudioGeneratedMeshes[i] != null) UnityEngine.Object.Destroy(_blueprintCaptureStudioGeneratedMeshes[i]);
            }
            _blueprintCaptureStudioGeneratedMeshes.Clear();
            _blueprintCaptureStudioSourceOrigin = Vector3.zero;
            _blueprintCaptureStudioSourceOriginValid = false;
            // The selection is refreshed only when targets exist, presumably so their highlight is
            // redrawn after the studio clones are gone.
            if (_selectedTargets != null && _selectedTargets.Count > 0) RefreshSelection();
        }

        // Per-frame camera orbit/zoom for the studio window.
        public void UpdateBlueprintCaptureStudio(Camera camera, bool inputBlockedByUi)
        {
            // Does nothing unless the studio is active and a camera is given.
            if (!_blueprintCaptureStudioActive || camera == null) return;
            _blueprintCaptureStudioCamera = camera;
            // The stabilizer component is added only once. Later calls only point it at the
            // current camera.
            AttachBlueprintCaptureStudioCameraStabilizer(camera);
            // The object root is pinned to the studio origin every frame, so the clones stay where
            // the orbit focus expects them.
            if (_blueprintCaptureStudioObjectRoot != null) _blueprintCaptureStudioObjectRoot.transform.position = BlueprintCaptureStudioOrigin;
            // While UI has the input, the camera is still reapplied to its orbit pose, so it
            // cannot drift. Only the input handling is skipped.
            if (inputBlockedByUi)
            {
                ApplyBlueprintCaptureStudioCameraTransform(camera, true);
                return;
            }
            bool pointerOverBottomSheet = WorkspaceCanvasModule.IsPointerOverBlueprintCaptureControls();
            // The time step is clamped to 1–50 ms. For example, a 200 ms hitch counts as 0.05 s,
            // so holding A turns the view by at most 98 × 0.05 = 4.9 degrees in that frame.
            float frameDeltaTime = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.05f);
            float speedMultiplier = 1f;
            if (!pointerOverBottomSheet)
            {
                float scroll = Input.mouseScrollDelta.y;
                if (Mathf.Abs(scroll) > 0.0001f)
                {
                    // Each scroll notch multiplies the distance by 0.86 (the clamp on the
                    // multiplier of 1 yields 1). Scrolling +1 from 10 gives 8.6, and −1 gives
                    // about 11.63. The result is then clamped to the min/max distance.
                    float zoomFactor = Mathf.Pow(0.86f, scroll * Mathf.Clamp(speedMultiplier, 0.35f, 2.5f));
                    _blueprintCaptureStudioTargetCameraDistance = Mathf.Clamp(_blueprintCaptureStudioTargetCameraDistance * zoomFactor, _blueprintCaptureStudioMinDistance, _blueprintCaptureStudioMaxDistance);
                }
                if (Input.GetMouseButton(1))
                {
                    // Dragging with the right mouse button turns yaw by 3.2 degrees per axis unit
                    // and pitch by 3.2 × 0.82 ≈ 2.62. Pitch is held within ±82 degrees, so the
                    // view never reaches straight up or down, where LookRotation with an up vector
                    // degenerates.
                    float mouseX = Input.GetAxis("Mouse X");
                    float mouseY = Input.GetAxis("Mouse Y");
                    _blueprintCaptureStudioLookAngles.y += mouseX * 3.2f;
                    _blueprintCaptureStudioLookAngles.x = Mathf.Clamp(_blueprintCaptureStudioLookAngles.x - mouseY * 3.2f * 0.82f, -82f, 82f);
                }
            }
            if (!pointerOverBottomSheet)
            {
                float orbitSpeed = 98f * speedMultiplier * frameDeltaTime;
                float verticalSpeed = 74f * speedMultiplier * frameDeltaTime;
                // Keyboard zoom speed, in units per second, grows with the object's size and has a
                // floor of 1.75. For example, a radius of 3 gives 5.55 per second.
                float zoomSpeed = Mathf.Max(1.75f, _blueprintCaptureStudioObjectRadius * 1.85f) * speedMultiplier * frameDeltaTime;
                if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) _blueprintCaptureStudioLookAngles.y -= orbitSpeed;
                if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) _blueprintCaptureStudioLookAngles.y += orbitSpeed;
                if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) _blueprintCaptureStudioLookAngles.x = Mathf.Clamp(_blueprintCaptureStudioLookAngles.x - verticalSpeed, -82f, 82f);
                if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) _blueprintCaptureStudioLookAngles.x = Mathf.Clamp(_blueprintCaptureStudioLookAngles.x + verticalSpeed, -82f, 82f);
                // Q moves the camera away. E or Space (next line) moves it closer. Both respect
                // the same distance range as the scroll wheel.
                if (Input.GetKey(KeyCode.Q)) _blueprintCaptureStudioTargetCameraDistance = Mathf.Clamp(_blueprintCaptureStudioTargetCameraDistance + zoomSpeed, _blueprintCaptureStudioMinDistance, _blueprintCaptureStudioMaxDistance);
                if (Input.GetKey(KeyCode.E) || Input.GetKey(KeyCode.Space)) _blueprintCaptureStudioTargetCameraDistance = Mathf.Clamp(_blueprintCaptureStudioTargetCameraDistance - zoomSpeed, _blueprintCaptureStudioMinDistance, _blueprintCaptureStudioMaxDistance);
            }
            ApplyBlueprintCaptureStudioCameraTransform(camera, true);
        }

        // Render the studio view into a PNG preview.
        public bool CaptureBlueprintPreviewStudioToPath(Camera camera, string blueprintPath)
        {
            // Every failure, including IO and render errors, ends in the outer catch, which logs
            // the message and returns false.
            try
            {
                if (!_blueprintCaptureStudioActive || camera == null || string.IsNullOrEmpty(blueprintPath)) return false;
                // The PNG path is derived from the blueprint path. An empty result aborts the
                // capture before any rendering.
                string pngPath = GetBlueprintPreviewPngPath(blueprintPath);
                if (string.IsNullOrEmpty(pngPath)) return false;
                string dir = Path.GetDirectoryName(pngPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // 256×256 colour target with a 24-bit depth buffer and 2× multisampling. It is
                // destroyed in the finally block.
                RenderTexture target = new RenderTexture(256, 256, 24, RenderTextureFormat.ARGB32);
                target.antiAliasing = 2;
                // Every camera and render-target setting changed below is saved here, so the
                // finally block can put it back even on early return or exception.
                RenderTexture previousTarget = camera.targetTexture;
                RenderTexture previousActive = RenderTexture.active;
                CameraClearFlags previousClear = camera.clearFlags;
                Color previousBackground = camera.backgroundColor;
                float previousFov = camera.fieldOfView;
                int previousCulling = camera.cullingMask;
                try
                {
                    camera.targetTexture = target;
                    camera.clearFlags = CameraClearFlags.SolidColor;
                    camera.backgroundColor = Color.white;
                    // Only the studio layer is rendered, so the normal world stays out of the
                    // thumbnail.
                    camera.cullingMask = 1 << BlueprintCaptureStudioLayer;
                    // The field of view is forced into 28–55 degrees for the shot. For example, 60
                    // becomes 55 and 20 becomes 28.
                    camera.fieldOfView = Mathf.Clamp(camera.fieldOfView, 28f, 55f);
                    // The orbit pose is reapplied immediately before rendering, so the image
                    // matches the current look angles and distance.
                    ApplyBlueprintCaptureStudioCameraTransform(camera, true);
                    camera.Render();
                    // ReadPixels reads from whichever render texture is active, so the target must
                    // be made active before the read.
                    RenderTexture.active = target;
                    Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, false);
                    texture.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
                    // Writes the read pixels into the texture without building mipmaps and keeps
                    // it readable for PNG encoding.
                    texture.Apply(false, false);
                    byte[] png = TryEncodeTextureToPng(texture);
                    UnityEngine.Object.Destroy(texture);
                    // A failed or empty encoding returns false without writing a file, and the
                    // finally block still restores the camera.
                    if (png == null || png.Length == 0) return false;
                    File.WriteAllBytes(pngPath, png);
                    // The same PNG bytes are also kept in memory as the next thumbnail override,
                    // next to the file on disk.
                    _nextBlueprintThumbnailOverridePng = png;
                    LogClick("Blueprint-Studio: Preview-Screenshot gespeichert: " + pngPath);
                    return true;
                }
                finally
                {
                    // Restores the camera and the active render target in every case, then frees
                    // the temporary render texture.
                    camera.targetTexture = previousTarget;
                    RenderTexture.active = previousActive;
                    camera.clearFlags = previousClear;
                    camera.backgroundColor = previousBackground;
                    camera.cullingMask = previousCulling;
                    camera.fieldOfView = previousFov;
                    UnityEngine.Object.Destroy(target);
                }
            }
            catch (Exception ex)
            {
                LogClick("Blueprint-Studio: Preview-Screenshot fehlgeschlagen: " + ex.Message);
                return false;
            }
        }

        // Orbit camera transform.
        private static void ApplyBlueprintCaptureStudioCameraTransform(Camera camera, bool instant)
        {
            if (camera == null) return;
            // Target distance, distance and both smoothed values are all snapped to the same
            // clamped numbers, so no easing happens and the camera jumps straight to the orbit
            // pose.
            _blueprintCaptureStudioTargetCameraDistance = Mathf.Clamp(_blueprintCaptureStudioTargetCameraDistance, _blueprintCaptureStudioMinDistance, _blueprintCaptureStudioMaxDistance);
            _blueprintCaptureStudioCameraDistance = _blueprintCaptureStudioTargetCameraDistance;
            _blueprintCaptureStudioSmoothedCameraDistance = _blueprintCaptureStudioCameraDistance;
            _blueprintCaptureStudioSmoothedLookAngles = _blueprintCaptureStudioLookAngles;
            // The offset (0, 0, −distance) is rotated by pitch and yaw. For example, pitch 30, yaw
            // 0 and distance 10 give (0, 5, −8.66), which places the camera above and behind the
            // focus.
            Vector3 direction = Quaternion.Euler(_blueprintCaptureStudioLookAngles.x, _blueprintCaptureStudioLookAngles.y, 0f) * new Vector3(0f, 0f, -_blueprintCaptureStudioCameraDistance);
            Vector3 cameraPosition = _blueprintCaptureStudioFocusPoint + direction;
            camera.transform.position = cameraPosition;
            Vector3 toFocus = _blueprintCaptureStudioFocusPoint - cameraPosition;
            // The look rotation is skipped when the camera sits within 1 cm of the focus (squared
            // length 0.0001), where the direction would be undefined.
            if (toFocus.sqrMagnitude > 0.0001f) camera.transform.rotation = Quaternion.LookRotation(toFocus.normalized, Vector3.up);
            // The white background and studio-only culling mask are reasserted on every call,
            // which is why EndBlueprintCaptureStudio has to restore the saved values.
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.white;
            camera.cullingMask = 1 << BlueprintCaptureStudioLayer;
        }

        /// <summary>
        /// Static entry point that re-poses the camera only while the studio is active. It shares
        /// its guard with UpdateBlueprintCaptureStudio but reads no input.
        /// </summary>
        public static void ApplyBlueprintCaptureStudioCameraLate(Camera camera)
        {
            if (!_blueprintCaptureStudioActive || camera == null) return;
            ApplyBlueprintCaptureStudioCameraTransform(camera, true);
        }

        private static void AttachBlueprintCaptureStudioCameraStabilizer(Camera camera)
        {
            if (camera == null) return;
            // The stabilizer is created once on the camera's GameObject and remembered, so
            // EndBlueprintCaptureStudio can destroy it.
            if (_blueprintCaptureStudioCameraStabilizer == null) _blueprintCaptureStudioCameraStabilizer = camera.gameObject.AddComponent<BlueprintCaptureStudioCameraStabilizer>();
            _blueprintCaptureStudioCameraStabilizer.Target = camera;
        }

        // Neutral studio lights (no room geometry — blueprint is a floating object).
        private static void BuildBlueprintCaptureStudioRoom(Transform parent, Vector3 center, float objectRadius)
        {
            // Two lights are created and parented without keeping world position. Their world
            // position is then set explicitly, relative to the object's centre and scaled by its
            // radius.
            if (parent == null) return;
            GameObject keyLightObject = new GameObject("BlueprintCaptureStudioKeyLight");
            keyLightObject.layer = BlueprintCaptureStudioLayer;
            keyLightObject.transform.SetParent(parent, false);
            // For example, a radius of 2 puts the key light at offset (−3.2, 5.6, −4.8). Because
            // it is directional, only its rotation of (50, −30) affects the lighting.
            keyLightObject.transform.position = center + new Vector3(-objectRadius * 1.6f, objectRadius * 2.8f, -objectRadius * 2.4f);
            keyLightObject.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            _blueprintCaptureStudioKeyLight = keyLightObject.AddComponent<Light>();
            _blueprintCaptureStudioKeyLight.type = LightType.Directional;
            _blueprintCaptureStudioKeyLight.color = Color.white;
            _blueprintCaptureStudioKeyLight.intensity = 1.25f;
            _blueprintCaptureStudioKeyLight.shadows = LightShadows.Soft;
            // The light is limited to the studio layer, so it lights only the clones. Any failure
            // while setting the mask is ignored.
            try { _blueprintCaptureStudioKeyLight.cullingMask = 1 << BlueprintCaptureStudioLayer; } catch { }
            GameObject fillLightObject = new GameObject("BlueprintCaptureStudioFillLight");
            fillLightObject.layer = BlueprintCaptureStudioLayer;
            fillLightObject.transform.SetParent(parent, false);
            fillLightObject.transform.position = center + new Vector3(objectRadius * 1.8f, objectRadius * 1.6f, objectRadius * 2.6f);
            _blueprintCaptureStudioFillLight = fillLightObject.AddComponent<Light>();
            _blueprintCaptureStudioFillLight.type = LightType.Point;
            // The fill range is the radius × 8, clamped between 12 and the neighbourhood radius.
            // For example, radius 1 gives 12 and radius 3 gives 24.
            _blueprintCaptureStudioFillLight.range = Mathf.Clamp(objectRadius * 8f, 12f, BlueprintCaptureStudioPreviewNeighborhoodRadius);
            _blueprintCaptureStudioFillLight.intensity = 0.55f;
            _blueprintCaptureStudioFillLight.color = Color.white;
            _blueprintCaptureStudioFillLight.shadows = LightShadows.None;
            try { _blueprintCaptureStudioFillLight.cullingMask = 1 << BlueprintCaptureStudioLayer; } catch { }
        }

        /// <summary>
        /// Builds one cube panel placed in world space; SetParent keeps world position. Its
        /// collider is disabled, so the panel cannot block physics or ray hits.
        /// </summary>
        private static void CreateBlueprintCaptureStudioPanel(Transform parent, Vector3 position, Quaternion rotation, Vector3 scale, string name)
        {
            GameObject panel = GameObject.CreatePrimitive(PrimitiveType.Cube);
            panel.name = "BlueprintCaptureStudio" + name;
            panel.transform.SetParent(parent, true);
            panel.transform.position = position;
            panel.transform.rotation = rotation;
            panel.transform.localScale = scale;
            Collider collider = panel.GetComponent<Collider>();
            if (collider != null) collider.enabled = false;
            Renderer renderer = panel.GetComponent<Renderer>();
            // The room material and its render settings are applied only when that material
            // exists. Otherwise the cube keeps its default material.
            if (renderer != null && _blueprintCaptureStudioRoomMaterial != null)
            {
                renderer.sharedMaterial = _blueprintCaptureStudioRoomMaterial;
                try { renderer.shadowCastingMode = ShadowCastingMode.Off; } catch { }
                try { renderer.receiveShadows = false; } catch { }
                try { renderer.sortingOrder = 32000; } catch { }
                // This edits the shared room material itself, so every panel that uses it is
                // affected.
                try { ForceMaterialPureWhite(renderer.sharedMaterial); } catch { }
            }
        }

        /// <summary>
        /// Sets whichever of the common colour properties the shader exposes to white and zeroes
        /// metallic and smoothness. It also sets the emission to white and enables the emission
        /// keyword, so surfaces can render white largely regardless of lighting. Any error is
        /// swallowed.
        /// </summary>
        private static void ForceMaterialPureWhite(Material material)
        {
            if (material == null) return;
            try
            {
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
                if (material.HasProperty("_MainColor")) material.SetColor("_MainColor", Color.white);
                if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", Color.white);
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.white);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0f);
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0f);
                material.color = Color.white;
                material.EnableKeyword("_EMISSION");
            }
            catch { }
        }

        // Copy visible meshes into the clean blueprint display.
        // Valheim pieces are often composed of child renderers (wall, planks,
        // support beams, decals...). For the studio display ALL visible
        // placeable renderers have to be copied, otherwise an apparently
        // selected blueprint appears as a single hammer/piece rendering.
        private int CreateBlueprintCaptureStudioRenderClones(GameObject source, Vector3 sourceCenter, HashSet<int> clonedRendererIds, Vector3 previewAnchorCenter, bool previewAnchorSelected, ref int spatiallyFilteredRendererCount, ref int oversizedRendererCount, ref Bounds sourceRendererBounds, ref bool hasSourceRendererBounds)
        {
            // Returns how many clones were created. It needs the object root to exist and a set of
            // already-cloned renderer IDs shared across calls.
            if (source == null || _blueprintCaptureStudioObjectRoot == null || clonedRendererIds == null) return 0;
            // Climbs to the owning Piece, so that picking a child still copies every renderer of
            // the whole piece.
            Piece sourcePiece = source.GetComponentInParent<Piece>();
            if (sourcePiece != null) source = sourcePiece.gameObject;
            int cloned = 0;
            // Inactive children are also enumerated. ShouldIncludeBlueprintPreviewRenderer decides
            // which ones count.
            MeshRenderer[] meshRenderers = source.GetComponentsInChildren<MeshRenderer>(true);
            for (int m = 0; m < meshRenderers.Length; m++)
            {
                MeshRenderer renderer = meshRenderers[m];
                if (!ShouldIncludeBlueprintPreviewRenderer(renderer)) continue;
                int rendererId = renderer.GetInstanceID();
                // Add returns false for an ID already seen, so a renderer reached from two
                // selected sources is cloned once only.
                if (!clonedRendererIds.Add(rendererId)) continue;
                // The neighbourhood test runs before bounds are accumulated, so rejected renderers
                // never widen the source bounds.
                if (previewAnchorSelected && !IsBlueprintPreviewRendererInNeighborhood(renderer, previewAnchorCenter, out bool rendererOversized))
                {
                    spatiallyFilteredRendererCount++;
                    if (rendererOversized) oversizedRendererCount++;
                    continue;
                }
                // The renderer's bounds are counted even if the next check finds no usable mesh.
                AccumulateBlueprintPreviewSourceBounds(renderer, ref sourceRendererBounds, ref hasSourceRendererBounds);
                MeshFilter sourceFilter = renderer.GetComponent<MeshFilter>();
                if (sourceFilter == null || sourceFilter.sharedMesh == null) continue;
                Bounds worldBounds = TransformBlueprintPreviewBounds(sourceFilter.sharedMesh.bounds, renderer.transform.localToWorldMatrix);
                // The mesh's own bounds, moved into world space, must agree with the renderer's
                // bounds within a 0.75 minimum centre tolerance. Otherwise the renderer is counted
                // as filtered and skipped.
                if (!IsBlueprintPreviewGeometryAligned(renderer.bounds, worldBounds, 0.75f))
                {
                    spatiallyFilteredRendererCount++;
                    continue;
                }
                if (previewAnchorSelected && !IsBlueprintPreviewBoundsInNeighborhood(worldBounds, previewAnchorCenter, out bool oversizedBounds))
                {
                    spatiallyFilteredRendererCount++;
                    if (oversizedBounds) oversizedRendererCount++;
                    continue;
                }
                GameObject cloneObject = new GameObject(CleanCloneName(renderer.gameObject.name) + "_BlueprintPreviewStudioMesh");
                cloneObject.layer = BlueprintCaptureStudioLayer;
                cloneObject.transform.SetParent(_blueprintCaptureStudioObjectRoot.transform, false);
                Mesh displayMesh = sourceFilter.sharedMesh;
                // A clone's Transform can hold only position, rotation and scale, so shear is
                // baked into a mesh copy instead. That clone sits at the studio origin with
                // identity rotation and unit scale.
                if (IsBlueprintPreviewTransformSheared(renderer.transform))
                {
                    displayMesh = UnityEngine.Object.Instantiate(sourceFilter.sharedMesh);
                    ApplyBlueprintPreviewWorldTransform(displayMesh, renderer.transform, sourceCenter);
                    // The copy is recorded, so EndBlueprintCaptureStudio destroys it. The
                    // unsheared path reuses the shared mesh and records nothing.
                    _blueprintCaptureStudioGeneratedMeshes.Add(displayMesh);
                    _blueprintCaptureStudioWorldBakedRendererCount++;
                    cloneObject.transform.position = BlueprintCaptureStudioOrigin;
                    cloneObject.transform.rotation = Quaternion.identity;
                    cloneObject.transform.localScale = Vector3.one;
                }
                else
                {
                    ApplyBlueprintPreviewRendererTransform(cloneObject.transform, renderer.transform, sourceCenter);
                }
                MeshFilter targetFilter = cloneObject.AddComponent<MeshFilter>();
                targetFilter.sharedMesh = displayMesh;
                MeshRenderer targetRenderer = cloneObject.AddComponent<MeshRenderer>();
                // Materials are shared with the source, not copied.
                targetRenderer.sharedMaterials = renderer.sharedMaterials;
                CopyBlueprintPreviewRendererPropertyBlocks(renderer, targetRenderer);
                try { targetRenderer.shadowCastingMode = renderer.shadowCastingMode; } catch { }
                try { targetRenderer.receiveShadows = renderer.receiveShadows; } catch { }
                cloned++;
            }
            // A skinned renderer is baked into a new mesh. Every rejection path destroys that
            // mesh, and only accepted ones are recorded for cleanup.
            SkinnedMeshRenderer[] skinnedRenderers = source.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int s = 0; s < skinnedRenderers.Length; s++)
            {
                SkinnedMeshRenderer renderer = skinnedRenderers[s];
                if (!ShouldIncludeBlueprintPreviewRenderer(renderer)) continue;
                int rendererId = renderer.GetInstanceID();
                if (!clonedRendererIds.Add(rendererId)) continue;
                if (previewAnchorSelected && !IsBlueprintPreviewRendererInNeighborhood(renderer, previewAnchorCenter, out bool rendererOversized))
                {
                    spatiallyFilteredRendererCount++;
                    if (rendererOversized) oversizedRendererCount++;
                    continue;
                }
                AccumulateBlueprintPreviewSourceBounds(renderer, ref sourceRendererBounds, ref hasSourceRendererBounds);
                Mesh bakedMesh = new Mesh();
                try
                {
                    renderer.BakeMesh(bakedMesh);
                    Bounds worldBounds = TransformBlueprintPreviewBounds(bakedMesh.bounds, renderer.transform.localToWorldMatrix);
                    // Skinned geometry gets a looser minimum centre tolerance of 3 units instead
                    // of 0.75.
                    if (!IsBlueprintPreviewGeometryAligned(renderer.bounds, worldBounds, 3f))
                    {
                        spatiallyFilteredRendererCount++;
                        UnityEngine.Object.Destroy(bakedMesh);
                        continue;
                    }
                    if (previewAnchorSelected && !IsBlueprintPreviewBoundsInNeighborhood(worldBounds, previewAnchorCenter, out bool oversizedBounds))
                    {
                        spatiallyFilteredRendererCount++;
                        if (oversizedBounds) oversizedRendererCount++;
                        UnityEngine.Object.Destroy(bakedMesh);
                        continue;
                    }
                    _blueprintCaptureStudioGeneratedMeshes.Add(bakedMesh);
                    if (IsBlueprintPreviewTransformSheared(renderer.transform))
                    {
                        _blueprintCaptureStudioWorldBakedRendererCount++;
                        ApplyBlueprintPreviewWorldTransform(bakedMesh, renderer.transform, sourceCenter);
                    }
                }
                catch { UnityEngine.Object.Destroy(bakedMesh); continue; }
                GameObject cloneObject = new GameObject(CleanCloneName(renderer.gameObject.name) + "_BlueprintPreviewStudioSkinnedMesh");
                cloneObject.layer = BlueprintCaptureStudioLayer;
                cloneObject.transform.SetParent(_blueprintCaptureStudioObjectRoot.transform, false);
                // The shear check is repeated here to decide the clone's transform. Sheared meshes
                // were already baked above, so they sit at the origin with identity rotation and
                // unit scale.
                if (IsBlueprintPreviewTransformSheared(renderer.transform))
                {
                    cloneObject.transform.position = BlueprintCaptureStudioOrigin;
                    cloneObject.transform.rotation = Quaternion.identity;
                    cloneObject.transform.localScale = Vector3.one;
                }
                else
                {
                    ApplyBlueprintPreviewRendererTransform(cloneObject.transform, renderer.transform, sourceCenter);
                }
                MeshFilter targetFilter = cloneObject.AddComponent<MeshFilter>();
                targetFilter.sharedMesh = bakedMesh;
                MeshRenderer targetRenderer = cloneObject.AddComponent<MeshRenderer>();
                targetRenderer.sharedMaterials = renderer.sharedMaterials;
                CopyBlueprintPreviewRendererPropertyBlocks(renderer, targetRenderer);
                try { targetRenderer.shadowCastingMode = renderer.shadowCastingMode; } catch { }
                try { targetRenderer.receiveShadows = renderer.receiveShadows; } catch { }
                cloned++;
            }
            return cloned;
        }

        private static bool IsBlueprintPreviewGeometryAligned(Bounds rendererBounds, Bounds geometryBounds, float minimumCenterTolerance)
        {
            // The centre tolerance is the larger of the given minimum and half the length of the
            // renderer's extents. For example, bounds of size (2, 2, 2) give 0.866. Each axis of
            // the geometry must also fit within 1.5 × the renderer size + 0.5, which is 3.5 in
            // that example.
            float centerTolerance = Mathf.Max(minimumCenterTolerance, rendererBounds.extents.magnitude * 0.5f);
            if ((rendererBounds.center - geometryBounds.center).magnitude > centerTolerance) return false;
            Vector3 rendererFootprint = rendererBounds.size * 1.5f + Vector3.one * 0.5f;
            Vector3 geometrySize = geometryBounds.size;
            return geometrySize.x <= rendererFootprint.x && geometrySize.y <= rendererFootprint.y && geometrySize.z <= rendererFootprint.z;
        }

        private static void CopyBlueprintPreviewRendererPropertyBlocks(Renderer sourceRenderer, Renderer previewRenderer)
        {
            if (sourceRenderer == null || previewRenderer == null) return;
            try
            {
                // The source's own block is copied with the snow level forced to 0. Each material
                // slot's block is then copied the same way.
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                sourceRenderer.GetPropertyBlock(block);
                block.SetFloat(BlueprintCaptureStudioSnowLevelPropertyId, 0f);
                previewRenderer.SetPropertyBlock(block);
                Material[] materials = sourceRenderer.sharedMaterials;
                if (materials == null) return;
                for (int i = 0; i < materials.Length; i++)
                {
                    // The block is cleared before each per-slot read, so values from a previous
                    // slot do not leak into the next.
                    block.Clear();
                    sourceRenderer.GetPropertyBlock(block, i);
                    block.SetFloat(BlueprintCaptureStudioSnowLevelPropertyId, 0f);
                    previewRenderer.SetPropertyBlock(block, i);
                }
            }
            catch { }
        }

        private static Bounds TransformBlueprintPreviewBounds(Bounds localBounds, Matrix4x4 matrix)
        {
            // Transforms an axis-aligned box: the centre goes through the full matrix, and the
            // extents through the absolute linear part. For example, a 90° yaw swaps the x and z
            // extents.
            Vector3 center = matrix.MultiplyPoint3x4(localBounds.center);
            Vector3 extents = localBounds.extents;
            Vector3 transformedExtents = new Vector3(
                Mathf.Abs(matrix.m00) * extents.x + Mathf.Abs(matrix.m01) * extents.y + Mathf.Abs(matrix.m02) * extents.z,
                Mathf.Abs(matrix.m10) * extents.x + Mathf.Abs(matrix.m11) * extents.y + Mathf.Abs(matrix.m12) * extents.z,
                Mathf.Abs(matrix.m20) * extents.x + Mathf.Abs(matrix.m21) * extents.y + Mathf.Abs(matrix.m22) * extents.z);
            return new Bounds(center, transformedExtents * 2f);
        }

        private static bool IsBlueprintPreviewBoundsInNeighborhood(Bounds bounds, Vector3 anchorCenter, out bool oversized)
        {
            // Bounds whose extents are longer than the maximum are rejected and flagged as
            // oversized.
            oversized = bounds.extents.magnitude > BlueprintCaptureStudioMaxPreviewRendererExtent;
            if (oversized) return false;
            // 6400 is 80 squared. A centre more than 80 units from the anchor is rejected; for
            // example, an offset of (60, 0, 60) gives 7200.
            float maxSqr = 6400f;
            return (bounds.center - anchorCenter).sqrMagnitude <= maxSqr;
        }

        private static void AccumulateBlueprintPreviewSourceBounds(Renderer renderer, ref Bounds bounds, ref bool hasBounds)
        {
            if (renderer == null) return;
            // The first renderer seeds the bounds. Encapsulating into a default Bounds would pull
            // the point (0, 0, 0) into the result.
            if (!hasBounds) { bounds = renderer.bounds; hasBounds = true; return; }
            bounds.Encapsulate(renderer.bounds);
        }

        private static bool IsBlueprintPreviewTransformSheared(Transform sourceTransform)
        {
            if (sourceTransform == null) return false;
            Matrix4x4 matrix = sourceTransform.localToWorldMatrix;
            // Reports shear when any two normalised axis columns are off by more than 0.001 in
            // their dot product, which is about 0.06° from a right angle. A column of zero scale
            // normalises to zero and never counts as sheared.
            Vector3 axisX = new Vector3(matrix.m00, matrix.m10, matrix.m20).normalized;
            Vector3 axisY = new Vector3(matrix.m01, matrix.m11, matrix.m21).normalized;
            Vector3 axisZ = new Vector3(matrix.m02, matrix.m12, matrix.m22).normalized;
            return Mathf.Abs(Vector3.Dot(axisX, axisY)) > 0.001f ||
                   Mathf.Abs(Vector3.Dot(axisX, axisZ)) > 0.001f ||
                   Mathf.Abs(Vector3.Dot(axisY, axisZ)) > 0.001f;
        }
    }
}

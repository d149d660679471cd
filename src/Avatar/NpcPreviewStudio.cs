/*
 * Renders a humanoid NPC into an offscreen RenderTexture for UI display. The studio is a root far
 * from the scene that holds a turntable for the model, a camera rendered only on demand, and two
 * lights, all on one layer. ShowAppearance and ShowLegacyKey build or restyle the model through
 * NpcSkinLibrary, and skip the work when the signature is unchanged. Each frame, RenderNow
 * measures the body, spins the turntable, adds a small idle sway, frames the camera and renders.
 * Bounds are first estimated from bones and then refined from renderer bounds after a render.
 * Close tears the studio down but a later Show call rebuilds it, while Dispose is final.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SailwindCoop.Avatar {
	/// <summary>
	/// Small offscreen viewport for the humanoid NPC model. The UI owns only
	/// the open/close lifecycle and interaction state; this class owns Unity.
	/// </summary>
	public sealed class NpcPreviewStudio : IDisposable {
		/// <summary>
		/// Read only by UpdateCameraFraming: FullBody fits the whole measured height, and
		/// HeadAndHat crops from the chest height to the top of the head.
		/// </summary>
		public enum FramingMode : int {
			FullBody = 0,
			HeadAndHat = 1,
		}

		/// <summary>
		/// Dedicated layer for the studio model, camera and lights, so that other
		/// cameras do not see the preview and the studio camera sees nothing else.
		/// </summary>
		public const int PreviewLayer = 30;

		/// <summary>
		/// Default render target size, used when no usable viewport size is given.
		/// </summary>
		private const int DefaultWidth = 420;
		private const int DefaultHeight = 620;
		/// <summary>
		/// Clamp ranges for SetViewportSize, applied after the height is rounded up to a multiple
		/// of HeightStep.
		/// </summary>
		private const int MinWidth = 192;
		private const int MaxWidth = 1024;
		private const int MinHeight = 256;
		private const int MaxHeight = 1600;
		private const int HeightStep = 64;

		/// <summary>
		/// Every height measurement is taken relative to this root's Y, so the studio's world
		/// position does not affect framing.
		/// </summary>
		private static readonly Vector3 StudioOrigin = new Vector3(500f, -8000f, 0f);
		private static readonly Color BackgroundColor = new Color(0.08f, 0.11f, 0.16f, 1f);

		/// <summary>
		/// Optional callback; when it returns false, RenderNow closes the studio instead of
		/// rendering.
		/// </summary>
		private readonly Func<bool> _isOwnerVisible;
		private GameObject _root;
		private Transform _turntable;
		private Camera _camera;
		private RenderTexture _rt;
		private GameObject _model;

		private Transform _spine1, _spine2, _neck, _head;
		private Transform _shoulderL, _shoulderR;
		private Transform _footL, _footR;
		/// <summary>
		/// Records which builder made _model, so a Show call of the other kind rebuilds rather than
		/// restyles.
		/// </summary>
		private bool _activeIsLegacy;
		private FramingMode _framing = FramingMode.FullBody;
		/// <summary>
		/// Rest rotations of up to six bones (feet excluded); ApplyIdlePose restores these before
		/// adding sway, so offsets never accumulate across frames.
		/// </summary>
		private readonly List<BoneRestPose> _restBones = new List<BoneRestPose>(12);

		private float _yawDegrees = 14f;
		private int _targetWidth = DefaultWidth;
		private int _targetHeight = DefaultHeight;
		/// <summary>
		/// These defaults are in turntable space with 0 at the feet, and the bound measurements
		/// overwrite them.
		/// </summary>
		private float _modelHeight = 1.75f;
		private float _modelWidth = 0.65f;
		private float _headTopY = 1.78f;
		private float _chestY = 1.25f;
		/// <summary>
		/// Empty after ClearModel, so no Show call can match it until a model has been shown again.
		/// </summary>
		private string _activeSignature = "";
		/// <summary>
		/// Stays true until a renderer measurement succeeds; RenderNow retries the measurement
		/// after every render while it is set.
		/// </summary>
		private bool _boundsDirty = true;
		/// <summary>Y added to the turntable origin so feet land on the floor.</summary>
		private float _groundOffsetY;
		/// <summary>
		/// Once true, RenderNow stops re-estimating bounds from the bones each frame.
		/// </summary>
		private bool _hasRendererBounds;
		private bool _disposed;
		private sealed class BoneRestPose {
			public Transform Bone;
			public Quaternion LocalRot;
		}

		/// <summary>
		/// No Unity objects exist until the first successful Show call runs EnsureStudio.
		/// </summary>
		public NpcPreviewStudio(Func<bool> isOwnerVisible = null) {
			_isOwnerVisible = isOwnerVisible;
		}

		public bool IsActive {
			// False after Close until a Show call rebuilds the studio.
			get { return !_disposed && _root != null; }
		}

		/// <summary>
		/// Null before the studio exists; it is replaced when the target size changes, so callers
		/// should re-read it rather than cache it.
		/// </summary>
		public RenderTexture Texture {
			get { return _rt; }
		}

		public FramingMode Framing {
			get { return _framing; }
			set { _framing = value; }
		}

		public float YawDegrees {
			get { return _yawDegrees; }
			// Stored in the range -180 to 180, e.g. 370 becomes 10.
			set { _yawDegrees = NormalizeAngle(value); }
		}

		public void ResetYaw(float yawDegrees = 14f) {
			_yawDegrees = NormalizeAngle(yawDegrees);
		}

		/// <summary>
		/// Sizes the render target from the layout's pixel size, snapping the
		/// height to a step and keeping the aspect within limits. Falls back to
		/// the default 420x620 studio for non-positive sizes.
		/// </summary>
		public void SetViewportSize(int widthPx, int heightPx) {
			// The new size takes effect at the next EnsureRenderTexture call. Example: 300x500
			// gives aspect 0.6, the height rounds up to 512, and the width is round(512*0.6)=307.
			if (_disposed) {
				return;
			}

			if (widthPx <= 0 || heightPx <= 0) {
				_targetWidth = DefaultWidth;
				_targetHeight = DefaultHeight;
				return;
			}

			// The exact default bypasses snapping, because 620 is not a multiple of 64 and would
			// otherwise become 640.
			if (widthPx == DefaultWidth && heightPx == DefaultHeight) {
				_targetWidth = DefaultWidth;
				_targetHeight = DefaultHeight;
				return;
			}

			float aspect = Mathf.Clamp(widthPx / (float)Math.Max(1, heightPx), 0.35f, 1.8f);
			int snappedHeight = ((heightPx + HeightStep - 1) / HeightStep) * HeightStep;
			snappedHeight = Mathf.Clamp(snappedHeight, MinHeight, MaxHeight);
			int snappedWidth = Mathf.Clamp(
				Mathf.RoundToInt(snappedHeight * aspect),
				MinWidth,
				MaxWidth);
			_targetWidth = snappedWidth;
			_targetHeight = snappedHeight;
		}

		/// <summary>
		/// Returns true when the appearance is on screen. Without a signature it keys on "custom:"
		/// plus the serialized appearance; a matching non-legacy model returns immediately, a
		/// non-legacy model is restyled in place, and a legacy model, or a failed restyle, leads to
		/// a full rebuild.
		/// </summary>
		public bool ShowAppearance(NpcAppearance appearance, string signature = null) {
			if (_disposed || appearance == null) {
				return false;
			}

			// Rescans once; if building is still impossible, the current model is removed rather
			// than left showing an outdated look.
			if (!NpcSkinLibrary.CanBuild) {
				NpcSkinLibrary.Scan(false);
				if (!NpcSkinLibrary.CanBuild) {
					ClearModel();
					return false;
				}
			}

			var sig = !string.IsNullOrEmpty(signature) ? signature : "custom:" + appearance.Serialize();
			if (_model != null && !_activeIsLegacy && string.Equals(_activeSignature, sig, StringComparison.Ordinal)) {
				return true;
			}

			// Must run before building, because AttachFreshModel parents the model to _turntable.
			EnsureStudio();
			if (_model == null || _activeIsLegacy) {
				ClearModel();
				_model = NpcSkinLibrary.BuildModel(appearance);
				if (_model == null) {
					return false;
				}
				AttachFreshModel(_model);
			} else if (!NpcSkinLibrary.TryRestyleModel(_model, appearance)) {
				ClearModel();
				_model = NpcSkinLibrary.BuildModel(appearance);
				if (_model == null) {
					return false;
				}
				AttachFreshModel(_model);
			} else {
				// The restyle path keeps the renderer-measured flag, so only the post-render
				// renderer measurement updates the bounds for possibly changed clothing or
				// headwear.
				SetLayerRecursive(_model.transform, PreviewLayer);
				RestoreRestPose();
				_boundsDirty = true;
			}
			_activeIsLegacy = false;
			_activeSignature = sig;
			return true;
		}

		/// <summary>
		/// Mirrors ShowAppearance for legacy keys; the default signature includes the tint id, so a
		/// different tint for the same key restyles or rebuilds.
		/// </summary>
		public bool ShowLegacyKey(string key, uint collisionTintId = 0, string signature = null) {
			if (_disposed || !NpcAppearance.IsNpcKey(key)) {
				return false;
			}

			if (!NpcSkinLibrary.CanBuild) {
				NpcSkinLibrary.Scan(false);
				if (!NpcSkinLibrary.CanBuild) {
					ClearModel();
					return false;
				}
			}

			var sig = !string.IsNullOrEmpty(signature)
				? signature
				: "legacy:" + key + "#" + collisionTintId;
			if (_model != null && _activeIsLegacy
				&& string.Equals(_activeSignature, sig, StringComparison.Ordinal)) {
				return true;
			}

			EnsureStudio();
			// Inverse of ShowAppearance's test: a non-legacy model cannot be restyled by key.
			if (_model == null || !_activeIsLegacy) {
				ClearModel();
				_model = NpcSkinLibrary.BuildLegacyModel(key, collisionTintId);
				if (_model == null) {
					return false;
				}
				AttachFreshModel(_model);
			} else if (!NpcSkinLibrary.TryRestyleLegacyModel(_model, key, collisionTintId)) {
				ClearModel();
				_model = NpcSkinLibrary.BuildLegacyModel(key, collisionTintId);
				if (_model == null) {
					return false;
				}
				AttachFreshModel(_model);
			} else {
				SetLayerRecursive(_model.transform, PreviewLayer);
				RestoreRestPose();
				_boundsDirty = true;
			}
			_activeIsLegacy = true;
			_activeSignature = sig;
			return true;
		}

		/// <summary>
		/// Drops the model and its measurements but keeps the studio, camera and texture for the
		/// next Show call.
		/// </summary>
		public void ClearModel() {
			_activeSignature = "";
			_activeIsLegacy = false;
			_groundOffsetY = 0f;
			_hasRendererBounds = false;
			_boundsDirty = true;
			ClearBoneCache();
			if (_model != null) {
				UnityEngine.Object.Destroy(_model);
				_model = null;
			}
		}

		/// <summary>
		/// Expected once per frame while the preview is visible; unscaledTime drives the idle sway,
		/// so the sway continues when game time is paused.
		/// </summary>
		public void RenderNow(float unscaledTime) {
			if (_disposed || _root == null) {
				return;
			}

			// If the owner is hidden, the whole studio is released rather than kept in memory.
			if (_isOwnerVisible != null && !_isOwnerVisible.Invoke()) {
				Close();
				return;
			}

			// Picks up any size set by SetViewportSize since the last frame.
			EnsureRenderTexture();
			if (_camera == null || _rt == null) {
				return;
			}
			// Measure from the bones until renderer bounds are known, then apply
			// the turntable yaw and the idle pose.
			if (_model != null) {
				if (!_hasRendererBounds && _boundsDirty) {
					MeasureBoundsFromPose();
				}
				if (_turntable != null) {
					_turntable.localRotation = Quaternion.Euler(0f, _yawDegrees, 0f);
				}
				ApplyIdlePose(unscaledTime);
			}
			UpdateCameraFraming();

			// RenderSettings are global, so fog is switched off only for this render and restored
			// in finally, even if Render throws.
			var prevFog = RenderSettings.fog;
			RenderSettings.fog = false;
			try {
				_camera.Render();
			} finally {
				RenderSettings.fog = prevFog;
			}

			// Refine bounds after the first frame from the actual renderer bounds,
			// measured in the unrotated rest pose.
			if (_model != null && _boundsDirty) {
				// Measuring with zero yaw and the rest pose keeps the world-space bounds from
				// being widened by rotation or sway; the yaw and pose are reapplied afterwards.
				if (_turntable != null) {
					_turntable.localRotation = Quaternion.identity;
				}
				RestoreRestPose();
				MeasureBoundsFromRenderers();
				if (_turntable != null) {
					_turntable.localRotation = Quaternion.Euler(0f, _yawDegrees, 0f);
				}
				ApplyIdlePose(unscaledTime);
			}
		}

		/// <summary>
		/// Child objects such as the camera and lights go with the root; the instance stays usable,
		/// and the next Show call rebuilds everything.
		/// </summary>
		public void Close() {
			ClearModel();
			if (_camera != null) {
				_camera.targetTexture = null;
			}
			if (_rt != null) {
				if (_rt.IsCreated()) {
					_rt.Release();
				}
				UnityEngine.Object.Destroy(_rt);
				_rt = null;
			}
			if (_root != null) {
				UnityEngine.Object.Destroy(_root);
				_root = null;
			}
			_turntable = null;
			_camera = null;
		}

		/// <summary>
		/// Safe to call more than once; afterwards every public entry point that checks _disposed
		/// does nothing.
		/// </summary>
		public void Dispose() {
			if (_disposed) {
				return;
			}
			Close();
			_disposed = true;
		}

		/// <summary>
		/// Builds the hierarchy once and keeps it across scene loads; later calls only resize the
		/// texture.
		/// </summary>
		private void EnsureStudio() {
			if (_root != null) {
				EnsureRenderTexture();
				return;
			}

			_root = new GameObject("CoopNpcPreviewStudio");
			_root.transform.position = StudioOrigin;
			_root.transform.rotation = Quaternion.identity;
			_root.hideFlags = HideFlags.DontSave;
			UnityEngine.Object.DontDestroyOnLoad(_root);

			var turnGo = new GameObject("Turntable");
			turnGo.transform.SetParent(_root.transform, false);
			_turntable = turnGo.transform;

			var camGo = new GameObject("StudioCamera");
			camGo.transform.SetParent(_root.transform, false);
			_camera = camGo.AddComponent<Camera>();
			// Manual render only.
			_camera.enabled = false;
			// The camera sees only the preview layer, which is why every model child is moved onto
			// it.
			_camera.cullingMask = 1 << PreviewLayer;
			_camera.clearFlags = CameraClearFlags.SolidColor;
			_camera.backgroundColor = BackgroundColor;
			_camera.fieldOfView = 28f;
			_camera.nearClipPlane = 0.05f;
			// The framing distances for normal body sizes stay around 2–5 m, well inside this far
			// plane.
			_camera.farClipPlane = 20f;
			_camera.allowHDR = false;
			_camera.allowMSAA = false;
			_camera.useOcclusionCulling = false;

			// Two directionals, culled to the preview layer so they cannot
			// light Sailwind's world objects.
			CreateDirectionalLight("StudioKeyLight", Quaternion.Euler(28f, 155f, 0f), new Color(1f, 0.96f, 0.9f, 1f), 1.05f);
			CreateDirectionalLight("StudioFillLight", Quaternion.Euler(16f, 228f, 0f), new Color(0.68f, 0.8f, 0.96f, 1f), 0.5f);

			EnsureRenderTexture();
		}

		/// <summary>
		/// Lights are parented to the root, so Close destroys them with the studio.
		/// </summary>
		private void CreateDirectionalLight(string name, Quaternion rot, Color color, float intensity) {
			var go = new GameObject(name);
			go.transform.SetParent(_root.transform, false);
			go.transform.localRotation = rot;
			var light = go.AddComponent<Light>();
			light.type = LightType.Directional;
			light.color = color;
			light.intensity = intensity;
			light.cullingMask = 1 << PreviewLayer;
			light.shadows = LightShadows.None;
			light.renderMode = LightRenderMode.ForcePixel;
		}

		/// <summary>
		/// Keeps the current texture if its size matches and it is still created. Otherwise the
		/// camera is detached before the old texture is released and destroyed, and then a new
		/// target is created with 24-bit depth and 2x MSAA.
		/// </summary>
		private void EnsureRenderTexture() {
			if (_camera == null) {
				return;
			}
			if (_rt != null && _rt.width == _targetWidth
				&& _rt.height == _targetHeight && _rt.IsCreated()) {
				if (_camera.targetTexture != _rt) {
					_camera.targetTexture = _rt;
				}
				return;
			}
			if (_camera != null) {
				_camera.targetTexture = null;
			}
			if (_rt != null) {
				if (_rt.IsCreated()) {
					_rt.Release();
				}
				UnityEngine.Object.Destroy(_rt);
				_rt = null;
			}

			_rt = new RenderTexture(_targetWidth, _targetHeight, 24, RenderTextureFormat.ARGB32);
			_rt.name = "CoopNpcPreviewRT";
			_rt.hideFlags = HideFlags.HideAndDontSave;
			_rt.antiAliasing = 2;
			_rt.wrapMode = TextureWrapMode.Clamp;
			_rt.filterMode = FilterMode.Bilinear;
			_rt.Create();
			_camera.targetTexture = _rt;
		}

		/// <summary>
		/// The order matters: bones are cached while still at rest, before any sway, and the
		/// bone-based measurement lifts the feet onto the floor before the first render.
		/// </summary>
		private void AttachFreshModel(GameObject model) {
			// Preview models are display-only: strip colliders, rigidbodies and
			// audio sources before attaching them to the turntable.
			StripNonVisualComponents(model);
			model.transform.SetParent(_turntable, false);
			model.transform.localPosition = Vector3.zero;
			model.transform.localRotation = Quaternion.identity;
			SetLayerRecursive(model.transform, PreviewLayer);
			CacheIdleBones(model.transform);
			_groundOffsetY = 0f;
			_hasRendererBounds = false;
			_boundsDirty = true;
			MeasureBoundsFromPose();
		}

		/// <summary>
		/// Unity's Destroy is deferred to the end of the frame, so these components still exist
		/// briefly after this returns.
		/// </summary>
		private static void StripNonVisualComponents(GameObject root) {
			if (root == null) {
				return;
			}
			var colliders = root.GetComponentsInChildren<Collider>(true);
			for (var i = 0; i < colliders.Length; i++) {
				if (colliders[i] != null) {
					UnityEngine.Object.Destroy(colliders[i]);
				}
			}
			var bodies = root.GetComponentsInChildren<Rigidbody>(true);
			for (var i = 0; i < bodies.Length; i++) {
				if (bodies[i] != null) {
					UnityEngine.Object.Destroy(bodies[i]);
				}
			}
			var sources = root.GetComponentsInChildren<AudioSource>(true);
			for (var i = 0; i < sources.Length; i++) {
				if (sources[i] != null) {
					UnityEngine.Object.Destroy(sources[i]);
				}
			}
		}

		/// <summary>
		/// Looks up exact bone names depth-first; a missing bone stays null and the pose code skips
		/// it. Foot bones are kept only for ground measurement.
		/// </summary>
		private void CacheIdleBones(Transform modelRoot) {
			ClearBoneCache();
			_spine1 = FindChildRecursive(modelRoot, "Spine_01");
			_spine2 = FindChildRecursive(modelRoot, "Spine_02");
			_neck = FindChildRecursive(modelRoot, "Neck");
			_head = FindChildRecursive(modelRoot, "Head");
			_shoulderL = FindChildRecursive(modelRoot, "Shoulder_L");
			_shoulderR = FindChildRecursive(modelRoot, "Shoulder_R");
			_footL = FindChildRecursive(modelRoot, "Foot_L");
			_footR = FindChildRecursive(modelRoot, "Foot_R");
			RegisterRestBone(_spine1);
			RegisterRestBone(_spine2);
			RegisterRestBone(_neck);
			RegisterRestBone(_head);
			RegisterRestBone(_shoulderL);
			RegisterRestBone(_shoulderR);
		}

		private void ClearBoneCache() {
			_restBones.Clear();
			_spine1 = _spine2 = _neck = _head = _shoulderL = _shoulderR = _footL = _footR = null;
		}

		private void RegisterRestBone(Transform bone) {
			if (bone == null) {
				return;
			}
			_restBones.Add(new BoneRestPose {
				Bone = bone,
				LocalRot = bone.localRotation,
			});
		}

		/// <summary>
		/// Skips bones destroyed since they were cached.
		/// </summary>
		private void RestoreRestPose() {
			for (var i = 0; i < _restBones.Count; i++) {
				var pose = _restBones[i];
				if (pose.Bone != null) {
					pose.Bone.localRotation = pose.LocalRot;
				}
			}
		}

		/// <summary>
		/// The offsets are a few degrees at most. They are recomputed from scratch each call
		/// because the rest pose is restored first. Rotating about the model's world axes makes the
		/// sway follow the turntable yaw.
		/// </summary>
		private void ApplyIdlePose(float unscaledTime) {
			RestoreRestPose();
			if (_model == null) {
				return;
			}
			// Rotate each bone around the model's axes in world space.
			var model = _model.transform;
			var breath = Mathf.Sin(unscaledTime * 1.5079645f);
			var weightTr = Mathf.Sin(unscaledTime * 0.65f);
			var look = Mathf.Sin(unscaledTime * 0.43f);
			if (_spine1 != null) {
				_spine1.Rotate(model.right, 1.3f * breath, Space.World);
				_spine1.Rotate(model.up, 1.8f * weightTr, Space.World);
			}
			if (_spine2 != null) {
				_spine2.Rotate(model.right, 1.0f * breath, Space.World);
			}
			if (_neck != null) {
				_neck.Rotate(model.up, -1.0f * weightTr, Space.World);
			}
			if (_head != null) {
				_head.Rotate(model.up, 3.2f * look - 0.8f * weightTr, Space.World);
				_head.Rotate(model.right, 1.1f * Mathf.Sin(unscaledTime * 0.55f), Space.World);
			}
			if (_shoulderL != null) {
				_shoulderL.Rotate(model.forward, 1.1f * breath, Space.World);
			}
			if (_shoulderR != null) {
				_shoulderR.Rotate(model.forward, -1.1f * breath, Space.World);
			}
		}

		/// <summary>
		/// Estimates the ground offset and body measurements from the head and
		/// foot bones so feet rest on turntable Y≈0. Falls back to default
		/// proportions when those bones are missing.
		/// </summary>
		private void MeasureBoundsFromPose() {
			if (_model == null || _root == null) {
				return;
			}
			// Needs the head and at least one foot; with two feet, the lower one sets the ground.
			if (_head != null && (_footL != null || _footR != null)) {
				var groundY = _footL != null && _footR != null
					? Mathf.Min(_footL.position.y, _footR.position.y)
					: (_footL != null ? _footL.position.y : _footR.position.y);
				// Floored at 0.4 so that a collapsed or inverted rig cannot produce zero or
				// negative sizes.
				var localSpan = Mathf.Max(0.4f, _head.position.y - groundY);
				var girthScale = localSpan / 1.42f;
				// Heels sit near bone-origin; add a small pad for shoe soles.
				var soleFrameY = groundY - 0.085f * girthScale;
				var rootY = _root.transform.position.y;
				var neededLocalY = rootY - soleFrameY;
				_groundOffsetY = _model.transform.localPosition.y + neededLocalY;
				_model.transform.localPosition = new Vector3(0f, _groundOffsetY, 0f);
				_modelHeight = Mathf.Clamp(localSpan + 0.36f * girthScale, 0.8f, 3.5f);
				_modelWidth = 0.65f * girthScale;
				_headTopY = _head.position.y - rootY + 0.28f * girthScale;
				_chestY = _head.position.y - rootY - 0.24f * girthScale;
			} else {
				_groundOffsetY = 0f;
				_modelHeight = 1.75f;
				_modelWidth = 0.65f;
				_headTopY = 1.78f;
				_chestY = 1.25f;
			}
			// Left true so that RenderNow goes on to the renderer-based measurement after
			// rendering.
			_boundsDirty = true;
		}

		/// <summary>
		/// Once the model has rendered, renderer bounds give the actual height
		/// and width, including headwear that the bones do not cover.
		/// </summary>
		private void MeasureBoundsFromRenderers() {
			if (_model == null || _root == null) {
				return;
			}
			var renderers = _model.GetComponentsInChildren<Renderer>();
			var any = false;
			var combined = new Bounds();
			for (var i = 0; i < renderers.Length; i++) {
				var r = renderers[i];
				if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) {
					continue;
				}
				var b = r.bounds;
				// Ignore empty and implausibly tall bounds.
				if (b.size.sqrMagnitude < 0.0001f || b.size.y > 10f) {
					continue;
				}
				if (!any) {
					combined = b;
					any = true;
				} else {
					combined.Encapsulate(b);
				}
			}
			if (!any || combined.size.y < 0.45f) {
				return;
			}
			var rootY = _root.transform.position.y;
			// Example: if the lowest renderer is 0.1 below the root, the model is raised by 0.1 so
			// that its lowest point sits at 0.
			var priorGround = rootY - combined.min.y;
			_groundOffsetY = _model.transform.localPosition.y + priorGround;
			_model.transform.localPosition = new Vector3(0f, _groundOffsetY, 0f);
			_modelHeight = Mathf.Clamp(combined.size.y, 0.6f, 3.8f);
			_modelWidth = Mathf.Clamp(Mathf.Max(combined.size.x, combined.size.z), 0.45f, 2.2f);
			// Keep chest/head measured in turntable space (0 at feet).
			_headTopY = _modelHeight;
			if (_head != null) {
				var headLocalY = _head.position.y - rootY;
				// Example: with height 1.8 and the head bone at 1.5, chest = clamp(1.5-0.252,
				// 0.99, 1.62) = 1.248, and headTop stays 1.8 because it exceeds 1.5+0.216.
				_chestY = Mathf.Clamp(headLocalY - _modelHeight * 0.14f,
					_modelHeight * 0.55f, _modelHeight * 0.9f);
				if (_headTopY < headLocalY + _modelHeight * 0.12f) {
					_headTopY = headLocalY + _modelHeight * 0.14f;
				}
			} else {
				// Without a head bone, the chest is placed at a fixed fraction of the height.
				_chestY = _modelHeight * 0.72f;
			}
			_hasRendererBounds = true;
			_boundsDirty = false;
		}

		/// <summary>
		/// Picks the camera distance that fits the vertical span and also the width. Example: FOV
		/// 28 gives halfTan 0.249; at 420x620, halfTanX is 0.169, and a 1.75 m body gives max(4.14,
		/// 2.89) = 4.14.
		/// </summary>
		private void UpdateCameraFraming() {
			if (_camera == null || _root == null) {
				return;
			}
			var fovRad = _camera.fieldOfView * Mathf.Deg2Rad;
			var halfTan = Mathf.Max(0.05f, Mathf.Tan(fovRad * 0.5f));
			var aspect = _rt != null && _rt.height > 0
				? _rt.width / (float)_rt.height
				: _targetWidth / (float)_targetHeight;
			var halfTanX = Mathf.Max(0.05f, halfTan * aspect);

			float focusY;
			float distance;
			if (_framing == FramingMode.HeadAndHat) {
				// Head crop: chest up to the hat crown.
				var spanY = Mathf.Max(0.42f, _headTopY - _chestY);
				// With the defaults, the span is 0.53, which gives 1.34, but the width term gives
				// 2.12 and wins.
				distance = spanY * 1.26f * 0.5f / halfTan;
				distance = Mathf.Max(distance, _modelWidth * 0.55f / halfTanX);
				focusY = (_headTopY + _chestY) * 0.5f + spanY * 0.04f;
			} else {
				// The vertical span is floored at 1 m, so short models are not framed overly
				// close.
				distance = Mathf.Max(1f, _modelHeight * 1.18f) * 0.5f / halfTan;
				distance = Mathf.Max(distance, _modelWidth * 0.75f / halfTanX);
				focusY = _modelHeight * 0.5f;
			}

			var focus = _root.transform.position + new Vector3(0, focusY, 0);
			// The camera sits on the +Z side, barely above the focus, and looks back toward it.
			_camera.transform.position = focus + new Vector3(0f, distance * 0.04f * 0.25f, distance);
			_camera.transform.LookAt(focus, Vector3.up);
		}

		/// <summary>
		/// Recurses over every descendant, whether active or not.
		/// </summary>
		private static void SetLayerRecursive(Transform root, int layer) {
			if (root == null) {
				return;
			}
			root.gameObject.layer = layer;
			for (var i = 0; i < root.childCount; i++) {
				SetLayerRecursive(root.GetChild(i), layer);
			}
		}

		/// <summary>
		/// Checks each child's name before descending into it and returns the first match; the root
		/// itself is never compared.
		/// </summary>
		private static Transform FindChildRecursive(Transform root, string name) {
			if (root == null) {
				return null;
			}
			for (var i = 0; i < root.childCount; i++) {
				var c = root.GetChild(i);
				if (c.name == name) {
					return c;
				}
				var found = FindChildRecursive(c, name);
				if (found != null) {
					return found;
				}
			}
			return null;
		}

		/// <summary>
		/// The C# remainder keeps the sign, so the result lies in -180 to 180: -190 gives 170, and
		/// 540 stays 180.
		/// </summary>
		private static float NormalizeAngle(float deg) {
			deg %= 360f;
			if (deg > 180f) {
				deg -= 360f;
			}
			if (deg < -180f) {
				deg += 360f;
			}
			return deg;
		}
	}

	/// <summary>Owns a material instance and destroys it with the component.</summary>
	internal sealed class NpcOwnedMaterial : MonoBehaviour {
		/// <summary>
		/// The instance this component destroys in OnDestroy.
		/// </summary>
		public Material Material;
		public Material SourceMaterial;

		private void OnDestroy() {
			if (Material != null) {
				UnityEngine.Object.Destroy(Material);
				Material = null;
			}
			SourceMaterial = null;
		}
	}
}

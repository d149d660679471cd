/*
 * Shows a local trapdoor animation while the authoritative open/close reply is pending. Begin
 * records each hatch's start and end pose: an 85 degree turn about its local up axis, or a slide
 * of slideDistance along up. Draw and Restore, hooked to Camera.onPreCull and onPostRender, pose
 * the transform for one camera's render and put the real pose back afterwards. Receive confirms
 * the prediction or starts a short return, and Tick drops finished views or starts a return when
 * no reply arrives within 1.5 seconds. The camera hooks are added with the first view and removed
 * when none remain.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SailwindCoop.Sync
{
    // Displays a trapdoor animation ahead of an asynchronous host/server decision.
    internal sealed class HatchPreview
    {
        /// <summary>
        /// Per-hatch prediction. Saved* holds the real pose captured in each Draw, Return* holds
        /// the predicted pose where a return began, and a ReturnStarted of -1 means no return is
        /// running.
        /// </summary>
        private sealed class View
        {
            public Transform Transform;
            public Transform Parent;
            public Vector3 StartPosition;
            public Vector3 EndPosition;
            public Vector3 SavedPosition;
            public Vector3 ReturnPosition;
            public Quaternion StartRotation;
            public Quaternion EndRotation;
            public Quaternion SavedRotation;
            public Quaternion ReturnRotation;
            public float Started;
            public float ReplyDeadline;
            public float ReturnStarted = -1f;
            public bool Target;
            public bool Confirmed;
            public bool Drawn;
        }

        private const float TravelDegrees = 85f;
        /// <summary>
        /// At 125 degrees per second the 85 degree travel takes 0.68 s; slides use the same
        /// duration.
        /// </summary>
        private const float DegreesPerSecond = 125f;
        private const float ReplySeconds = 1.5f;
        private const float ReturnSeconds = 0.15f;
        /// <summary>
        /// Private field read by reflection; if it is missing, Begin lets the action through
        /// without a preview.
        /// </summary>
        private static readonly FieldInfo InMotion = typeof(GPButtonTrapdoor)
            .GetField("inMotion", BindingFlags.Instance | BindingFlags.NonPublic);
        private readonly Dictionary<GPButtonTrapdoor, View> _views = new Dictionary<GPButtonTrapdoor, View>();
        private readonly List<GPButtonTrapdoor> _done = new List<GPButtonTrapdoor>();
        private Camera _drawingCamera;
        private bool _hooked;

        /// <summary>
        /// For a hatch already previewed, returns whether its reply has confirmed. A hatch already
        /// moving returns true without a view, and otherwise a view is created and true is
        /// returned.
        /// </summary>
        internal bool Begin(GPButtonTrapdoor hatch)
        {
            if (_views.TryGetValue(hatch, out var existing))
                return existing.Confirmed;
            if (InMotion == null || (bool)InMotion.GetValue(hatch))
                return true;
            var transform = hatch.transform;
            // The predicted target is the opposite of the current state; sign is +1 when opening
            // and -1 when closing.
            var target = !hatch.IsOpen();
            var sign = target ? 1f : -1f;
            var view = new View
            {
                Transform = transform,
                Parent = transform.parent,
                Target = target,
                StartPosition = transform.localPosition,
                EndPosition = transform.localPosition,
                StartRotation = transform.localRotation,
                EndRotation = transform.localRotation,
                Started = Time.time,
                ReplyDeadline = Time.unscaledTime + ReplySeconds,
            };
            // A zero slide means a hinged hatch, rotated by -sign times 85 degrees, so opening
            // turns -85 degrees about local up.
            if (hatch.slideDistance == 0f)
            {
                view.EndRotation = transform.localRotation *
                    Quaternion.AngleAxis(-sign * TravelDegrees, Vector3.up);
            }
            else
            {
                // The slide is computed along the world-space up axis, then converted into parent
                // space because the pose is applied as localPosition.
                var vertical = transform.up * (hatch.slideDistance * sign);
                view.EndPosition += transform.parent == null
                    ? vertical
                    : transform.parent.InverseTransformVector(vertical);
            }
            _views.Add(hatch, view);
            if (!_hooked)
            {
                Camera.onPreCull += Draw;
                Camera.onPostRender += Restore;
                _hooked = true;
            }
            return true;
        }

        internal void Receive(GPButtonTrapdoor hatch, bool target)
        {
            if (!_views.TryGetValue(hatch, out var view))
                return;
            // A matching target confirms the view only if no return has started; a mismatch or an
            // ongoing return keeps or starts the return.
            if (view.Target == target && view.ReturnStarted < 0f)
                view.Confirmed = true;
            else
                BeginReturn(view);
        }

        internal void Tick()
        {
            if (_views.Count == 0)
                return;
            // Puts back any pose left by a camera whose post-render never came before views are
            // judged or removed.
            Restore(_drawingCamera);
            _done.Clear();
            foreach (var pair in _views)
            {
                var hatch = pair.Key;
                var view = pair.Value;
                // A view ends when its hatch is destroyed or reparented, when its return has run
                // 0.15 s, or when it is confirmed and the real hatch has reached the target and
                // stopped.
                if (hatch == null || view.Transform.parent != view.Parent ||
                    (view.ReturnStarted >= 0f &&
                        Time.unscaledTime - view.ReturnStarted >= ReturnSeconds) ||
                    (view.Confirmed && hatch.IsOpen() == view.Target && !(bool)InMotion.GetValue(hatch)))
                    _done.Add(hatch);
                else if (!view.Confirmed && Time.unscaledTime >= view.ReplyDeadline)
                    BeginReturn(view);
            }
            foreach (var hatch in _done)
                _views.Remove(hatch);
            UnhookIfEmpty();
        }

        private static void PredictedPose(View view, out Vector3 position, out Quaternion rotation)
        {
            // Fraction of travel done, clamped to 0..1; 0.34 s after Started gives 0.34 * 125 / 85
            // = 0.5.
            var t = Mathf.Clamp01((Time.time - view.Started) * DegreesPerSecond / TravelDegrees);
            position = Vector3.Lerp(view.StartPosition, view.EndPosition, t);
            rotation = Quaternion.Slerp(view.StartRotation, view.EndRotation, t);
        }

        private static void BeginReturn(View view)
        {
            if (view.ReturnStarted >= 0f)
                return;
            // The return eases from wherever the prediction had reached back to the real pose.
            PredictedPose(view, out view.ReturnPosition, out view.ReturnRotation);
            view.ReturnStarted = Time.unscaledTime;
        }

        // Camera event scopes keep every pose mutation adjacent to that camera's render.
        private void Draw(Camera camera)
        {
            // Only one camera is posed at a time; other cameras render the real pose until Restore
            // clears this one.
            if (_drawingCamera != null)
                return;
            _drawingCamera = camera;
            try
            {
                foreach (var view in _views.Values)
                {
                    var transform = view.Transform;
                    if (transform == null || transform.parent != view.Parent)
                        continue;
                    // The real pose is stored each frame before it is overwritten, and Restore
                    // puts it back.
                    view.SavedPosition = transform.localPosition;
                    view.SavedRotation = transform.localRotation;
                    view.Drawn = true;
                    if (view.ReturnStarted < 0f)
                    {
                        PredictedPose(view, out var position, out var rotation);
                        transform.localPosition = position;
                        transform.localRotation = rotation;
                    }
                    else
                    {
                        // SmoothStep clamps, so t goes from 0 at the return's start to 1 after
                        // 0.15 s.
                        var t = Mathf.SmoothStep(0f, 1f,
                            (Time.unscaledTime - view.ReturnStarted) / ReturnSeconds);
                        transform.localPosition = Vector3.Lerp(view.ReturnPosition, view.SavedPosition, t);
                        transform.localRotation = Quaternion.Slerp(view.ReturnRotation, view.SavedRotation, t);
                    }
                }
            }
            catch (System.Exception error)
            {
                // Poses set before the error are put back at once.
                Restore(camera);
                Plugin.Logger?.LogWarning("[HatchPreview] " + error.Message);
            }
        }

        private void Restore(Camera camera)
        {
            // ReferenceEquals tests for a recorded camera; only the camera that drew may restore.
            if (ReferenceEquals(_drawingCamera, null) || camera != _drawingCamera)
                return;
            _drawingCamera = null;
            foreach (var view in _views.Values)
            {
                // Only views posed in the current draw are restored, since the others hold no
                // saved pose.
                if (!view.Drawn)
                    continue;
                view.Drawn = false;
                if (view.Transform == null || view.Transform.parent != view.Parent)
                    continue;
                view.Transform.localPosition = view.SavedPosition;
                view.Transform.localRotation = view.SavedRotation;
            }
        }

        internal void Remove(GPButtonTrapdoor hatch)
        {
            // Restoring first keeps the removed hatch from staying in its preview pose.
            Restore(_drawingCamera);
            _views.Remove(hatch);
            UnhookIfEmpty();
        }

        internal void Clear()
        {
            Restore(_drawingCamera);
            _views.Clear();
            _done.Clear();
            UnhookIfEmpty();
        }

        /// <summary>
        /// Hooks are removed once no views remain, so idle frames cost no camera callbacks.
        /// </summary>
        private void UnhookIfEmpty()
        {
            if (!_hooked || _views.Count != 0)
                return;
            Camera.onPreCull -= Draw;
            Camera.onPostRender -= Restore;
            _hooked = false;
        }
    }
}

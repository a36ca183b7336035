// Stand-in for DOTween's Transform shortcuts (DG.Tweening.ShortcutExtensions): move, scale, rotate, jump, path, shake.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        static readonly System.Random shakeRandom = new System.Random();

        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 s = default;
            return new Tweener(target, duration, () => s = target.position, k => target.position = s + (endValue - s) * k);
        }

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 s = default;
            return new Tweener(target, duration, () => s = target.localPosition, k => target.localPosition = s + (endValue - s) * k);
        }

        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration) =>
            DOTween.Float(target, () => target.localPosition.y, y =>
            {
                Vector3 p = target.localPosition;
                p.y = y;
                target.localPosition = p;
            }, endValue, duration);

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 s = default;
            return new Tweener(target, duration, () => s = target.localScale, k => target.localScale = s + (endValue - s) * k);
        }

        public static Tweener DOScale(this Transform target, float endValue, float duration) =>
            target.DOScale(new Vector3(endValue, endValue, endValue), duration);

        public static Tweener DOScaleX(this Transform target, float endValue, float duration) =>
            DOTween.Float(target, () => target.localScale.x, x =>
            {
                Vector3 v = target.localScale;
                v.x = x;
                target.localScale = v;
            }, endValue, duration);

        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) =>
            Rotate(target, false, endValue, duration, mode);

        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) =>
            Rotate(target, true, endValue, duration, mode);

        // Euler angles are lerped: Fast takes the short way round each axis, FastBeyond360 goes the whole way
        static Tweener Rotate(Transform target, bool local, Vector3 endValue, float duration, RotateMode mode)
        {
            Vector3 s = default, d = default;
            return new Tweener(target, duration, () =>
            {
                s = local ? target.localEulerAngles : target.eulerAngles;
                // Any mode other than Fast takes endValue minus the start as the turn, whereas
                // DOTween's axis-add modes add endValue to the current rotation instead of turning
                // to it.
                d = mode == RotateMode.Fast ? new Vector3(Wrap(endValue.x - s.x), Wrap(endValue.y - s.y), Wrap(endValue.z - s.z))
                    : endValue - s;
            }, k =>
            {
                if (local) target.localEulerAngles = s + d * k;
                else target.eulerAngles = s + d * k;
            });
        }

        static float Wrap(float a)
        {
            a %= 360f;
            return a > 180f ? a - 360f : a < -180f ? a + 360f : a;
        }

        // A straight move with numJumps parabolic hops of jumpPower on y, as a sequence like DOTween's
        public static Sequence DOJump(this Transform target, Vector3 endValue, float jumpPower, int numJumps, float duration, bool snapping = false)
        {
            int jumps = Math.Max(numJumps, 1);
            Vector3 s = default;
            Tweener move = new Tweener(target, duration, () => s = target.position, k =>
            {
                float f = k >= 1f ? 0f : k * jumps - MathF.Floor(k * jumps);
                Vector3 p = s + (endValue - s) * k;
                p.y += 4f * jumpPower * f * (1f - f);
                target.position = Snap(p, snapping);
            }).SetEase(Ease.Linear);
            return DOTween.Sequence().Insert(0f, move).SetEase(Ease.OutQuad);
        }

        /// <summary>
        /// pathMode and resolution are not used here; in DOTween, resolution sets how finely curved
        /// paths are divided and pathMode sets whether the path is treated as 3D or one of the 2D
        /// views for orientation.
        /// </summary>
        public static Tweener DOPath(this Transform target, Vector3[] path, float duration, PathType pathType = PathType.Linear,
            PathMode pathMode = PathMode.Full3D, int resolution = 10) => Path(target, false, path, duration);

        public static Tweener DOLocalPath(this Transform target, Vector3[] path, float duration, PathType pathType = PathType.Linear,
            PathMode pathMode = PathMode.Full3D, int resolution = 10) => Path(target, true, path, duration);

        // Straight segments through the waypoints at constant speed (curved path types are run as linear). Waypoint 0 is the
        // start position (left out when it is the first point); OnWaypointChange gets each index as it is reached.
        static Tweener Path(Transform target, bool local, Vector3[] path, float duration)
        {
            Vector3[] wps = null;
            float[] dist = null;
            int reached = -1;
            Tweener tween = null;
            tween = new Tweener(target, duration, () =>
            {
                Vector3 s = local ? target.localPosition : target.position;
                List<Vector3> list = new List<Vector3>();
                if (path == null || path.Length == 0 || path[0] != s) list.Add(s);
                if (path != null) list.AddRange(path);
                wps = list.ToArray();
                dist = new float[wps.Length];
                for (int i = 1; i < wps.Length; i++) dist[i] = dist[i - 1] + (wps[i] - wps[i - 1]).magnitude;
            }, k =>
            {
                int last = wps.Length - 1;
                float d = dist[last] * k;
                int i = 0;
                while (i < last && dist[i + 1] <= d) i++;
                Vector3 p = wps[last];
                if (i < last)
                {
                    float seg = dist[i + 1] - dist[i];
                    p = seg > 0f ? wps[i] + (wps[i + 1] - wps[i]) * ((d - dist[i]) / seg) : wps[i];
                }
                if (local) target.localPosition = p;
                else target.position = p;
                if (i != reached)
                {
                    int from = i > reached ? reached + 1 : i;
                    reached = i;
                    for (int w = from; w <= i; w++) DOTween.Fire(tween.onWaypointChange, w);
                }
            });
            return tween;
        }

        // Random offsets of the local position around its start, fading out with fadeOut, back at the start at the end
        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10,
            float randomness = 90f, bool snapping = false, bool fadeOut = true)
        {
            Vector3 s = default;
            return new Tweener(target, duration, () => s = target.localPosition, k =>
            {
                float size = k >= 1f ? 0f : strength * (fadeOut ? 1f - k : 1f);
                // vibrato and randomness are not read, so each update takes a fresh random
                // direction, while DOTween uses vibrato for how often the shake changes and
                // randomness for how far each direction may differ.
                Vector3 dir = new Vector3(Rand(), Rand(), Rand()).normalized;
                target.localPosition = Snap(s + dir * size, snapping);
            }).SetEase(Ease.Linear);
        }

        static float Rand() => (float)shakeRandom.NextDouble() * 2f - 1f;

        internal static Vector3 Snap(Vector3 v, bool snapping) =>
            snapping ? new Vector3(MathF.Round(v.x), MathF.Round(v.y), MathF.Round(v.z)) : v;
    }
}

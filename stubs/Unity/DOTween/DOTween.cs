// Stand-in for DOTween's manager (DG.Tweening.DOTween): live tweens advanced from the engine's frame loop, and eases.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening
{
    /// <summary>
    /// This stub defines only these eleven eases, while DOTween itself has many more, such as the
    /// cubic, expo, circ, bounce, InOutBack and InElastic ones.
    /// </summary>
    public enum Ease
    {
        Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InBack, OutBack, OutElastic
    }

    public static class DOTween
    {
        static readonly List<Tween> live = new List<Tween>();
        static bool hooked;

        public static Sequence Sequence() => new Sequence();

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            Float(null, () => getter(), x => setter(x), endValue, duration);

        /// <summary>A tween of one float of a target, from its value when the tween starts to endValue.</summary>
        internal static Tweener Float(UnityEngine.Object target, Func<float> get, Action<float> set, float endValue, float duration)
        {
            float start = 0f;
            return new Tweener(target, duration, () => start = get(), k => set(start + (endValue - start) * k));
        }

        public static int KillAll(bool complete = false)
        {
            Tween[] all = live.ToArray();
            foreach (Tween t in all) t.Kill(complete);
            return all.Length;
        }

        // The live tweens (not nested in a sequence) whose target is the given object
        internal static int Kill(object target, bool complete)
        {
            Tween[] hits = live.FindAll(t => !t.killed && t.parent == null && ReferenceEquals(t.target, target)).ToArray();
            foreach (Tween t in hits) t.Kill(complete);
            return hits.Length;
        }

        internal static void Add(Tween t)
        {
            if (!hooked)
            {
                hooked = true;
                Engine.OnUpdate -= Update;
                Engine.OnUpdate += Update;
                Engine.OnReset -= Clear;
                Engine.OnReset += Clear;
            }
            live.Add(t);
        }

        internal static void Remove(Tween t) => live.Remove(t);

        // Callbacks may create or kill tweens meanwhile: a copy is walked
        static void Update()
        {
            float dt = Time.deltaTime;
            foreach (Tween t in live.ToArray())
            {
                if (t.killed || t.parent != null) continue;
                try
                {
                    t.Advance(dt);
                }
                catch (Exception e)
                {
                    t.Stop();
                    Engine.Exceptions.Add(e);
                    Debug.LogError(e.ToString());
                }
            }
        }

        static void Clear()
        {
            foreach (Tween t in live) t.killed = true;
            live.Clear();
            hooked = false;
        }

        // As DOTween's safe mode: an error in a callback is logged (and kept in Engine.Exceptions), the tweens go on
        internal static void Fire(TweenCallback callback)
        {
            if (callback != null) Engine.Safe(() => callback());
        }

        internal static void Fire(TweenCallback<int> callback, int value) => Fire(callback == null ? null : () => callback(value));

        internal static float Evaluate(Ease ease, float p)
        {
            const float s = 1.70158f;
            switch (ease)
            {
                case Ease.Linear: return p;
                case Ease.InSine: return 1f - MathF.Cos(p * MathF.PI / 2f);
                case Ease.OutSine: return MathF.Sin(p * MathF.PI / 2f);
                case Ease.InOutSine: return -(MathF.Cos(MathF.PI * p) - 1f) / 2f;
                case Ease.InQuad: return p * p;
                case Ease.InOutQuad: return p < 0.5f ? 2f * p * p : -1f + (4f - 2f * p) * p;
                case Ease.InBack: return p * p * ((s + 1f) * p - s);
                case Ease.OutBack:
                    float q = p - 1f;
                    return q * q * ((s + 1f) * q + s) + 1f;
                case Ease.OutElastic:
                    if (p <= 0f || p >= 1f) return p <= 0f ? 0f : 1f;
                    return MathF.Pow(2f, -10f * p) * MathF.Sin((p * 10f - 0.75f) * (2f * MathF.PI / 3f)) + 1f;
                default: return -p * (p - 2f);
            }
        }
    }
}

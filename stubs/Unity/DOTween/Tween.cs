// Stand-in for DOTween's tween types (DG.Tweening): Tween, Tweener and Sequence, advanced by the engine's frame loop.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DG.Tweening
{
    public enum LoopType { Restart, Yoyo, Incremental }
    /// <summary>
    /// Only Fast and FastBeyond360 here; DOTween's RotateMode also has WorldAxisAdd and
    /// LocalAxisAdd.
    /// </summary>
    public enum RotateMode { Fast, FastBeyond360 }
    public enum PathType { Linear, CatmullRom, CubicBezier }
    public enum PathMode { Ignore, Full3D, TopDown2D, Sidescroller2D }

    public delegate void TweenCallback();
    public delegate void TweenCallback<in T>(T value);

    public abstract class Tween
    {
        internal float delay, duration, elapsed, waited;
        internal int loops = 1;
        internal LoopType loopType;
        internal Ease ease = Ease.OutQuad;
        internal TweenCallback onComplete;
        internal TweenCallback<int> onWaypointChange;
        internal Sequence parent;
        internal UnityEngine.Object target;
        internal bool hasTarget, started, completed, killed;

        public bool IsActive() => !killed;

        /// <summary>
        /// IsPlaying here depends only on completed and killed; DOTween's also returns false while
        /// the tween is paused.
        /// </summary>
        public bool IsPlaying() => !killed && !completed;

        // complete = true jumps to the end first (OnComplete fires); a tween nested in a sequence is left to it
        public void Kill(bool complete = false)
        {
            if (killed || parent != null) return;
            if (complete && loops >= 0) Goto(FullDuration);
            Stop();
        }

        internal float FullDuration => loops < 0 ? float.PositiveInfinity : duration * loops;

        internal bool TargetGone => hasTarget && target == null;

        internal virtual void Stop()
        {
            killed = true;
            DOTween.Remove(this);
        }

        internal void Advance(float dt)
        {
            if (waited < delay)
            {
                waited += dt;
                if (waited < delay) return;
                dt = waited - delay;
            }
            Goto(elapsed + dt);
        }

        // Places the tween at time t (after its delay, across loops)
        internal void Goto(float t)
        {
            if (killed) return;
            if (TargetGone)
            {
                if (parent == null) Stop();
                return;
            }
            if (!started)
            {
                started = true;
                Startup();
            }
            bool done = duration <= 0f || t >= FullDuration;
            int loop = done ? Math.Max(loops, 1) - 1 : (int)(t / duration);
            float local = done ? duration : t - loop * duration;
            elapsed = t;
            Render(loop, local);
            if (done && !completed && !killed)
            {
                completed = true;
                DOTween.Fire(onComplete);
                if (parent == null) Stop();
            }
        }

        // Back to the start values (a looping sequence restarts its children)
        internal virtual void Rewind()
        {
            if (started && !TargetGone) Render(0, 0f);
            completed = false;
            elapsed = 0f;
        }

        internal abstract void Startup();

        internal abstract void Render(int loop, float local);

        internal float Progress(int loop, float local)
        {
            float p = duration > 0f ? local / duration : 1f;
            if (loopType == LoopType.Yoyo && loop % 2 == 1) p = 1f - p;
            return DOTween.Evaluate(ease, p);
        }
    }

    public class Tweener : Tween
    {
        readonly Action startup;
        readonly Action<float> apply;

        // startup captures the start value; apply(k) sets start + (end - start) * k
        internal Tweener(UnityEngine.Object target, float duration, Action startup, Action<float> apply)
        {
            this.target = target;
            hasTarget = target is not null;
            this.duration = duration;
            this.startup = startup;
            this.apply = apply;
            DOTween.Add(this);
        }

        internal override void Startup() => startup?.Invoke();

        internal override void Render(int loop, float local)
        {
            float k = Progress(loop, local);
            if (loopType == LoopType.Incremental) k += loop;
            apply(k);
        }
    }

    public sealed class Sequence : Tween
    {
        sealed class Item
        {
            public float at;
            public Tween tween;
            public TweenCallback callback;
            public bool fired;
        }

        readonly List<Item> items = new List<Item>();
        bool sorted;
        float pos;
        int curLoop = -1;

        internal Sequence()
        {
            ease = Ease.Linear;
            DOTween.Add(this);
        }

        public Sequence Append(Tween t) => Insert(duration, t);

        public Sequence Insert(float atPosition, Tween t)
        {
            if (t is null || t.killed || t.parent != null || t == this) return this;
            DOTween.Remove(t);
            t.parent = this;
            if (t.loops < 0) t.loops = 1;
            float at = atPosition + t.delay;
            Add(new Item { at = at, tween = t }, at + t.FullDuration);
            return this;
        }

        public Sequence InsertCallback(float atPosition, TweenCallback callback)
        {
            if (callback != null) Add(new Item { at = atPosition, callback = callback }, atPosition);
            return this;
        }

        public Sequence AppendInterval(float interval)
        {
            duration += interval;
            return this;
        }

        void Add(Item item, float end)
        {
            items.Add(item);
            sorted = false;
            duration = Math.Max(duration, end);
        }

        internal override void Startup()
        {
        }

        internal override void Render(int loop, float local)
        {
            if (curLoop >= 0 && loop != curLoop && loopType != LoopType.Yoyo)
            {
                MoveTo(duration);
                if (killed) return;
                RewindItems();
            }
            curLoop = loop;
            MoveTo(duration * Progress(loop, local));
        }

        internal override void Rewind()
        {
            RewindItems();
            curLoop = -1;
            completed = false;
            elapsed = 0f;
        }

        void RewindItems()
        {
            for (int i = items.Count - 1; i >= 0; i--)
            {
                items[i].fired = false;
                items[i].tween?.Rewind();
            }
            pos = 0f;
        }

        internal override void Stop()
        {
            base.Stop();
            foreach (Item it in items) it.tween?.Stop();
        }

        // Children start (capture their start values) when the sequence first reaches them
        void MoveTo(float to)
        {
            if (!sorted)
            {
                List<Item> byTime = items.OrderBy(i => i.at).ToList();
                items.Clear();
                items.AddRange(byTime);
                sorted = true;
            }
            bool back = to < pos;
            pos = to;
            for (int i = 0; i < items.Count && !killed; i++)
            {
                Item it = items[i];
                if (it.callback != null)
                {
                    if (!back && !it.fired && to >= it.at)
                    {
                        it.fired = true;
                        DOTween.Fire(it.callback);
                    }
                }
                else if (to >= it.at)
                {
                    if (back || !it.tween.completed) it.tween.Goto(to - it.at);
                }
                else if (back && it.tween.started)
                {
                    it.tween.Rewind();
                }
            }
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.ease = ease == Ease.Unset ? Ease.OutQuad : ease;
            return t;
        }

        // -1 loops forever (inside a sequence: once)
        public static T SetLoops<T>(this T t, int loops, LoopType loopType = LoopType.Restart) where T : Tween
        {
            t.loops = loops == 0 ? 1 : loops < 0 ? (t.parent != null ? 1 : -1) : loops;
            t.loopType = loopType;
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            t.delay = delay;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }

        public static T OnWaypointChange<T>(this T t, TweenCallback<int> action) where T : Tween
        {
            t.onWaypointChange = action;
            return t;
        }
    }
}

// Stand-in for DOTween's UI and audio modules (DOTweenModuleUI, DOTweenModuleAudio): fades, colours, anchors, slider values.
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class DOTweenModuleUI
    {
        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
        {
            float s = 0f;
            return new Tweener(target, duration, () => s = target.alpha, k => target.alpha = s + (endValue - s) * k);
        }

        public static Tweener DOFade(this Image target, float endValue, float duration)
        {
            float s = 0f;
            return new Tweener(target, duration, () => s = target.color.a, k =>
            {
                Color c = target.color;
                c.a = s + (endValue - s) * k;
                target.color = c;
            });
        }

        public static Tweener DOColor(this Image target, Color endValue, float duration)
        {
            Color s = default;
            return new Tweener(target, duration, () => s = target.color, k => target.color = Color.LerpUnclamped(s, endValue, k));
        }

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            Vector2 s = default;
            return new Tweener(target, duration, () => s = target.anchoredPosition,
                k => target.anchoredPosition = ShortcutExtensions.Snap(s + (endValue - s) * k, snapping));
        }

        public static Tweener DOAnchorPosX(this RectTransform target, float endValue, float duration)
        {
            float s = 0f;
            return new Tweener(target, duration, () => s = target.anchoredPosition.x, k =>
            {
                Vector2 p = target.anchoredPosition;
                p.x = s + (endValue - s) * k;
                target.anchoredPosition = p;
            });
        }

        public static Tweener DOValue(this Slider target, float endValue, float duration)
        {
            float s = 0f;
            return new Tweener(target, duration, () => s = target.value, k => target.value = s + (endValue - s) * k);
        }
    }

    public static class DOTweenModuleAudio
    {
        public static Tweener DOFade(this AudioSource target, float endValue, float duration)
        {
            float end = Mathf.Clamp01(endValue);
            float s = 0f;
            return new Tweener(target, duration, () => s = target.volume, k => target.volume = s + (end - s) * k);
        }
    }
}

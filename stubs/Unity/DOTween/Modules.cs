// Stand-in for DOTween's UI and audio modules (DOTweenModuleUI, DOTweenModuleAudio): fades, colours, anchors, slider values.
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class DOTweenModuleUI
    {
        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration) =>
            DOTween.Float(target, () => target.alpha, x => target.alpha = x, endValue, duration);

        public static Tweener DOFade(this Image target, float endValue, float duration) =>
            DOTween.Float(target, () => target.color.a, x =>
            {
                Color c = target.color;
                c.a = x;
                target.color = c;
            }, endValue, duration);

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

        /// <summary>
        /// Unlike DOTween, this overload and the Slider DOValue take no snapping argument.
        /// </summary>
        public static Tweener DOAnchorPosX(this RectTransform target, float endValue, float duration) =>
            DOTween.Float(target, () => target.anchoredPosition.x, x => target.anchoredPosition = new Vector2(x, target.anchoredPosition.y), endValue, duration);

        public static Tweener DOValue(this Slider target, float endValue, float duration) =>
            DOTween.Float(target, () => target.value, x => target.value = x, endValue, duration);
    }

    public static class DOTweenModuleAudio
    {
        public static Tweener DOFade(this AudioSource target, float endValue, float duration) =>
            DOTween.Float(target, () => target.volume, x => target.volume = x, Mathf.Clamp01(endValue), duration);
    }
}

/*
 * Slides a gradient panel that is wider than the canvas horizontally across it, either to cover
 * the screen or to uncover it, from the left or from the right. Set_Fade sizes the gradient images
 * on first use, then anchors and pivots the panel on the starting edge. It places the panel at a
 * start offset and tweens it over one second, then runs the callback after a 0.1 second pause.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

using DG.Tweening;

namespace Allavex.CodingBlock
{
    public class GP_Fader_Gradient_LR : MonoBehaviour
    {

        [SerializeField] private RectTransform rt_Canvas;
        [SerializeField] private RectTransform rt_Fader;
        [SerializeField] private Image[] img_Gradients;

        private Sequence seq_Fade;

        private bool isInit = false;
        private void Func_Start()
        {
            for (int i = 0; i < img_Gradients.Length; i++)
                img_Gradients[i].rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt_Canvas.rect.width);

        }

        public void Set_Fade(bool isOn, UnityAction act, bool isFLTR = true)
        {

            if (!isInit)
            {
                Func_Start();
                isInit = true;
            }


            rt_Fader.gameObject.gameObject.SetActive(true);

            // A fade still running is stopped where it is; the new start position set below
            // overrides wherever it left the panel.
            if (seq_Fade != null)
                seq_Fade.Kill(false);

            if (isFLTR)
            {
                rt_Fader.pivot = new Vector2(1, 0.5f);

                rt_Fader.anchorMin = new Vector2(0, 0);
                rt_Fader.anchorMax = new Vector2(0, 1);
            }
            else
            {
                rt_Fader.pivot = new Vector2(0, 0.5f);

                rt_Fader.anchorMin = new Vector2(1, 0);
                rt_Fader.anchorMax = new Vector2(1, 1);
            }

            float _startValue = 0;
            // Travel needed for the panel to cross fully; e.g. a panel 3000 wide on a 1000 wide
            // canvas gives 2000, so covering left to right moves from 0 (panel just off the left
            // edge) to 2000. Uncovering moves from 2000 to 4000, past the right edge, and
            // right-to-left uses the negated values.
            float _endValue = rt_Fader.rect.width - rt_Canvas.rect.width;

            if (!isOn)
            {
                _startValue = rt_Fader.rect.width - rt_Canvas.rect.width;

                if (!isFLTR)
                    _startValue *= -1;
            }
            else
            {
                if (!isFLTR)
                    _endValue *= -1;
            }

            rt_Fader.anchoredPosition = new Vector2(_startValue, 0);



            seq_Fade = DOTween.Sequence();

            if (isOn)
            {
                seq_Fade.Insert(0, rt_Fader.DOAnchorPos(new Vector2(_endValue, 0), 1, false));
            }
            else
            {
                seq_Fade.Insert(0, rt_Fader.DOAnchorPos(new Vector2(rt_Fader.anchoredPosition.x * 2, 0), 1, false));

                // Appended to the caller's action, so the panel is hidden only after that action
                // has run.
                act += () => { rt_Fader.gameObject.SetActive(false); };
            }

            seq_Fade.AppendInterval(0.1f);
            seq_Fade.OnComplete(() =>
            {
                act?.Invoke();
            });
        }


    }
}

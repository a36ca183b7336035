/*
 * Moves a horizontal scroll list one cell at a time with the next/previous buttons, tweening the
 * scrollbar to the position of the chosen index.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Allavex
{
    public class GP_Menu_Scroll : MonoBehaviour
    {
        [SerializeField]
        ScrollRect scrollRect;
        [SerializeField]
        HorizontalOrVerticalLayoutGroup layoutGroup;
        [SerializeField]
        float size_Cell_X;

        [SerializeField]
        Button btn_NextContent, btn_PrevContent;

        int idx_NowItem;
        float itemInterval;

        Tweener twr_Scrolling;

        void Start()
        {
            // Pads both ends by half of the spare width so that the first and last cells can be
            // centred in the view.
            int pad = Mathf.RoundToInt((GetComponent<RectTransform>().rect.width - size_Cell_X) * 0.5f);
            layoutGroup.padding = new RectOffset(pad, pad, 102, 0);

            // Spacing between item positions on the 0–1 scrollbar; for example, five children give
            // 1/4, which maps to positions 0, 0.25, 0.5, 0.75 and 1.
            itemInterval = 1f / (layoutGroup.transform.childCount - 1);

            btn_NextContent.onClick.AddListener(() => { Func_ScrollMove(true); });
            btn_PrevContent.onClick.AddListener(() => { Func_ScrollMove(false); });
        }

        void Func_ScrollMove(bool _isNext)
        {
            bool move = false;
            if (_isNext == true)
            {
                if (idx_NowItem < layoutGroup.transform.childCount - 1)
                {
                    idx_NowItem++;
                    move = true;
                }
            }
            else
            {
                if (idx_NowItem > 0)
                {
                    idx_NowItem--;
                    move = true;
                }
            }

            if (move == true)
            {
                // Kills any tween still running so that a fast double click does not leave two
                // tweens driving the scrollbar.
                if (twr_Scrolling != null)
                    twr_Scrolling.Kill();
                twr_Scrolling = DOTween.To(() => 
                {
                    return scrollRect.horizontalScrollbar.value;
                }, 
                (x) => 
                {
                    scrollRect.horizontalScrollbar.value = x;
                }, itemInterval * idx_NowItem, 0.3f);
            }
        }
    }
}

/*
 * Plays a 0.3-second scale-and-move animation that enlarges this block group while shrinking its
 * companion blocks, or reverses it. A decoration child is detached for the whole animation and
 * reattached when it completes. Each call replaces any running sequence.
 */
using UnityEngine;
using DG.Tweening;

namespace Allavex.CodingBlock
{
    public class GP_BlockGroup : MonoBehaviour
    {
        [SerializeField] private Transform[] trs_OtherBlocks;
        [SerializeField] private Transform trs_DecoGroup;
        private Sequence seq;

        public void Set_Scale(bool isSizeUp)
        {
            // The decoration group is unparented so the block scale tween does not scale it too.
            // It is reparented only in OnComplete.
            if(trs_DecoGroup != null) trs_DecoGroup.SetParent(null);

            // Killing the old sequence drops its OnComplete. Blocks it would have hidden stay
            // active until a later size-up finishes.
            if(seq != null) seq.Kill();
            seq = DOTween.Sequence();
            if(isSizeUp)
            {
                for(int i = 0; i < trs_OtherBlocks.Length; i++)
                {
                    seq.Insert(0, trs_OtherBlocks[i].DOScale(Vector3.zero, 0.3f).SetEase(Ease.InBack));
                }

                seq.Insert(0, transform.DOScale(new Vector3(3.2f, 3f, 3.25f), 0.3f));
                // Positions pair up by exact float match. A group at y -1 grows to -3 and returns
                // to -1. Any other y grows to -3.6, and from -3.6 it shrinks back to -1.2.
                if(transform.localPosition.y == -1f) seq.Insert(0, transform.DOLocalMoveY(-3f, 0.3f));
                else seq.Insert(0, transform.DOLocalMoveY(-3.6f, 0.3f));
            }
            else
            {
                for(int i = 0; i < trs_OtherBlocks.Length; i++)
                {
                    // Reactivated first because the size-up completion deactivated them, and
                    // tweens on inactive objects would not be seen.
                    trs_OtherBlocks[i].gameObject.SetActive(true);
                    seq.Insert(0, trs_OtherBlocks[i].DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack));
                }

                seq.Insert(0, transform.DOScale(Vector3.one, 0.3f));
                if(transform.localPosition.y == -3.6f) seq.Insert(0, transform.DOLocalMoveY(-1.2f, 0.3f));
                else seq.Insert(0, transform.DOLocalMoveY(-1f, 0.3f));
            }

            // Runs only if the sequence finishes rather than being killed.
            seq.OnComplete(() => {
                if(isSizeUp)
                {
                    for(int i = 0; i < trs_OtherBlocks.Length; i++)
                    {
                        trs_OtherBlocks[i].gameObject.SetActive(false);
                    }
                }

                if(trs_DecoGroup != null) trs_DecoGroup.SetParent(transform);
            });
        }
    }
}

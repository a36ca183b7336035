/*
 * When triggered, the trap marks itself worked and moves to the "Ground" layer. It plays a sound
 * and then swaps visuals over 0.3 seconds: the off targets shrink to zero while the on targets
 * grow from zero to 0.2. The off targets are deactivated once the swap finishes.
 */
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;
using UnityEngine.Experimental.Rendering;

namespace Allavex.CodingBlock
{
    public class GP_Trap_WhiteFlower : GP_Trap
    {
        [SerializeField] private GameObject[] obj_OnTarget;
        [SerializeField] private GameObject[] obj_OffTarget;

        public override void Func_TrapWork(UnityAction act = null)
        {
            isTrapWork = true;

            gameObject.layer = LayerMask.NameToLayer("Ground");

            GP_Manager_Sound.Inn.Set_Sound("12_Rose_color_changing", Type_Sound.Effects, false);
            
            Sequence seq = DOTween.Sequence();
            for(int i = 0; i < obj_OffTarget.Length; i++)
            {
                seq.Insert(0, obj_OffTarget[i].transform.DOScale(Vector3.zero, 0.3f));
            }

            // The callback at time 0 zeroes and activates the on targets as the sequence starts,
            // so they appear from nothing.
            seq.InsertCallback(0, () => {
                for(int i = 0; i < obj_OnTarget.Length; i++)
                {
                    obj_OnTarget[i].transform.localScale = Vector3.zero;
                    obj_OnTarget[i].SetActive(true);
                }
            });

            for(int i = 0; i < obj_OnTarget.Length; i++)
            {
                seq.Insert(0, obj_OnTarget[i].transform.DOScale(new Vector3(0.2f, 0.2f, 0.2f), 0.3f));
            }

            // Deactivation waits for the shrink to finish so the scale-down stays visible.
            seq.OnComplete(() => {
                for(int i = 0; i < obj_OffTarget.Length; i++)
                {
                    obj_OffTarget[i].SetActive(false);
                }
            });

            // The callback runs immediately after the sequence is built, not after the animation
            // ends.
            if(act != null) act.Invoke();
        }
    }
}

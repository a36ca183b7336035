/*
 * Gives an animated character occasional variety: when Func_RandomIdle is called, it may fire one
 * of several alternate animator triggers, and Set_Idle forces the idle trigger.
 */
using UnityEngine;
namespace Allavex.CodingBlock
{
    public class GP_Anim_RandomIdle : MonoBehaviour
    {
        [Range(0, 100)]
        [SerializeField] private int probability = 30;
        [SerializeField] private int idx_OtherMotion = 0;
        [SerializeField] private bool isPlayer = false;

        private Animator anim_My = null;

        private void Start()
        {
            anim_My = GetComponent<Animator>();
        }

        /// <summary>
        /// Front 애니메이션 끝날때마다 확률로 랜덤 모션 실행.
        /// </summary>
        public void Func_RandomIdle()
        {
            if (GP_ProgramManager.Instance.IsWaitSignal && isPlayer) return;

            // Random.Range(0, 100) yields 0 to 99, so probability 30 passes on 30 of 100 values; 0
            // never fires and 100 always does.
            if (Random.Range(0, 100) < probability)
            {
                // The integer upper bound is exclusive, hence the +1: with idx_OtherMotion 2 the
                // trigger is Other0, Other1 or Other2.
                int num = Random.Range(0, idx_OtherMotion + 1);
                anim_My.SetTrigger($"Other{num}");
            }
        }

        public void Set_Idle()
        {
            anim_My.SetTrigger($"Idle");
        }
    }
}

/*
 * Makes a group of fish transforms trail their paired target transforms. Start detaches each fish
 * from its parent, registers one follow action on the scene's GP_StepController fixed-update hook,
 * and fires the animator trigger. After that, each physics step moves every fish toward the target
 * with the same index.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Allavex.CodingBlock
{
    public class GP_GroupFish_01 : MonoBehaviour
    {
        #region 인스펙터 도구
        [SerializeField]
        private float speed_Move = 5f, speed_Rot = 3f;
        [SerializeField]
        private Transform[] trs_Fishes, trs_MoveTargets;
        [SerializeField]
        private Animator anim;
        [SerializeField]
        private string name_Trigger;
        #endregion

        private UnityAction act_Fish;

        private void Start()
        {
            act_Fish = () =>
            {
                Func_FishFollow();
            };

            for (int i = 0; i < trs_Fishes.Length; i++)
            {
                trs_Fishes[i].SetParent(null);
            }

            GP_StepController.Inn.Set_FixedUpdateEvent(act_Fish);

            anim.SetTrigger(name_Trigger);

        }

        private void Func_FishFollow()
        {
            for (int i = 0; i < trs_Fishes.Length; i++)
            {
                // The lerp factor is fixedDeltaTime times speed, so with a 0.02 step and speed 5
                // each fish closes 10% of its remaining gap per step. Targets are matched by
                // index, so trs_MoveTargets needs at least as many entries as trs_Fishes.
                trs_Fishes[i].position = Vector3.Lerp(trs_Fishes[i].position, trs_MoveTargets[i].position, Time.fixedDeltaTime * speed_Move);
                trs_Fishes[i].rotation = Quaternion.Lerp(trs_Fishes[i].rotation, trs_MoveTargets[i].rotation, Time.fixedDeltaTime * speed_Rot);
            }
        }
    }
}

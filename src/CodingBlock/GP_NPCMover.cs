/*
 * Plays scripted NPC moves. Each Set_Move call takes the next entry of pos_MovePoint, whose
 * children form a path, and tweens trs_MoveTarget through consecutive child positions in one
 * DOTween sequence. Each segment's time is its distance times time_MOB. Set_PosWarp takes the next
 * entry instead by jumping to its last child. Both share idx_Pos, so each path is used once, in
 * order.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

namespace Allavex.CodingBlock
{
    public class GP_NPCMover : MonoBehaviour
    {
        [SerializeField] private Transform trs_MoveTarget;
        /// <summary>
        /// Seconds per world unit of path length: 3 units at 1 takes 3 s.
        /// </summary>
        [SerializeField] private float time_MOB = 1f;
        [SerializeField] private Animator anim;
        [SerializeField] private bool isHaveIdle =true;
        [SerializeField] private GP_BlockSinker sinker;
        [SerializeField] private Transform trs_StartBlock;

        [SerializeField] Transform[] pos_MovePoint;

        [SerializeField] bool isLinear;

        [SerializeField] GameObject obj_Effect;
        private Sequence seq_Move;
        /// <summary>
        /// Index of the next unused path in pos_MovePoint.
        /// </summary>
        int idx_Pos;

        private void Start()
        {
            // Moves the animator's transform when no explicit target is set.
            if(trs_MoveTarget == null)
                trs_MoveTarget = anim.transform;
            if (trs_StartBlock != null)
                sinker.Set_DownBlock(trs_StartBlock);

        }
        public void Set_MoveTime(float time)
        {
            time_MOB = time;
        }
        public void Set_Move(UnityAction act)
        {
            // Once every path is used, the call returns without running the callback.
            if (idx_Pos >= pos_MovePoint.Length)
            {
                return;
            }
            int i = idx_Pos;
            idx_Pos++;
            // Killing the running sequence drops its pending callbacks, including OnComplete.
            if (seq_Move != null) seq_Move.Kill();

            float duration = 0;
            if (obj_Effect != null) obj_Effect.SetActive(true);
            anim.SetTrigger("Walk");

            seq_Move = DOTween.Sequence();
            // A path with N children yields N-1 segments laid end to end in time.
            for (int j = 0; j < pos_MovePoint[i].childCount - 1; j++)
            {
                // A per-iteration copy, so each callback reads its own child index.
                int temp = j;
                Vector3 pointStart = pos_MovePoint[i].GetChild(temp).position;
                Vector3 pointEnd = pos_MovePoint[i].GetChild(temp + 1).position;
                float distance = Vector3.Distance(pointStart, pointEnd);
                float insertTime = duration;
                float moveTime = distance * time_MOB;

                Tween t1 = trs_MoveTarget.DOMove(pointEnd, moveTime);
                if (isLinear)
                    t1.SetEase(Ease.Linear);
                seq_Move.Insert(insertTime, t1);
                seq_Move.InsertCallback(insertTime, () =>
                {
                    // At each segment's start the mover takes that segment's end point's rotation.
                    trs_MoveTarget.eulerAngles = pos_MovePoint[i].GetChild(temp + 1).eulerAngles;
                });
                duration += moveTime;
            }
            seq_Move.OnComplete(() =>
            {
                if (isHaveIdle) anim.SetTrigger("Idle");
                if (obj_Effect != null) obj_Effect.SetActive(false);
                act?.Invoke();
            });
        }
        /// <summary>
        /// Advances to the next path and places the mover at its final point and rotation without
        /// animating.
        /// </summary>
        public void Set_PosWarp()
        {
            if (trs_MoveTarget == null)
                trs_MoveTarget = anim.transform;
            if (idx_Pos >= pos_MovePoint.Length)
            {
                return;
            }
            int i = idx_Pos;
            idx_Pos++;
            if (seq_Move != null) seq_Move.Kill();
            Transform lastChild = pos_MovePoint[i].GetChild(pos_MovePoint[i].childCount - 1);
            trs_MoveTarget.position = lastChild.position;
            trs_MoveTarget.eulerAngles = lastChild.eulerAngles;
        }
    }
}

/*
 * Lowers and raises another object as trigger contacts begin and end with a collider whose name
 * contains Ground, FloorCheck or Obstacle. The collider's parent, not this object, moves on local
 * Y over 0.3 seconds: to blockLevel on enter and back to primY on exit. Both targets are scaled by
 * targetScaler's current size ratio.
 */
using DG.Tweening;
using Allavex.CodingBlock;
using UnityEngine;

namespace Allavex.CodingBlock
{
    public class GP_BlockSinker : MonoBehaviour
    {
        [SerializeField] private float blockLevel = -1.2f;
        [SerializeField] private Transform targetScaler;

        [SerializeField] private float primScale = 1;
        [SerializeField] private float primY = -1;

        private void OnTriggerEnter(Collider other)
        {
            if (other.name.Contains("Ground") || other.name.Contains("FloorCheck")
            || other.name.Contains("Obstacle"))
            {
                Set_DownBlock(other.transform);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (other.name.Contains("Ground") || other.name.Contains("FloorCheck")
            || other.name.Contains("Obstacle"))
            {
                Set_UpBlock(other.transform);
            }
        }

        public void Set_DownBlock(Transform target)
        {
            // Ratio of targetScaler's current x scale to primScale, which must be non-zero because
            // it divides here; e.g. x scale 2 with primScale 1 gives 2, so the sink target becomes
            // -1.2 * 2 = -2.4.
            float nowScale = (targetScaler.localScale.x / primScale);
            float targetY = blockLevel * nowScale;
            target.parent.DOLocalMoveY(targetY, 0.3f);
        }


        public void Set_UpBlock(Transform target)
        {
            float nowScale = (targetScaler.localScale.x / primScale);
            // Uses the same ratio as Set_DownBlock, so the raised height stays proportional to the
            // sunk one; e.g. ratio 2 gives -1 * 2 = -2.
            float targetY = primY * nowScale;
            target.parent.DOLocalMoveY(targetY, 0.3f);
        }

        public float Get_SinkLevel()
        {
            return blockLevel;

        }

    }
}

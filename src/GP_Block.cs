using UnityEngine;

namespace Allavex
{
    /// <summary>
    /// Node of a chain of blocks that holds plain references to its previous and next neighbours.
    /// </summary>
    public class GP_Block : MonoBehaviour
    {
        [SerializeField] Type_Block type_Block;     // 현재 블록 타입
        [SerializeField] Transform pos_PrevBlock;   // 전 블록과 연결될 지점
        [SerializeField] Transform pos_NextBlock;   // 다음 블록과 연결될 지점

        GP_Block block_Prev;                        // 이전 블록
        GP_Block block_Next;                        // 다음 블록

        /// <summary>
        /// Empty hook for subclasses.
        /// </summary>
        protected virtual void Func_Button()
        {

        }

        // 블록 타입 반환
        public Type_Block Get_BlockType()
        {
            return type_Block;
        }

        // 블록 내 이전 블록과의 연결 지점 반환
        public Transform Get_PrevBlockPos()
        {
            return pos_PrevBlock;
        }
        
        // 블록 내 다음 블록과의 연결 지점 반환
        public Transform Get_NextBlockPos()
        {
            return pos_NextBlock;
        }

        // 다음 블록 반환
        public GP_Block Get_NextBlock()
        {
            return block_Next;
        }
        
        // 이전 블록 반환
        public GP_Block Get_PrevBlock()
        {
            return block_Prev;
        }

        // 현재 블록 다음에 이을 블록 설정
        public void Set_NextBlock(GP_Block _target)
        {
            block_Next = _target;
        }
        
        // 현재 블록 이전에 이을 블록 설정
        public void Set_PrevBlock(GP_Block _target)
        {
            block_Prev = _target;
        }
    }
}

/*
 * Base trap holding a worked flag; the virtual trigger does nothing here.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Allavex.CodingBlock
{
    public class GP_Trap : MonoBehaviour
    {
        protected bool isTrapWork;

        public virtual void Func_TrapWork(UnityAction act = null)
        {
        }

        public bool Get_IsWorked()
        {
            return isTrapWork;
        }
    }
}

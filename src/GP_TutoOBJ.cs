/*
 * Base class for tutorial steps: subclasses override Func_TutoWork to play a state and
 * Func_ResetState to undo it, and they share seq_Tuto so Func_OffOBJ can kill it.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

namespace Allavex
{
    public class GP_TutoOBJ : MonoBehaviour
    {
        protected Sequence seq_Tuto;

        public virtual void Func_TutoWork(int _state)
        {
            
        }

        public virtual void Func_ResetState()
        {

        }

        /// <summary>
        /// Kills the sequence before resetting, so a pending callback cannot undo the reset, and
        /// then hides the object.
        /// </summary>
        public virtual void Func_OffOBJ()
        {
            if (seq_Tuto != null)
                seq_Tuto.Kill();

            Func_ResetState();
            gameObject.SetActive(false);
        }
    }
}

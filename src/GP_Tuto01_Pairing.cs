/*
 * Groups tutorial objects into one step: it shows itself and puts every linked object into state 1
 * whatever state it is given, and it passes reset and shut-off calls on to them before handling
 * itself.
 */
using UnityEngine;

namespace Allavex
{
    public class GP_Tuto01_Pairing : GP_TutoOBJ
    {
        [SerializeField]
        GP_TutoOBJ[] linkedOBJ;

        public override void Func_TutoWork(int _state)
        {
            gameObject.SetActive(true);

            for (int i = 0; i < linkedOBJ.Length; i++)
            {
                linkedOBJ[i].Func_TutoWork(1);
            }
        }

        public override void Func_ResetState()
        {
            for (int i = 0; i < linkedOBJ.Length; i++)
            {
                linkedOBJ[i].Func_ResetState();
            }
            
            base.Func_ResetState();
        }

        public override void Func_OffOBJ()
        {
            for (int i = 0; i < linkedOBJ.Length; i++)
            {
                linkedOBJ[i].Func_OffOBJ();
            }

            base.Func_OffOBJ();
        }
    }
}

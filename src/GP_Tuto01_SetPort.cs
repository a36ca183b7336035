/*
 * Tutorial step that only shows itself; reset and hiding come from the base class.
 */
using UnityEngine;

namespace Allavex
{
    public class GP_Tuto01_SetPort : GP_TutoOBJ
    {
        public override void Func_TutoWork(int _state)
        {
            gameObject.SetActive(true);
        }
    }
}

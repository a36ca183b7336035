/*
 * Runs a chain of callbacks every frame; code adds callbacks with Set_Update and removes them with
 * Func_RemoveUpdate, passing the same delegate instance.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Allavex
{
    public class GP_Manager_Scene : MonoBehaviour
    {
        UnityAction act_Update;

        void Start()
        {
            
        }

        void Update()
        {
            if (act_Update != null)
                act_Update();
        }

        public void Set_Update(UnityAction _act)
        {
            act_Update += _act;
        }

        public void Func_RemoveUpdate(UnityAction _act)
        {
            act_Update -= _act;
        }
    }
}

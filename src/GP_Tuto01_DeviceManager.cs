/*
 * Tutorial step that shows its first popup in state 0 and has a button that opens the Windows
 * Device Manager console.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Allavex
{
    public class GP_Tuto01_DeviceManager : GP_TutoOBJ
    {
        [SerializeField]
        Button btn_OpenDeviceManager;
        [SerializeField]
        GameObject[] obj_Popup;

        void Start()
        {
            btn_OpenDeviceManager.onClick.AddListener(() =>
            {
                // Opens devmgmt.msc through the shell, which opens the Device Manager console on
                // Windows.
                System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "devmgmt.msc",
                    UseShellExecute = true,
                    Verb = "open"
                };

                System.Diagnostics.Process.Start(info);
            });
        }

        public override void Func_TutoWork(int _state)
        {
            gameObject.SetActive(true);
            
            if (_state == 0)
            {
                obj_Popup[0].SetActive(true);
            }
        }

        /// <summary>
        /// Hides every popup, not only the one that state 0 opened.
        /// </summary>
        public override void Func_ResetState()
        {
            for (int i = 0; i < obj_Popup.Length; i++)
            {
                obj_Popup[i].SetActive(false);
            }
        }
    }
}

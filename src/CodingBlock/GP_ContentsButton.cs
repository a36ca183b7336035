/*
 * Starts a content package from a lobby button. The click records the content name as current,
 * asks the network manager for its clear state, and only in that reply shows a play confirmation.
 * Its Yes path hands the scene list to the program manager and loads one scene after the fade.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using DG.Tweening;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Allavex.CodingBlock
{
    public class GP_ContentsButton : MonoBehaviour
    {
        [SerializeField] private string name_Contents;
        [SerializeField] private string[] name_Scene;

        [SerializeField] private Button btn_Start;

        private void Start()
        {
            btn_Start.onClick.AddListener(() => {
                GP_ProgramManager.Instance.nowContents = name_Contents;
                GP_Manager_Network.Inn.Get_ClearState(name_Contents, () => {
                    GP_PopupManager.Instance.ResultPopupShow("Req_Play", "Yes", "Cancle",()=> { Set_CodingGame(); },null, false);
                });
                
            });
        }
        private void Set_CodingGame()
        {
            GP_ProgramManager.Instance.name_Scenes = name_Scene;

            // Stage 2 starts at step 2 and any other stage at step 0. startStageNum also indexes
            // name_Scene below, so it must be within that array.
            if (GP_ProgramManager.Instance.startStageNum == 2) GP_ProgramManager.Instance.startStep = 2;
            else GP_ProgramManager.Instance.startStep = 0;

            GP_PopupManager.Instance.Set_Fade(false, () => { GP_ProgramManager.Instance.Set_LoadScene(name_Scene[GP_ProgramManager.Instance.startStageNum]); });
        }
    }
}

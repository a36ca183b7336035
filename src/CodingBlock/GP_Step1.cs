/*
 * Stage controller for the first 3D step. It subscribes to the character manager's destination,
 * item and failure events on Start and detaches them on Destroy. It also wires the hint button to
 * show the hint panel and the retry button to reload "3D_Step1".
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using DG.Tweening;
using TMPro;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_Step1 : GP_StepController
    {
        private bool isSuccess = false;

        private void Start()
        {
            IsPortConnect();
            // Handlers are added on Start and removed in OnDestroy. A reloaded scene therefore
            // does not leave stale handlers on the shared character manager.
            GP_CharacterManager.Instance.DestinationReached += MissionCheck;
            GP_CharacterManager.Instance.itemReached += ItemCheck;
            GP_CharacterManager.Instance.MissionFailed += MissionFail;

            HintButton.onClick.AddListener(() => {
                Hint.gameObject.SetActive(true);
            });

            RetryButton.onClick.AddListener(() => 
            {
                GP_ProgramManager.Instance.Set_LoadScene("3D_Step1");
            });
        }

        private void OnDestroy()
        {
            GP_CharacterManager.Instance.DestinationReached -= MissionCheck;
            GP_CharacterManager.Instance.itemReached -= ItemCheck;
            GP_CharacterManager.Instance.MissionFailed -= MissionFail;

            HintButton.onClick.RemoveAllListeners();
            RetryButton.onClick.RemoveAllListeners();
        }

        private void ItemCheck()
        {
            ItemCatch();
        }

        private void MissionCheck()
        {
            // The assignment sets the field and passes its new value, true, to the base result
            // handler.
            MissionResult(isSuccess = true);
        }
    }
}

/*
 * Final stage of the second tutorial. Each enable resets the character to its start pose. The port
 * panel opens one frame after a connect wait begins. Success or failure shows a talk bubble for
 * six seconds. Afterward, success presses the next button and failure resets the character for
 * another try.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

namespace Allavex.CodingBlock
{
    public class GP_Tutorial_2Final : GP_StepController
    {
        private bool isSuccess = false;

        [SerializeField] private GP_Locomotion loco;
        [SerializeField] private Button btn_NextButton;
        [SerializeField] private GameObject[] obj_TalkBubble;

        private void OnEnable()
        {
            // Start pose, repeated in the failure path so a retry begins from the same spot.
            loco.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            loco.transform.localEulerAngles = Vector3.zero;

            loco.Func_Reset();
        }

        private void Start()
        {
            // The program manager's event flag is cleared before the port check and the event
            // subscriptions.
            GP_ProgramManager.Instance.IsEvent = false;
            IsPortConnect();
            GP_CharacterManager.Instance.DestinationReached += MissionCheck;
            GP_CharacterManager.Instance.itemReached += ItemCheck;
            GP_CharacterManager.Instance.MissionFailed += MissionFail;

            HintButton.onClick.AddListener(() => {
                Hint.gameObject.SetActive(true);
            });

            RetryButton.onClick.AddListener(() => 
            {
                GP_ProgramManager.Instance.Set_LoadScene("Tutorial2");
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

        protected override IEnumerator Func_ConnectWait()
        {
            // Waiting one frame before enabling the port panel lets this frame finish first.
            yield return null;
            portController.gameObject.SetActive(true);
        }

        private void ItemCheck()
        {
            ItemCatch();
        }

        private void MissionCheck()
        {
            MissionResult(isSuccess = true);
        }

        /// <summary>
        /// Success and failure are overridden to run timed talk-bubble coroutines.
        /// </summary>
        protected override void MissionSuccess()
        {
            StartCoroutine(Func_WaitSuccess());
        }

        protected override void MissionFail()
        {
            StartCoroutine(Func_WaitFail());
        }

        private IEnumerator Func_WaitSuccess()
        {
            // Index 0 is the success bubble and index 1 the failure bubble, so the array needs at
            // least two entries.
            obj_TalkBubble[0].SetActive(true);
            obj_TalkBubble[0].transform.DOScale(Vector3.one, 0.3f);

            // The bubble stays for 6 seconds plus the 0.3-second shrink, about 6.3 seconds, before
            // advancing.
            yield return new WaitForSeconds(6f);
            obj_TalkBubble[0].transform.DOScale(Vector3.zero, 0.3f).OnComplete(() => {
                obj_TalkBubble[0].SetActive(false);
                // The next step is reached by invoking the button's click listeners in code, as if
                // it were pressed.
                btn_NextButton.onClick?.Invoke();
            });
        }

        private IEnumerator Func_WaitFail()
        {
            obj_TalkBubble[1].SetActive(true);
            obj_TalkBubble[1].transform.DOScale(Vector3.one, 0.3f);

            yield return new WaitForSeconds(6f);
            obj_TalkBubble[1].transform.DOScale(Vector3.zero, 0.3f).OnComplete(() => {
                obj_TalkBubble[1].SetActive(false);
                // Restores the OnEnable pose and resets locomotion so the player can rerun the
                // program without reloading the scene.
                loco.transform.localPosition = new Vector3(0f, 1.2f, 0f);
                loco.transform.localEulerAngles = Vector3.zero;

                loco.Func_Reset();
            });
        }
    }
}

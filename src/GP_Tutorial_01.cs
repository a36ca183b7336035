/*
 * Runs a step-by-step tutorial driven by idx_Phase. Once the scene texts are loaded, Func_Phase
 * shows the talk bubble text and the tutorial object for the current phase. Next and Prev first
 * switch off the objects recorded for the current phase, then move the index and rebuild. Bubble
 * text is typed one character at a time by a coroutine, and the Skip button can cut this short.
 * Stepping past the last phase opens a popup offering a retry or a return to the lobby.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

using Allavex.CodingBlock;

namespace Allavex
{
    public class GP_Tutorial_01 : MonoBehaviour
    {
        /// <summary>
        /// The enum order doubles as the index into txt_Tutorial and obj_TutoOBJ, so both arrays
        /// need at least six entries in this order.
        /// </summary>
        private enum Phase {Intro, Start, SetUSB, PortCheck, SetPortNum, Pairing }

        [SerializeField] private string[] txt_Tutorial = null;
        [SerializeField] private Transform trs_TalkBubble = null;
        [SerializeField] private TMP_Text txt_Bubble = null;
        [SerializeField] private Button btn_Next = null, btn_Prev = null, btn_Exit = null, btn_Skip = null;
        [SerializeField] private GP_TutoOBJ[] obj_TutoOBJ = null;

        private int idx_Phase = 0;
        private Sequence seq_Bubble = null;
        private Coroutine coro_PopText = null;
        private List<GP_TutoOBJ> list_NowOBJ = new List<GP_TutoOBJ>();

        private string nowPopping = "";

        private void Start()
        {
            btn_Exit.onClick.AddListener(Func_Exit);
            btn_Next.onClick.AddListener(Func_Next);
            btn_Prev.onClick.AddListener(Func_Prev);
            btn_Skip.onClick.AddListener(Func_SkipTextAnim);

            // The first phase is deferred until the texts are loaded, because Set_TalkBubble reads
            // them through Get_Text.
            GP_Manager_SceneText.Inn.Set_TextLoadCompAct(() => { Func_Phase(); });
        }

        private void Func_Phase()
        {
            // The list only tracks the current phase's objects; Func_OBJOff has to run before this
            // clear, as Next and Prev do, or the previous objects stay on.
            list_NowOBJ.Clear();

            //텍스트 표시
            //단계별 오브젝트 표시
            switch(idx_Phase)
            {
                // The intro object is simply activated, while every other phase starts its
                // object's work with Func_TutoWork(0).
                case (int)Phase.Intro:
                    Set_TalkBubble(0);
                    obj_TutoOBJ[0].gameObject.SetActive(true);

                    list_NowOBJ.Add(obj_TutoOBJ[0]);
                    break;
                case (int)Phase.Start:
                    Set_TalkBubble(1);
                    obj_TutoOBJ[1].Func_TutoWork(0);

                    list_NowOBJ.Add(obj_TutoOBJ[1]);
                    break;
                case (int)Phase.SetUSB:
                    Set_TalkBubble(2);
                    obj_TutoOBJ[2].Func_TutoWork(0);

                    list_NowOBJ.Add(obj_TutoOBJ[2]);
                    break;
                case (int)Phase.PortCheck:
                    Set_TalkBubble(3);
                    obj_TutoOBJ[3].Func_TutoWork(0);

                    list_NowOBJ.Add(obj_TutoOBJ[3]);
                    break;
                case (int)Phase.SetPortNum:
                    Set_TalkBubble(4);
                    obj_TutoOBJ[4].Func_TutoWork(0);

                    list_NowOBJ.Add(obj_TutoOBJ[4]);
                    break;
                case (int)Phase.Pairing:
                    Set_TalkBubble(5);
                    obj_TutoOBJ[5].Func_TutoWork(0);

                    list_NowOBJ.Add(obj_TutoOBJ[5]);
                    break;
                // Reached when Next moves past Pairing to 6; Retry reloads the Tutorial1 scene and
                // Quit loads Lobby.
                default:

                    GP_PopupManager.Instance.ResultPopupShow("EndTuto", "Retry", "Quit", () =>
                    {
                        GP_ProgramManager.Instance.Set_LoadScene("Tutorial1");
                    }, () =>
                    {
                        GP_ProgramManager.Instance.Set_LoadScene("Lobby");
                    }, false);

                    break;
            }
        }

        public void Set_TalkBubble(int bubbleNum)
        {
            float delay = 0f;
            // Killing the running sequence stops an old scale tween from fighting the new one when
            // phases change quickly.
            if (seq_Bubble != null) seq_Bubble.Kill();
            nowPopping = GP_Manager_SceneText.Inn.Get_Text(txt_Tutorial[bubbleNum], null);
            // Splitting on '{' cuts the text into segments; segments containing '<' are added
            // whole in Func_PopText, so rich-text tags never appear half typed.
            string[] targetTxt = nowPopping.Split('{');
            if (coro_PopText != null) StopCoroutine(coro_PopText);
            coro_PopText = StartCoroutine(Func_PopText(targetTxt));

            seq_Bubble = DOTween.Sequence();
            // A visible bubble first shrinks for 0.3 s and then grows, 0.6 s in all; a hidden
            // bubble grows straight away.
            if (trs_TalkBubble.localScale != Vector3.zero)
            {
                delay = 0.3f;
                seq_Bubble.Insert(0f, trs_TalkBubble.DOScale(Vector3.zero, 0.3f));
            }
            seq_Bubble.Insert(delay, trs_TalkBubble.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack));
        }

        private IEnumerator Func_PopText(string[] target)
        {
            // The coroutine never hides Skip again; only Func_SkipTextAnim does.
            btn_Skip.gameObject.SetActive(true);
            txt_Bubble.text = "";

            for (int j = 0; j < target.Length; j++)
            {
                if (!target[j].Contains("<"))
                {
                    for (int i = 0; i < target[j].Length; i++)
                    {
                        // A backslash and the character after it are added in one step. For
                        // "a\nb": i=1 adds '\', i becomes 2 and adds 'n', then the loop continues
                        // at 3 with 'b'.
                        if (target[j][i] != '\\')
                        {
                            txt_Bubble.text += target[j][i].ToString();
                            // At 0.05 s per step, about 20 characters appear per second.
                            yield return new WaitForSeconds(0.05f);
                        }
                        else
                        {
                            txt_Bubble.text += target[j][i++].ToString();
                            txt_Bubble.text += target[j][i].ToString();
                            yield return new WaitForSeconds(0.05f);
                        }
                    }
                }
                else 
                    txt_Bubble.text += target[j];
            }
        }

        private void Func_Exit()
        {
            GP_ProgramManager.Instance.Set_LoadScene("Lobby");
        }

        private void Func_Next()
        {
            Func_OBJOff();

            // There is no upper bound here, so pressing Next from Pairing gives 6 and the default
            // branch shows the end popup.
            idx_Phase++;
            btn_Prev.gameObject.SetActive(true);
            Func_Phase();
        }

        private void Func_Prev()
        {
            Func_OBJOff();

            idx_Phase--;
            // Hiding Prev at phase 0 keeps the index from going negative.
            if (idx_Phase == 0)
                btn_Prev.gameObject.SetActive(false);
            Func_Phase();
        }

        private void Func_OBJOff()
        {
            if(list_NowOBJ != null)
            {
                for(int i = 0; i < list_NowOBJ.Count; i++)
                {
                    list_NowOBJ[i].Func_OffOBJ();
                }
            }
        }

        private void Func_SkipTextAnim()
        {
            if (coro_PopText != null)
                StopCoroutine(coro_PopText);
            btn_Skip.gameObject.SetActive(false);
            // Removing '{' gives the same final text as joining the split segments, so skipping
            // shows exactly what typing would end with.
            txt_Bubble.text = nowPopping.Replace("{", "");
        }
    }
}

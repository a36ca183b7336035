/*
 * Runs a two-box conversation and a set of small ambient bubbles. Set_TalkText loads the items and
 * opens the first speaker's box. Each Next press, wired in Start to every box, moves one item on,
 * swapping the front box when the speaker changes and ending the conversation after the last item.
 * Set_SmallBoxItem fills the small bubbles per speaker, and Set_SmallTalkBubble then pops a random
 * speaker's bubble on a repeating timer until Func_StopSTB.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.InputSystem;
using UnityEngine.Events;

namespace Allavex.CodingBlock
{
    public class GP_Manager_TalkBox : MonoBehaviour
    {
        [SerializeField] private GP_TextBox[] textBoxes; // 0번 우측, 1번 좌측
        [SerializeField] private GP_TalkBubble_Small[] smallBoxes;

        private TalkItem[] talks; // 대화 대상 구분(0,1) + 클립
        private int idx_Talk;

        /// <summary>
        /// Index into textBoxes of the box now showing; every TalkItem's idx_Talker must be a valid
        /// index there.
        /// </summary>
        private int nowTalker = -1;
        private List<int> list_SMTTargets = new List<int>();
        private Coroutine coro_STB;

        private void Start()
        {
            for (int i = 0; i < textBoxes.Length; i++)
            {
                textBoxes[i].Set_NextButton(() => { Func_TalkControl(true); });
            }
        }

        public void Set_TalkText(TalkItem[] item, UnityAction closeAct, Type_TalkEmotion talkEmotion = Type_TalkEmotion.Default)
        {
            // Expects at least one item; every box gets the same close action and has its close
            // button hidden.
            idx_Talk = 0;
            talks = item;
            nowTalker = item[idx_Talk].idx_Talker;
            
            textBoxes[nowTalker].Set_TalkBox(item[idx_Talk]);
            for (int i = 0; i < textBoxes.Length; i++)
            {
                textBoxes[i].Set_CloseButton(false);
                textBoxes[i].Set_CloseAct(closeAct);
            }
        }

        private void Func_TalkControl(bool isUp)
        {
            if (isUp) idx_Talk++;
            else idx_Talk--;

            // After the last item the conversation ends on the last speaker's box. An isTalkEnd
            // item leaves a close button for the user; otherwise the box closes at once and, with
            // isAct true, runs the close action.
            if (idx_Talk >= talks.Length)
            {
                // 마지막 대상자가 대화를 멈추준지 여부
                if (talks[talks.Length - 1].isTalkEnd)
                {
                    // 대화를 멈춰주지 않았기 때문에 버튼을 표시해준다.
                    textBoxes[talks[talks.Length - 1].idx_Talker].Set_CloseButton(true);
                }
                else textBoxes[talks[talks.Length - 1].idx_Talker].Func_CloseTalk(true);
                
                return;
            }

            if (nowTalker != talks[idx_Talk].idx_Talker)
            {
                // The outgoing box drops to the first sibling and closes without the close action,
                // and the incoming box moves to the last sibling so it draws on top.
                textBoxes[nowTalker].transform.SetSiblingIndex(0);
                textBoxes[nowTalker].Func_CloseTalk();

                nowTalker = talks[idx_Talk].idx_Talker;
                textBoxes[nowTalker].transform.SetSiblingIndex(textBoxes[nowTalker].transform.parent.childCount - 1);
            }

            idx_Talk = Mathf.Clamp(idx_Talk, 0, talks.Length - 1);
            textBoxes[nowTalker].Set_TalkBox(talks[idx_Talk]);
        }


        // 소형리스트
        public void Set_SmallBoxItem(TalkItem[] item)
        {
            list_SMTTargets.Clear();
            for (int i = 0; i < smallBoxes.Length; i++)
            {
                smallBoxes[i].Set_TalkListClear();
            }

            // Talkers 1, 0, 1 give targets [1, 0], with box 1 holding two descriptions and box 0
            // one.
            for (int i = 0; i < item.Length; i++)
            {
                // 대상 지정
                if (!list_SMTTargets.Contains(item[i].idx_Talker)) list_SMTTargets.Add(item[i].idx_Talker);

                // 리스트 추가
                smallBoxes[item[i].idx_Talker].Set_Descripts(item[i].description);
            }
        }

        public void Set_SmallTalkBubble()
        {
            if (coro_STB != null) Func_StopSTB();
            coro_STB = StartCoroutine(Func_STBPopup());
        }

        private IEnumerator Func_STBPopup()
        {
            if (list_SMTTargets == null || list_SMTTargets.Count == 0) yield break;

            while (true)
            {
                // Each distinct talker is equally likely, however many lines it holds; every 10
                // seconds one bubble is shown.
                int targetNum = UnityEngine.Random.Range(0, list_SMTTargets.Count);
                smallBoxes[list_SMTTargets[targetNum]].Set_Text();

                yield return new WaitForSeconds(10f);
            }
        }

        public void Func_StopSTB()
        {
            if (coro_STB != null) StopCoroutine(coro_STB);
            
            for (int i = 0; i < smallBoxes.Length; i++)
            {
                smallBoxes[i].Func_StopTalkBubble();
            }
        }
    }
}

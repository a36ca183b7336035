/*
 * Shows a small speech bubble above a world-space anchor and cycles through a list of text keys,
 * one per Set_Text call. Set_Text resolves the next key through the scene text manager and
 * projects the anchor to screen space through a helper RectTransform. It then offsets and clamps
 * the bubble's y position and plays a DOTween wiggle-and-scale sequence that hides the bubble
 * again and invokes an optional callback. Func_StopTalkBubble kills both tweens and hides the
 * bubble at once.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using DG.Tweening;
using UnityEngine.Events;

namespace Allavex
{
	public class GP_TalkBubble_Small : MonoBehaviour
	{
		#region Variable
		[SerializeField] private RectTransform rt_My;
        [SerializeField] private Transform trs_Bubble;
        [SerializeField] private TMP_Text txt_Main;
        [SerializeField] private Transform anchor_Bubble;

		//레이아웃 조정
        [SerializeField] private Vector2 revPos;
        /// <summary>
        /// Helper moved to the anchor's screen point so its anchoredPosition can be read in canvas
        /// space.
        /// </summary>
        [SerializeField] private RectTransform rt_Helper;

		[SerializeField] private List<string> list_Text = new List<string>(){};
        /// <summary>
        /// Vertical bounds for the bubble's anchoredPosition; values past them are clamped.
        /// </summary>
        [SerializeField] private float limit_Top_Y = 740f;
        [SerializeField] private float limit_Bottom_Y = -740f;
        #endregion
        #region System Method
        private void Start() 
		{
			// Exact float equality, so only a 16:10 screen such as 1920x1200 widens the bounds
			// from ±740 to ±860.
			if((float)Screen.width / (float)Screen.height == 1.6f)
			{
				limit_Top_Y += 120;
            	limit_Bottom_Y -= 120;
            }
        }
        #endregion
        #region Custom Method
        public void Set_TalkListClear()
        {
            list_Text.Clear();
        }
        public void Set_Descripts(string str)
        {
            list_Text.Add(str);
        }
        Sequence seq_Talk;
        int idx_Talk = 0;
        /// <summary>
        /// Shows the next text and plays the bubble animation. act runs when the sequence
        /// completes, not when it is killed.
        /// </summary>
        public void Set_Text(UnityAction act = null)
        {
            //대화 연출 진행
            if(seq_Talk != null)
            {
                // Killing the previous sequence keeps two sequences from animating the same
                // transform.
                seq_Talk.Kill();
            }

            //대화 출력 초기화
            if(idx_Talk >= list_Text.Count)
            {
                // Wraps back to the first key after the last; with an empty list the index read
                // below throws.
                idx_Talk = 0;
            }

            //텍스트 변경
            txt_Main.text = CodingBlock.GP_Manager_SceneText.Inn.Get_Text(list_Text[idx_Talk++]);

            //트랜스폼 초기화
            transform.localScale            = Vector3.zero;
            transform.localEulerAngles      = new Vector3(0, 0, -10f);

            //애기의 머리위치 추적
            Vector3 _anchor = Camera.main.WorldToScreenPoint(anchor_Bubble.position);
            // Zeroing z keeps the helper on the canvas plane.
            _anchor.z = 0;
            rt_Helper.position = _anchor;

            //애기의 위치에 따른 백분위 조정
            Vector3 _bubblePos = rt_Helper.anchoredPosition;
            _bubblePos = new Vector3(_bubblePos.x + revPos.x, _bubblePos.y + revPos.y, 0);

            //대화창 방향조정
            Vector3 _rev = Vector3.one;
            // A bubble pushed past the top is clamped and flipped vertically. The same -1 y scale
            // applied to the text cancels the flip inherited from the bubble, so the text stays
            // upright.
            if(_bubblePos.y > limit_Top_Y) 
            {
                _bubblePos.y = limit_Top_Y;
                _rev.y = -1;
            }
            else if(_bubblePos.y < limit_Bottom_Y)
            {
                _bubblePos.y = limit_Bottom_Y;
            }
            txt_Main.transform.localScale = _rev;


            //위치 조정
            rt_My.anchoredPosition = _bubblePos;

            //연출
            seq_Talk = DOTween.Sequence();
            // Four 0.3 s yoyo loops swing from the starting -10° to +10° and back, lasting 1.2 s,
            // and the next tween settles the angle to 0 at 1.2 s. The bubble grows in during the
            // first 0.3 s and shrinks away from 5 s.
            seq_Talk.Insert(0, twr_STB = transform.DOLocalRotate(new Vector3(0, 0, 10f), 0.3f).SetEase(Ease.Linear).SetLoops(4, LoopType.Yoyo));
            seq_Talk.Insert(1.2f, transform.DOLocalRotate(new Vector3(0, 0, 0), 0.15f).SetEase(Ease.Linear));
            seq_Talk.Insert(0, transform.DOScale(_rev, 0.3f));
            seq_Talk.Insert(5f, transform.DOScale(Vector3.zero, 0.3f));

            // The sequence ends at 5.3 s, and this extra second delays the callback until 6.3 s.
            seq_Talk.AppendInterval(1);
            seq_Talk.OnComplete(()=>
            {
                if(twr_STB != null)
                {
                    twr_STB.Kill();
                }
                act?.Invoke();
            });
            
        }
        /// <summary>
        /// Reference to the swinging rotation tween, so it can be killed separately from the
        /// sequence.
        /// </summary>
        Tweener twr_STB;
        public void Func_StopTalkBubble()
        {
            if(seq_Talk != null)
            {
                seq_Talk.Kill();
            }
            if(twr_STB != null)
            {
                twr_STB.Kill();
            }
            // Hides the bubble immediately; the killed sequence's callback does not run.
            transform.localScale = Vector3.zero;
        }
        #endregion
    }
}

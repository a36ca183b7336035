/*
 * Animates a hole in a fade overlay with DOTween. Set_Fade scales trs_Hole between the two
 * serialized sizes over 0.6 s plus a 0.1 s hold, then runs the caller's action. Only the fade-in
 * hides the overlay at the end, so after a fade-out it stays shown. Set_Black shows the overlay at
 * the fade-out size with no tween.
 */
using UnityEngine;
using DG.Tweening;

namespace Allavex
{
    public class GP_HoleFade : MonoBehaviour
    {
        [SerializeField] GameObject group_Fade;
        [SerializeField] Transform trs_Hole;

        [SerializeField] Vector3 scale_FadeIn; //FadeIn시 구멍 크기
        [SerializeField] Vector3 scale_FadeOut; //FadeOut시 구멍 크기

        private Sequence seq_Fade;

        /// <summary>
        /// 홀로그램 페이드 인아웃
        /// </summary>
        /// <param name="isIn">맞으면 인, 아니면 아웃</param>
        public void Set_Fade(bool isIn, UnityEngine.Events.UnityAction act = null)
        {
            group_Fade.gameObject.SetActive(true);
            // Kill does not complete the old sequence, so its OnComplete never runs and a stale
            // callback cannot fire after a newer fade.
            if (seq_Fade != null)
            {
                seq_Fade.Kill();
            }

            seq_Fade = DOTween.Sequence();
            if (isIn)
            {
                // The start scale is forced first so the tween covers the full range even if a
                // previous fade was cut off midway.
                trs_Hole.localScale = scale_FadeOut;

                seq_Fade.Insert(0, trs_Hole.DOScale(scale_FadeIn, 0.6f));
                seq_Fade.AppendInterval(0.1f);
                seq_Fade.OnComplete(()=> {
                    group_Fade.gameObject.SetActive(false);
                    act?.Invoke();
                });
            }
            else
            {
                trs_Hole.localScale = scale_FadeIn;

                seq_Fade.Insert(0, trs_Hole.DOScale(scale_FadeOut, 0.6f));
                seq_Fade.AppendInterval(0.1f); //홀로그램 다 커진다음 0.1초 더 있음
                seq_Fade.OnComplete(()=> {                 
                    act?.Invoke();
                });
            }
            
        }

        public void Set_Black()
        {
            group_Fade.gameObject.SetActive(true);
            trs_Hole.localScale = scale_FadeOut;
        }
    }
}

/*
 * Shows stage progress. The slider moves to the zero-based position of the given step, earlier
 * stage images get their normal sprites back, and the current stage gets its highlighted sprite.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_StepProgress : MonoBehaviour
    {
        [SerializeField]
        private Slider slider;  //진행바

        [SerializeField]
        private Image[] img_Stage;  //각 스테이지 이미지
        [SerializeField]
        private Sprite[] spr_Normal, spr_On;    //노말 -> 포커싱 된 스테이지 이미지

        #region 슬라이드 바 진행 상황
        private static GP_StepProgress inn;
        public static GP_StepProgress Inn
        {
            get
            {
                if (inn == null)
                {
                    inn = FindAnyObjectByType<GP_StepProgress>();
                }
                return inn;
            }
        }

        /// <summary>
        /// The step argument is one-based: step 3 puts the slider at 2 and highlights image 2.
        /// </summary>
        public void Set_Progress(int step)
        {
            int _idx_Step = step - 1;
            slider.value = _idx_Step;

            // 기존에 완료된 스테이지들 색 변경
            for (int i = 0; i <= GP_ProgramManager.Instance.startStageNum; i++)
            {
                // Resets indices 0 through startStageNum inclusive, so img_Stage and spr_Normal
                // need at least startStageNum + 1 entries.
                img_Stage[i].sprite = spr_Normal[i];
            }

            // 현재 스테이지만 밝혀주기
            img_Stage[_idx_Step].sprite = spr_On[_idx_Step];
        }
        #endregion
    }
}

/*
 * Localises a UI element in one of two ways: by showing one of several per-language objects, or by
 * filling a TMP text from the scene text manager by key. Start finds the target text when none is
 * set and applies the text. Set_KeyAndText swaps the key and applies it again. In text mode,
 * linked texts copy the target's font size before each render.
 */
using UnityEngine;
using TMPro;
using Allavex.CodingBlock;

namespace Allavex
{
    public class GP_TextSetter_TMP : MonoBehaviour
    {
        //문자열 키
        [SerializeField] private string key;

        //타겟 텍스트
        [SerializeField] private TMP_Text targetTXT;

        /// <summary>
        /// One object per language, indexed by the current language number from the settings
        /// manager.
        /// </summary>
        [SerializeField] private GameObject[] obj_ImgText;

        [SerializeField] private TMP_Text[] txt_SizeLink;

        void Start()
        {
            //타겟 텍스트가 달려있지 않을 경우
            if(obj_ImgText.Length == 0 && targetTXT == null)
            {
                targetTXT = GetComponent<TMP_Text>();
            }
            Set_Text();
        }

        /// <summary>
        /// 텍스트 설정
        /// </summary>
        public void Set_Text()
        {
            //키값이 설정되지 않았을 경우
            if(string.IsNullOrEmpty(key) && obj_ImgText.Length == 0) return;

            //이미지로 번역을 해결할 경우
            if(obj_ImgText.Length != 0)
            {
                for(int i = 0; i < obj_ImgText.Length; ++i)
                {
                    obj_ImgText[i].SetActive(false);
                }
                // The language number must be a valid index into obj_ImgText, or this line throws.
                obj_ImgText[GP_Manager_Setting.Inn.Get_NowLanguage()].SetActive(true);
                return;
            }

            //텍스트 설정
            if(targetTXT == null)
            {
                targetTXT = GetComponent<TMP_Text>();
            }
            targetTXT.text = GP_Manager_SceneText.Inn.Get_Text(key, this);

            //텍스트 사이즈 연동
            targetTXT.OnPreRenderText -= Func_OnPreRenderText;
            targetTXT.OnPreRenderText += Func_OnPreRenderText;
        }

        private void OnDestroy()
        {
            // Unsubscribes so the text no longer calls back into a destroyed component.
            if (targetTXT != null) targetTXT.OnPreRenderText -= Func_OnPreRenderText;
        }

        private void Func_OnPreRenderText(TMP_TextInfo obj)
        {
            if(null != txt_SizeLink && txt_SizeLink.Length > 0)
            {
                for(int i = 0; i < txt_SizeLink.Length; ++i)
                {
                    // Runs before each render of the target, so auto-sized target text also drives
                    // the linked texts' size.
                    txt_SizeLink[i].fontSize = targetTXT.fontSize;
                }
            }
        }

        public void Set_KeyAndText(string _key)
        {
            key = _key;
            Set_Text();
        }
    }
}

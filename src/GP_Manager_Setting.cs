/*
 * Runs the settings popup: language dropdown, volume slider and auto-save switch, all stored in
 * PlayerPrefs. Start wires the controls so user changes apply and save at once. Func_Start loads
 * saved values, fills in defaults, and sets the controls without firing those listeners. Set_Popup
 * fades the panel in and out, and the close buttons go through it.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Allavex.CodingBlock;

namespace Allavex
{
    public class GP_Manager_Setting : MonoBehaviour
    {
        private static GP_Manager_Setting instance;
        public static GP_Manager_Setting Inn
        {
            get
            {
                if (instance == null)
                {
                    instance = GameObject.FindAnyObjectByType<GP_Manager_Setting>();
                }
                return instance;
            }
        }

        [SerializeField] CanvasGroup group_Setting;
        [SerializeField] Button[] btn_Close;
        [SerializeField] Slider slider_Vol;

        [SerializeField] TMPro.TMP_Dropdown dd_Lan;
        [SerializeField] Button btn_AutoUpdate;
        [SerializeField] RectTransform rt_AutoSHandle;
        [SerializeField] TMPro.TMP_Text txt_Version;

        private Tweener twr_AutoS;
        private Tweener twr_Popup;

        private void Start()
        {
            dd_Lan.template.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 67.2269f);
            // Sets the locale, refreshes scene text and saves the dropdown index under "Language".
            dd_Lan.onValueChanged.AddListener((int a) =>
            {
                GP_Manager_SceneText.Inn.Set_LocaleCode(dd_Lan.value);
                GP_Manager_SceneText.Inn.Func_ResetText();            
                PlayerPrefs.SetInt("Language", dd_Lan.value);
                
            });

            btn_AutoUpdate.onClick.AddListener(() => Func_AutoSaveButton());

            for (int i = 0; i < btn_Close.Length; i++)
            {
                btn_Close[i].onClick.AddListener(() => Set_Popup(false));
            }

            // One slider sets both BGM and effect volume and saves the value under "Volume".
            slider_Vol.onValueChanged.AddListener((float value) =>
            {
                GP_Manager_Sound.Inn.Set_Volume(value, Type_Sound.BGM);
                GP_Manager_Sound.Inn.Set_Volume(value, Type_Sound.Effects);
                PlayerPrefs.SetFloat("Volume", value);
            });
        }

        /// <summary>
        /// Flips auto-save and slides the handle, to 13.5 when on and -13.5 when off. The switch
        /// and close buttons stay disabled until the 0.3 s slide ends, so a second click cannot
        /// start a competing tween.
        /// </summary>
        private void Func_AutoSaveButton()
        {
            btn_AutoUpdate.interactable = false;
            for (int i = 0; i < btn_Close.Length; i++)
            {
                btn_Close[i].interactable = false;
            }

            float anchor = 0;

            if (twr_AutoS != null)
            {
                twr_AutoS.Kill();
            }
            if (GP_ProgramManager.Instance.IsAutoSave)
            {
                GP_ProgramManager.Instance.IsAutoSave = false;
                // The stored flag is inverted: 1 means off and 0 means on, which matches
                // Func_Start, where a missing key reads as 0 and turns auto-save on.
                PlayerPrefs.SetInt("AutoSave", 1);
                anchor = -13.5f;
            }
            else
            {
                GP_ProgramManager.Instance.IsAutoSave = true;
                PlayerPrefs.SetInt("AutoSave", 0);
                anchor = 13.5f;
            }
            twr_AutoS = rt_AutoSHandle.DOAnchorPosX(anchor, 0.3f);
            twr_AutoS.OnComplete(()=> { 
                btn_AutoUpdate.interactable = true;
                for (int i = 0; i < btn_Close.Length; i++)
                {
                    btn_Close[i].interactable = true;
                }
            });
        }

        /// <summary>
        /// Kills any running fade first, so its OnComplete cannot later deactivate or unlock the
        /// panel against this call.
        /// </summary>
        public void Set_Popup(bool isOn)
        {
            if (twr_Popup != null)
            {
                twr_Popup.Kill();
            }
            if (isOn)
            {
                group_Setting.alpha = 0;
                // Interaction stays off until the fade-in completes; on fade-out it is cut at
                // once, and the object is deactivated when the fade ends.
                group_Setting.interactable = false;
                group_Setting.gameObject.SetActive(true);

                twr_Popup = group_Setting.DOFade(1, 0.3f).OnComplete(()=> { group_Setting.interactable = true; });
            }
            else
            {
                group_Setting.alpha = 1;
                group_Setting.interactable = false;
                twr_Popup = group_Setting.DOFade(0, 0.3f).OnComplete(()=> { group_Setting.gameObject.SetActive(false);});
            }
        }

        public void Func_Start()
        {
            bool hasLanguage = PlayerPrefs.HasKey("Language"), hasVolume = PlayerPrefs.HasKey("Volume"), hasAutoSave = PlayerPrefs.HasKey("AutoSave");
            // A missing "Volume" key is treated as a fresh start: every pref is wiped, the
            // language is re-derived, and auto-save reads 0, meaning on.
            if(!PlayerPrefs.HasKey("Volume"))
            {
                PlayerPrefs.DeleteAll();
                hasLanguage = false;
            }            

            int language = PlayerPrefs.GetInt("Language");
            float volume = PlayerPrefs.GetFloat("Volume");
            int autoSave = PlayerPrefs.GetInt("AutoSave");

            ///언어
            if(!hasLanguage)
            {
                // Default language index from the system: Korean 0, Japanese 3, anything else 1.
                if (Application.systemLanguage == SystemLanguage.Korean)
                {
                    language = 0;
                }
                else if (Application.systemLanguage == SystemLanguage.Japanese)
                {
                    language = 3;
                }
                else
                {
                    language = 1;
                }
                PlayerPrefs.SetInt("Language", language);
            }
            // Without notify, so loading skips the listener that refreshes text and saves again;
            // the locale is set directly instead.
            dd_Lan.SetValueWithoutNotify(language);
            GP_Manager_SceneText.Inn.Set_LocaleCode(dd_Lan.value);

            ///오토세이브
            if(autoSave == 0)
            {
                GP_ProgramManager.Instance.IsAutoSave = true;
            }
            else
            {
                GP_ProgramManager.Instance.IsAutoSave = false;
            }

            ///볼륨
            if(hasVolume)
            {
                GP_Manager_Sound.Inn.Set_Volume(volume, Type_Sound.BGM);
                GP_Manager_Sound.Inn.Set_Volume(volume, Type_Sound.Effects);
            }
            else
            {
                // With no saved volume, the sound manager's current BGM volume becomes the stored
                // value and the slider position.
                volume = GP_Manager_Sound.Inn.Get_Volume(Type_Sound.BGM);
                PlayerPrefs.SetFloat("Volume", volume);
            }
            slider_Vol.SetValueWithoutNotify(volume);

            txt_Version.text = Application.version ?? "";
        }

        /// <summary>
        /// 0 : 한국
        /// 1 : 영어
        /// 2 : 일본어
        /// </summary>
        /// <returns></returns>
        public int Get_NowLanguage()
        {
            // Returns the dropdown index, the same value handed to Set_LocaleCode and stored under
            // "Language".
            return dd_Lan.value;
        }
    }
}

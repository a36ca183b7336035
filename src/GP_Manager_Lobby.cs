/*
 * Drives the lobby scene: it fits the background to the canvas, restores remembered login fields,
 * signs in through the network manager, and crossfades from the login popup to the content list
 * and on to a tutorial picker. Nothing starts until Set_Start is called; it starts the music,
 * fades in, and then either wires the login form or, when a user email already exists or isNoLogin
 * is set, goes straight to the content list. After a login, the remember-ID and remember-password
 * choices are written to a local file, and Func_LoadInfo reads that file back on the next visit.
 * Update keeps the background fitted to the canvas and maps Tab and Enter to the login form.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DG.Tweening;
using Allavex.CodingBlock;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Allavex
{
    /// <summary>
    /// Because of this attribute, Awake and Update also run in the editor, so the background is
    /// refitted while layouts are being edited.
    /// </summary>
    [ExecuteInEditMode]
    public class GP_Manager_Lobby : MonoBehaviour
    {
        [Header("<color=green> 사운드 목록")]
        [SerializeField]
        string[] key_Sound;

        [Header("<color=green> LogIn")]
        [SerializeField]
        TMP_InputField ipf_ID;
        [SerializeField]
        TMP_InputField ipf_PW;
        [SerializeField]
        Toggle tog_RemID;
        [SerializeField]
        Toggle tog_RemPW;
        [SerializeField]
        Button btn_Login;
        [SerializeField]
        Button btn_ViewPW;
        [SerializeField]
        Button btn_SignUp;
        [SerializeField]
        Button btn_FindID;
        [SerializeField]
        Button btn_FindPW;
        /// <summary>
        /// Index 0 is the icon shown while the password is masked, and index 1 while it is visible;
        /// Func_PWViewState checks for index 0 to pick the next state.
        /// </summary>
        [SerializeField]
        Sprite[] spr_ViewPW;
        [SerializeField]
        Button btn_Quit;
        [SerializeField]
        Button btn_LogOut;
        [SerializeField]
        CanvasGroup group_LoginPopup;
        [SerializeField]
        RectTransform rt_Background;
        [SerializeField]
        RectTransform rt_LoginCanv;

        [Header("<color=green> Lobby")]
        [SerializeField]
        Button btn_Tutorial;
        [SerializeField]
        CanvasGroup group_SelectContent, group_TutoSelect;
        [SerializeField]
        Button btn_ReturnLobby, btn_Tuto1, btn_Tuto2;

        /// <summary>
        /// When true, the login form is skipped even if there is no user email.
        /// </summary>
        [Header("<color=green> Test")]
        [SerializeField]
        bool isNoLogin;

        /// <summary>
        /// Holds the running tutorial/content crossfade so that the next toggle can kill it before
        /// building a new one.
        /// </summary>
        Sequence seq_UIChange;
        GP_AESE aese = new GP_AESE();

        /// <summary>
        /// Canvas width seen in the last Update; the background is refitted only when this differs
        /// from the current width.
        /// </summary>
        float canv_Width;

        void Awake()
        {
            btn_LogOut.gameObject.SetActive(false);
            Func_MatchBackground();
        }

        public void Set_Start()
        {
            StartCoroutine(Func_Start());
        }

        IEnumerator Func_Start()
        {
            // Music starts only after the clips finish loading, with the first key used as BGM.
            GP_Manager_Sound.Inn.Func_LoadAudioClips(key_Sound, () =>
            {
                GP_Manager_Sound.Inn.Set_Sound(key_Sound[0], Type_Sound.BGM, true);
            });
            GP_PopupManager.Instance.Set_Fade(true);

            // The view-password and login listeners are added only on this branch.
            if (string.IsNullOrEmpty(GP_ProgramManager.Instance.user.email) && isNoLogin == false) // 로그인 정보가 없을 때
            {
                Func_LoadInfo();

                btn_ViewPW.onClick.AddListener(() => { Func_PWViewState(); });

                btn_Login.onClick.AddListener(() =>
                {
                    Set_Login();
                });
            }
            else
            {
                yield return new WaitForFixedUpdate();
                Set_ContentList();
            }

            btn_Quit.onClick.AddListener(() =>
            {
                GP_PopupManager.Instance.Set_Fade(false, () =>
                {
                    Application.Quit();
                });
            });
            btn_Tutorial.onClick.AddListener(() => 
            {
                Set_TutorialGroup(true);
            });
            btn_Tuto1.onClick.AddListener(() => 
            {
                GP_ProgramManager.Instance.Set_LoadScene("Tutorial1");
            });
            btn_Tuto2.onClick.AddListener(() => 
            {
                GP_ProgramManager.Instance.Set_LoadScene("Tutorial2");
            });
            btn_ReturnLobby.onClick.AddListener(() =>
            {
                Set_TutorialGroup(false);
            });
            btn_SignUp.onClick.AddListener(() =>
            {
                Application.OpenURL("https://www.learnportal.example/page/signup.php");
            });
            btn_FindID.onClick.AddListener(() =>
            {
                Application.OpenURL("https://www.learnportal.example/page/find_id.php");
            });
            btn_FindPW.onClick.AddListener(() =>
            {
                Application.OpenURL("https://www.learnportal.example/page/find_pw.php");
            });

            // Logging out replaces the user with a new User object and reloads the Lobby scene.
            btn_LogOut.onClick.AddListener(() => 
            {
                GP_ProgramManager.Instance.user = null;
                GP_ProgramManager.Instance.user = new User();
                GP_ProgramManager.Instance.Set_LoadScene("Lobby");
            });
        }

        /// <summary>
        /// Sizes the background to cover the canvas while keeping a 1920x1080 ratio, using
        /// whichever axis is scaled more. For example, a 1920x1200 canvas gives standardX 1 and
        /// standardY 1.111, so the height becomes 1200 and the width 1920*1.111 = 2133. A 2560x1080
        /// canvas gives standardX 1.333, so the width becomes 2560 and the height 1440.
        /// </summary>
        void Func_MatchBackground()
        {
            float canv_Width = rt_LoginCanv.rect.width;
            float canv_Height = rt_LoginCanv.rect.height;

            float standardX = canv_Width / 1920;
            float standardY = canv_Height / 1080;

            if (standardX == standardY)
            {
                rt_Background.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt_LoginCanv.rect.width);
                rt_Background.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt_LoginCanv.rect.height);
            }
            else if (standardY > standardX)
            {
                rt_Background.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt_LoginCanv.rect.height);
                rt_Background.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 1920 * standardY);
            }
            else
            {
                rt_Background.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt_LoginCanv.rect.width);
                rt_Background.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 1080 * standardX);
            }
        }

        public void Set_TutorialGroup(bool isOn)
        {
            if (seq_UIChange != null)
                seq_UIChange.Kill();
            // Both groups stay non-interactable for the whole 0.6 s crossfade: the outgoing group
            // fades over 0–0.3 s and the incoming group over 0.3–0.6 s.
            seq_UIChange = DOTween.Sequence();

            if (isOn == true)
            {
                group_SelectContent.interactable = false;
                group_TutoSelect.interactable = false;
                group_TutoSelect.alpha = 0;
                group_TutoSelect.gameObject.SetActive(true);

                seq_UIChange.Insert(0, group_SelectContent.DOFade(0, 0.3f));
                seq_UIChange.Insert(0.3f, group_TutoSelect.DOFade(1, 0.3f));

                seq_UIChange.OnComplete(() =>
                {
                    group_TutoSelect.interactable = true;
                });
            }
            else
            {
                group_SelectContent.interactable = false;
                group_TutoSelect.interactable = false;

                seq_UIChange.Insert(0, group_TutoSelect.DOFade(0, 0.3f));
                seq_UIChange.Insert(0.3f, group_SelectContent.DOFade(1, 0.3f));

                seq_UIChange.OnComplete(() =>
                {
                    // The tutorial picker is deactivated only after its fade-out has finished, so
                    // it stays visible while fading.
                    group_TutoSelect.gameObject.SetActive(false);
                    group_SelectContent.interactable = true;
                });
            }
        }

        void Update()
        {
            // Refits the background only when the canvas width has changed since the last frame.
            if (canv_Width != rt_LoginCanv.rect.width)
            {
                canv_Width = rt_LoginCanv.rect.width;
                Func_MatchBackground();
            }

            // Keyboard.current is null when no keyboard is present; the refit above still runs in
            // that case.
            if (UnityEngine.InputSystem.Keyboard.current == null) return;

            // Tab moves focus between the two fields only if one of them already has focus.
            if (UnityEngine.InputSystem.Keyboard.current.tabKey.wasReleasedThisFrame)
            {
                if (ipf_ID.isFocused == true)
                {
                    ipf_PW.Select();
                }
                else if (ipf_PW.isFocused == true)
                {
                    ipf_ID.Select();
                }
            }
            // Enter submits only while both the button and the login popup are interactable;
            // Set_ContentList turns the popup off, so Enter does nothing after login.
            if ((UnityEngine.InputSystem.Keyboard.current.enterKey.wasReleasedThisFrame
                || UnityEngine.InputSystem.Keyboard.current.numpadEnterKey.wasReleasedThisFrame)
                && btn_Login.interactable && group_LoginPopup.interactable)
            {
                btn_Login.onClick?.Invoke();
            }
        }

        void Func_PWViewState()
        {
            // Switches between the masked and plain password view, using the current sprite as the
            // state.
            if (btn_ViewPW.image.sprite == spr_ViewPW[0])
            {
                btn_ViewPW.image.sprite = spr_ViewPW[1];
                ipf_PW.contentType = TMP_InputField.ContentType.Standard;
            }
            else
            {
                btn_ViewPW.image.sprite = spr_ViewPW[0];
                ipf_PW.contentType = TMP_InputField.ContentType.Password;
            }
            // The two sprites can differ in size, so the button is resized to the new one.
            btn_ViewPW.image.SetNativeSize();

            // Returns focus to the password field, since clicking the button takes focus away from
            // it.
            ipf_PW.Select();
        }

        void Set_Login()
        {
            // Passes the typed ID and password to the network manager's Login coroutine, along
            // with a callback that runs Func_LoginWork.
            StartCoroutine(GP_Manager_Network.Inn.Login(ipf_ID.text, ipf_PW.text, () =>
            {
                Func_LoginWork();
            }));
        }

        void Func_LoginWork()
        {
            // Builds the save file line by line: the two toggle states, then the encrypted ID if
            // remembered, then the encrypted password if remembered. With both toggles on, this
            // gives "True\nTrue\n<ID>\n<PW>"; with only the password toggle on, it gives
            // "False\nTrue\n<PW>".
            string temp = tog_RemID.isOn.ToString();
            temp += "\n" + tog_RemPW.isOn;

            if (tog_RemID.isOn == true)
            {
                temp += "\n" + aese.Func_AESEncrypt128(ipf_ID.text);
            }
            if (tog_RemPW.isOn == true)
            {
                temp += "\n" + aese.Func_AESEncrypt128(ipf_PW.text);
            }

            string path = Application.persistentDataPath + "/data";
            if (File.Exists(path) == true)
            {
                File.Delete(path);
            }

            File.WriteAllText(path, temp);

            Set_ContentList();
        }

        /// <summary>
        /// Hides the login popup and shows the content list using the same 0.3 s + 0.3 s crossfade;
        /// the logout button appears right away.
        /// </summary>
        void Set_ContentList()
        {
            btn_LogOut.gameObject.SetActive(true);
            // Turning this off also stops Enter in Update from triggering the login again.
            group_LoginPopup.interactable = false;

            group_SelectContent.alpha = 0;
            group_SelectContent.interactable = false;
            group_SelectContent.gameObject.SetActive(true);

            Sequence seq = DOTween.Sequence();

            seq.Insert(0, group_LoginPopup.DOFade(0, 0.3f));
            seq.Insert(0.3f, group_SelectContent.DOFade(1, 0.3f));

            seq.OnComplete(() =>
            {
                group_LoginPopup.gameObject.SetActive(false);
                group_SelectContent.interactable = true;
            });
        }

        void Func_LoadInfo()
        {
            string path = Application.persistentDataPath + "/data";

            if (File.Exists(path) == true)
            {
                // Splits the file into the lines written by Func_LoginWork; nothing happens if the
                // file does not exist.
                string[] text = File.ReadAllText(path).Split(new[] { "\n" }, System.StringSplitOptions.None);
                int idx_Data = 2;

                // bool.ToString writes "True"/"False", so the text is lowercased before comparing.
                if (string.Compare(text[0].ToLower(), "true") == 0) //이메일 저장 : 생성자 순서대로
                {
                    ipf_ID.text = aese.Func_AESDecrypt128(text[idx_Data]);
                    idx_Data++;
                }
                if (string.Compare(text[1].ToLower(), "true") == 0) // 비밀번호 저장 : 생성자 순서대로
                {
                    ipf_PW.text = aese.Func_AESDecrypt128(text[idx_Data]);
                }
            }
        }
    }
}

/*
 * Loads localized strings from XML text assets through Addressables and serves them by key in the
 * chosen language. Awake picks the language from the saved preference and starts the load. Each
 * loaded file's Root/Element nodes are kept, and completion marks the text as loaded and flushes
 * queued callbacks once. Get_Text called before that returns an empty string and queues the
 * caller's Set_Text so the caller refills itself later. Func_ResetText refreshes every text setter
 * in the scene, for example after Set_LocaleCode.
 */
using System.Collections.Generic;
using System.Xml;
using System.IO;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.AddressableAssets;

using Allavex.CodingBlock;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Allavex.CodingBlock
{
    //Instance 생성
    /*
    Has a Xml Reader

    */

    public class GP_Manager_SceneText : MonoBehaviour
    {
        private static GP_Manager_SceneText instance;
        /// <summary>
        /// Located lazily with FindAnyObjectByType and cached; returns null when no instance is
        /// found.
        /// </summary>
        public static GP_Manager_SceneText Inn
        {
            get
            {
                if (instance == null)
                {
                    instance = FindAnyObjectByType<GP_Manager_SceneText>();
                }

                return instance;
            }
        }


        [SerializeField] private List<string> xmlNames = new List<string>() { "Common" };

        private Dictionary<string, UnityAction> dict_Act;

        private readonly string PATH_TXT = "Assets/Allavex/Texts";
        private string localeCode = "Korean";

        [SerializeField] private List<GP_TextSetter_TMP> list_TextSetter;
        private List<XmlNodeList> nodes;

        private AsyncOperationHandle<System.Collections.Generic.IList<UnityEngine.TextAsset>> handles_Xmls;

        private bool isTextLoaded = false;

        private UnityAction act_TextLoaded;

        private void Awake()
        {
            // Without a saved Language value the default Korean column is used.
            if (PlayerPrefs.HasKey("Language"))
            {
                Set_LocaleCode(PlayerPrefs.GetInt("Language"));
            }
            

            Set_XML(xmlNames);
        }

        public void Func_ResetText()
        {
            GP_TextSetter_TMP[] setters = Object.FindObjectsByType<GP_TextSetter_TMP>(FindObjectsSortMode.None);
            foreach(GP_TextSetter_TMP _setter in setters)
            {
                _setter.Set_Text();
            }
        }

        public void Set_XML(List<string> _targetXML)
        {
            isTextLoaded = false;
            try
            {

                // A finished earlier load is released at once; one still running is detached from
                // the completion handler and released when it ends, so only the new load can mark
                // text as loaded. Any exception from touching the earlier handle is swallowed so
                // that the new load still starts.
                if (handles_Xmls.IsDone)
                    Addressables.Release(handles_Xmls);
                else
                {
                    // 이전 로드는 끝날 때 해제, 완료 처리는 새 로드만
                    handles_Xmls.Completed -= Func_Xmls_Completed;
                    handles_Xmls.Completed += _old => Addressables.Release(_old);
                }
            }
            catch
            { }

            nodes?.Clear();
            nodes = new List<XmlNodeList>();


            string[] _set = new string[_targetXML.Count];
            for (int i = 0; i < _set.Length; i++)
                _set[i] = PATH_TXT + "/" + _targetXML[i] + ".xml";


            // Union loads every asset matching any of the keys, e.g. Common.xml under PATH_TXT.
            // The per-asset callback parses each file and appends its Root/Element list, so lookup
            // precedence follows the order in which those callbacks run.
            handles_Xmls = Addressables.LoadAssetsAsync<TextAsset>(
                    _set,
                    _xml =>
                    {
                        // 이 작업이 완료되면 Action<T>로 실행
                            // T는 Addressable에서 로드된 에셋 
                            //여기선 TextAsset이 된다.
                            // 한 작업이 완료될 때마다 실행됩니다.

                        XmlDocument _doc = new XmlDocument();
                        using (StringReader reader = new StringReader(_xml.text))
                        {
                            _doc.Load(reader);
                        }

                        nodes.Add(_doc.SelectNodes("Root/Element"));
                    },
                    Addressables.MergeMode.Union
               );



            handles_Xmls.Completed -= Func_Xmls_Completed;
            handles_Xmls.Completed += Func_Xmls_Completed;
        }

        private void Func_Xmls_Completed(AsyncOperationHandle<System.Collections.Generic.IList<UnityEngine.TextAsset>> obj)
        {
            isTextLoaded = true;
            act_TextLoaded?.Invoke();
            // Cleared after invoking so that queued callbacks run once per load.
            act_TextLoaded = null;
        }

        public void Set_TextLoadCompAct(UnityAction act)
        {
            if (!isTextLoaded)
            {
                act_TextLoaded += () =>
                {
                    act?.Invoke();
                };
            }
            else
            {
                act?.Invoke();
            }
        }

        public string Get_Text(string _key, GP_TextSetter_TMP _target = null)
        {
            if (!isTextLoaded)
            {
                if (_target != null)
                {
                    act_TextLoaded += () =>
                    {
                        _target?.Set_Text();
                    };
                }
                return "";
            }

            string _txt = "Not Found";
            bool isFind = false;


            // Each setter passed in is recorded once in list_TextSetter; a repeat call with the
            // same setter adds nothing.
            if (_target != null)
            {
                for (int i = 0; i < list_TextSetter.Count; i++)
                {
                    if (list_TextSetter[i] == _target)
                    {
                        isFind = true;
                        break;
                    }
                }

                if (!isFind)
                    list_TextSetter.Add(_target);
            }


            isFind = false;
            // Files are searched in stored order, and the first Element whose Name child equals
            // the key wins, returning its child named after localeCode; each Element is expected
            // to carry one child per locale name. Without a match the result is "Not Found".
            for (int i = 0; i < nodes.Count; i++)
            {
                foreach (XmlNode node in nodes[i])
                {
                    if (string.Compare(node["Name"].InnerText, _key) == 0)
                    {
                        _txt = node[localeCode].InnerText;
                        isFind = true;
                        break;
                    }
                }
                if (isFind)
                    break;
            }

            return _txt;
        }

        public void Set_LocaleCode(int num)
        {
            switch (num)
            {

                // Numbers 0 to 3 select the XML child element names; any other number leaves the
                // current locale unchanged.
                case 0:
                    this.localeCode = "Korean";

                    break;

                case 1:
                    this.localeCode = "English";

                    break;

                case 2:
                    this.localeCode = "ChineseTredi";

                    break;

                case 3:
                    this.localeCode = "Japanese";

                    break;
            }
        }

        public bool Get_TextLoadState()
        {
            return isTextLoaded;
        }
    }
}

using System.Linq;
using Allavex;
using Allavex.CodingBlock;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CodingBlock.Tests
{
    /// <summary>
    /// Builds what the game's scenes hold, as the scenes would wire it, for the tests.
    /// </summary>
    public static class TestScene
    {
        public class Persistent
        {
            public GP_ProgramManager Program;
            public GP_PopupManager Popup;
            public GP_Manager_SceneText Text;
            public GP_Manager_Sound Sound;
            public GP_Manager_Setting Setting;
            public GP_Manager_Network Network;
            public GP_AICreditNetwork Credit;
            public Transform View;
            public Camera Camera;
        }

        /// <summary>A fresh engine with the given active scene.</summary>
        public static void Reset(string scene = "Lobby")
        {
            Engine.Reset();
            UnityEngine.SceneManagement.SceneManager.SetStartScene(scene);
        }

        public static GameObject Obj(string name, Transform parent = null, bool active = true)
        {
            var go = new GameObject(name);
            if (!active) go.SetActive(false);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        public static T Comp<T>(string name, Transform parent = null) where T : Component => Obj(name, parent).AddComponent<T>();

        public static T Set<T>(T target, params (string field, object value)[] fields)
        {
            foreach (var f in fields)
            {
                Engine.SetField(target, f.field, f.value);
            }
            return target;
        }

        public static TMP_Text Text(Transform parent, string name, string key = "")
        {
            var go = Obj(name, parent, false);
            var txt = go.AddComponent<TextMeshProUGUI>();
            Set(go.AddComponent<GP_TextSetter_TMP>(), ("key", key), ("targetTXT", (TMP_Text)txt));
            go.SetActive(true);
            return txt;
        }

        public static Button Button(Transform parent, string name)
        {
            var go = Obj(name, parent);
            var img = go.AddComponent<Image>();
            var btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            return btn;
        }

        /// <summary>The persistent managers that the Lobby scene holds (kept across scenes), with the popup templates.</summary>
        public static Persistent Managers()
        {
            var p = new Persistent();
            var camGo = Obj("Main Camera");
            camGo.tag = "MainCamera";
            p.Camera = camGo.AddComponent<Camera>();

            var pm = Obj("ProgramManager", null, false);
            p.Program = pm.AddComponent<GP_ProgramManager>();
            pm.SetActive(true);

            var text = Obj("SceneText", null, false);
            p.Text = text.AddComponent<GP_Manager_SceneText>();
            text.SetActive(true);

            var sound = Obj("Sound", null, false);
            p.Sound = sound.AddComponent<GP_Manager_Sound>();
            sound.SetActive(true);

            var canvas = Obj("Canvas", null, false);
            canvas.AddComponent<Canvas>();
            p.View = Obj("View", canvas.transform).transform;
            var templates = Obj("Templates", canvas.transform, false).transform;

            var result = Obj("ResultPopup", templates);
            var rp = result.AddComponent<GP_ResultPopup>();
            Set(rp, ("desText", Text(result.transform, "Des")), ("leftButtonText", Text(result.transform, "LeftText")),
                ("rightButtonText", Text(result.transform, "RightText")),
                ("leftButton", Button(result.transform, "Left")), ("rightButton", Button(result.transform, "Right")));

            var port = Obj("PortPopup", templates);
            var pp = port.AddComponent<GP_PortConnectPopup>();
            Set(pp, ("desText", Text(port.transform, "Des").GetComponent<GP_TextSetter_TMP>()),
                ("buttonText", Text(port.transform, "ButtonText").GetComponent<GP_TextSetter_TMP>()),
                ("button", Button(port.transform, "Button")));

            var netBack = Obj("NetworkBack", canvas.transform, false).AddComponent<CanvasGroup>();
            netBack.alpha = 0f;
            var fade = Obj("Fade", canvas.transform, false).AddComponent<Image>();

            p.Popup = canvas.AddComponent<GP_PopupManager>();
            Set(p.Popup, ("viewTransform", p.View), ("resultPopup", rp), ("portConnectPopup", pp),
                ("group_NetworkBack", netBack), ("img_Fade", fade));

            var setting = Obj("Setting", canvas.transform).AddComponent<CanvasGroup>();
            setting.gameObject.SetActive(false);
            var dd = Comp<TMP_Dropdown>("Language", canvas.transform);
            dd.options.AddRange(new[] { "한국어", "English", "中文", "日本語" }.Select(s => new TMP_Dropdown.OptionData(s)));
            dd.template = Obj("Template", dd.transform, false).AddComponent<RectTransform>();
            var settingHost = Obj("SettingManager", canvas.transform);
            p.Setting = settingHost.AddComponent<GP_Manager_Setting>();
            Set(p.Setting, ("group_Setting", setting), ("btn_Close", new[] { Button(setting.transform, "Close") }),
                ("slider_Vol", Comp<Slider>("Volume", setting.transform)), ("dd_Lan", dd),
                ("btn_AutoUpdate", Button(setting.transform, "AutoSave")),
                ("rt_AutoSHandle", Obj("Handle", setting.transform).AddComponent<RectTransform>()),
                ("txt_Version", (TMP_Text)Comp<TextMeshProUGUI>("Version", setting.transform)));

            p.Network = Comp<GP_Manager_Network>("Network");
            p.Credit = Comp<GP_AICreditNetwork>("Credit");
            canvas.SetActive(true);
            return p;
        }

        /// <summary>Managers built and the text table loaded (GP_ProgramManager.Start has run).</summary>
        public static Persistent Loaded()
        {
            var p = Managers();
            Engine.RunUntil(() => p.Text.Get_TextLoadState(), 5f);
            Engine.Step();
            return p;
        }

        /// <summary>The popups now open under the popup view (clones of the templates).</summary>
        public static GP_PopupController[] Popups() =>
            Object.FindObjectsByType<GP_PopupController>(FindObjectsSortMode.None).Where(p => p.name.EndsWith("(Clone)")).ToArray();

        /// <summary>The text that an open popup shows.</summary>
        public static string PopupText(GP_PopupController popup) => popup.GetComponentsInChildren<TMP_Text>().First().text;

        /// <summary>The key of the newest open popup's description, or null.</summary>
        public static string PopupKey() =>
            Popups().LastOrDefault()?.GetComponentsInChildren<GP_TextSetter_TMP>().Select(s => Engine.GetField<string>(s, "key")).First();

        /// <summary>Presses a popup's right (or only) button, or its left one.</summary>
        public static void Press(GP_PopupController popup, bool right = true)
        {
            var buttons = popup.GetComponentsInChildren<Button>(true);
            (right ? buttons.Last() : buttons.First()).onClick.Invoke();
        }
    }
}

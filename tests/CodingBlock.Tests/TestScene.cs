using System.Linq;
using Allavex;
using CodingBlock.Example;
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
        /// <summary>The Lobby's kept managers (CodingBlock.Example.Scenes builds them as the scene holds them), and the
        /// Main Camera of the scene that a test builds.</summary>
        public class Persistent : Scenes.Persistent
        {
            /// <summary>
            /// The Main Camera that the scene's sounds play from.
            /// </summary>
            public Camera Camera;
        }

        /// <summary>A fresh engine with the given active scene.</summary>
        public static void Reset(string scene = "Lobby")
        {
            // Clears all objects, PlayerPrefs and captured exceptions left by the last test.
            Engine.Reset();
            UnityEngine.SceneManagement.SceneManager.SetStartScene(scene);
        }

        public static GameObject Obj(string name, Transform parent = null, bool active = true) => Scenes.Obj(name, parent, active);

        public static T Comp<T>(string name, Transform parent = null) where T : Component => Scenes.Comp<T>(name, parent);

        public static T Set<T>(T target, params (string field, object value)[] fields) => Scenes.Set(target, fields);

        public static TMP_Text Text(Transform parent, string name, string key = "") => Scenes.Text(parent, name, key);

        public static Button Button(Transform parent, string name) => Scenes.Button(parent, name);

        public static Persistent Managers()
        {
            var p = Scenes.Managers<Persistent>();
            p.Camera = Scenes.MainCamera();
            return p;
        }

        /// <summary>Managers built and the text table loaded (GP_ProgramManager.Start has run).</summary>
        public static Persistent Loaded()
        {
            var p = Managers();
            // The text table loads over several frames; 5 s bounds the wait.
            Engine.RunUntil(() => p.Text.Get_TextLoadState(), 5f);
            // One more frame so Start has run on everything made before the load finished.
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
            // Inactive buttons count too, so right and left keep their order whatever is shown.
            var buttons = popup.GetComponentsInChildren<Button>(true);
            (right ? buttons.Last() : buttons.First()).onClick.Invoke();
        }
    }
}

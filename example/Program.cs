// The host's part: starts the stand-ins, builds the first scene (Lobby), runs the frame loop and prints what a player
// would see. Usage: Example [--login ID PASSWORD] [--stage 3D_Step1 "init, forward 30, check"]
extern alias device;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Allavex;
using Allavex.CodingBlock;
using CodingBlock.Platform;
using device::Allavex.CodingBlock.Device;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodingBlock.Example
{
    /// <summary>
    /// The static fields keep what Watch has already printed, so each frame prints only changes;
    /// every wait goes through Run, so Watch also runs while Main and PlayStage wait.
    /// </summary>
    public static class Program
    {
        static string scene = "";
        /// <summary>
        /// Every cloned popup Watch has found, in the order found; callers note the count before an
        /// action, wait for it to grow, then act on the last entry.
        /// </summary>
        static readonly List<GP_PopupController> popupsSeen = new List<GP_PopupController>();
        /// <summary>
        /// Clip names playing at the previous Watch; it is replaced each time, so a clip that stops
        /// and starts again is printed again.
        /// </summary>
        static HashSet<string> playing = new HashSet<string>();
        static string cell = "";

        public static int Main(string[] args)
        {
            var words = args.ToList();
            using var platform = new PlatformServer();
            Environment.SetEnvironmentVariable("CODINGBLOCK_PLATFORM", platform.Start());
            Console.WriteLine("platform stand-in on " + platform.Url);

            Engine.RealTime = true;
            SceneManager.SetStartScene("Lobby");
            Engine.SceneBuilder = BuildScene;
            Scenes.Managers<Scenes.Persistent>();
            var lobby = Scenes.Lobby(true);
            // Lobby(true) adds the version check, which starts the lobby itself; this waits up to
            // 30 s for the lobby music before reporting whether the login form is shown.
            Run(() => Playing("BGM_Lobby"), 30f);
            Console.WriteLine("lobby is up after the version check: login form " + (lobby.Login.gameObject.activeInHierarchy ? "shown" : "hidden"));

            // --login takes the next two words as ID and password, typed straight into the fields
            // before the Login button's onClick is invoked.
            int at = words.IndexOf("--login");
            if (at >= 0)
            {
                lobby.Id.text = words[at + 1];
                lobby.Pw.text = words[at + 2];
                Console.WriteLine($"typing {words[at + 1]} and pressing Login");
                lobby.Buttons["Login"].onClick.Invoke();
                // Waits up to 15 s for a popup after the login attempt, then presses the last
                // button on the newest one.
                Run(() => popupsSeen.Count > 0, 15f);
                Press(popupsSeen.Last());
                Run(() => false, 1f);
                Console.WriteLine("still on the login form: " + lobby.Login.gameObject.activeInHierarchy);
            }

            at = words.IndexOf("--stage");
            if (at >= 0)
            {
                // The word after --stage names the stage; an optional next word is the program the
                // device plays.
                PlayStage(words[at + 1], at + 2 < words.Count ? words[at + 2] : "init, forward 30, check");
            }
            return 0;
        }

        /// <summary>The objects of a scene that is loaded (the kept managers stay): Middle goes on to the scene asked for.</summary>
        public static void BuildScene(string name)
        {
            // Lobby(false) has no version check to start the lobby, so Set_Start is called here
            // instead.
            if (name == "Middle") GP_ProgramManager.Instance.Set_LoadScene("");
            else if (name == "3D_Step1") Scenes.Step1();
            else if (name == "Lobby") Scenes.Lobby(false).Lobby.Set_Start();
            else Console.WriteLine($"(this example builds no objects for the scene {name})");
        }

        /// <summary>A tried run begins behind the licence check: the user is set as a successful login leaves it.</summary>
        static void PlayStage(string stage, string program)
        {
            GP_ProgramManager.Instance.user = new User { email = "alice@example.com", name = "Alice", memberSeq = "1001" };
            Console.WriteLine($"trying the stage {stage} behind the licence check");
            GP_ProgramManager.Instance.Set_LoadScene(stage);
            // Waits up to 5 s for the stage to become the active scene; without a port panel there
            // is nothing to connect, so the run ends there.
            Run(() => scene == stage, 5f);
            var panel = UnityEngine.Object.FindAnyObjectByType<GP_PortController>();
            if (panel == null) return;

            using var blocks = new BlockDevice();
            Console.WriteLine("device stand-in on " + blocks.PortPath + ", playing: " + program);
            // Play runs on a worker task while the frame loop keeps running here; the using
            // disposes the device when PlayStage returns.
            var play = Task.Run(() => blocks.Play(program, new DeviceLog()));
            var dropdown = panel.GetComponentInChildren<TMP_Dropdown>();
            // The device's port path becomes the last option and is selected without
            // onValueChanged firing, so only Confirm acts on it.
            dropdown.AddOptions(new List<string> { blocks.PortPath });
            dropdown.SetValueWithoutNotify(dropdown.options.Count - 1);
            Console.WriteLine("choosing " + blocks.PortPath + " in the port list and confirming");
            // Count taken before Confirm: a popup arriving within 5 s is pressed; the next one,
            // waited for up to 60 s, is kept as the result.
            int seen = popupsSeen.Count;
            Engine.GetField<UnityEngine.UI.Button>(panel, "btn_Confirm").onClick.Invoke();
            if (Run(() => popupsSeen.Count > seen, 5f)) Press(popupsSeen.Last());
            seen = popupsSeen.Count;
            Run(() => popupsSeen.Count > seen, 60f);
            Run(() => play.IsCompleted, 15f);
            Run(() => false, 1f);
            var result = popupsSeen.Last();
            if (result.GetComponentsInChildren<TMP_Text>().Last().text == "Main")
            {
                Press(result);
                Run(() => Playing("BGM_Lobby"), 10f);
            }
        }

        /// <summary>
        /// Watch runs before each test of the condition, so changes are printed even when the
        /// condition never holds; PlayStage uses the result to tell whether a popup came in time.
        /// </summary>
        static bool Run(Func<bool> until, float seconds) => Engine.RunUntil(() =>
        {
            Watch();
            return until();
        }, seconds);

        static void Press(GP_PopupController popup)
        {
            Console.WriteLine("pressing " + popup.GetComponentsInChildren<TMP_Text>().Last().text);
            popup.GetComponentsInChildren<UnityEngine.UI.Button>().Last().onClick.Invoke();
        }

        static bool Playing(string clip) =>
            UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Any(s => s.isPlaying && s.clip != null && s.clip.name == clip);

        /// <summary>Prints what changed on screen this frame: the scene, new popups, sounds started, the character's cell.</summary>
        static void Watch()
        {
            if (SceneManager.GetActiveScene().name != scene)
            {
                scene = SceneManager.GetActiveScene().name;
                Console.WriteLine("== scene " + scene);
            }
            // Only names ending in (Clone), as Unity names Instantiate copies, count, so the
            // inactive templates built by Scenes.Managers are not reported.
            foreach (var popup in UnityEngine.Object.FindObjectsByType<GP_PopupController>(FindObjectsSortMode.None).Where(p => p.name.EndsWith("(Clone)")))
            {
                if (!popupsSeen.Contains(popup))
                {
                    popupsSeen.Add(popup);
                    var texts = popup.GetComponentsInChildren<TMP_Text>().Select(t => t.text);
                    Console.WriteLine("[popup] " + string.Join(" | ", texts));
                }
            }
            var now = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
                .Where(s => s.isPlaying && s.clip != null).Select(s => s.clip.name).ToHashSet();
            foreach (var clip in now.Except(playing))
            {
                Console.WriteLine("[sound] " + clip);
            }
            playing = now;
            var character = GP_CharacterManager.Instance;
            if (character)
            {
                var p = character.transform.position;
                // Position rounded to whole cells on x and z, e.g. (0.4, 0, 2.6) reads as cell (0,
                // 3).
                string c = $"cell ({Mathf.RoundToInt(p.x)}, {Mathf.RoundToInt(p.z)}) facing {character.CurrentDirection}";
                // Nothing is printed while the character IsBusy, so only positions where it is not
                // busy appear.
                if (c != cell && !character.IsBusy)
                {
                    cell = c;
                    Console.WriteLine("[character] " + c);
                }
            }
        }

        /// <summary>The device's own log lines, marked as the device's.</summary>
        sealed class DeviceLog : TextWriter
        {
            /// <summary>
            /// Characters of the line being built; each '\n' prints it with the [device] mark and
            /// clears it, and the newline itself is not kept.
            /// </summary>
            readonly StringBuilder line = new StringBuilder();

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                if (value != '\n')
                {
                    line.Append(value);
                    return;
                }
                Console.WriteLine("[device] " + line);
                line.Clear();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Allavex;
using Allavex.CodingBlock;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CodingBlock.Tests
{
    /// <summary>
    /// The UI and props that a stage scene holds beside the character (see CharacterWorld): talk boxes, small bubbles,
    /// hole fader, gradient fader, port panel, hint, step progress, root fairy, buttons, camera rig; and the stage
    /// controller wired to them as the scene would.
    /// </summary>
    public static class StageWorld
    {
        /// <summary>
        /// Handles to everything that Build creates, for the tests to press and inspect.
        /// </summary>
        public class Ui
        {
            public GP_Manager_TalkBox Talk;
            public GP_TextBox[] Boxes;                 // 0 right, 1 left speaker
            public GP_TalkBubble_Small[] Bubbles;      // small bubbles of speakers 0 and 1
            public GP_HoleFade Hole;
            public GameObject HoleGroup;               // shown while the hole fader works
            public GP_Fader_Gradient_LR Fader;
            public GP_PortController Port;             // inactive until a stage asks for the port
            public GP_Hint Hint;                       // inactive, two pages
            public GP_StepProgress Progress;
            public Slider Slider;                      // the progress slider (slider_Progress)
            public Image[] StageImages;
            public Sprite[] Normal, On;
            public TrailRenderer Fairy;
            public Button Retry, HintButton, Mission;
            public Button[] LoadStage;                 // not interactable until a stage unlocks them
            public ParticleSystem Catch;
            public GameObject Success;
            public Transform Cam;                      // the camera rig (trs_Cam)
            public readonly List<string> Scenes = new List<string>(); // scenes loaded since Build, Middle included
        }

        static Button Button(Transform parent, string name, bool interactable = true)
        {
            var b = TestScene.Button(parent, name);
            b.interactable = interactable;
            return b;
        }

        /// <summary>
        /// The object gets a RectTransform from the start so UI components can sit on it. When T is
        /// RectTransform, the existing one is returned. With false, SetParent keeps local values.
        /// </summary>
        static T Rect<T>(string name, Transform parent, bool active = true) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            if (!active) go.SetActive(false);
            return go.GetComponent<T>() ?? go.AddComponent<T>();
        }

        /// <summary>
        /// The root stays inactive until every field is set, so the text box's Awake sees a
        /// complete wiring.
        /// </summary>
        static GP_TextBox TextBox(Transform parent, int idx)
        {
            var root = TestScene.Obj("TextBox" + idx, parent, false);
            var popuped = TestScene.Comp<CanvasGroup>("Popuped", root.transform);
            var nextBack = TestScene.Comp<CanvasGroup>("NextBack", root.transform);
            // There is one back image for each Type_TalkEmotion name, and only the first starts
            // shown.
            var backs = Enum.GetNames(typeof(Type_TalkEmotion)).Select((n, i) =>
            {
                var img = TestScene.Comp<Image>("Back_" + n, popuped.transform);
                img.gameObject.SetActive(i == 0);
                return img;
            }).ToArray();
            var box = TestScene.Comp<CanvasGroup>("TalkBox", root.transform);
            box.gameObject.SetActive(false);
            var close = Button(box.transform, "Close");
            // The close button starts hidden. TalkThrough presses it only when a talk shows it.
            close.gameObject.SetActive(false);
            var tb = root.AddComponent<GP_TextBox>();
            TestScene.Set(tb, ("group_Popuped", popuped), ("group_NextBack", nextBack), ("img_Talkback", backs),
                ("group_TalkBox", box), ("txt_Name", TestScene.Text(box.transform, "Name")),
                ("txt_Descript", TestScene.Text(box.transform, "Descript")), ("btn_Next", Button(box.transform, "Next")),
                ("btn_Close", close), ("img_Blinker", TestScene.Comp<Image>("Blinker", box.transform)));
            root.SetActive(true);
            return tb;
        }

        static GP_TalkBubble_Small Bubble(Transform parent, int idx, Transform anchor)
        {
            var bubble = Rect<RectTransform>("Bubble" + idx, parent, false);
            var sb = bubble.gameObject.AddComponent<GP_TalkBubble_Small>();
            TestScene.Set(sb, ("rt_My", bubble), ("trs_Bubble", bubble), ("anchor_Bubble", anchor),
                ("txt_Main", (TMP_Text)TestScene.Comp<TextMeshProUGUI>("Text", bubble)),
                ("rt_Helper", Rect<RectTransform>("Helper", parent)));
            // Zero scale before activation means the bubble starts out invisible.
            bubble.localScale = Vector3.zero;
            bubble.gameObject.SetActive(true);
            return sb;
        }

        /// <summary>Builds the stage UI (after TestScene.Loaded or CharacterWorld.Build) with the given number of
        /// stage buttons and progress images; the bubbles hang over anchor (default: a point at the origin). Records
        /// every scene load in Ui.Scenes and makes the Middle scene's call.</summary>
        public static Ui Build(int stages = 6, Transform anchor = null)
        {
            var ui = new Ui();
            // This replaces any earlier builder. It records every load and acts as the Middle
            // scene by continuing to the stored target.
            Engine.SceneBuilder = name =>
            {
                ui.Scenes.Add(name);
                if (name == "Middle") GP_ProgramManager.Instance.Set_LoadScene("");
            };
            var canvas = Rect<Canvas>("StageCanvas", null, false).transform;
            ((RectTransform)canvas).sizeDelta = new Vector2(1920f, 1080f);

            var talk = TestScene.Obj("TalkBoxes", canvas, false);
            ui.Boxes = new[] { TextBox(talk.transform, 0), TextBox(talk.transform, 1) };
            anchor = anchor ?? TestScene.Obj("BubbleAnchor").transform;
            ui.Bubbles = new[] { Bubble(talk.transform, 0, anchor), Bubble(talk.transform, 1, anchor) };
            ui.Talk = TestScene.Set(talk.AddComponent<GP_Manager_TalkBox>(), ("textBoxes", ui.Boxes), ("smallBoxes", ui.Bubbles));
            talk.SetActive(true);

            ui.HoleGroup = TestScene.Obj("HoleGroup", canvas, false);
            var hole = TestScene.Obj("Hole", ui.HoleGroup.transform).transform;
            ui.Hole = TestScene.Set(TestScene.Obj("HoleFade", canvas).AddComponent<GP_HoleFade>(), ("group_Fade", ui.HoleGroup),
                ("trs_Hole", hole), ("scale_FadeIn", Vector3.one * 20f), ("scale_FadeOut", Vector3.zero));

            var faderRt = Rect<RectTransform>("GradientFader", canvas, false);
            // The gradient fader is 3840 wide, twice the canvas width.
            faderRt.sizeDelta = new Vector2(3840f, 1080f);
            ui.Fader = TestScene.Set(TestScene.Obj("Fader", canvas).AddComponent<GP_Fader_Gradient_LR>(), ("rt_Canvas", (RectTransform)canvas),
                ("rt_Fader", faderRt), ("img_Gradients", new[] { Rect<Image>("Gradient", faderRt) }));

            var port = TestScene.Obj("PortPanel", canvas, false);
            var dd = TestScene.Comp<TMP_Dropdown>("Ports", port.transform);
            // The dropdown shows its option list through this template object.
            dd.template = TestScene.Obj("Template", dd.transform, false).AddComponent<RectTransform>();
            ui.Port = TestScene.Set(port.AddComponent<GP_PortController>(), ("portDropdown", dd), ("closeButton", Button(port.transform, "Close")),
                ("refreshButton", Button(port.transform, "Refresh")), ("tutorialButton", Button(port.transform, "Tutorial")),
                ("btn_Confirm", Button(port.transform, "Confirm")));

            var hint = TestScene.Obj("Hint", canvas, false);
            var pages = TestScene.Obj("Pages", hint.transform).transform;
            // Two hint pages, with only the first shown.
            TestScene.Obj("Page0", pages);
            TestScene.Obj("Page1", pages, false);
            ui.Hint = TestScene.Set(hint.AddComponent<GP_Hint>(), ("closeButton", Button(hint.transform, "Close")), ("parent_HintIMG", pages),
                ("btn_Next", Button(hint.transform, "Next")), ("btn_Prev", Button(hint.transform, "Prev")));

            ui.Slider = TestScene.Comp<Slider>("Progress", canvas);
            // The slider's maximum, stage images and both sprite sets all have one entry per
            // stage, by index.
            ui.Slider.maxValue = stages;
            ui.StageImages = Enumerable.Range(0, stages).Select(i => TestScene.Comp<Image>("Stage" + i, ui.Slider.transform)).ToArray();
            // Sprites carry only names, so tests can tell the Normal and On sprites apart.
            ui.Normal = Enumerable.Range(0, stages).Select(i => new Sprite { name = "Normal" + i }).ToArray();
            ui.On = Enumerable.Range(0, stages).Select(i => new Sprite { name = "On" + i }).ToArray();
            ui.Progress = TestScene.Set(ui.Slider.gameObject.AddComponent<GP_StepProgress>(), ("slider", ui.Slider),
                ("img_Stage", ui.StageImages), ("spr_Normal", ui.Normal), ("spr_On", ui.On));

            ui.Retry = Button(canvas, "Retry");
            ui.HintButton = Button(canvas, "HintButton");
            ui.Mission = Button(canvas, "Mission");
            // Stage buttons start non-interactable; a stage has to unlock them.
            ui.LoadStage = Enumerable.Range(0, stages).Select(i => Button(canvas, "LoadStage" + i, false)).ToArray();
            canvas.gameObject.SetActive(true);

            ui.Fairy = TestScene.Obj("RootFairy", null, false).AddComponent<TrailRenderer>();
            ui.Catch = TestScene.Comp<ParticleSystem>("CatchParticle");
            ui.Success = TestScene.Obj("SuccessParticle", null, false);
            ui.Cam = TestScene.Obj("CameraRig").transform;
            return ui;
        }

        /// <summary>Adds the stage controller T on a new object, wires every common field that T has (m_Text, holeFader,
        /// fader, portController, Hint, buttons, slider_Progress, rootFairy, btn_LoadStage, particles, trs_Cam,
        /// failTalkBubble, loco_Player/loco from the character), then the given fields, and activates it (Awake, then
        /// Start on the next frame).</summary>
        public static T Stage<T>(Ui ui, CharacterWorld.World w, params (string field, object value)[] fields) where T : GP_StepController
        {
            var go = TestScene.Obj(typeof(T).Name, null, false);
            var c = go.AddComponent<T>();
            var common = new (string, object)[]
            {
                ("m_Text", ui.Talk), ("holeFader", ui.Hole), ("fader", ui.Fader), ("portController", ui.Port), ("Hint", ui.Hint),
                ("RetryButton", ui.Retry), ("HintButton", ui.HintButton), ("MissionButton", ui.Mission),
                ("slider_Progress", ui.Slider), ("rootFairy", ui.Fairy), ("btn_LoadStage", ui.LoadStage), ("CatchParticle", ui.Catch),
                ("SuccessParticle", ui.Success), ("trs_Cam", ui.Cam), ("failTalkBubble", ui.Bubbles[0]),
                ("loco_Player", w?.Loco), ("loco", w?.Loco),
            };
            // Given fields come after the common ones, so a given field with a common name
            // overrides it. Null values, such as the loco fields when w is null, are skipped, as
            // are fields T lacks, so one list serves every stage class.
            foreach (var (f, v) in common.Concat(fields))
            {
                if (v != null && Has(typeof(T), f)) Engine.SetField(c, f, v);
            }
            go.SetActive(true);
            return c;
        }

        static bool Has(Type t, string field)
        {
            // Base types are walked because GetField does not return private fields declared in
            // base classes.
            for (; t != null; t = t.BaseType)
            {
                if (t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null) return true;
            }
            return false;
        }

        /// <summary>Talk groups: group i holds counts[i] items keyed "Talk{i}_{j}" by speaker 0, the last by speaker 1.</summary>
        public static TalkGroup[] Talks(params int[] counts) => counts.Select((n, i) => new TalkGroup
        {
            talks = Enumerable.Range(0, n).Select(j => new TalkItem
            {
                idx_Talker = j == n - 1 && n > 1 ? 1 : 0, name = "Name" + i, description = $"Talk{i}_{j}",
            }).ToArray(),
        }).ToArray();

        /// <summary>Transforms at the given points (pos_Start, pos_Cam, cell_StartPoint and the like).</summary>
        public static Transform[] Points(params Vector3[] points) =>
            points.Select((p, i) => { var t = TestScene.Obj("Point" + i).transform; t.position = p; return t; }).ToArray();

        /// <summary>A fairy route (obj_Lines entry): an object with a child at each point.</summary>
        public static GameObject Line(params Vector3[] points)
        {
            // The line object sits at the first point. Each point, the first included, gets a Node
            // child at that world position.
            var line = TestScene.Obj("Line");
            line.transform.position = points[0];
            foreach (var p in points)
            {
                TestScene.Obj("Node", line.transform).transform.position = p;
            }
            return line;
        }

        /// <summary>The talk box of the current speaker.</summary>
        public static GP_TextBox Box(Ui ui) => ui.Boxes[Math.Max(0, Engine.GetField<int>(ui.Talk, "nowTalker"))];

        /// <summary>Whether the current speaker's talk box is open.</summary>
        public static bool Talking(Ui ui) => Engine.GetField<CanvasGroup>(Box(ui), "group_TalkBox").gameObject.activeSelf;

        /// <summary>The key that the current speaker's box shows.</summary>
        public static string TalkKey(Ui ui) =>
            Engine.GetField<string>(Engine.GetField<TMP_Text>(Box(ui), "txt_Descript").GetComponent<GP_TextSetter_TMP>(), "key");

        /// <summary>Waits for a talk, presses next through it (and its close button when it ends with one) until it
        /// has closed and its close action ran; returns the keys shown.</summary>
        public static List<string> TalkThrough(Ui ui)
        {
            var keys = new List<string>();
            Engine.RunUntil(() => Talking(ui), 10f);
            // The talk list is read once its box is open. Each line gets 0.35 s of engine time
            // before its key is read and next is pressed.
            var talks = Engine.GetField<TalkItem[]>(ui.Talk, "talks");
            while (Engine.GetField<int>(ui.Talk, "idx_Talk") < talks.Length)
            {
                Engine.Wait(0.35f);
                keys.Add(TalkKey(ui));
                Engine.GetField<Button>(Box(ui), "btn_Next").onClick.Invoke();
            }
            var close = Engine.GetField<Button>(Box(ui), "btn_Close");
            // Only talks that end with a close button show it.
            if (close.gameObject.activeSelf) close.onClick.Invoke();
            // This gives the box time to close and run its close action.
            Engine.Wait(0.4f);
            return keys;
        }

        /// <summary>Waits for the port panel and closes it with its close button (as a child with the port already
        /// connected would).</summary>
        public static void ClosePort(Ui ui)
        {
            // Waits until the panel is active in the hierarchy, parents included. One frame then
            // passes before close is pressed, and two after.
            Engine.RunUntil(() => ui.Port.gameObject.activeInHierarchy, 10f);
            Engine.Step();
            Engine.GetField<Button>(ui.Port, "closeButton").onClick.Invoke();
            Engine.Step(2);
        }
    }
}

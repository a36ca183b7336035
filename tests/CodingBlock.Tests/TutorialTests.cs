/*
 * Tests each tutorial-related component by pressing its UI buttons and advancing time, then
 * asserting what is shown, what the talk bubble says and which scene loads next. Each component is
 * added to an inactive object and its fields are filled through Set before the object is
 * activated, so its startup code runs with every reference in place. Time moves only through
 * Engine.Wait, Step and RunUntil, so the assertions depend on the exact order of clicks and waits.
 * StartTutorial refills the shared fields for each tutorial test, and the Hint test reassigns next
 * and prev itself.
 */
using System.Linq;
using Allavex;
using Allavex.CodingBlock;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static CodingBlock.Tests.TestScene;

namespace CodingBlock.Tests
{
    /// <summary>The tutorials.</summary>
    public class TutorialTests
    {
        /// <summary>
        /// Loaded state from StartTutorial or Managers; the Controller and Hint tests read its
        /// Program values.
        /// </summary>
        Persistent p;
        TMP_Text bubble;
        /// <summary>
        /// The bubble's four navigation buttons, which the tutorial components receive as fields
        /// and the tests click through onClick.
        /// </summary>
        Button next, prev, exit, skip;

        /// <summary>
        /// Name of the active scene; tests poll it with RunUntil to see where a tutorial sends the
        /// player.
        /// </summary>
        static string Scene => SceneManager.GetActiveScene().name;

        /// <summary>
        /// Makes n objects named P0 to P(n-1) and returns their transforms, for use as path or
        /// position targets.
        /// </summary>
        static Transform[] Points(int n) => Enumerable.Range(0, n).Select(i => Obj("P" + i).transform).ToArray();

        /// <summary>
        /// Adds T to an object created inactive and fills its named fields, so the part stays
        /// hidden until the tutorial turns it on.
        /// </summary>
        static T Part<T>(string name, params (string, object)[] fields) where T : GP_TutoOBJ =>
            Set(Obj(name, null, false).AddComponent<T>(), fields);

        /// <summary>The managers, the Middle scene's call, and the talk bubble with its four buttons.</summary>
        void StartTutorial(string scene)
        {
            TestScene.Reset(scene);
            p = Loaded();
            // When the Middle scene is requested, this runs Set_LoadScene with an empty name, as
            // that scene would, so a load can go on to the scene the tests wait for.
            Engine.SceneBuilder = name =>
            {
                if (name == "Middle") GP_ProgramManager.Instance.Set_LoadScene("");
            };
            var canvas = Comp<Canvas>("TutoCanvas").transform;
            bubble = Comp<TextMeshProUGUI>("Bubble", canvas);
            next = Button(canvas, "Next");
            prev = Button(canvas, "Prev");
            exit = Button(canvas, "Exit");
            skip = Button(canvas, "Skip");
        }

        [Fact]
        public void Tutorial01_PopsEachBubble_ShowsEachPart_AndEndsWithRetry()
        {
            StartTutorial("Tutorial1");
            var mats = new[] { new Material(), new Material() };
            var buttons = new[] { Comp<Renderer>("Btn0"), Comp<Renderer>("Btn1") };
            var lights = new[] { Obj("Light0", null, false), Obj("Light1", null, false) };
            var baseBlock = Part<GP_Tuto01_BaseBlock>("BaseBlock", ("rend_Buttons", buttons), ("obj_Light", lights),
                ("mat_State", mats), ("pos_BaseBlock", Points(2)), ("trs_Cable", Obj("Cable", null, false).transform),
                ("pos_Cable", Points(2)));
            var usb = Obj("USB");
            var usbPath = Points(3);
            // Moves the second USB path point to x = 5, so the check that the USB has passed x > 1
            // shows it moved along the path.
            usbPath[1].localPosition = new Vector3(5, 0, 0);
            var pcPos = Points(2);
            // The Pairing step is expected to put the PC at this second position, (0, 0, 9).
            pcPos[1].position = new Vector3(0, 0, 9);
            var pc = Part<GP_Tuto01_PC>("PC", ("obj_MoveUSB", usb), ("pos_MoveUSB", usbPath), ("pos_PC", pcPos));
            var devPopup = Obj("DevPopup", null, false);
            var dev = Part<GP_Tuto01_DeviceManager>("DeviceManager", ("btn_OpenDeviceManager", Button(null, "Open")),
                ("obj_Popup", new[] { devPopup }));
            // The order must match the tutorial's pages: intro, base block, PC, device manager,
            // port, pairing. That is six parts for the six text keys below.
            var parts = new GP_TutoOBJ[]
            {
                Part<GP_TutoOBJ>("Intro"), baseBlock, pc, dev, Part<GP_Tuto01_SetPort>("SetPort"),
                Part<GP_Tuto01_Pairing>("Pairing", ("linkedOBJ", new GP_TutoOBJ[] { baseBlock, pc }))
            };
            var go = Obj("Tutorial", null, false);
            Set(go.AddComponent<GP_Tutorial_01>(), ("txt_Tutorial", Enumerable.Range(0, 6).Select(i => "Tuto1_" + i).ToArray()),
                ("trs_TalkBubble", Obj("BubbleRoot").transform), ("txt_Bubble", bubble), ("btn_Next", next), ("btn_Prev", prev),
                ("btn_Exit", exit), ("btn_Skip", skip), ("obj_TutoOBJ", parts));
            // Activated only after every field is set, since the tutorial reads them when it
            // starts.
            go.SetActive(true);

            const string intro = "Hi! Let's link the coding block to the PC.";
            Engine.Wait(0.5f);
            Assert.True(parts[0].gameObject.activeSelf);
            // After half a second the bubble holds a typed prefix of the intro, more than three
            // characters but not the whole line.
            Assert.True(bubble.text.Length > 3 && bubble.text.Length < intro.Length && intro.StartsWith(bubble.text));
            // Skip completes the line at once and hides itself. The later wait checks that typing
            // does not resume.
            skip.onClick.Invoke();
            Assert.Equal(intro, bubble.text);
            Assert.False(skip.gameObject.activeSelf);
            Engine.Wait(0.5f);
            Assert.Equal(intro, bubble.text);

            next.onClick.Invoke();
            // Two frames let the page switch run before the base block and its button material are
            // checked.
            Engine.Step(2);
            Assert.False(parts[0].gameObject.activeSelf);
            Assert.True(baseBlock.gameObject.activeSelf && prev.gameObject.activeSelf);
            // Showing the base block gives the first button the second state material.
            Assert.Same(mats[1], buttons[0].material);

            next.onClick.Invoke();
            Engine.Wait(1f);
            Assert.False(baseBlock.gameObject.activeSelf);
            Assert.True(pc.gameObject.activeSelf && usb.transform.localPosition.x > 1f);
            Assert.StartsWith("Plug", bubble.text);

            next.onClick.Invoke();
            // The first Next on the device manager page opens its popup, and the second leaves the
            // page.
            Assert.True(devPopup.activeSelf);
            next.onClick.Invoke();
            Assert.False(dev.gameObject.activeSelf || devPopup.activeSelf);
            Assert.True(parts[4].gameObject.activeSelf);

            next.onClick.Invoke();
            Engine.Step();
            Assert.True(parts[5].gameObject.activeSelf && baseBlock.gameObject.activeSelf);
            Assert.Equal(new Vector3(0, 0, 9), pc.transform.position);

            next.onClick.Invoke();
            Engine.Step();
            // Going past the last page hides every part and opens the end popup with key EndTuto.
            Assert.Equal("EndTuto", PopupKey());
            Assert.False(parts[5].gameObject.activeSelf || baseBlock.gameObject.activeSelf || pc.gameObject.activeSelf);
            // Pressing the left button must reload Tutorial1, and the tutorial object is gone once
            // that scene is active.
            Press(Popups().Last(), right: false);
            Assert.True(Engine.RunUntil(() => go == null && Scene == "Tutorial1", 5f));
            // Nothing may have thrown during the whole run.
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void Tutorial02_StepsPhasesBackAndForth_RunsTheBlockPhase_AndQuitsToLobby()
        {
            StartTutorial("Tutorial2");
            var blocks = Enumerable.Range(0, 4).Select(i => Obj("Block" + i)).ToArray();
            var bunny = Comp<CanvasGroup>("Bunny");
            var final = Obj("FinalCheck");
            var runBubble = Obj("RunBubble", null, false);
            var vectors = Obj("Vectors");
            var go = Obj("Tutorial", null, false);
            Set(go.AddComponent<GP_Tutorial_02>(), ("str_Tuto", Enumerable.Range(0, 5).Select(i => "Tuto2_" + i).ToArray()),
                ("trs_Bubble", Obj("BubbleRoot").transform), ("txt_Bubble", bubble), ("group_TutoBunny", bunny),
                ("btn_Next", next), ("btn_Exit", exit), ("btn_Prev", prev), ("btn_Skip", skip), ("finalCheck", final),
                ("obj_3dViewIMG", Obj("View3d")), ("obj_TalkBubble", runBubble), ("txt_Vectors", vectors), ("obj_Blocks", blocks));
            go.SetActive(true);
            // After two frames only the first of the four blocks is visible.
            Engine.Step(2);
            bool[] Shown() => blocks.Select(b => b.activeSelf).ToArray();
            Assert.Equal(new[] { true, false, false, false }, Shown());

            next.onClick.Invoke();
            next.onClick.Invoke();
            // Two Next clicks reach the vectors page while the final check is still hidden.
            Assert.True(vectors.activeSelf && !final.activeSelf);
            // Prev hides the vectors again and shows the second block.
            prev.onClick.Invoke();
            Assert.Equal(new[] { false, true, false, false }, Shown());
            Assert.False(vectors.activeSelf);
            prev.onClick.Invoke();
            // Prev is hidden on the first page.
            Assert.False(prev.gameObject.activeSelf);

            next.onClick.Invoke();
            next.onClick.Invoke();
            next.onClick.Invoke();
            // Three more clicks reach the block run phase: the final check and run bubble appear,
            // while navigation and the bunny are hidden.
            Assert.True(final.activeSelf && runBubble.activeSelf);
            Assert.False(next.gameObject.activeSelf || prev.gameObject.activeSelf || bunny.gameObject.activeSelf);
            // The run bubble hides itself within seven seconds.
            Engine.Wait(7f);
            Assert.False(runBubble.activeSelf);

            next.onClick.Invoke(); // GP_Tutorial_2Final presses it after a successful run
            Engine.Wait(1f);
            // After the run the bunny comes back fully opaque with Next, and the bubble shows the
            // closing line.
            Assert.True(bunny.gameObject.activeSelf && bunny.alpha == 1f && next.gameObject.activeSelf);
            Assert.Equal("Well done!", bubble.text);

            next.onClick.Invoke();
            Engine.Step();
            Assert.Equal("EndTuto", PopupKey());
            // Pressing the popup's default button leads to the Lobby.
            Press(Popups().Last());
            Assert.True(Engine.RunUntil(() => Scene == "Lobby", 5f));
        }

        [Fact]
        public void TutorialController_PagesBackAndForth_EndsWithThePopup_AndExitLeavesLikeItsQuit()
        {
            StartTutorial("Tutorial2");
            // Exit is expected to return to this previous scene name.
            p.Program.name_BeforeScene = "Alice_2";
            var pages = new[] { Obj("Page0"), Obj("Page1", null, false), Obj("Page2", null, false) };
            Set(Comp<GP_TutorialController>("Controller"), ("prevButton", prev), ("nextButton", next), ("exitButton", exit),
                ("pages", pages));
            Engine.Step();
            next.onClick.Invoke();
            next.onClick.Invoke();
            prev.onClick.Invoke();
            // Next, Next, Prev from page 0 leaves page 1 as the only page shown.
            Assert.Equal(new[] { false, true, false }, pages.Select(g => g.activeSelf));
            Assert.True(prev.gameObject.activeSelf);
            prev.onClick.Invoke();
            Assert.False(prev.gameObject.activeSelf);

            next.onClick.Invoke();
            next.onClick.Invoke();
            // Two clicks from page 0 reach the last page with no popup yet. Only the next click
            // opens it.
            Assert.Empty(Popups());
            next.onClick.Invoke();
            Engine.Step();
            Assert.Equal("EndTuto", PopupKey());
            // Exit while the end popup is open still goes to the scene stored in name_BeforeScene.
            exit.onClick.Invoke();
            Assert.True(Engine.RunUntil(() => Scene == "Alice_2", 5f));
        }

        [Fact]
        public void TutorialAnimation_LoopsItsImagesWhileEnabled()
        {
            TestScene.Reset("Tutorial1");
            var host = Obj("Anim", null, false);
            var images = Enumerable.Range(0, 3).Select(i => Comp<Image>("Img" + i)).ToArray();
            foreach (var img in images) img.gameObject.SetActive(false);
            Set(host.AddComponent<GP_TutorialAnimation>(), ("images", images));
            bool[] Shown() => images.Select(i => i.gameObject.activeSelf).ToArray();

            host.SetActive(true);
            // Enabling the host shows the first image at once.
            Assert.Equal(new[] { true, false, false }, Shown());
            Engine.Wait(0.8f);
            // By 0.8 seconds the animation has moved to the second image, and by 2.2 seconds it
            // has looped back to the first of the three.
            Assert.Equal(new[] { false, true, false }, Shown());
            Engine.Wait(1.4f);
            Assert.Equal(new[] { true, false, false }, Shown());

            host.SetActive(false);
            Engine.Wait(1f);
            // While disabled, the shown image stays the first one.
            Assert.Equal(new[] { true, false, false }, Shown());
        }

        [Fact]
        public void Mission_NextShowsTheNextDescription_AndCloseGoesBackToTheFirst()
        {
            TestScene.Reset("Tutorial2");
            var host = Obj("Mission", null, false);
            var texts = Enumerable.Range(0, 3).Select(i => (TMP_Text)Comp<TextMeshProUGUI>("Des" + i, host.transform)).ToArray();
            var images = Enumerable.Range(0, 3).Select(i => Comp<Image>("Img" + i, host.transform)).ToArray();
            // Only the first description and image start visible.
            for (int i = 1; i < 3; i++)
            {
                texts[i].gameObject.SetActive(false);
                images[i].gameObject.SetActive(false);
            }
            var close = Button(null, "Close");
            var nextDes = Button(null, "Next");
            Set(host.AddComponent<GP_Mission>(), ("closeButton", close), ("nextButton", nextDes), ("desTexts", texts),
                ("missionImages", images));
            host.SetActive(true);
            Engine.Step();
            // Single throws unless exactly one index has both its text and image active.
            int Shown() => Enumerable.Range(0, 3).Single(i => texts[i].gameObject.activeSelf && images[i].gameObject.activeSelf);

            nextDes.onClick.Invoke();
            Assert.Equal(1, Shown());
            // Close hides the mission and resets the shown description to the first.
            close.onClick.Invoke();
            Assert.False(host.activeSelf);
            Assert.Equal(0, Shown());

            // Reopening starts from the first description again, so Next gives index 1.
            host.SetActive(true);
            nextDes.onClick.Invoke();
            Assert.Equal(1, Shown());
        }

        [Fact]
        public void Hint_PagesWithNextAndPrev_AndPausesWhileOpen()
        {
            TestScene.Reset("Alice_1");
            // Managers is used instead of StartTutorial because no tutorial canvas is needed here.
            p = Managers();
            var hint = Obj("Hint", null, false);
            var pages = Obj("Pages", hint.transform).transform;
            // Only the first of the three hint images starts active.
            for (int i = 0; i < 3; i++) Obj("Img" + i, pages, i == 0);
            var close = Button(hint.transform, "Close");
            next = Button(hint.transform, "Next");
            prev = Button(hint.transform, "Prev");
            Set(hint.AddComponent<GP_Hint>(), ("closeButton", close), ("parent_HintIMG", pages), ("btn_Next", next), ("btn_Prev", prev));
            // Prev starts hidden because the hint opens on its first page.
            prev.gameObject.SetActive(false);
            hint.SetActive(true);
            Engine.Step();
            // Opening the hint pauses the program.
            Assert.True(p.Program.IsPause);
            bool[] Shown() => Enumerable.Range(0, 3).Select(i => pages.GetChild(i).gameObject.activeSelf).ToArray();

            next.onClick.Invoke();
            // On a middle page both Next and Prev are visible.
            Assert.True(next.gameObject.activeSelf && prev.gameObject.activeSelf);
            next.onClick.Invoke();
            Assert.Equal(new[] { false, false, true }, Shown());
            // Next hides on the last page.
            Assert.False(next.gameObject.activeSelf);
            prev.onClick.Invoke();
            prev.onClick.Invoke();
            Assert.Equal(new[] { true, false, false }, Shown());
            Assert.False(prev.gameObject.activeSelf);

            close.onClick.Invoke();
            // Close unpauses the program and hides the hint.
            Assert.False(p.Program.IsPause || hint.activeSelf);
        }
    }
}

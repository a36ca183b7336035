/*
 * Exercises the persistent popup manager and a set of small scene components in the test engine.
 * The constructor resets the scene and loads the persistent managers, which every test reaches
 * through p. Components are usually added to inactive objects, have their private fields set by
 * name, and are only then activated. Because Unity defers Awake and OnEnable on an inactive object
 * until it is activated, those methods see the wired fields. Timing checks advance the engine with
 * Step or Wait and then assert on counters, active flags and transforms.
 */
using System.Linq;
using Allavex;
using Allavex.CodingBlock;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace CodingBlock.Tests
{
    public class PopupSceneTests
    {
        readonly TestScene.Persistent p;

        public PopupSceneTests()
        {
            TestScene.Reset();
            p = TestScene.Loaded();
        }

        [Fact]
        public void EveryComponentLivesInAFileOfItsName_SoThatTheEngineBindsItInTheScenes()
        {
            // Collects every .cs file name under the project, without extension.
            var files = System.IO.Directory.GetFiles(Engine.ProjectPath, "*.cs", System.IO.SearchOption.AllDirectories)
                .Select(System.IO.Path.GetFileNameWithoutExtension).ToHashSet();
            // Every MonoBehaviour subclass in the game assembly must have a file of the same name;
            // any type without one is listed in the failure.
            var scripts = typeof(GP_ProgramManager).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(MonoBehaviour)));
            Assert.Empty(scripts.Where(t => !files.Contains(t.Name)).Select(t => t.Name));
        }

        [Fact]
        public void PopupsOpenFromTheTemplateAndCloseOnTheirButton()
        {
            int right = 0, left = 0;
            // The fourth argument increments left and the fifth increments right; a default Press
            // then yields (1, 0), so it fires the fifth.
            p.Popup.ResultPopupShow("Req_Play", "Yes", "Cancle", () => left++, () => right++);
            var popup = TestScene.Popups().Single();
            Assert.Equal(p.View, popup.transform.parent);
            Assert.Equal("Req_Play", TestScene.PopupKey());
            // A result popup shows its first button; a confirm popup hides it, as the check below
            // shows.
            Assert.True(popup.GetComponentsInChildren<Button>().First().gameObject.activeSelf);

            TestScene.Press(popup);
            Engine.Step();
            Assert.Equal((1, 0), (right, left));
            Assert.Empty(TestScene.Popups());

            p.Popup.ConfirmPopupShow("NoInternet", "", "Ok", null, null);
            var ok = TestScene.Popups().Single();
            // Inactive children are included so the hidden first button is still found.
            Assert.False(ok.GetComponentsInChildren<Button>(true).First().gameObject.activeSelf);

            bool closed = false;
            p.Popup.PortConnectPopupShow("ConnectedPort", "Ok", () => closed = true);
            // The confirm popup is still open, so Last picks the newer port popup.
            TestScene.Press(TestScene.Popups().Last());
            Assert.True(closed);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void FadesCallTheirActionWhenTheTweenEnds()
        {
            var fade = Engine.GetField<Image>(p.Popup, "img_Fade");
            int faded = 0;
            p.Popup.Set_Fade(false, () => faded++);
            // The action has not run after 0.2 seconds but has run after 0.4, so it fires when the
            // tween ends, not when it starts.
            Engine.Wait(0.2f);
            Assert.Equal(0, faded);
            Engine.Wait(0.2f);
            Assert.Equal(1, faded);
            Assert.True(fade.gameObject.activeSelf);
            // Fading the other way leaves the fade image inactive at the end.
            p.Popup.Set_Fade(true);
            Engine.Wait(0.4f);
            Assert.False(fade.gameObject.activeSelf);

            var hole = TestScene.Obj("HoleFade", null, false).AddComponent<GP_HoleFade>();
            var group = TestScene.Obj("Group");
            var trs = TestScene.Obj("Hole").transform;
            // scale_FadeOut is zero, so the finished fade-out is checked as the hole's scale
            // reaching Vector3.zero.
            TestScene.Set(hole, ("group_Fade", group), ("trs_Hole", trs), ("scale_FadeIn", Vector3.one * 10), ("scale_FadeOut", Vector3.zero));
            hole.gameObject.SetActive(true);
            hole.Set_Fade(false, () => faded++);
            Engine.Wait(0.8f);
            Assert.Equal((2, Vector3.zero), (faded, trs.localScale));
            hole.Set_Fade(true);
            Engine.Wait(0.8f);
            Assert.False(group.activeSelf);

            // An empty gradient array is enough; the fade still completes, calls its action, and
            // hides the fader.
            var lr = TestScene.Obj("Gradient", null, false).AddComponent<GP_Fader_Gradient_LR>();
            var fader = TestScene.Obj("Fader").AddComponent<RectTransform>();
            TestScene.Set(lr, ("rt_Canvas", TestScene.Obj("Canvas").AddComponent<RectTransform>()), ("rt_Fader", fader),
                ("img_Gradients", new Image[0]));
            lr.gameObject.SetActive(true);
            lr.Set_Fade(false, () => faded++);
            Engine.Wait(1.2f);
            Assert.Equal(3, faded);
            Assert.False(fader.gameObject.activeSelf);
        }

        [Fact]
        public void NetworkBlockStaysUpUntilEveryRequestHasEnded()
        {
            var back = Engine.GetField<CanvasGroup>(p.Popup, "group_NetworkBack");
            // The block keeps a count: two requests go up, and one ending leaves it fully shown at
            // alpha 1.
            p.Popup.Set_NetworkBlock(true);
            Engine.Step();
            p.Popup.Set_NetworkBlock(true);
            Engine.Wait(0.5f);
            p.Popup.Set_NetworkBlock(false);
            Engine.Wait(0.5f);
            Assert.True(back.gameObject.activeSelf);
            Assert.Equal(1f, back.alpha, 3);
            // Only the second false, matching the second true, takes it down.
            p.Popup.Set_NetworkBlock(false);
            Engine.Wait(0.5f);
            Assert.False(back.gameObject.activeSelf);
        }

        [Fact]
        public void ClearPopupButtonsStopItsSequenceAndCallTheirAction()
        {
            var clear = TestScene.Obj("Clear", null, false).AddComponent<GP_ClearPopup>();
            var group = TestScene.Obj("Group", clear.transform).AddComponent<CanvasGroup>();
            // Four pop targets and four titles, one title per language index.
            var pop = Enumerable.Range(0, 4).Select(i => TestScene.Obj("Pop" + i, group.transform).transform).ToArray();
            var titles = Enumerable.Range(0, 4).Select(i => TestScene.Obj("Title" + i, group.transform, false)).ToArray();
            var restart = TestScene.Button(group.transform, "Restart");
            TestScene.Set(clear, ("group_Popup", group), ("popTarget", pop), ("group_Button", TestScene.Obj("Buttons").AddComponent<CanvasGroup>()),
                ("btn_Restart", restart), ("btn_End", TestScene.Button(group.transform, "End")), ("obj_Titles", titles));
            clear.gameObject.SetActive(true);
            int restarted = 0;
            clear.Set_ClearPopup(() => restarted++, null);
            // The title shown is the one at the index of the current language.
            Assert.True(titles[p.Setting.Get_NowLanguage()].activeSelf);
            Engine.Wait(1f);
            // Pressing Restart one second in stops the popup's sequence; two seconds later the
            // action has run exactly once and the group no longer takes input.
            restart.onClick.Invoke();
            Engine.Wait(2f);
            Assert.Equal(1, restarted);
            Assert.False(group.interactable);
        }

        [Fact]
        public void LoadSceneGoesThroughMiddleAndKeepsThePersistentObjects()
        {
            var loose = TestScene.Obj("SceneObject");
            int changing = 0, changed = 0;
            p.Program.Set_SceneChangingAct(() => changing++);
            p.Program.Set_SceneChangedAct(() => changed++);
            // When Middle is built, it calls Set_LoadScene with an empty name, and the load goes
            // on to the scene requested earlier.
            Engine.SceneBuilder = name =>
            {
                if (name == "Middle") GP_ProgramManager.Instance.Set_LoadScene("");
            };
            // The changing action runs at once, before any step.
            p.Program.Set_LoadScene("Tutorial1");
            Assert.Equal(1, changing);
            Engine.Step();
            // After one step Middle is active. The empty-name call has counted as a second change,
            // and the changed action has run once.
            Assert.Equal(("Middle", 2, 1), (SceneManager.GetActiveScene().name, changing, changed));
            Engine.Step();
            Assert.Equal(("Tutorial1", 2), (SceneManager.GetActiveScene().name, changed));
            // Unity's overloaded == reports a destroyed object as null, so the scene object did
            // not survive the load, while the persistent managers did.
            Assert.True(loose == null);
            Assert.True(p.Program != null && p.Popup != null && p.Sound != null);
        }

        [Fact]
        public void StepControllerHooksRunEachFrameUntilRemoved()
        {
            var step = TestScene.Comp<GP_StepController>("Step");
            int updates = 0, fixedUpdates = 0;
            void Up() => updates++;
            void Fixed() => fixedUpdates++;
            step.Set_UpdateEvent(Up);
            // Up is added twice, yet updates ends at 3 over three steps, so a repeated add does
            // not make it run twice.
            step.Set_UpdateEvent(Up);
            step.Set_FixedUpdateEvent(Fixed);
            // Fixed is also hooked on the scene hooks' update, so fixedUpdates counts from both
            // registrations.
            var sceneHooks = TestScene.Comp<GP_Manager_Scene>("SceneHooks");
            sceneHooks.Set_Update(Fixed);
            Engine.Step(3);
            step.Func_RemoveUpdate(Up);
            step.Func_RemoveFixedUpdate(Fixed);
            sceneHooks.Func_RemoveUpdate(Fixed);
            Engine.Step(3);
            // The three steps after the removals add nothing to either counter.
            Assert.Equal((3, 6), (updates, fixedUpdates));

            var fishTarget = TestScene.Obj("Target");
            fishTarget.transform.position = new Vector3(4, 0, 0);
            var fish = TestScene.Obj("Fish").transform;
            // One fish with one move target; within two seconds it must come to rest within 0.1 of
            // the target.
            var group = TestScene.Obj("Fishes", null, false).AddComponent<GP_GroupFish_01>();
            TestScene.Set(group, ("trs_Fishes", new[] { fish }), ("trs_MoveTargets", new[] { fishTarget.transform }),
                ("anim", TestScene.Obj("Anim").AddComponent<Animator>()), ("name_Trigger", "Swim"));
            group.gameObject.SetActive(true);
            Engine.Wait(2f);
            Assert.True(Vector3.Distance(fish.position, fishTarget.transform.position) < 0.1f);
        }

        [Fact]
        public void MoveDecoSendsItsDecorationsAcrossTheScreenAndReusesThem()
        {
            // The deco is driven through the step controller, so one must exist first.
            TestScene.Comp<GP_StepController>("Step");
            var bowl = TestScene.Obj("Fishbowl").transform;
            // The bubble template sits under an inactive parent. maximum caps the deco at two
            // instances in the bowl.
            var deco = TestScene.Set(TestScene.Obj("Deco", null, false).AddComponent<GP_MoveDeco>(), ("fishbowl", bowl),
                ("obj_Deco", new[] { TestScene.Obj("Bubble", TestScene.Obj("Prefabs", null, false).transform) }), ("distance", 10f), ("maximum", 2),
                ("speed", new Type_Range { min = 0.5f, max = 0.6f }), ("scale", new Type_Range { min = 1f, max = 1f }));
            deco.gameObject.SetActive(true);
            Engine.Wait(0.5f);
            var first = bowl.GetChild(0);
            var from = first.position;
            Engine.Wait(0.2f);
            Assert.NotEqual(from, first.position);
            Engine.Wait(3f);
            // After more than three seconds the bowl still holds only two children, so decorations
            // are reused instead of made anew.
            Assert.Equal(2, bowl.childCount);
            Assert.True(bowl.GetChild(0).gameObject.activeSelf || bowl.GetChild(1).gameObject.activeSelf);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void BlockGroupScalesUpHidingTheOthersAndBack()
        {
            var other = TestScene.Obj("Other").transform;
            var group = TestScene.Obj("Block", null, false).AddComponent<GP_BlockGroup>();
            // Starting at y = -1 lets the test check that scaling back restores the original
            // height.
            group.transform.localPosition = new Vector3(0, -1f, 0);
            TestScene.Set(group, ("trs_OtherBlocks", new[] { other }));
            group.gameObject.SetActive(true);

            // Scaling up lowers the block to y = -3 and hides the other blocks; scaling down
            // undoes all three.
            group.Set_Scale(true);
            Engine.Wait(0.5f);
            Assert.Equal((new Vector3(3.2f, 3f, 3.25f), -3f, false), (group.transform.localScale, group.transform.localPosition.y, other.gameObject.activeSelf));

            group.Set_Scale(false);
            Engine.Wait(0.5f);
            Assert.Equal((Vector3.one, -1f, true), (group.transform.localScale, group.transform.localPosition.y, other.gameObject.activeSelf));
        }

        [Fact]
        public void WhiteFlowerTrapTurnsToGroundAndSwapsItsFlowers()
        {
            var trap = TestScene.Obj("Flower", null, false).AddComponent<GP_Trap_WhiteFlower>();
            var on = TestScene.Obj("On", trap.transform, false);
            var off = TestScene.Obj("Off", trap.transform);
            TestScene.Set(trap, ("obj_OnTarget", new[] { on }), ("obj_OffTarget", new[] { off }));
            trap.gameObject.SetActive(true);
            bool acted = false;
            Assert.False(trap.Get_IsWorked());

            // The action runs at once and the trap counts as worked at once. Only the flower swap
            // takes the next half second.
            trap.Func_TrapWork(() => acted = true);
            Assert.True(acted && trap.Get_IsWorked());
            // The trap's own object moves to the Ground layer.
            Assert.Equal("Ground", LayerMask.LayerToName(trap.gameObject.layer));
            Engine.Wait(0.5f);
            Assert.Equal((true, false), (on.activeSelf, off.activeSelf));
            Assert.Equal(new Vector3(0.2f, 0.2f, 0.2f), on.transform.localScale);
        }
    }
}

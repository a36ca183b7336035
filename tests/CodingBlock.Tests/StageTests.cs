/*
 * Plays stage scripts as the block program would, through CharacterWorld for the grid and
 * character and StageWorld for the stage's UI. Each test builds a small grid and places items,
 * destinations and step flags at grid cells. It wires the stage component's private fields by
 * name, then drives the character with MoveAsync and CheckMission. Assertions follow popups, talk
 * bubbles, camera and character positions, and the list of scenes loaded. Most tests end by
 * pressing hint and retry, which must pause the game and reload the stage through Middle.
 */
using System.Linq;
using System.Threading.Tasks;
using Allavex.CodingBlock;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace CodingBlock.Tests
{
    /// <summary>GP_Step1, GP_Stage_Sample, GP_Tutorial_2Final and GP_Mermaid_Stage_01 played as the blocks would.</summary>
    public class StageTests
    {
        /// <summary>
        /// Steps the engine until the task completes, failing the test if that takes more than 20
        /// seconds.
        /// </summary>
        static void Await(Task t) => Assert.True(Engine.RunUntil(() => t.IsCompleted, 20f));

        /// <summary>
        /// Deactivates the object and returns it, so inactive objects can be made inside an array
        /// initializer.
        /// </summary>
        static GameObject Off(GameObject go)
        {
            go.SetActive(false);
            return go;
        }

        /// <summary>Presses the hint button, then the retry button, and checks that the retry loads scene.</summary>
        static void HintThenRetry(StageWorld.Ui ui, string scene)
        {
            ui.HintButton.onClick.Invoke();
            Assert.True(ui.Hint.gameObject.activeSelf && GP_ProgramManager.Instance.IsPause);
            ui.Retry.onClick.Invoke();
            Engine.Step(3);
            // Retry loads through Middle, so the last two recorded scenes must be Middle and then
            // the stage itself.
            Assert.Equal(new[] { "Middle", scene }, ui.Scenes.TakeLast(2));
        }

        [Fact]
        public void Step1_CheckOffTheGoalShowsTheFailPopup_GoalTheSuccessPopup_NextRetryAndMainLoadTheirScenes()
        {
            // A grid one cell wide and three long; the item and both destinations lie along the
            // path of two forward moves.
            var w = CharacterWorld.Build(1, 3, false);
            var ui = StageWorld.Build();
            // The scene list decides where Next goes from each stage.
            w.Managers.Program.name_Scenes = new[] { "Lobby", "Stage", "Stage2" };
            StageWorld.Stage<GP_Step1>(ui, w);
            CharacterWorld.Put("Item", 0, 1);
            CharacterWorld.Put("Destination", 0, 1); // two goals on the way: two success popups
            CharacterWorld.Put("Destination", 0, 2);
            Engine.RealTime = true;
            Engine.Step(2);

            // A check block off the goal brings up the base fail popup (retry, main); twice, to press both of its buttons.
            w.Character.CheckMission();
            w.Character.CheckMission();
            Engine.Step();
            Await(w.Character.MoveAsync(2));
            // The first move passes the item cell, which plays the catch effect.
            Assert.True(ui.Catch.isPlaying);
            Assert.True(Engine.RunUntil(() => TestScene.Popups().Length == 4, 4f)); // the two fails, then a success for each goal
            Assert.Equal("미션 성공!", TestScene.PopupKey());
            Assert.True(ui.Success.activeSelf);
            ui.HintButton.onClick.Invoke();
            Assert.True(ui.Hint.gameObject.activeSelf);

            var popups = TestScene.Popups();
            // A popup's key is read from the private key field of its TMP text setter.
            string KeyOf(GP_PopupController p) => Engine.GetField<string>(p.GetComponentInChildren<Allavex.GP_TextSetter_TMP>(), "key");
            // The p && test uses Unity's bool conversion to skip popups that were pressed and
            // destroyed.
            GP_PopupController Key(string key) => popups.First(p => p && KeyOf(p) == key);
            Assert.Equal(2, popups.Count(p => KeyOf(p) == "미션 실패!"));
            // false presses the retry button of one fail popup; the other fail popup is later
            // pressed with the default button, which goes to main.
            TestScene.Press(Key("미션 실패!"), false);
            Engine.Step(3);
            TestScene.Press(Key("미션 성공!"));
            Engine.Step(3);
            TestScene.Press(Key("미션 성공!")); // Next from the last scene of the list goes to the lobby
            Engine.Step(3);
            TestScene.Press(Key("미션 실패!"));
            Engine.Step(3);
            // Every press loads Middle and then its target: retry, next, next and main, in that
            // order.
            Assert.Equal(new[] { "Middle", "Stage", "Middle", "Stage2", "Middle", "Lobby", "Middle", "Lobby" }, ui.Scenes);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void Tutorial2Final_FailBubbleResetsTheCharacter_SuccessBubblePressesNext()
        {
            var w = CharacterWorld.Build(1, 3, false);
            var ui = StageWorld.Build();
            int next = 0;
            var nextButton = TestScene.Button(null, "Next");
            nextButton.onClick.AddListener(() => next++);
            var bubbles = new[] { Off(TestScene.Obj("Success")), Off(TestScene.Obj("Fail")) };
            // Two bubbles: index 0 is the success bubble and index 1 the fail bubble.
            StageWorld.Stage<GP_Tutorial_2Final>(ui, w, ("btn_NextButton", nextButton), ("obj_TalkBubble", bubbles));
            CharacterWorld.Put("Item", 0, 1);
            CharacterWorld.Put("Destination", 0, 2);
            Engine.RealTime = true;
            StageWorld.ClosePort(ui);

            Await(w.Character.MoveAsync(1));
            Assert.True(ui.Catch.isPlaying);
            // Checking after one move, off the destination, brings up the fail bubble.
            w.Character.CheckMission();
            Engine.RealTime = false;
            Engine.Step();
            Assert.True(bubbles[1].activeSelf);
            // Once the fail bubble hides, the character is back at the origin facing Front.
            Assert.True(Engine.RunUntil(() => !bubbles[1].activeSelf, 8f));
            Engine.Step();
            Engine.RealTime = true;
            Assert.Equal((Vector3.zero, Direction.Front), (w.Position, w.Character.CurrentDirection));

            Await(w.Character.MoveAsync(2));
            Assert.True(Engine.RunUntil(() => bubbles[0].activeSelf, 3f));
            Engine.RealTime = false;
            Assert.Equal(0, next);
            // After the success bubble the stage presses Next by itself, exactly once, and hides
            // the bubble.
            Assert.True(Engine.RunUntil(() => next == 1, 8f));
            Assert.False(bubbles[0].activeSelf);
            HintThenRetry(ui, "Tutorial2");
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void StageSample_Step2AndStep3StartsPlaceTheStage_AndTheStepFlagEndsTheStep()
        {
            // Each start step gets a fresh world, so the two runs share nothing.
            foreach (var start in new[] { Step.Step2, Step.Step3 })
            {
                var w = CharacterWorld.Build(2, 4, false);
                var ui = StageWorld.Build();
                // Step flags sit at (1, 3) and (0, 2); a Step2 start shows only the second, and a
                // Step3 start shows neither.
                var checkers = new[] { CharacterWorld.Put("Step", 1, 3), CharacterWorld.Put("Step", 0, 2) };
                CharacterWorld.Put("Item", 0, 1);
                CharacterWorld.Put("Destination", 0, 3);
                var cams = StageWorld.Points(Vector3.zero, Vector3.one, new Vector3(0f, 5f, -3f));
                // pos_Start and pos_Cam give the place and camera for each start; a Step3 start
                // uses the second start point and the third camera point.
                var sample = StageWorld.Stage<GP_Stage_Sample>(ui, w, ("step_Start", start), ("enStage", Stage.Stage1),
                    ("pos_Start", StageWorld.Points(new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f))), ("pos_Cam", cams),
                    ("obj_StepChecker", checkers), ("cell_StartPoint", new[] { w.Blocks[(0, 0)] }));
                Engine.RealTime = true;
                Engine.Step();
                // Any start fills the slider and opens the port panel.
                Assert.Equal((1f, true), (ui.Slider.value, ui.Port.gameObject.activeSelf));
                Assert.Equal(start == Step.Step2, checkers[1].activeSelf);
                Assert.False(checkers[0].activeSelf);
                if (start == Step.Step3)
                {
                    Assert.Equal((cams[2].position, new Vector3(1f, 0f, 0f)), (ui.Cam.position, w.Position));
                    continue;
                }
                StageWorld.ClosePort(ui);
                // After the port closes, the sample is in phase 1.
                Assert.Equal(1, Engine.GetField<int>(sample, "idx_Phase"));

                // The sample's phases are empty and keep the event on: the child's moves are held until a phase frees them.
                Await(w.Character.MoveAsync(1));
                Assert.Equal(Vector3.zero, w.Position);
                // While IsEvent is set, the first move is held and the character stays at the
                // origin; clearing it lets the next move run.
                w.Managers.Program.IsEvent = false;
                Await(w.Character.MoveAsync(2));
                // Two moves reach the flag at (0, 2), which ends the step and advances the phase
                // to 2. The item at (0, 1) is caught on the way.
                Assert.True(Engine.RunUntil(() => w.Managers.Program.IsEndStep, 2f));
                Assert.Equal((2, true), (Engine.GetField<int>(sample, "idx_Phase"), ui.Catch.isPlaying));
                Await(w.Character.MoveAsync(1));
                Engine.Wait(1.2f);
                HintThenRetry(ui, "Alice_Stage_02_Basement");
                Assert.Empty(Engine.Exceptions);
            }
        }

        /// <summary>
        /// Builds the mermaid stage on a 3 by 3 grid. Flag 0 at (2, 2) is active, and flags 1 and 2
        /// at (2, 1) and (0, 1) start inactive. Three lines trace the walk from (2, 0) to (2, 2),
        /// back to (2, 1), and left to (0, 1). Talk groups hold 1, 2, 1 and 1 lines, matching the
        /// talk keys the tests see. The two start points serve the Step2 and Step3 starts.
        /// </summary>
        static GP_Mermaid_Stage_01 Mermaid(CharacterWorld.World w, StageWorld.Ui ui, Step start, out GameObject[] flags, out Transform[] cams)
        {
            flags = new[] { CharacterWorld.Put("Step", 2, 2), Off(CharacterWorld.Put("Step", 2, 1)), Off(CharacterWorld.Put("Step", 0, 1)) };
            cams = StageWorld.Points(new Vector3(4f, 6f, 2f), new Vector3(-2f, 6f, 1f));
            var lines = new[]
            {
                StageWorld.Line(new Vector3(2f, 0f, 0f), new Vector3(2f, 0f, 2f)), StageWorld.Line(new Vector3(2f, 0f, 2f), new Vector3(2f, 0f, 1f)),
                StageWorld.Line(new Vector3(2f, 0f, 1f), new Vector3(0f, 0f, 1f)),
            };
            return StageWorld.Stage<GP_Mermaid_Stage_01>(ui, w, ("step_Start", start), ("group_Talk", StageWorld.Talks(1, 2, 1, 1)),
                ("obj_StepChecker", flags), ("obj_Lines", lines), ("pos_Cam", cams), ("cell_StartPoint", new[] { w.Blocks[(2, 0)] }),
                ("pos_Start", StageWorld.Points(new Vector3(2f, 0f, 2f), new Vector3(2f, 0f, 1f))));
        }

        /// <summary>
        /// Positions are compared within 0.01 because tweens end near, not exactly on, their
        /// targets.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"{expected} != {actual}");

        static void Detected()
        {
            // Waits up to three seconds for the DetectGoal popup and dismisses it.
            Assert.True(Engine.RunUntil(() => TestScene.PopupKey() == "DetectGoal", 3f));
            TestScene.Press(TestScene.Popups().Single());
        }

        [Fact]
        public void Mermaid_TalksThenWalksThreeLegsBehindTheFairy_ToTheClosingFade()
        {
            var w = CharacterWorld.Build(3, 3, false);
            // The character starts at the start cell (2, 0).
            w.Loco.transform.position = new Vector3(2f, 0f, 0f);
            var ui = StageWorld.Build();
            Mermaid(w, ui, Step.Step1, out var flags, out var cams);
            Engine.RealTime = true;

            Assert.Equal(new[] { "Talk0_0" }, StageWorld.TalkThrough(ui));
            StageWorld.ClosePort(ui);
            Assert.True(ui.Fairy.gameObject.activeSelf);
            // Two moves reach flag 0 at (2, 2). The fairy hides while walking and the goal is
            // detected.
            Await(w.Character.MoveAsync(2));
            Assert.False(ui.Fairy.gameObject.activeSelf);
            Detected();
            Assert.Equal(new[] { "Talk1_0", "Talk1_1" }, StageWorld.TalkThrough(ui));
            StageWorld.ClosePort(ui);

            // The left turn and the camera move come before the next talk. The stage listens to each step once.
            Assert.Equal(new[] { "Talk2_0" }, StageWorld.TalkThrough(ui));
            // The StepReached event holds a single handler after several steps.
            Assert.Single(GP_CharacterManager.Instance.StepReached.GetInvocationList());
            Assert.Equal(Direction.Back, w.Character.CurrentDirection);
            Near(cams[0].position, ui.Cam.position);
            Assert.True(flags[1].activeSelf && ui.Fairy.gameObject.activeSelf);
            // After turning to Back, one move reaches flag 1 at (2, 1), and the stage then turns
            // the mermaid Left and moves the camera to its second point.
            Await(w.Character.MoveAsync(1));
            Detected();
            Assert.Equal(new[] { "Talk3_0" }, StageWorld.TalkThrough(ui));
            Assert.True(Engine.RunUntil(() => flags[2].activeSelf, 5f));
            Assert.Equal(Direction.Left, w.Character.CurrentDirection);
            Near(cams[1].position, ui.Cam.position);

            // Two moves to the left end at (0, 0, 1), where the closing fader comes up.
            Await(w.Character.MoveAsync(2));
            var fader = Engine.GetField<RectTransform>(ui.Fader, "rt_Fader");
            Assert.True(Engine.RunUntil(() => fader.gameObject.activeSelf, 3f));
            Assert.Equal(new Vector3(0f, 0f, 1f), w.Position);
            HintThenRetry(ui, "Mermaid_Stage_01_UnderTheSea");
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void Mermaid_Step2AndStep3StartsBeginAtTheirStepsTalk_Step3WithTheFreshRunsHeading()
        {
            // Each start pairs with the first talk it must show: Step2 begins with group 1 and
            // Step3 with group 3.
            foreach (var (start, talk) in new[] { (Step.Step2, "Talk1_0"), (Step.Step3, "Talk3_0") })
            {
                var w = CharacterWorld.Build(3, 3, false);
                var ui = StageWorld.Build();
                Mermaid(w, ui, start, out var flags, out var cams);
                Engine.RealTime = true;
                Engine.Step(2);
                Assert.False(flags[0].activeSelf);
                // A Step2 start places the character at (2, 0, 2) and leaves the camera at the
                // origin; a Step3 start uses (2, 0, 1) and the first camera point.
                Near(start == Step.Step2 ? new Vector3(2f, 0f, 2f) : new Vector3(2f, 0f, 1f), w.Position);
                Near(start == Step.Step2 ? Vector3.zero : cams[0].position, ui.Cam.position);
                StageWorld.ClosePort(ui);
                Assert.Equal(talk, StageWorld.TalkThrough(ui).First());
                Assert.Empty(TestScene.Popups());
                if (start == Step.Step3)
                {
                    // The fresh run faces Back here, so Talk_04's right turn leaves the mermaid facing Left.
                    Assert.True(Engine.RunUntil(() => flags[2].activeSelf, 5f));
                    Assert.Equal(Direction.Left, w.Character.CurrentDirection);
                }
            }
            Assert.Empty(Engine.Exceptions);
        }
    }
}

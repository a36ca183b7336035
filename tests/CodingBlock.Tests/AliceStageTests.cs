/*
 * Plays the Alice stage scripts through xUnit facts. Each fact builds a grid world and a stage UI
 * with Build and wires a stage component by field name through StageWorld.Stage. It then steps the
 * engine and feeds in moves, turns, block packets and popup answers. Along the way it asserts talk
 * keys, positions, headings, camera spots, uploads and scene loads. The instance fields w and ui
 * are filled by Build and read by Talk, Opens, Retry, Loads and the other helpers, so a stage
 * builder must run before any of them. The helpers wait on engine time with RunUntil, and most of
 * them fail the fact through Assert when a wait runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Allavex;
using Allavex.CodingBlock;
using CodingBlock.Platform;
using UnityEngine;
using Xunit;

namespace CodingBlock.Tests
{
    /// <summary>The Alice stages (01, 02, 04, 05, 06) played from their start to the next scene, as the blocks would
    /// move the child; the clear uploads go to the platform stand-in.</summary>
    public class AliceStageTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each fact, so each fact gets its own server and its own
        /// request log for Uploads to count.
        /// </summary>
        readonly PlatformServer platform = new PlatformServer();
        /// <summary>
        /// Set by Build; the stage builders read its Blocks, Anim and Loco, and the facts read
        /// Position and Character.CurrentDirection.
        /// </summary>
        CharacterWorld.World w;
        StageWorld.Ui ui;
        /// <summary>
        /// Assigned by Alice04 so that the fact that plays the whole of stage 04 can turn the
        /// soldier's step flag back on after Alice is sent back.
        /// </summary>
        GameObject soldierFlag;

        public AliceStageTests()
        {
            // The address returned by Start is published before any world or stage exists, and it
            // stays set for the whole fact.
            Environment.SetEnvironmentVariable("CODINGBLOCK_PLATFORM", platform.Start());
        }

        public void Dispose()
        {
            // The variable is process-wide, so it is cleared before the server stops; the next
            // fact's constructor sets its own.
            Environment.SetEnvironmentVariable("CODINGBLOCK_PLATFORM", null);
            platform.Dispose();
        }

        /// <summary>
        /// Only three names go onto program.name_Scenes, and StageButton loads Scenes[2]; the later
        /// stage scenes are checked by their literal names in Loads.
        /// </summary>
        static readonly string[] Scenes = { "Alice_Stage_01_Forest", "Alice_Stage_02_Basement", "Alice_Stage_04_Rose" };

        /// <summary>
        /// The second argument is the grid depth and the optional third is the height, so V(4f, 2f)
        /// is (4, 0, 2) and V(0f, 0f, 5f) is (0, 5, 0).
        /// </summary>
        static Vector3 V(float x, float z, float y = 0f) => new Vector3(x, y, z);

        static Transform[] P(params Vector3[] points) => StageWorld.Points(points);

        /// <summary>
        /// Puts a "Step" object on cell (x, z) and leaves it inactive when on is false, as the
        /// later step flags of stages 02 and 05 start.
        /// </summary>
        static GameObject Flag(int x, int z, bool on = true)
        {
            var flag = CharacterWorld.Put("Step", x, z);
            flag.SetActive(on);
            return flag;
        }

        /// <summary>
        /// Builds n line objects, where line i runs from (0, 0, i) to (1, 0, i).
        /// </summary>
        static GameObject[] Lines(int n) => Enumerable.Range(0, n).Select(i => StageWorld.Line(V(0f, i), V(1f, i))).ToArray();

        /// <summary>
        /// With no name given, the object is named after the component type.
        /// </summary>
        static T Comp<T>(string name = null) where T : Component => TestScene.Comp<T>(name ?? typeof(T).Name);

        /// <summary>
        /// Fails the fact unless the task completes within 20 seconds of engine time.
        /// </summary>
        static void Await(Task t) => Assert.True(Engine.RunUntil(() => t.IsCompleted, 20f));

        /// <summary>
        /// Drives the character manager singleton directly, without going through packets; Turn
        /// does the same for rotations.
        /// </summary>
        static void Move(int cells) => Await(GP_CharacterManager.Instance.MoveAsync(cells));

        static void Turn(Direction d) => Await(GP_CharacterManager.Instance.RotateAsync(d));

        /// <summary>A packet from the blocks, and the frames that its answer takes.</summary>
        static void Packet(Command_Type cmd, params byte[] payload)
        {
            // A new packet manager is made for every packet with a null argument, and the command
            // byte, 1 and the payload go to RecvPacket. The busy wait that follows is not
            // asserted, so a timeout here goes unnoticed, and the three extra frames let the
            // answer play out.
            new GP_PacketManager(null).RecvPacket((byte)cmd, 1, payload);
            Engine.RunUntil(() => !GP_CharacterManager.Instance.IsBusy, 5f);
            Engine.Step(3);
        }

        /// <summary>Waits for the popup with the key and presses its right (Ok) button.</summary>
        static void Answer(string key)
        {
            // The key is passed as the failure message; Press with its default presses the Ok
            // button, and Stage05 passes false to press Cancel instead.
            Assert.True(Engine.RunUntil(() => TestScene.PopupKey() == key, 8f), key);
            TestScene.Press(TestScene.Popups().Last());
        }

        /// <summary>The key of the talk that opens next (within 20 s), without talking it through.</summary>
        string Opens()
        {
            // Only waits for the talk to open and reads its key; the talk stays open for a later
            // Talk call, which opens at once.
            Assert.True(Engine.RunUntil(() => StageWorld.Talking(ui), 20f));
            return StageWorld.TalkKey(ui);
        }

        /// <summary>Waits for the next talk and talks it through; returns its keys.</summary>
        string Talk()
        {
            Opens();
            // Returns the keys in order, joined by commas, for example "Talk1_0,Talk1_1" for a
            // group of two lines.
            return string.Join(",", StageWorld.TalkThrough(ui));
        }

        /// <summary>
        /// ui.Scenes records every scene asked for, so this passes once the scene appears anywhere
        /// in it, and the scene name is the failure message.
        /// </summary>
        void Loads(string scene) => Assert.True(Engine.RunUntil(() => ui.Scenes.Contains(scene), 20f), scene);

        /// <summary>
        /// Only exact matches of this method and path count, so other calls to the server leave the
        /// number unchanged.
        /// </summary>
        int Uploads() => platform.Requests.Count(r => r == "POST /api/v1.1/coding/progress");

        /// <summary>The managers (a user with content "alice"), the character at start on a width x depth grid, the stage UI.</summary>
        void Build(int width, int depth, Vector3 start)
        {
            // The new world replaces the old managers, so state on GP_ProgramManager.Instance does
            // not carry over between builds; Stage06 saves and restores startStageNum around
            // Alice01 for this reason.
            w = CharacterWorld.Build(width, depth, false);
            w.Loco.transform.position = start;
            // Sets the private moveSounds field by name, so a rename of that field fails at Build
            // time.
            Engine.SetField(w.Loco, "moveSounds", new[] { "05_Alice_footstep_walking", "06_Alice_footstep_running" });
            var program = w.Managers.Program;
            program.user = new User { email = "kid@example.com" };
            // The content "alice" and the three scene names set the context in which StageButton
            // and the clear uploads are checked.
            program.nowContents = "alice";
            program.name_Scenes = Scenes;
            ui = StageWorld.Build();
            // Real time is switched on only after the UI exists, so the waits and timeouts that
            // follow run in real engine seconds.
            Engine.RealTime = true;
        }

        /// <summary>Retry asks "Desc_Restart", then reloads the scene with the step kept in info_Play.</summary>
        void Retry(string scene, Step step)
        {
            // The Retry button opens the "Desc_Restart" popup, and only pressing Ok there reloads
            // the scene; Stage05 shows that Cancel leaves the stage running.
            ui.Retry.onClick.Invoke();
            Answer("Desc_Restart");
            Loads(scene);
            // info_Play must still hold the step after the reload, so a retry restarts the same
            // step rather than the stage's start.
            Assert.Equal(step, GP_ProgramManager.Instance.info_Play.step);
        }

        /// <summary>Stage buttons up to startStageNum (1) are open; the third one loads its scene to start at step 2.</summary>
        void StageButton()
        {
            // Only the first two buttons are interactable, yet Invoke calls the third one's
            // listeners anyway, because UnityEvent.Invoke does not check interactable.
            Assert.Equal(new[] { true, true, false }, ui.LoadStage.Take(3).Select(b => b.interactable));
            ui.LoadStage[2].onClick.Invoke();
            Loads(Scenes[2]);
            // The third button, at index 2, gives startStep 2; in Stage02 that starts where
            // Talk3_0 opens.
            Assert.Equal(2, GP_ProgramManager.Instance.startStep);
        }

        void Hint()
        {
            ui.HintButton.onClick.Invoke();
            // Only Stage04 also checks which hint object opens; here the fact asserts just that
            // the Hint image is shown.
            Assert.True(ui.Hint.gameObject.activeSelf);
        }

        #region Stage 01

        GP_Alice_Stage_01 Alice01(Step start, out GameObject[] flags, out Transform[] cams, out Transform rabbit)
        {
            // The flags lie two cells apart: the physics stand-in grows a turning body to its world box.
            Build(5, 3, V(4f, 0f));
            flags = new[] { Flag(4, 2), Flag(2, 2) };
            Flag(0, 2);
            // Four camera spots at height 5, one for each step; cams[2] and cams[3] are the spots
            // checked after steps 3 and 4.
            cams = P(V(0f, 0f, 5f), V(1f, 0f, 5f), V(2f, 0f, 5f), V(3f, 0f, 5f));
            rabbit = TestScene.Obj("RabbitRoot").transform;
            // pos_Start holds the starts of steps 2 and 3, (4, 0, 2) and (2, 0, 2), which are
            // where Alice appears when a run starts there.
            return StageWorld.Stage<GP_Alice_Stage_01>(ui, w, ("step_Start", start), ("enStage", Stage.Stage1),
                ("group_Talk", StageWorld.Talks(1, 2, 1, 1, 1)), ("obj_StepChecker", flags), ("obj_Lines", Lines(3)), ("pos_Cam", cams),
                ("pos_Start", P(V(4f, 2f), V(2f, 2f))), ("cell_StartPoint", new[] { w.Blocks[(4, 0)], w.Blocks[(4, 2)], w.Blocks[(2, 2)] }),
                ("anim_Rabbit", TestScene.Comp<Animator>("Rabbit", rabbit)), ("anim_Player", w.Anim), ("ps_RabbitStep", Comp<ParticleSystem>()),
                ("path_Rabbit_01", P(V(0f, 3f), V(2f, 3f))), ("path_Rabbit_02", P(V(2f, 3f), V(3f, 3f), V(3f, 4f))));
        }

        [Fact]
        public void Stage01_FollowsTheRabbitThreeTimes_IntoTheBasement()
        {
            // The full run from Step.Start: (4, 0) up two cells to the first flag, left two cells
            // to the second, then on to the goal.
            Alice01(Step.Start, out _, out var cams, out var rabbit);
            Engine.Step();
            // Stage 01 lights the first stage image; each later stage checks the image at its own
            // index.
            Assert.Equal(ui.On[0], ui.StageImages[0].sprite);
            Assert.Equal("Talk0_0", Talk());
            StageWorld.ClosePort(ui);

            // The fairy shows the way; a turn hides it and idling brings it back.
            Assert.True(ui.Fairy.gameObject.activeSelf);
            Turn(Direction.Right);
            Assert.False(ui.Fairy.gameObject.activeSelf);
            Assert.True(Engine.RunUntil(() => ui.Fairy.gameObject.activeSelf, 7f));
            // Right then Left leaves Alice with her starting heading, so the two cells take her
            // from (4, 0) to flags[0] at (4, 2).
            Turn(Direction.Left);
            Move(2);
            Answer("DetectGoal");
            Assert.Equal("Talk1_0,Talk1_1", Talk());
            Assert.Equal(Direction.Left, w.Character.CurrentDirection);
            Assert.Equal("Talk2_0", Opens());
            // While Talk2_0 is open, the rabbit stands at (2, 0, 3), the last point of
            // path_Rabbit_01.
            Assert.Equal(V(2f, 3f), rabbit.position);
            Talk();

            // Facing Left from (4, 2), two cells reach flags[1] at (2, 2).
            Move(2);
            Answer("DetectGoal");
            Assert.Equal("Talk3_0", Talk());
            Assert.Equal("Talk4_0", Opens());
            Assert.Equal(cams[3].position, ui.Cam.position);
            Talk();
            Move(2);
            Answer("DetectGoal");
            Loads("Alice_Stage_02_Basement");
            // The clear passes through the "Middle" scene before the basement, and it sends
            // exactly one progress upload.
            Assert.Equal(new[] { "Middle", "Alice_Stage_02_Basement" }, ui.Scenes);
            Assert.Equal(1, Uploads());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void Stage01_StartsAtStep2_AndAtStep3FromInfoPlay()
        {
            // Started at Step2, the first flag is already off and Alice stands at pos_Start[0],
            // (4, 0, 2), where Talk1_0 opens with no goal popup.
            Alice01(Step.Step2, out var flags, out _, out _);
            Engine.Step();
            Assert.False(flags[0].activeSelf);
            Assert.Equal(V(4f, 2f), w.Position);
            StageWorld.ClosePort(ui);
            Assert.Equal("Talk1_0", Opens());
            Assert.Empty(TestScene.Popups());
            Retry("Alice_Stage_01_Forest", Step.Step2);

            Alice01(Step.Start, out flags, out var cams, out var rabbit);
            // Set after the build and before the first frame, info_Play wins over step_Start and
            // is cleared once it is used.
            GP_ProgramManager.Instance.info_Play = new Info_PlayStage { step = Step.Step3 };
            Engine.Step();
            Assert.Null(GP_ProgramManager.Instance.info_Play);
            Assert.False(flags[1].activeSelf);
            // A start at step 3 puts the camera on cams[2], the rabbit at the end of its first
            // path, and Alice at pos_Start[1].
            Assert.Equal((cams[2].position, V(2f, 3f), V(2f, 2f)), (ui.Cam.position, rabbit.position, w.Position));
            StageWorld.ClosePort(ui);
            Assert.Equal("Talk3_0", Opens());
            Hint();
            StageButton();
            Assert.Empty(Engine.Exceptions);
        }

        #endregion

        #region Stage 02

        GP_Alice_Stage_02 Alice02(Step start, out GameObject cakeFlag, out Transform cake, out Transform juice)
        {
            // The cake three cells right of the exit flag, the juice three cells in front of it: the stage's own turns
            // (left after the cake, left at the exit) face Alice each way.
            Build(4, 6, V(3f, 3f));
            cakeFlag = Flag(3, 5);
            Flag(0, 2);
            cake = TestScene.Obj("Cake").transform;
            juice = TestScene.Obj("Juice").transform;
            return StageWorld.Stage<GP_Alice_Stage_02>(ui, w, ("step_Start", start), ("enStage", Stage.Stage2),
                ("group_Talk", StageWorld.Talks(1, 1, 1, 1)), ("obj_StepChecker", new[] { cakeFlag }), ("obj_Lines", Lines(3)),
                ("obj_Steps", new List<StepOBJ> { new StepOBJ { arr_OBJ = new[] { Flag(0, 5, false) } } }),
                ("pos_Cam", P(V(0f, 0f, 5f), V(1f, 0f, 5f))), ("pos_Start", P(V(3f, 5f), V(0f, 5f))),
                ("cell_StartPoint", new[] { w.Blocks[(3, 3)], w.Blocks[(3, 5)], w.Blocks[(0, 5)] }), ("trs_Cake", cake), ("trs_Juice", juice),
                ("anim_Player", w.Anim), ("group_Blocks", new[] { Comp<GP_BlockGroup>() }), ("pos_Exit", P(V(0f, -1f))[0]),
                ("ps_AliceSteps", new[] { Comp<ParticleSystem>(), Comp<ParticleSystem>() }));
        }

        [Fact]
        public void Stage02_CakeMakesAliceGiant_TheJuiceShrinksHerThroughTheExit()
        {
            Alice02(Step.Start, out _, out var cake, out var juice);
            Engine.Step();
            Assert.Equal(ui.On[1], ui.StageImages[1].sprite);
            Assert.Equal("Talk0_0", Talk());
            Assert.Equal("Talk1_0", Talk());
            StageWorld.ClosePort(ui);
            // Two cells from (3, 3) reach the cake flag at (3, 5), which opens Talk2_0 and hides
            // the cake.
            Move(2);
            Assert.Equal("Talk2_0", Talk());
            Assert.False(cake.gameObject.activeSelf);
            Assert.True(Engine.RunUntil(() => !GP_ProgramManager.Instance.IsEvent, 5f));
            // After the cake, Alice's scale is 9, three times the 3 she returns to after the
            // juice.
            Assert.Equal(Vector3.one * 9f, w.Anim.transform.localScale);

            // Giant steps are three cells long. The exit lights the third stage's image.
            Move(1);
            // One giant step covers the three cells from (3, 0, 5) to (0, 0, 5).
            Assert.Equal(V(0f, 5f), w.Position);
            Assert.Equal("Talk3_0", Talk());
            // Reaching the exit faces Alice Back, sends the first upload and opens the second
            // stage button before the stage ends.
            Assert.Equal((Direction.Back, 1, true), (w.Character.CurrentDirection, Uploads(), ui.LoadStage[1].interactable));
            Assert.Equal((ui.On[2], 2f), (ui.StageImages[2].sprite, ui.Slider.value));
            Move(1);
            Assert.True(Engine.RunUntil(() => !juice.gameObject.activeSelf, 5f));
            // The juice must vanish before the scale returns to 3; the second upload then comes
            // with the scene load.
            Assert.True(Engine.RunUntil(() => w.Anim.transform.localScale == Vector3.one * 3f, 2f));
            Loads("Alice_Stage_04_Rose");
            Assert.Equal(2, Uploads());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void Stage02_StartsAtStep2FromInfoPlay_AndAtStep3FromTheThirdStageButton_WithTheFreshRunsHeading()
        {
            Alice02(Step.Start, out var cakeFlag, out _, out _);
            // info_Play Step2 turns the cake flag off and places Alice at pos_Start[0], (3, 0, 5).
            GP_ProgramManager.Instance.info_Play = new Info_PlayStage { step = Step.Step2 };
            Engine.Step();
            Assert.Equal((false, V(3f, 5f)), (cakeFlag.activeSelf, w.Position));
            StageWorld.ClosePort(ui);
            Assert.Equal("Talk2_0", Opens());
            Retry("Alice_Stage_02_Basement", Step.Step2);

            Alice02(Step.Start, out _, out var cake, out _);
            // startStep 2, as the third stage button sets it, starts at the exit with the cake
            // already gone, facing Back, and with no upload yet.
            GP_ProgramManager.Instance.startStep = 2;
            Engine.Step();
            Assert.False(cake.gameObject.activeSelf);
            StageWorld.ClosePort(ui);
            Assert.Equal("Talk3_0", Opens());
            Assert.Equal((Direction.Back, 0), (w.Character.CurrentDirection, Uploads()));
            Hint();
            StageButton();
            Assert.Empty(Engine.Exceptions);
        }

        #endregion

        #region Stage 04

        GP_Alice_Stage_04 Alice04(Step start, out GP_Trap[] traps, out GameObject hintEng, out GP_TalkBubble_Small soldier)
        {
            Build(5, 3, V(4f, 0f));
            // White flowers at x 3 and 2 on row 2, in the order that Alice walks left over them
            // from (4, 2).
            traps = new[] { 3, 2 }.Select(x => (GP_Trap)CharacterWorld.Put("Trap", x, 2).AddComponent<GP_Trap_WhiteFlower>()).ToArray();
            soldierFlag = Flag(1, 2);
            // The hintEng object starts inactive; the second Stage04 fact expects the hint button
            // to show it.
            hintEng = TestScene.Obj("HintEng", null, false);
            soldier = UnityEngine.Object.Instantiate(ui.Bubbles[0], ui.Bubbles[0].transform.parent); // the soldier's own bubble
            // failTalkBubble gets the soldier's own bubble copy, whose txt_Main shows the line for
            // a failed pass.
            return StageWorld.Stage<GP_Alice_Stage_04>(ui, w, ("step_Start", start), ("enStage", Stage.Stage4),
                ("group_Talk", StageWorld.Talks(1, 1, 1, 1)), ("group_SmallTalk", StageWorld.Talks(2, 1)), ("obj_StepChecker", new[] { Flag(4, 2) }),
                ("obj_Lines", Lines(2)), ("pos_Cam", P(V(0f, 0f, 5f), V(1f, 0f, 5f), V(2f, 0f, 5f))), ("pos_Start", P(V(4f, 2f))),
                ("cell_StartPoint", new[] { w.Blocks[(4, 0)], w.Blocks[(4, 2)] }), ("img_LightFade", Comp<UnityEngine.UI.Image>()),
                ("trs_Paint", TestScene.Obj("Paint").transform), ("traps", traps), ("trs_Soldier", TestScene.Obj("Soldier").transform),
                ("pos_Soldier", P(V(0f, 2f))), ("anim_Player", w.Anim), ("pos_Endpoint", P(V(-3f, 2f))[0]), ("obj_Hint_ENG", hintEng), ("failTalkBubble", soldier));
        }

        /// <summary>
        /// Each Walk is one move packet, plus a sensor packet with value 2 after it when paint is
        /// true; a painted walk works the flower Alice is on.
        /// </summary>
        static void Walk(bool paint)
        {
            // Packet waits for the character to be idle after each command, so the sensor packet
            // arrives after the move has played out.
            Packet(Command_Type.CT_CAR_MOVE, 10, 0, 0, 0);
            if (paint) Packet(Command_Type.CT_SensorVal, 2);
        }

        [Fact]
        public void Stage04_PaintThenTheSensorPacketWorksTheFlowers_SentBackOnce_TheSoldierLetsAlicePass()
        {
            Alice04(Step.Start, out var traps, out _, out _);
            Engine.Step();
            Assert.Equal(ui.On[3], ui.StageImages[3].sprite);
            Assert.Equal("Talk0_0", Talk());
            Assert.Equal("Talk1_0", Talk());
            StageWorld.ClosePort(ui);
            Move(2);
            Assert.Equal("Talk2_0", Talk());
            Assert.Equal(Direction.Left, w.Character.CurrentDirection);

            // EndStep comes before the walks, so only after it do the walks and sensor packets
            // take effect.
            Packet(Command_Type.CT_EndStep);
            Walk(true);
            // Only the first flower is worked by the single painted walk, so the soldier check
            // that follows fails.
            Assert.Equal((true, false), (traps[0].Get_IsWorked(), traps[1].Get_IsWorked()));
            Walk(false);
            Walk(false);

            // Sent back by the soldier, Alice tries again (his step flag on once more) and paints the second flower.
            Assert.True(Engine.RunUntil(() => w.Position == V(4f, 2f) && !GP_ProgramManager.Instance.IsEvent, 15f));
            // The step flag on the soldier's cell has to be turned on again for the second attempt
            // to reach him.
            soldierFlag.SetActive(true);
            Packet(Command_Type.CT_EndStep);
            Walk(false);
            Walk(true);
            Walk(false);
            Assert.Equal("Talk3_0", Talk());
            // Stage 04 clears into the stage 05 scene with one upload.
            Loads("Alice_Stage_05_Cricket");
            Assert.Equal(1, Uploads());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void Stage04_StartsAtStep2WithTheFreshRunsHeading_AnUnworkedFlowerFailsTheSoldierCheck_AndPutsAliceBack()
        {
            // Started at Step2, Alice faces Left at (4, 2), and Talk2_0 still opens and must be
            // talked through.
            Alice04(Step.Step2, out var traps, out var hintEng, out var soldier);
            Engine.Step();
            Assert.Equal(Direction.Left, w.Character.CurrentDirection);
            StageWorld.ClosePort(ui);
            Assert.Equal("Talk2_0", Talk());
            Packet(Command_Type.CT_EndStep);
            Walk(true);
            Walk(false);
            Walk(false);
            Assert.Equal((true, false), (traps[0].Get_IsWorked(), traps[1].Get_IsWorked()));
            var bubble = Engine.GetField<TMPro.TMP_Text>(soldier, "txt_Main");
            // The failing pass shows "Oops, not this way!" in the soldier's bubble within two
            // seconds.
            Assert.True(Engine.RunUntil(() => bubble.text == "Oops, not this way!", 2f));
            Assert.True(Engine.RunUntil(() => !GP_ProgramManager.Instance.IsEvent, 10f));
            // After the event, Alice is back at pos_Start[0] and no popup has opened.
            Assert.Equal(V(4f, 2f), w.Position);
            Assert.Empty(TestScene.Popups());

            ui.HintButton.onClick.Invoke();
            Assert.True(hintEng.activeSelf);
            Retry("Alice_Stage_04_Rose", Step.Step2);
            Assert.Empty(Engine.Exceptions);
        }

        #endregion

        #region Stage 05

        static GP_NPCMover Mover(int routes, bool active = true)
        {
            // Created inactive, so the Animator and routes are set before any start code on the
            // mover runs.
            var go = TestScene.Obj("NPC", null, false);
            // Route i is a line from (6 + i, 0, 0) to (6 + i, 0, 1); Stage05 checks the mover's
            // first child at the end of route 0 after step 1 and at the end of route 2 at step 4.
            var routeLines = Enumerable.Range(0, routes).Select(i => StageWorld.Line(V(6f + i, 0f), V(6f + i, 1f)).transform).ToArray();
            var mover = TestScene.Set(go.AddComponent<GP_NPCMover>(), ("anim", TestScene.Comp<Animator>("Model", go.transform)),
                ("pos_MovePoint", routeLines));
            go.SetActive(active);
            return mover;
        }

        /// <summary>
        /// A null off target gives an empty list rather than a null one.
        /// </summary>
        static List_StageOBJControl OnOff(GameObject on, GameObject off = null) => new List_StageOBJControl
        {
            list_OnTarget = new List<GameObject> { on },
            list_OffTarget = off == null ? new List<GameObject>() : new List<GameObject> { off },
        };

        GP_Alice_Stage_05 Alice05(Step start, out GameObject[] flags, out GP_NPCMover soldier, out Transform[] cams)
        {
            Build(5, 3, V(0f, 0f));
            // Only flags[0] at (0, 2) starts on; each list_StageOBJ entry turns on the next flag,
            // and the first entry also turns flags[0] off.
            flags = new[] { Flag(0, 2), Flag(2, 2, false), Flag(4, 2, false), Flag(4, 0, false) };
            var npc = soldier = Mover(3);
            // The same soldier steps aside each time; a second one steps aside with him the last time.
            var moves = Enumerable.Range(0, 3).Select(_ => new List_NPCMove { moveNPC = new List<GP_NPCMover> { npc } }).ToList();
            moves[2].moveNPC.Add(Mover(1));
            // Five camera spots, (i, 5, 0) for i from 0 to 4.
            cams = P(Enumerable.Range(0, 5).Select(i => V(i, 0f, 5f)).ToArray());
            var flamingo = TestScene.Obj("Flamingo", null, false).transform;
            var nextBlocks = new[] { StageWorld.Line(V(1f, 4f), V(2f, 4f)).transform, StageWorld.Line(V(3f, 4f), V(4f, 4f)).transform };
            // Only the first start cell is given, and pos_Start lists the starts of steps 1 to 4
            // along the row.
            return StageWorld.Stage<GP_Alice_Stage_05>(ui, w, ("step_Start", start), ("enStage", Stage.Stage5),
                ("group_Talk", StageWorld.Talks(1, 1, 1, 1, 1)), ("group_SmallTalk", StageWorld.Talks(1, 1, 1)), ("obj_Lines", Lines(4)),
                ("pos_Cam", cams), ("pos_Start", P(V(0f, 0f), V(0f, 2f), V(2f, 2f), V(4f, 2f))), ("cell_StartPoint", new[] { w.Blocks[(0, 0)] }),
                ("list_StageOBJ", new List<List_StageOBJControl> { OnOff(flags[1], flags[0]), OnOff(flags[2]), OnOff(flags[3]) }),
                ("list_NPCMoves", moves), ("obj_HQ", TestScene.Obj("HeartQueenCastle")), ("trs_NextBlock", nextBlocks),
                ("pos_PlayerEnd", P(V(2f, 6f))[0]), ("anim_Player", w.Anim), ("anim_HeartQueen", Comp<Animator>("HeartQueen")),
                ("anim_Hedghog", Comp<Animator>("HedgehogModel")), ("anim_Flamingo", Comp<Animator>("FlamingoModel")), ("hedgehog", Mover(1, false)),
                ("trs_Flamingo", flamingo), ("pos_Flamingo", P(V(2f, 3f), V(3f, 3f), V(3f, 2f))), ("trs_FlamingoAxis", TestScene.Obj("Axis").transform),
                ("anim_Soldier_L", Comp<Animator>("SoldierL")), ("anim_Soldier_R", Comp<Animator>("SoldierR")));
        }

        [Fact]
        public void Stage05_SavesTheHedgehogAndTheFlamingo_PastTheSoldiersToTheStage()
        {
            // The full run: up two cells to (0, 2), then right to (2, 2) and (4, 2), then back
            // down to (4, 0).
            var stage = Alice05(Step.Start, out var flags, out var soldier, out var cams);
            Engine.Step();
            Assert.Equal(ui.On[4], ui.StageImages[4].sprite);
            Assert.Equal("Talk0_0", Talk());
            StageWorld.ClosePort(ui);

            // Retry, then Cancel in its popup: the stage runs on as it was.
            ui.Retry.onClick.Invoke();
            Assert.True(Engine.RunUntil(() => TestScene.PopupKey() == "Desc_Restart", 8f));
            // Cancel keeps the stage going: the fairy is still moving 0.2 seconds later and
            // nothing has been stored in info_Play.
            TestScene.Press(TestScene.Popups().Last(), false);
            var fairyAt = ui.Fairy.transform.position;
            Engine.Wait(0.2f);
            Assert.NotEqual(fairyAt, ui.Fairy.transform.position);
            Assert.Null(GP_ProgramManager.Instance.info_Play);

            Move(2);
            Assert.Equal("Talk1_0", Talk());
            Assert.True(flags[1].activeSelf);
            // After step 1, Alice faces Right, and the soldier has stepped aside to the end of his
            // first route, (6, 0, 1).
            Assert.Equal((Direction.Right, V(6f, 1f)), (w.Character.CurrentDirection, soldier.transform.GetChild(0).position));
            Assert.Equal("Talk2_0", Talk());
            Move(2);
            // The hedgehog mover is made inside Alice05, so it is read back from the stage's
            // private field.
            var hedgehog = Engine.GetField<GP_NPCMover>(stage, "hedgehog");
            Assert.Equal("Talk3_0", Talk());
            Assert.False(hedgehog.gameObject.activeSelf);
            Assert.True(flags[2].activeSelf);
            Move(2);
            Assert.Equal("Talk4_0", Talk());
            Assert.Equal(Direction.Back, w.Character.CurrentDirection);
            // After step 3, Alice faces Back, and the camera moves to cams[3] within two seconds.
            Assert.True(Engine.RunUntil(() => ui.Cam.position == cams[3].position, 2f));
            Move(2);
            Assert.Equal(V(4f, 0f), w.Position);
            Loads("Alice_Stage_06_Escape");
            Assert.Equal(1, Uploads());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void Stage05_StartsAtStep2FromInfoPlay_AndAtStep4_WithTheFreshRunsHeadings()
        {
            Alice05(Step.Start, out var flags, out var soldier, out var cams);
            GP_ProgramManager.Instance.info_Play = new Info_PlayStage { step = Step.Step2 };
            Engine.Step();
            // info_Play Step2 applies the first flag switch and the soldier's first move at once,
            // and puts Alice at (0, 0, 2) facing Left.
            Assert.Equal((false, true, V(6f, 1f)), (flags[0].activeSelf, flags[1].activeSelf, soldier.transform.GetChild(0).position));
            Assert.Equal((Direction.Left, V(0f, 2f)), (w.Character.CurrentDirection, w.Position));
            StageWorld.ClosePort(ui);
            Assert.Equal("Talk1_0", Opens());
            Retry("Alice_Stage_05_Cricket", Step.Step2);

            Alice05(Step.step4, out flags, out soldier, out cams);
            // The name step4 stands as the enum has it, and two frames are stepped before the
            // checks.
            Engine.Step(2);
            // A start at step 4 leaves only the last flag on and puts the soldier at the end of
            // his third route, (8, 0, 1).
            Assert.Equal((false, true, V(8f, 1f)), (flags[2].activeSelf, flags[3].activeSelf, soldier.transform.GetChild(0).position));
            Assert.Equal((cams[2].position, Direction.Back), (ui.Cam.position, w.Character.CurrentDirection));
            StageWorld.ClosePort(ui);
            Assert.Equal("Talk4_0", Opens());
            Hint();
            StageButton();
            Assert.Empty(Engine.Exceptions);
        }

        #endregion

        #region Stage 06

        static UnityEngine.UI.Slider Slider(float value)
        {
            var slider = Comp<UnityEngine.UI.Slider>();
            slider.maxValue = 20f;
            slider.value = value;
            return slider;
        }

        /// <summary>
        /// The suffix gives each component its own object name, for example Image0, Image1 and
        /// Image2.
        /// </summary>
        static T[] Many<T>(int n) where T : Component => Enumerable.Range(0, n).Select(i => Comp<T>(typeof(T).Name + i)).ToArray();

        /// <summary>Stage 06's chase: Alice and the Queen at the given values of their sliders, the Queen's path of 8 cells.</summary>
        (string, object)[] Chase(float aliceAt, float queenAt, out UnityEngine.UI.Slider alice, out UnityEngine.UI.Slider queen,
            out UnityEngine.UI.Image[] hearts) => new (string, object)[]
        {
            ("enStage", Stage.Stage6), ("group_Talk", StageWorld.Talks(1, 1, 1, 1, 1)), ("group_SmallTalk", StageWorld.Talks(1, 1)),
            ("slider_Alice", alice = Slider(aliceAt)), ("slider_HQ", queen = Slider(queenAt)), ("group_Progress", Comp<CanvasGroup>()),
            ("trs_NextBlock", P(Enumerable.Range(0, 10).Select(i => V(0f, i)).ToArray())), ("path", P(Enumerable.Range(0, 8).Select(i => V(0f, i - 5)).ToArray())),
            ("anim_HQ", Comp<Animator>("HeartQueen")), ("aliceCamFlag", new[] { 6f }), ("pos_Cam", P(V(5f, 5f))), ("img_Heart", hearts = Many<UnityEngine.UI.Image>(3)),
            ("cell_StartPoint", new[] { w.Blocks[(0, 0)] }),
        };

        [Fact]
        public void Stage06_TheQueenCatchesAliceOnce_SheEscapesToTheVideoAndTheClearPopup_RestartStartsStage01()
        {
            // A one-cell-wide, three-deep grid with the flag at (0, 2), two cells in front of the
            // start.
            Build(1, 3, V(0f, 0f));
            Flag(0, 2);
            var video = TestScene.Obj("EndVideo", null, false);
            // The ending video object starts inactive and gets its player and video name before
            // the end script reads them.
            TestScene.Set(video.AddComponent<GP_Video>(), ("vp", video.AddComponent<UnityEngine.Video.VideoPlayer>()), ("name_Video", "Alice_Ending"));
            var end = TestScene.Set(video.AddComponent<GP_EndVideo_Alice>(), ("img_TalkBubble", Comp<UnityEngine.UI.Image>()),
                ("txt_Content", (TMPro.TMP_Text)Comp<TMPro.TextMeshProUGUI>()));
            var popupGroup = Comp<CanvasGroup>("ClearPopup");
            // Hidden at first; its activation within 30 seconds is what the fact takes as the
            // clear popup appearing.
            popupGroup.gameObject.SetActive(false);
            var restart = TestScene.Button(null, "Restart");
            var quit = TestScene.Button(null, "End");
            var popup = TestScene.Set(Comp<GP_ClearPopup>(), ("group_Popup", popupGroup), ("popTarget", Many<Transform>(4)),
                ("group_Button", Comp<CanvasGroup>()), ("btn_Restart", restart), ("btn_End", quit),
                ("obj_Titles", Enumerable.Range(0, 4).Select(i => TestScene.Obj("Title" + i, null, false)).ToArray()));
            var clearCam = P(V(9f, 9f))[0];
            // Alice's slider starts at 5 and the Queen's at 3, and the clear fields are added to
            // the chase fields.
            StageWorld.Stage<GP_Alice_Stage_06>(ui, w, Chase(5f, 3f, out var alice, out var queen, out var hearts).Concat(new (string, object)[]
            {
                ("m_Video", end), ("group_Clear", Comp<CanvasGroup>()), ("group_ClearBubble", Many<CanvasGroup>(3)), ("pos_ClearCam", clearCam),
                ("img_WhiteBack", Comp<UnityEngine.UI.Image>()), ("popup_Clear", popup),
            }).ToArray());
            Engine.Step();
            Assert.Equal(ui.On[5], ui.StageImages[5].sprite);
            Assert.Equal("Talk0_0", Talk());
            StageWorld.ClosePort(ui);
            Assert.True(ui.Fairy.gameObject.activeSelf);

            // Left standing, Alice is caught by the Queen after 10 s: a heart goes, a talk, and the Queen steps back three.
            Assert.Equal("Talk1_0", Talk());
            // The first heart's alpha drops to 0 when Alice is caught.
            Assert.Equal(0f, hearts[0].color.a);
            // Here the Queen's slider ends at 1; the second Stage06 fact, starting her at 1, ends
            // at 0.
            Assert.True(Engine.RunUntil(() => queen.value == 1f, 2f));
            Move(2);
            // Two cells move Alice's slider from 5 to 7.
            Assert.Equal(7f, alice.value);
            Assert.True(Engine.RunUntil(() => ui.Cam.position == V(5f, 5f), 2f));
            Assert.Equal("Talk4_0", Talk());
            Assert.True(Engine.RunUntil(() => popupGroup.gameObject.activeSelf, 30f));
            // On clear, the success object shows, the stage slider hides, and the camera sits at
            // pos_ClearCam, (9, 0, 9).
            Assert.Equal((true, false, clearCam.position), (ui.Success.activeSelf, ui.Slider.gameObject.activeSelf, ui.Cam.position));
            Assert.Equal(1, Uploads());

            // Restart goes back to stage 01 with the progress that the platform gives back, and stage 01 starts.
            restart.onClick.Invoke();
            Loads("Alice_Stage_01_Forest");
            // Read before Alice01 builds a new world and put back afterwards, so stage 01 starts
            // with the cleared count of 5.
            int cleared = GP_ProgramManager.Instance.startStageNum;
            Assert.Equal(5, cleared);
            Alice01(Step.Start, out _, out _, out _);
            GP_ProgramManager.Instance.startStageNum = cleared;
            Engine.Step();
            // With five stages cleared, the first image is lit and the sixth shows its normal
            // sprite.
            Assert.Equal((ui.On[0], ui.Normal[5]), (ui.StageImages[0].sprite, ui.StageImages[5].sprite));
            Assert.Equal("Talk0_0", Opens());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void Stage06_CaughtNearThePathsStart_TheQueenStepsBackOnlyToIt()
        {
            // No flag or clear fields are wired here; the fact only follows the catch.
            Build(1, 3, V(0f, 0f));
            StageWorld.Stage<GP_Alice_Stage_06>(ui, w, Chase(3f, 1f, out _, out var queen, out _));
            Engine.Step();
            Assert.Equal("Talk0_0", Talk());
            StageWorld.ClosePort(ui);
            Assert.Equal("Talk1_0", Talk());
            // Starting at 1, the Queen's slider goes back only to 0, the start of the path.
            Assert.True(Engine.RunUntil(() => queen.value == 0f, 2f));
            Assert.Empty(Engine.Exceptions);
        }

        #endregion
    }
}

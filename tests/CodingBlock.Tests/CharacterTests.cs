using System.Linq;
using System.Threading.Tasks;
using Allavex.CodingBlock;
using UnityEngine;
using Xunit;

namespace CodingBlock.Tests
{
    /// <summary>The character on the grid (GP_Locomotion, GP_CharacterManager, sensors) and its helpers.</summary>
    public class CharacterTests
    {
        /// <summary>
        /// Runs engine frames until the task completes, and fails if it has not completed within 20
        /// s of engine time.
        /// </summary>
        static void Await(Task t) => Assert.True(Engine.RunUntil(() => t.IsCompleted, 20f));

        /// <summary>
        /// Reads three 16-bit little-endian values, in the order front, floor and light. Bytes
        /// 0xBC, 0x0E give 0xBC | 0x0E &lt;&lt; 8 = 0xEBC, because &lt;&lt; binds tighter than |.
        /// </summary>
        static int[] Sensors(GP_CharacterManager c)
        {
            var p = c.BuildCompleteType2SensorPayload(true);
            return new[] { p[0] | p[1] << 8, p[2] | p[3] << 8, p[4] | p[5] << 8 };
        }

        [Fact]
        public void MovesAndTurnsFollowTheGridAndTheSinkerLowersTheBlockUnderfoot()
        {
            var w = CharacterWorld.Build();
            Engine.RealTime = true;
            // In real time, 0.4 s is enough for the sinker to lower the start block (0,0) to -1.2.
            Engine.Wait(0.4f);
            Assert.Equal(-1.2f, w.Blocks[(0, 0)].localPosition.y, 3);

            // Two cells Front reach (0,2), and turning Right then one cell reaches (1,2). Two left
            // turns from Right end facing Left, so 270 degrees. Blocks left behind read -1 again.
            Await(w.Character.MoveAsync(2));
            Await(w.Character.RotateAsync(Direction.Right));
            Await(w.Character.MoveAsync(1));
            Await(w.Character.RotateAsync(Direction.Left));
            Await(w.Character.RotateAsync(Direction.Left));
            Engine.Wait(0.5f);

            Assert.Equal(new Vector3(1f, 0f, 2f), w.Position);
            Assert.Equal(Direction.Left, w.Character.CurrentDirection);
            Assert.Equal(270f, w.Loco.transform.eulerAngles.y, 2);
            Assert.Equal(-1.2f, w.Blocks[(1, 2)].localPosition.y, 3);
            Assert.Equal(new[] { -1f, -1f }, new[] { w.Blocks[(0, 0)].localPosition.y, w.Blocks[(0, 2)].localPosition.y });
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AnObstacleAheadShowsBlockingAndAHoleRaisesTheEmptyCellEvent()
        {
            // The hole is at (1,0), to the right of the start, and the obstacle is at (0,1),
            // straight ahead.
            var w = CharacterWorld.Build(3, 3, true, (1, 0));
            CharacterWorld.Put("Obstacle", 0, 1);
            Await(w.Character.MoveAsync(2));
            Assert.Equal("BlockingOBJ", TestScene.PopupKey());
            Assert.True(w.Managers.Program.IsEndStep);

            // Cleared so that the check below passes only if stepping into the hole sets the flag
            // again.
            w.Managers.Program.IsEndStep = false;
            bool empty = false;
            w.Loco.Set_EmptyCellEvent(() => empty = true);
            w.Character.SetDirectionInstant(Direction.Right);
            Await(w.Character.MoveAsync(1));
            Assert.True(empty);
            Assert.True(w.Managers.Program.IsEndStep);
            Assert.Equal(Vector3.zero, w.Position);
        }

        [Fact]
        public void ItemStepAndGoalTriggersRaiseTheirEventsAndMissionFailsOnlyWithoutGoal()
        {
            // The item, step flag and goal sit on the three cells after the start, so each single
            // move lands on the next one.
            var w = CharacterWorld.Build(1, 4);
            var item = CharacterWorld.Put("Item", 0, 1);
            var flag = CharacterWorld.Put("Step", 0, 2);
            CharacterWorld.Put("Destination", 0, 3);
            int items = 0, steps = 0, goals = 0, failed = 0;
            w.Character.itemReached = () => items++;
            w.Character.StepReached = () => steps++;
            w.Character.DestinationReached = () => goals++;
            w.Character.MissionFailed = () => failed++;

            Await(w.Character.MoveAsync(1));
            // A frame after arrival lets the trigger run before its counter and the hidden object
            // are read.
            Engine.Step();
            Assert.Equal((1, false), (items, item.activeSelf));
            // Before the goal, CheckMission fails once. After the goal, DestinationReached fires
            // and failed stays at 1.
            w.Character.CheckMission();
            Assert.Equal(1, failed);

            Await(w.Character.MoveAsync(1));
            Engine.Step(2);
            Assert.Equal((1, false), (steps, flag.activeSelf));

            Await(w.Character.MoveAsync(1));
            Engine.Step();
            w.Character.CheckMission();
            Assert.Equal((1, 1), (goals, failed));

            // No further command for 6 s: the step controller's idle guide.
            Engine.Wait(5.5f);
            // At 5.5 s the guide has not run and the wait signal still holds. By 6.5 s the guide
            // has run once and the signal is cleared.
            Assert.Equal(0, w.Steps.IdleCalls);
            Assert.True(w.Managers.Program.IsWaitSignal);
            Engine.Wait(1f);
            Assert.Equal(1, w.Steps.IdleCalls);
            Assert.False(w.Managers.Program.IsWaitSignal);
        }

        [Fact]
        public void SensorPayloadTellsBlockedAheadTrapUnderFootAndLight()
        {
            var w = CharacterWorld.Build();
            // Open start cell: front free is 0xEBC, no trap is 0, and full light is 0xFFF.
            Assert.Equal(new[] { 0xEBC, 0, 0xFFF }, Sensors(w.Character));

            // A trap and shade underfoot plus an obstacle ahead flip all three values to 0, 0xFFF
            // and 0. No frame passes before the read, so the payload reads the scene at call time.
            // Building it also hands the trap it found to the step controller.
            var trap = CharacterWorld.Put("Trap", 0, 0).AddComponent<GP_Trap>();
            CharacterWorld.Put("Shade", 0, 0);
            CharacterWorld.Put("Obstacle", 0, 1);
            Assert.Equal(new[] { 0, 0xFFF, 0 }, Sensors(w.Character));
            Assert.Same(trap, w.Steps.trap);
        }

        [Fact]
        public void ScaleFactorStretchesTheStepAndItemGetRunsItsSequence()
        {
            var w = CharacterWorld.Build();
            // Scale 2 doubles the step. The checker sits 2 ahead, the item anchor rises to 1.73,
            // the model's parent drops to -1.5, and one move ends at z 2.
            w.Loco.Set_ScaleFactor(2f);
            Assert.Equal(2f, w.Checker.localPosition.z);
            Assert.Equal(1.73f, w.ItemPos.position.y, 3);
            Assert.Equal(-1.5f, w.Anim.transform.parent.localPosition.y, 3);
            Await(w.Character.MoveAsync(1));
            Assert.Equal(new Vector3(0f, 0f, 2f), w.Position);

            var fish = TestScene.Obj("Fish").transform;
            bool done = false;
            // The pickup plays GetItem, turns the model to 180 and puts the fish on the shown
            // anchor. On completion it shrinks the fish to zero scale, hides the anchor and turns
            // the model back to 0.
            w.Loco.Set_ItemGet(fish, 180f, () => done = true);
            Assert.Equal("GetItem", w.Anim.lastTrigger);
            Engine.Wait(0.5f);
            Assert.True(w.ItemPos.gameObject.activeSelf);
            Assert.Equal(w.ItemPos.position, fish.position);
            Assert.Equal(180f, w.Anim.transform.eulerAngles.y, 2);
            Engine.RunUntil(() => done, 5f);
            Assert.Equal((true, false, Vector3.zero), (done, w.ItemPos.gameObject.activeSelf, fish.localScale));
            Assert.Equal(0f, w.Anim.transform.eulerAngles.y, 2);
        }

        [Fact]
        public void NpcMoverWalksItsPointsThenWarpsToTheNextGroup()
        {
            TestScene.Reset("Stage");
            TestScene.Managers();
            // The NPC stays inactive until its fields are set, so the mover has them when
            // SetActive(true) starts it.
            var npc = TestScene.Obj("Npc", null, false);
            var anim = TestScene.Comp<Animator>("Model", npc.transform);
            Transform Points(params Vector3[] ps)
            {
                var group = TestScene.Obj("Points").transform;
                foreach (var p in ps) TestScene.Obj("P", group).transform.position = p;
                return group;
            }
            // The first group is a three-point path ending at (2,0,3); the second group's last
            // point is (7,0,0).
            var groups = new[] { Points(Vector3.zero, new Vector3(2f, 0f, 0f), new Vector3(2f, 0f, 3f)), Points(Vector3.zero, new Vector3(7f, 0f, 0f)) };
            var mover = TestScene.Set(npc.AddComponent<GP_NPCMover>(), ("anim", anim), ("pos_MovePoint", groups), ("time_MOB", 0.1f));
            npc.SetActive(true);
            Engine.Step();

            bool arrived = false;
            // Walk plays until the last point, then Idle plays and the callback runs. The warp
            // afterwards jumps to (7,0,0), the second group's last point.
            mover.Set_Move(() => arrived = true);
            Assert.Equal("Walk", anim.lastTrigger);
            Assert.True(Engine.RunUntil(() => arrived, 3f));
            Assert.Equal((new Vector3(2f, 0f, 3f), "Idle"), (anim.transform.position, anim.lastTrigger));

            mover.Set_PosWarp();
            Assert.Equal(new Vector3(7f, 0f, 0f), anim.transform.position);
        }

        [Fact]
        public void RandomIdleTriggersAnOtherMotionByProbabilityUnlessThePlayerWaits()
        {
            TestScene.Reset("Stage");
            var m = TestScene.Managers();
            var go = TestScene.Obj("Model", null, false);
            var anim = go.AddComponent<Animator>();
            // Probability 100 makes the other motion certain, so here only the wait signal decides
            // whether it fires.
            var idle = TestScene.Set(go.AddComponent<GP_Anim_RandomIdle>(), ("probability", 100), ("isPlayer", true));
            go.SetActive(true);
            Engine.Step();

            m.Program.IsWaitSignal = true;
            idle.Func_RandomIdle();
            Assert.Null(anim.lastTrigger);
            m.Program.IsWaitSignal = false;
            idle.Func_RandomIdle();
            Assert.Equal("Other0", anim.lastTrigger);

            // Clears the recorded trigger so the next check shows that probability 0 fires
            // nothing.
            anim.ResetControllerState();
            Engine.SetField(idle, "probability", 0);
            idle.Func_RandomIdle();
            Assert.Null(anim.lastTrigger);
        }
    }
}

using System.Collections.Generic;
using Allavex.CodingBlock;
using CodingBlock.Example;
using UnityEngine;

namespace CodingBlock.Tests
{
    /// <summary>
    /// A grid stage as a scene holds it: ground blocks (one cell = 1 unit, top at y -0.5, Ground layer, each under a
    /// block parent that GP_BlockSinker lowers), the character at y 0 with GP_Locomotion, GP_CharacterManager, the three
    /// sensors, a Rigidbody, a body collider, a forward checker one cell ahead looking down, a sinker trigger, an Animator
    /// model and a step particle; things put on cells (obstacle, goal, item, step flag, trap, shade) by layer.
    /// </summary>
    public static class CharacterWorld
    {
        /// <summary>Records the step controller calls that the character makes.</summary>
        public class Steps : GP_StepController
        {
            public int IdleCalls;
            public readonly List<byte> Signs = new List<byte>();

            public override void Set_IdleState() => IdleCalls++;

            public override void Func_SignCheck(byte sign) => Signs.Add(sign);
        }

        public class World
        {
            public TestScene.Persistent Managers;
            public GP_CharacterManager Character;
            public GP_Locomotion Loco;
            public Animator Anim;
            public GP_BlockSinker Sinker;
            public Transform Checker, ItemPos;
            public Steps Steps;
            public readonly Dictionary<(int x, int z), Transform> Blocks = new Dictionary<(int, int), Transform>();

            public Vector3 Position => Loco.transform.position;
        }

        public static int Layer(string name) => LayerMask.NameToLayer(name);

        /// <summary>Reset, the Lobby's managers loaded, a width x depth floor without the holes, the character on (0,0)
        /// facing Front, and (unless steps is false) a recording step controller.</summary>
        public static World Build(int width = 3, int depth = 5, bool steps = true, params (int x, int z)[] holes)
        {
            // The active scene is named Stage, which is what later checks of the scene before the
            // tutorial expect.
            TestScene.Reset("Stage");
            var w = new World { Managers = TestScene.Loaded() };
            foreach (var block in Scenes.Floor(width, depth, holes))
            {
                // Blocks are keyed by cell (x, z). Holes get no entry, so a lookup on a hole
                // fails.
                w.Blocks[block.Key] = block.Value;
            }
            if (steps) w.Steps = TestScene.Comp<Steps>("StepController");

            w.Loco = Scenes.Character();
            w.Character = w.Loco.GetComponent<GP_CharacterManager>();
            w.Anim = Engine.GetField<Animator>(w.Loco, "anim");
            w.Sinker = Engine.GetField<GP_BlockSinker>(w.Loco, "sinker");
            w.Checker = Engine.GetField<Transform>(w.Loco, "trs_ForwardChecker");
            w.ItemPos = Engine.GetField<Transform>(w.Loco, "trs_ItemPos");
            // The character is switched on only after the floor and the step controller exist and
            // its fields have been read.
            w.Loco.gameObject.SetActive(true);
            // This is set before the two frames below, so the character runs with it from its
            // first update.
            w.Managers.Program.moveDelper = 0.1f;
            // Two frames let the newly enabled components finish their first updates before a test
            // reads them.
            Engine.Step(2);
            return w;
        }

        /// <summary>Puts a box on a cell: Obstacle (solid, y 0..1), Destination/Item/Step (triggers), Trap (a thin solid
        /// plate on the ground), Shade (a roof at y 3).</summary>
        public static GameObject Put(string layer, int x, int z) => Scenes.Put(layer, x, z);
    }
}

using System.Collections.Generic;
using Allavex.CodingBlock;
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

        static BoxCollider Box(GameObject go, Vector3 center, Vector3 size, bool trigger = false)
        {
            var box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            box.isTrigger = trigger;
            return box;
        }

        /// <summary>Reset, the Lobby's managers loaded, a width x depth floor without the holes, the character on (0,0)
        /// facing Front, and (unless steps is false) a recording step controller.</summary>
        public static World Build(int width = 3, int depth = 5, bool steps = true, params (int x, int z)[] holes)
        {
            TestScene.Reset("Stage");
            var w = new World { Managers = TestScene.Loaded() };
            var floor = TestScene.Obj("Blocks").transform;
            for (int x = 0; x < width; x++)
            {
                for (int z = 0; z < depth; z++)
                {
                    if (System.Array.IndexOf(holes, (x, z)) >= 0) continue;
                    var block = TestScene.Obj($"Block_{x}_{z}", floor).transform;
                    block.localPosition = new Vector3(x, -1f, z);
                    var ground = TestScene.Obj("Ground", block);
                    ground.layer = Layer("Ground");
                    Box(ground, Vector3.zero, Vector3.one);
                    w.Blocks[(x, z)] = block;
                }
            }
            if (steps) w.Steps = TestScene.Comp<Steps>("StepController");

            var go = TestScene.Obj("Character", null, false);
            var t = go.transform;
            go.AddComponent<Rigidbody>();
            Box(go, new Vector3(0f, 0.5f, 0f), new Vector3(0.8f, 1f, 0.8f));
            var modelRoot = TestScene.Obj("ModelRoot", t).transform;
            w.Anim = TestScene.Comp<Animator>("Model", modelRoot);
            w.Checker = TestScene.Obj("ForwardChecker", t).transform;
            w.Checker.localPosition = new Vector3(0f, 2f, 1f);
            w.Checker.localEulerAngles = new Vector3(90f, 0f, 0f);
            var head = TestScene.Obj("HeadTop", t).transform;
            head.localPosition = new Vector3(0f, 1.2f, 0f);
            w.ItemPos = TestScene.Obj("ItemPos", t, false).transform;
            var sinkGo = TestScene.Obj("Sinker", t);
            Box(sinkGo, new Vector3(0f, -0.75f, 0f), new Vector3(0.5f, 0.5f, 0.5f), true);
            w.Sinker = TestScene.Set(sinkGo.AddComponent<GP_BlockSinker>(), ("targetScaler", w.Anim.transform));
            var fx = TestScene.Comp<ParticleSystem>("StepFx", t);

            w.Loco = TestScene.Set(go.AddComponent<GP_Locomotion>(), ("trs_ForwardChecker", w.Checker),
                ("obstacleMask", (LayerMask)LayerMask.GetMask("Obstacle")), ("anim", w.Anim), ("ps_Step", fx),
                ("sinker", w.Sinker), ("destinationMask", (LayerMask)LayerMask.GetMask("Destination")),
                ("itemMask", (LayerMask)LayerMask.GetMask("Item")), ("StepMask", (LayerMask)LayerMask.GetMask("Step")),
                ("trs_HeadTop", head), ("trs_ItemPos", w.ItemPos));
            w.Character = go.AddComponent<GP_CharacterManager>();
            TestScene.Set(go.AddComponent<GP_SensorFront>(), ("obstacleMask", (LayerMask)LayerMask.GetMask("Obstacle")));
            TestScene.Set(go.AddComponent<GP_SensorFloor>(), ("trapMask", (LayerMask)LayerMask.GetMask("Trap")), ("debugLog", false));
            TestScene.Set(go.AddComponent<GP_SensorLight>(), ("shadeMask", (LayerMask)LayerMask.GetMask("Shade")));
            go.SetActive(true);
            w.Managers.Program.moveDelper = 0.1f;
            Engine.Step(2);
            return w;
        }

        /// <summary>Puts a box on a cell: Obstacle (solid, y 0..1), Destination/Item/Step (triggers), Trap (a thin solid
        /// plate on the ground), Shade (a roof at y 3).</summary>
        public static GameObject Put(string layer, int x, int z)
        {
            var go = TestScene.Obj(layer);
            go.layer = Layer(layer);
            go.transform.position = new Vector3(x, 0f, z);
            if (layer == "Trap") Box(go, new Vector3(0f, -0.45f, 0f), new Vector3(0.9f, 0.1f, 0.9f));
            else if (layer == "Shade") Box(go, new Vector3(0f, 3f, 0f), Vector3.one);
            else Box(go, new Vector3(0f, 0.5f, 0f), layer == "Obstacle" ? Vector3.one : new Vector3(0.9f, 0.9f, 0.9f), layer != "Obstacle");
            return go;
        }
    }
}

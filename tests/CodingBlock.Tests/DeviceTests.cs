extern alias device;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using Allavex.CodingBlock;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Answer = device::Allavex.CodingBlock.Device.Answer;
using BlockDevice = device::Allavex.CodingBlock.Device.BlockDevice;

namespace CodingBlock.Tests
{
    /// <summary>The port panel and the block protocol, against the device stand-in on a pseudo-terminal.</summary>
    public class DeviceTests
    {
        /// <summary>Plays a program on the device while the frame loop runs; returns the answers.</summary>
        static List<Answer> Play(BlockDevice dev, string program, StringWriter log, int timeoutMs = 0)
        {
            // Runs off the main thread so frames keep going here for up to 120 s. Result is read
            // only after the task has completed.
            var run = Task.Run(() => dev.Play(program, log, 5000, timeoutMs));
            Engine.RunUntil(() => run.IsCompleted, 120f);
            return run.Result;
        }

        static void Connect(BlockDevice dev)
        {
            // Opens the device's path at 115200 baud and hands the open port straight to the
            // program manager, without going through the port panel.
            var port = new SerialPort(dev.PortPath, 115200);
            port.Open();
            GP_ProgramManager.Instance.SetSerialPort(port);
        }

        [Fact]
        public void PortPanelListsPortsConnectsToTheDeviceAndTheTutorialButtonRemembersTheStage()
        {
            var w = CharacterWorld.Build();
            using var dev = new BlockDevice();
            var panel = TestScene.Obj("PortPanel", w.Managers.View, false);
            var dd = TestScene.Comp<TMP_Dropdown>("Ports", panel.transform);
            var confirm = TestScene.Button(panel.transform, "Confirm");
            var tutorial = TestScene.Button(panel.transform, "Tutorial");
            var pc = TestScene.Set(panel.AddComponent<GP_PortController>(), ("portDropdown", dd), ("btn_Confirm", confirm),
                ("refreshButton", TestScene.Button(panel.transform, "Refresh")), ("tutorialButton", tutorial));
            panel.SetActive(true);
            Engine.Step();

            // With no ports found, the dropdown holds only the localized PortNotFound text and is
            // not interactable.
            var ports = SerialPort.GetPortNames().Distinct().ToArray();
            Assert.Equal(ports.Length > 0 ? ports : new[] { w.Managers.Text.Get_Text("PortNotFound", null) }, dd.options.Select(o => o.text));
            Assert.Equal(ports.Length > 0, dd.interactable);

            // The device's path, as a plugged-in port would be listed, chosen and confirmed.
            dd.AddOptions(new List<string> { dev.PortPath });
            // Selects the appended option without raising a change event; the port name asserted
            // below shows that Confirm reads the selection itself.
            dd.SetValueWithoutNotify(dd.options.Count - 1);
            confirm.onClick.Invoke();
            var port = w.Managers.Program.SerialPort;
            Assert.True(port.IsOpen);
            Assert.Equal((dev.PortPath, 115200), (port.PortName, port.BaudRate));
            Assert.Equal("ConnectedPort", TestScene.PopupKey());
            // Pressing the ConnectedPort popup's button also closes the panel.
            TestScene.Press(TestScene.Popups().Last());
            Assert.False(panel.activeSelf);

            panel.SetActive(true);
            // A path that does not exist makes Confirm ask for another port instead.
            dd.AddOptions(new List<string> { "/dev/no-such-port" });
            dd.SetValueWithoutNotify(dd.options.Count - 1);
            confirm.onClick.Invoke();
            Assert.Equal("ReSelectPort", TestScene.PopupKey());
            Engine.Step();

            // When the Middle scene is built, it calls Set_LoadScene with an empty name. The
            // tutorial button must then end in Tutorial1, with Stage recorded as both the previous
            // scene and the play scene.
            Engine.SceneBuilder = name =>
            {
                if (name == "Middle") GP_ProgramManager.Instance.Set_LoadScene("");
            };
            tutorial.onClick.Invoke();
            Assert.Equal("Stage", w.Managers.Program.name_BeforeScene);
            Assert.Equal("Stage", w.Managers.Program.info_Play.name_Scene);
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "Tutorial1", 5f));
        }

        [Fact]
        public void BlockProgramDrivesTheCharacterAndEachCommandIsAnsweredWithItsSensors()
        {
            var w = CharacterWorld.Build();
            CharacterWorld.Put("Trap", 1, 2).AddComponent<GP_Trap>();
            CharacterWorld.Put("Shade", 1, 2);
            CharacterWorld.Put("Obstacle", 1, 3);
            int failed = 0;
            w.Character.MissionFailed = () => failed++;
            Engine.RealTime = true;
            using var dev = new BlockDevice();
            Connect(dev);
            var log = new StringWriter();

            // forward 20 moves two cells and forward 10 moves one: (0,0) to (0,2), a right turn,
            // on to (1,2), then a left turn back to Front. The trap and shade are on (1,2) and the
            // obstacle is on (1,3).
            var a = Play(dev, "init, forward 20, right, forward 10, left, sensor 05 01, request, check", log);

            // The init answer is 25 bytes, and bytes 10 and 11 read little-endian give 0x0800.
            Assert.Equal(25, a[0].Payload.Length);
            Assert.Equal(0x0800, a[0].Payload[10] | a[0].Payload[11] << 8);
            Assert.Equal(new Vector3(1f, 0f, 2f), w.Position);
            Assert.Equal(Direction.Front, w.Character.CurrentDirection);
            // front free (0xEBC) or blocked (0), floor trap 4095, light: 4095 open, 0 under the shade
            Assert.Equal(new[] { 0xEBC, 0, 0xFFF }, new[] { 0, 1, 2 }.Select(a[1].Sensor));
            // a[3] is taken on (1,2) facing Right: free ahead, a trap underfoot and shade
            // overhead. a[4] is taken after the left turn, facing the obstacle, and request (a[6])
            // repeats the same payload.
            Assert.Equal(new[] { 0xEBC, 0xFFF, 0 }, new[] { 0, 1, 2 }.Select(a[3].Sensor));
            Assert.Equal(new[] { 0, 0xFFF, 0 }, new[] { 0, 1, 2 }.Select(a[4].Sensor));
            Assert.Equal(a[4].Payload, a[6].Payload);
            // The sensor command stores its first argument as the step controller's payload
            // number. check fails the mission and gets no answer.
            Assert.Equal("05", Engine.GetField<string>(w.Steps, "payloadNum"));
            Assert.Equal(1, failed);
            Assert.Null(a[7]);

            // While the step has ended only end-step is heard; it opens the way again.
            w.Managers.Program.IsEndStep = true;
            // The 1500 ms timeout bounds the wait for the turn, which gets no answer.
            a = Play(dev, "right, end, request", log, 1500);
            Assert.Null(a[0]);
            Assert.Equal(Direction.Front, w.Character.CurrentDirection);
            Assert.NotNull(a[2]);

            // Outside moving contents a move is only a sign for the step controller, still answered.
            Engine.SetField(w.Steps, "isMoveContents", false);
            // The move is still answered and is recorded as a CT_CAR_MOVE sign, while the
            // character stays on (1,2).
            a = Play(dev, "forward 10", log);
            Assert.NotNull(a[0]);
            Assert.Equal(new List<byte> { (byte)Command_Type.CT_CAR_MOVE }, w.Steps.Signs);
            Assert.Equal(new Vector3(1f, 0f, 2f), w.Position);
            Assert.Empty(Engine.Exceptions);
        }
    }
}

/*
 * Drives the talk manager and the small speech bubbles through the stage UI that StageWorld.Build
 * wires, moving time with Engine.Wait and reading private fields by name to see which box is open
 * and what it shows. Each test begins with Scene(), so the tests share no state. The first follows
 * whole talks through button and Enter presses. The second times the bubble cycle and its stop.
 */
using System.Linq;
using Allavex.CodingBlock;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace CodingBlock.Tests
{
    /// <summary>The talk boxes (GP_Manager_TalkBox, GP_TextBox) and the small bubbles (GP_TalkBubble_Small).</summary>
    public class TalkBoxTests
    {
        /// <summary>
        /// Resets to a Stage scene with the managers up and the text table loaded before the UI is
        /// built. The boxes show texts looked up from that table, and the last Step lets the new
        /// components run their start-up.
        /// </summary>
        static StageWorld.Ui Scene()
        {
            TestScene.Reset("Stage");
            TestScene.Loaded();
            TestScene.Comp<GP_StepController>("Steps");
            var ui = StageWorld.Build();
            Engine.Step();
            return ui;
        }

        static string Shown(GP_TextBox box) => Engine.GetField<TMP_Text>(box, "txt_Descript").text;

        /// <summary>
        /// A box counts as open while its TalkBox group object is active, not by its fade state.
        /// </summary>
        static bool Open(GP_TextBox box) => Engine.GetField<CanvasGroup>(box, "group_TalkBox").gameObject.activeSelf;

        [Fact]
        public void TalkShowsEachLineInItsSpeakersBox_NextOrEnter_ChangesEmotion_ThenClosesAndRunsTheCloseAction()
        {
            var ui = Scene();
            var (right, left) = (ui.Boxes[0], ui.Boxes[1]);
            int closed = 0;
            // Two lines for speaker 0 (the right box), the second with the Success emotion, then
            // one for speaker 1 (the left box). The closed counter counts runs of the close
            // action.
            ui.Talk.Set_TalkText(new[]
            {
                new TalkItem { idx_Talker = 0, description = "Yes" },
                new TalkItem { idx_Talker = 0, description = "No", emotion = Type_TalkEmotion.Success },
                new TalkItem { idx_Talker = 1, description = "Retry" },
            }, () => closed++);
            // 0.4 s covers the box opening, so the first line is shown and only the right box is
            // open.
            Engine.Wait(0.4f);
            Assert.Equal(("Yes", true, false), (Shown(right), Open(right), Open(left)));
            Keyboard.Attach(false); // without a keyboard the box waits for its button
            Engine.Step(2);
            Keyboard.Attach(true);

            // Releasing Enter acts like the Next button of the open box.
            Keyboard.current.Release(Key.Enter);
            Engine.Step();
            Engine.Wait(0.4f);
            var backs = Engine.GetField<Image[]>(right, "img_Talkback");
            Assert.Equal("No", Shown(right));
            // The backgrounds are built in the enum's name order with only the first shown.
            // Success's background is therefore at index 3, and it replaces the default one.
            Assert.Equal((false, true), (backs[0].gameObject.activeSelf, backs[3].gameObject.activeSelf));
            Assert.Equal("Popuped", backs[3].transform.parent.name);

            Engine.GetField<Button>(right, "btn_Next").onClick.Invoke();
            Engine.Wait(0.4f);
            // A change of speaker closes the right box and opens the left. The close action has
            // not run, because a line remains.
            Assert.Equal(("Retry", true, false, 0), (Shown(left), Open(left), Open(right), closed));
            // The box that opens is moved to the last sibling, so it draws over the other one.
            Assert.Equal(left.transform.parent.childCount - 1, left.transform.GetSiblingIndex());

            Engine.GetField<Button>(left, "btn_Next").onClick.Invoke();
            Engine.Wait(0.4f);
            // Next on the last line closes the box and runs the close action once.
            Assert.Equal((false, 1), (Open(left), closed));

            // A talk that ends with isTalkEnd waits on its close button.
            ui.Talk.Set_TalkText(new[] { new TalkItem { idx_Talker = 1, description = "Ok", isTalkEnd = true } }, () => closed++);
            Engine.Wait(0.4f);
            // With isTalkEnd, Next on the last line shows the close button and leaves the box
            // open. The close action waits for that button.
            Engine.GetField<Button>(left, "btn_Next").onClick.Invoke();
            Engine.Wait(0.4f);
            var close = Engine.GetField<Button>(left, "btn_Close");
            Assert.Equal((true, true, 1), (Open(left), close.gameObject.activeSelf, closed));
            close.onClick.Invoke();
            Engine.Wait(0.4f);
            Assert.Equal((false, 2), (Open(left), closed));

            // Speakers that take turns faster than a box closes: the first one's box opens again and takes Enter.
            ui.Talk.Set_TalkText(new[]
            {
                new TalkItem { idx_Talker = 0, description = "Yes" },
                new TalkItem { idx_Talker = 1, description = "No" },
                new TalkItem { idx_Talker = 0, description = "Retry" },
            }, () => closed++);
            Engine.Wait(0.4f);
            // The left box's Next comes 0.1 s after the right one's, before the right box has
            // finished closing. The right box must reopen for Retry.
            Engine.GetField<Button>(right, "btn_Next").onClick.Invoke();
            Engine.Wait(0.1f);
            Engine.GetField<Button>(left, "btn_Next").onClick.Invoke();
            Engine.Wait(0.4f);
            Assert.Equal(("Retry", true, false), (Shown(right), Open(right), Open(left)));
            Keyboard.current.Release(Key.Enter);
            Engine.Wait(0.4f);
            Assert.Equal((false, 3), (Open(right), closed));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void SmallBubblesShowASpeakersLineEveryTenSecondsUntilStopped()
        {
            var ui = Scene();
            ui.Talk.Set_SmallBoxItem(new[]
            {
                new TalkItem { idx_Talker = 0, description = "Yes" },
                new TalkItem { idx_Talker = 1, description = "No" },
                new TalkItem { idx_Talker = 1, description = "Retry" },
            });
            // lines[i] lists what bubble i may show: speaker 0 has one line, speaker 1 has two.
            var lines = new[] { new[] { "Yes" }, new[] { "No", "Retry" } };
            ui.Talk.Set_SmallTalkBubble();
            for (int round = 0; round < 3; round++)
            {
                // The first bubble appears within 0.5 s and a new one every 10 s after that. At
                // each check exactly one bubble is scaled up, and it shows a line of its own
                // speaker.
                Engine.Wait(round == 0 ? 0.5f : 10f);
                var shown = Enumerable.Range(0, 2).Where(i => ui.Bubbles[i].transform.localScale.x > 0.5f).ToArray();
                Assert.Single(shown);
                Assert.Contains(ui.Bubbles[shown[0]].GetComponentInChildren<TMP_Text>().text, lines[shown[0]]);
            }
            // At 26.5 s, 6 s after the last check, both bubbles are back at scale zero, so a
            // bubble hides before the next turn.
            Engine.Wait(6f);
            Assert.All(ui.Bubbles, b => Assert.Equal(Vector3.zero, b.transform.localScale));

            // After Func_StopSTB no bubble comes up, even across two 10 s periods.
            ui.Talk.Func_StopSTB();
            Engine.Wait(20f);
            Assert.All(ui.Bubbles, b => Assert.Equal(Vector3.zero, b.transform.localScale));

            // A bubble at its last line, given a shorter list, starts the new list over.
            var text = ui.Bubbles[1].GetComponentInChildren<TMP_Text>();
            // Set_Text steps bubble 1 to its next line. A second call when it shows No leaves it
            // at Retry, its last line.
            ui.Bubbles[1].Set_Text();
            if (text.text == "No") ui.Bubbles[1].Set_Text();
            // The new list holds one line, fewer than the bubble's position. The next Set_Text
            // starts again at its first line, which shows the text looked up for the key Ok.
            ui.Talk.Set_SmallBoxItem(new[] { new TalkItem { idx_Talker = 1, description = "Ok" } });
            ui.Bubbles[1].Set_Text();
            Assert.Equal("OK", text.text);
            Assert.Empty(Engine.Exceptions);
        }
    }
}

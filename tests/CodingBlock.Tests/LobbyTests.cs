using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Allavex;
using Allavex.CodingBlock;
using CodingBlock.Example;
using CodingBlock.Platform;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static CodingBlock.Tests.TestScene;

namespace CodingBlock.Tests
{
    /// <summary>The lobby and starting a content.</summary>
    public class LobbyTests
    {
        /// <summary>
        /// Set by StartLobby from the lobby scene's objects. These are the lobby component, its
        /// buttons by name, the login, content select and tutorial canvas groups, and the login
        /// fields.
        /// </summary>
        GP_Manager_Lobby lobby;
        Dictionary<string, Button> btn;
        CanvasGroup login, select, tuto;
        TMP_InputField id, pw;
        /// <summary>
        /// The loaded managers, set by StartManagers.
        /// </summary>
        Persistent p;

        static string Scene => SceneManager.GetActiveScene().name;

        /// <summary>Managers with Korean texts, the scenes as the example builds them, and a user set as a successful login leaves it.</summary>
        void StartManagers(string scene, bool loggedIn)
        {
            TestScene.Reset(scene);
            // Korean yields the texts that later assertions expect, such as the name suffix and
            // the stage title.
            Engine.SystemLanguage = SystemLanguage.Korean;
            p = Loaded();
            // A user with an email stands for a logged-in one. The logout test checks that this
            // email becomes empty.
            if (loggedIn) p.Program.user = new User { email = "kid@school.example", name = "Mina", memberSeq = "7" };
            // From here on, each scene load builds that scene's objects through the example
            // program.
            Engine.SceneBuilder = Program.BuildScene;
        }

        /// <summary>The lobby scene's objects, started as Check_Version starts it.</summary>
        void StartLobby(bool loggedIn)
        {
            StartManagers("Lobby", loggedIn);
            var l = Scenes.Lobby(false);
            (lobby, login, select, tuto, id, pw, btn) = (l.Lobby, l.Login, l.Select, l.Tuto, l.Id, l.Pw, l.Buttons);
            lobby.Set_Start();
            // One second covers the opening fades before the tests read alpha and interactable.
            Engine.Wait(1f);
        }

        [Fact]
        public void LoggedInLobby_ShowsContents_SwapsTutorialGroup_OpensLinks_AndLoadsTutorialThroughMiddle()
        {
            StartLobby(true);
            Assert.Contains(UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None),
                s => s.isPlaying && s.clip.name == "BGM_Lobby");
            // The fade has finished and is hidden, the login panel is hidden, and LogOut and the
            // content select are shown at full alpha.
            Assert.False(Engine.GetField<Image>(p.Popup, "img_Fade").gameObject.activeSelf);
            Assert.False(login.gameObject.activeSelf);
            Assert.True(btn["LogOut"].gameObject.activeSelf && select.alpha == 1f && select.interactable);

            // Tutorial fades the content select out and the tutorial group in within a second.
            // ReturnLobby reverses this and deactivates the tutorial group.
            btn["Tutorial"].onClick.Invoke();
            Engine.Wait(1f);
            Assert.True(tuto.gameObject.activeSelf && tuto.alpha == 1f && tuto.interactable);
            Assert.True(select.alpha == 0f && !select.interactable);
            btn["ReturnLobby"].onClick.Invoke();
            Engine.Wait(1f);
            Assert.False(tuto.gameObject.activeSelf);
            Assert.True(select.alpha == 1f && select.interactable);

            btn["SignUp"].onClick.Invoke();
            btn["FindID"].onClick.Invoke();
            btn["FindPW"].onClick.Invoke();
            // Each link button opens one URL, which is checked only by its last path segment.
            Assert.Equal(new[] { "signup.php", "find_id.php", "find_pw.php" }, Engine.OpenedUrls.Select(u => u.Split('/').Last()));

            var scenes = new List<string>();
            // Records every activated scene to show that the tutorial loads through Middle.
            // Afterwards the destroyed lobby compares equal to null.
            SceneManager.activeSceneChanged += (a, b) => scenes.Add(b.name);
            btn["Tuto2"].onClick.Invoke();
            Assert.True(Engine.RunUntil(() => Scene == "Tutorial2", 5f));
            Assert.Equal(new[] { "Middle", "Tutorial2" }, scenes);
            Assert.True(!lobby);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void LogOut_MakesANewUser_AndReloadsTheLobby_WithItsCameraAndMusic()
        {
            StartLobby(true);
            btn["LogOut"].onClick.Invoke();
            // After logout, the lobby object is destroyed and Lobby loads anew with a user whose
            // email is empty. A second later, the main camera plays the lobby music.
            Assert.True(Engine.RunUntil(() => !lobby && Scene == "Lobby", 5f));
            Assert.True(string.IsNullOrEmpty(GP_ProgramManager.Instance.user.email));
            Engine.Wait(1f);
            Assert.Contains(Camera.main.GetComponents<AudioSource>(), s => s.isPlaying && s.clip.name == "BGM_Lobby");
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void LoggedOutLobby_KeepsLogin_TabSwapsFields_AndQuitFadesFirst()
        {
            StartLobby(false);
            Assert.True(login.gameObject.activeSelf);
            Assert.False(btn["LogOut"].gameObject.activeSelf || select.gameObject.activeSelf);

            // Tab, acted on when released, moves focus from the ID field to the password and back.
            // Detaching the keyboard for a frame must not throw.
            id.Select();
            Keyboard.current.Release(Key.Tab);
            Engine.Step();
            Assert.True(pw.isFocused && !id.isFocused);
            Keyboard.current.Release(Key.Tab);
            Engine.Step();
            Assert.True(id.isFocused);
            Keyboard.Attach(false); // a device without a keyboard
            Engine.Step();
            Keyboard.Attach(true);
            Assert.Empty(Engine.Exceptions);

            // Quit is not requested on the first frame but is requested within 2 s, after the
            // fade.
            btn["Quit"].onClick.Invoke();
            Engine.Step();
            Assert.False(Engine.QuitRequested);
            Assert.True(Engine.RunUntil(() => Engine.QuitRequested, 2f));
        }

        [Fact]
        public void LobbyParts_NameWithNim_QuitMenuToggles_ReturnLobbyFadesAndLoadsLobby()
        {
            StartManagers("Alice_1", true);
            var contents = Obj("Contents", null, false);
            var userInfo = Button(contents.transform, "UserInfo");
            userInfo.gameObject.SetActive(false);
            var name = Comp<TextMeshProUGUI>("Name", contents.transform);
            // The user info button is shown on enable, and the user name is set in bold with a
            // smaller 님 suffix.
            Set(contents.AddComponent<GP_Lobby_Contents>(), ("btn_UserInfo", userInfo), ("txt_Name", (TMP_Text)name));
            contents.SetActive(true);
            Assert.True(userInfo.gameObject.activeSelf);
            Assert.Equal("<b>Mina</b> <size=22>님", name.text);

            var menu = Obj("QuitMenu", null, false);
            var callers = new[] { Button(null, "Menu"), Button(null, "Back") };
            Set(Comp<GP_QuitMenu>("QuitMenuHost"), ("obj_QuitMenu", menu), ("btn_MenuCaller", callers));
            var back = Button(null, "ReturnLobby");
            back.gameObject.AddComponent<GP_ReturnLobby>();
            Engine.Step();
            // The callers toggle the quit menu; here the first caller opens it and the second
            // closes it.
            callers[0].onClick.Invoke();
            Assert.True(menu.activeSelf);
            callers[1].onClick.Invoke();
            Assert.False(menu.activeSelf);

            // ReturnLobby fades first, so five frames later the scene is still Alice_1 before
            // Lobby loads.
            back.onClick.Invoke();
            Engine.Step(5);
            Assert.Equal("Alice_1", Scene);
            Assert.True(Engine.RunUntil(() => Scene == "Lobby", 5f));
        }

        [Fact]
        public void MenuScroll_MovesAPageAtATime_AndStopsAtBothEnds()
        {
            StartManagers("Lobby", true);
            var host = Obj("Scroll", null, false);
            host.AddComponent<RectTransform>().sizeDelta = new Vector2(1000, 600);
            var layout = Comp<HorizontalLayoutGroup>("Content", host.transform);
            for (int i = 0; i < 3; i++) Obj("Item" + i, layout.transform);
            var rect = host.AddComponent<ScrollRect>();
            rect.horizontalScrollbar = Comp<Scrollbar>("Bar", host.transform);
            var next = Button(host.transform, "Next");
            var prev = Button(host.transform, "Prev");
            Set(host.AddComponent<GP_Menu_Scroll>(), ("scrollRect", rect), ("layoutGroup", (HorizontalOrVerticalLayoutGroup)layout),
                ("size_Cell_X", 400f), ("btn_NextContent", next), ("btn_PrevContent", prev));
            host.SetActive(true);
            Engine.Step();
            // The first cell is centred in the 1000-wide view: (1000 - 400) / 2 = 300 of left
            // padding.
            Assert.Equal(300, layout.padding.left);

            float After(Button b)
            {
                b.onClick.Invoke();
                Engine.Wait(0.5f);
                return rect.horizontalScrollbar.value;
            }
            // Three items give two page steps of 0.5 each. Prev at the start stays at 0, Next goes
            // to 0.5 and then 1, a third Next stays at 1, and Prev returns to 0.5.
            Assert.Equal(new[] { 0f, 0.5f, 1f, 1f, 0.5f }, new[] { prev, next, next, next, prev }.Select(After));
        }

        [Fact]
        public void ContentsDetail_ShowsChosenTitleAndThumb_ClosesAndStartsTheChosenScene()
        {
            StartManagers("Lobby", true);
            var group = Comp<CanvasGroup>("Detail");
            group.gameObject.SetActive(false);
            var title = Comp<TextMeshProUGUI>("Title", group.transform);
            var thumbs = new[] { Obj("Thumb0", group.transform), Obj("Thumb1", group.transform) };
            var close = Button(group.transform, "Close");
            var game = Button(group.transform, "Game");
            var detail = Set(Comp<GP_ContetntsDetail>("DetailHost"), ("group_Detail", group), ("txt_Title", (TMP_Text)title),
                ("btn_GoGame", game), ("btn_Close", new[] { close }), ("obj_Thumb", thumbs), ("name_Scene", new[] { "Alice_1", "Alice_2" }));
            Engine.Step();

            // Index 1 shows the title numbered 2, only thumb 1, and the group interactable at full
            // alpha. Close fades the group out and deactivates it.
            detail.Set_DetailPopup(1);
            Engine.Wait(0.5f);
            Assert.Equal("스테이지 2", title.text);
            Assert.True(group.gameObject.activeSelf && group.interactable && group.alpha == 1f);
            Assert.True(thumbs[1].activeSelf && !thumbs[0].activeSelf);
            close.onClick.Invoke();
            Engine.Wait(0.5f);
            Assert.False(group.gameObject.activeSelf);

            // Game loads name_Scene at the chosen index, which is Alice_2.
            game.onClick.Invoke();
            Assert.True(Engine.RunUntil(() => Scene == "Alice_2", 5f));
        }

        /// <summary>A content button of the lobby's list; the platform stand-in answers on this machine (progress already at reached).</summary>
        Button ContentButton(PlatformServer platform, string reached)
        {
            Environment.SetEnvironmentVariable("CODINGBLOCK_PLATFORM", platform.Start());
            if (reached != null)
            {
                var form = new Dictionary<string, string> { ["member_id"] = "kid@school.example", ["content_id"] = "Alice", ["current_step"] = reached };
                using var http = new HttpClient();
                http.PostAsync(platform.Url + "/api/v1.1/coding/progress", new FormUrlEncodedContent(form)).Result.EnsureSuccessStatusCode();
            }
            StartManagers("Lobby", true);
            Engine.RealTime = true;
            var start = Button(null, "Start");
            // There are four scene names, so list index 2 is Alice_4 and index 3 is Alice_5.
            Set(Comp<GP_ContentsButton>("Alice"), ("name_Contents", "Alice"), ("btn_Start", start),
                ("name_Scene", new[] { "Alice_1", "Alice_2", "Alice_4", "Alice_5" }));
            Engine.Step();
            start.onClick.Invoke();
            return start;
        }

        [Fact]
        public void ContentsButton_AsksTheProgress_AndYesLoadsTheReachedStageAtItsThirdStep()
        {
            using var platform = new PlatformServer();
            try
            {
                ContentButton(platform, "alice_3");
                Assert.True(Engine.RunUntil(() => PopupKey() == "Req_Play", 10f));
                Assert.Equal("Alice", p.Program.nowContents);
                // Pressing the left button of Req_Play loads the stored stage. The lobby stays for
                // five frames, then Alice_4 becomes active, with startStep 2 derived from progress
                // alice_3.
                Press(Popups().Last(), right: false);
                Engine.Step(5);
                Assert.Equal("Lobby", Scene);
                Assert.True(Engine.RunUntil(() => Scene == "Alice_4", 5f));
                Assert.Equal(2, p.Program.startStep);
                Assert.Equal("Alice_5", p.Program.name_Scenes[3]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("CODINGBLOCK_PLATFORM", null);
            }
        }

        [Fact]
        public void ContentsButton_StartsAtTheFirstStageWithoutProgress_AndShowsNothingWhenThePlatformIsDown()
        {
            using var platform = new PlatformServer();
            try
            {
                var start = ContentButton(platform, null);
                Assert.True(Engine.RunUntil(() => PopupKey() == "Req_Play", 10f));
                // With no stored progress, startStageNum stays at 0, and the default press on
                // Req_Play keeps the lobby.
                Assert.Equal(0, p.Program.startStageNum);
                Press(Popups().Last());
                Engine.Wait(1f);
                Assert.Equal("Lobby", Scene);

                platform.Stop();
                // Set to 3 so that its return to 0 shows the second press ran. With the platform
                // stopped, no popup follows.
                p.Program.startStageNum = 3;
                start.onClick.Invoke();
                Assert.True(Engine.RunUntil(() => p.Program.startStageNum == 0, 10f));
                Engine.Wait(0.5f);
                Assert.Empty(Popups());
            }
            finally
            {
                Environment.SetEnvironmentVariable("CODINGBLOCK_PLATFORM", null);
            }
        }
    }
}

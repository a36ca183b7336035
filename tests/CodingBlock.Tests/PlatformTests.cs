/*
 * Drives the lobby's online flows against a local PlatformServer: version check, login and its
 * error popups, remembered login, clear-state upload and read-back, and the user info popup. The
 * constructor points the game at the server through CODINGBLOCK_PLATFORM and loads the persistent
 * managers. Each test then builds the scene parts it needs through TestScene. Assertions read
 * popup keys, the NetworkBlock group and the server's recorded request list, which is often
 * compared in exact order. Dispose clears every environment variable a test may set, so one test's
 * offline mode or AES key never carries into the next.
 */
using System;
using System.IO;
using System.Linq;
using Allavex;
using Allavex.CodingBlock;
using CodingBlock.Example;
using CodingBlock.Platform;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using static CodingBlock.Tests.TestScene;

namespace CodingBlock.Tests
{
    /// <summary>The online platform: version check, login, user info, progress.</summary>
    public class PlatformTests : IDisposable
    {
        /// <summary>
        /// Records each request as "METHOD path", reports OpenSessions, and can be stopped mid-test
        /// to simulate an unreachable server.
        /// </summary>
        readonly PlatformServer platform = new PlatformServer();
        readonly Persistent p;
        GP_Manager_Lobby lobby;
        CanvasGroup login, select;
        TMP_InputField id, pw;
        Button btnLogin, btnView;
        Sprite[] sprView;

        /// <summary>The platform stand-in on a free port, the game pointed at it, the managers loaded.</summary>
        public PlatformTests()
        {
            // Start's return value becomes CODINGBLOCK_PLATFORM before the managers load, so
            // everything loaded afterwards talks to this server.
            Environment.SetEnvironmentVariable("CODINGBLOCK_PLATFORM", platform.Start());
            TestScene.Reset();
            Engine.RealTime = true;
            p = Loaded();
        }

        public void Dispose()
        {
            // These three variables are process-wide, so they are reset here whether or not the
            // test set them.
            Environment.SetEnvironmentVariable("CODINGBLOCK_PLATFORM", null);
            Environment.SetEnvironmentVariable("CODINGBLOCK_OFFLINE", null);
            Environment.SetEnvironmentVariable("CODINGBLOCK_AES_KEY", null);
            platform.Dispose();
        }

        /// <summary>The lobby scene's login form, wired as the scene holds it (not started).</summary>
        void BuildLobby()
        {
            var l = Scenes.Lobby(false);
            (lobby, login, select, id, pw) = (l.Lobby, l.Login, l.Select, l.Id, l.Pw);
            (btnLogin, btnView) = (l.Buttons["Login"], l.Buttons["ViewPW"]);
            // Index 0 is the sprite for the hidden password and index 1 for the shown one, as the
            // view-button test toggles between them.
            sprView = Engine.GetField<Sprite[]>(lobby, "spr_ViewPW");
        }

        /// <summary>
        /// The lobby counts as started once any playing AudioSource has the BGM_Lobby clip; the
        /// tests use this as the sign that the version check handed control over.
        /// </summary>
        static bool LobbyStarted() =>
            UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Any(s => s.isPlaying && s.clip != null && s.clip.name == "BGM_Lobby");

        /// <summary>
        /// The popup manager's private blocking group; it is active while requests are in flight.
        /// </summary>
        CanvasGroup NetworkBlock => Engine.GetField<CanvasGroup>(p.Popup, "group_NetworkBack");

        /// <summary>Check_Version as the lobby scene holds it; returns the text that shows the installed version.</summary>
        Text StartVersionCheck()
        {
            BuildLobby();
            var shown = Comp<Text>("ClientVersion");
            // Fields are set by name. With these values the first test expects the request GET
            // /api/v1/programs/CodingBlock.
            Set(Comp<Check_Version>("Version"), ("programName", "CodingBlock"), ("aPI_Version", "1"),
                ("manager_Login", lobby), ("clientVersionTXT", shown));
            return shown;
        }

        [Fact]
        public void VersionCheck_SameVersionGoesOnToTheLobby_WithoutAPopup()
        {
            var shown = StartVersionCheck();
            Assert.True(Engine.RunUntil(LobbyStarted, 10f));
            // The installed version is the first line of Version.csv, and the server's default
            // Version equals it, so no update popup appears.
            Assert.Equal(File.ReadLines(Path.Combine(Application.streamingAssetsPath, "Version.csv")).First(), shown.text);
            Assert.Equal(platform.Version, shown.text);
            Assert.Contains("GET /api/v1/programs/CodingBlock", platform.Requests);
            Assert.Empty(Popups());
            Assert.True(Engine.RunUntil(() => !NetworkBlock.gameObject.activeSelf, 2f));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void VersionCheck_OtherVersionAsksToUpdate_YesOrNoGoesOnToTheLobby(bool yes)
        {
            // Any version other than the installed one makes the check ask to update.
            platform.Version = "9.9.9";
            StartVersionCheck();
            Assert.True(Engine.RunUntil(() => PopupKey() == "DectectUpdate", 10f));
            // The half-second wait shows that the lobby is held back while the update popup is
            // open.
            Engine.Wait(0.5f);
            Assert.False(LobbyStarted());
            // The yes answer is pressed with the left button; both answers must still reach the
            // lobby.
            Press(Popups().Single(), right: !yes);
            Assert.True(Engine.RunUntil(LobbyStarted, 5f));
            Assert.Empty(Popups());
        }

        [Fact]
        public void VersionCheck_WithoutInternet_GoesStraightToTheLobby()
        {
            platform.Version = "9.9.9";
            // Offline mode skips the check entirely, so the mismatched server version is never
            // fetched and no request is recorded.
            Environment.SetEnvironmentVariable("CODINGBLOCK_OFFLINE", "1");
            StartVersionCheck();
            Assert.True(Engine.RunUntil(LobbyStarted, 5f));
            Engine.Wait(0.5f);
            Assert.Empty(Popups());
            Assert.Empty(platform.Requests);
        }

        [Fact]
        public void Login_EnterPressesLogin_RightAccountIsAnswered_ThenTheLicenceIsRefusedAndTheSessionEnds()
        {
            BuildLobby();
            lobby.Set_Start();
            Engine.Step();
            id.text = "alice@example.com";
            pw.text = "alice1234";
            // Releasing Enter stands in for pressing Login; one step later the network block must
            // already be up.
            Keyboard.current.Release(Key.Enter);
            Engine.Step();
            Assert.True(NetworkBlock.gameObject.activeSelf);

            Assert.True(Engine.RunUntil(() => PopupKey() == "Availableregisteringlicense", 10f));
            Assert.True(Engine.RunUntil(() => platform.Requests.Contains("DELETE /api/v1.1/sessions"), 5f));
            // Exact order: the session is opened, licences are asked for twice, and the session is
            // closed again because the licence is refused.
            Assert.Equal(new[] { "POST /api/v1.1/sessions", "GET /api/v1.1/licenses", "GET /api/v1.1/licenses",
                "DELETE /api/v1.1/sessions" }, platform.Requests);
            Assert.Equal(0, platform.OpenSessions);
            // The refused login leaves no user behind: memberSeq returns to null and email is
            // empty.
            Assert.True(Engine.RunUntil(() => GP_ProgramManager.Instance.user.memberSeq == null, 5f));
            Assert.True(string.IsNullOrEmpty(GP_ProgramManager.Instance.user.email));

            Press(Popups().Single());
            Engine.Wait(1f);
            Assert.False(NetworkBlock.gameObject.activeSelf);
            Assert.True(login.gameObject.activeSelf && !select.gameObject.activeSelf);
            // A refused login writes no remembered-login file.
            Assert.False(File.Exists(Application.persistentDataPath + "/data"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void Login_EmptyFieldWrongPasswordNoInternetAndNoServer_ShowTheirPopups()
        {
            BuildLobby();
            lobby.Set_Start();
            Engine.Step();

            // Each try fills the fields, clicks Login, waits for the expected popup key, dismisses
            // it, and waits until the network block is down before the next try.
            void Try(string user, string password, string key)
            {
                id.text = user;
                pw.text = password;
                btnLogin.onClick.Invoke();
                Assert.True(Engine.RunUntil(() => PopupKey() == key, 10f), key);
                Press(Popups().Single());
                Assert.True(Engine.RunUntil(() => !NetworkBlock.gameObject.activeSelf, 2f), key);
            }

            Try("alice@example.com", "", "NoIDPW");
            Try("alice@example.com", "wrong", "emailPasswordNot");
            int asked = platform.Requests.Length;
            Environment.SetEnvironmentVariable("CODINGBLOCK_OFFLINE", "1");
            Try("alice@example.com", "alice1234", "NoInternet");
            // The two tries before offline mode leave two recorded requests; the offline try must
            // add none.
            Assert.Equal(2, asked);
            Assert.Equal(asked, platform.Requests.Length);
            Environment.SetEnvironmentVariable("CODINGBLOCK_OFFLINE", null);
            // With the server stopped, the request fails on the network instead of being answered,
            // and the popup is errortryagain.
            platform.Stop();
            Try("alice@example.com", "alice1234", "errortryagain");
            Assert.True(login.gameObject.activeSelf);
        }

        [Fact]
        public void RememberedLogin_FillsTheFieldsAtLobbyStart_AndTheViewButtonSwapsThePassword()
        {
            var aese = new GP_AESE();
            // The remembered-login file has four lines: two flags, then the encrypted email and
            // the encrypted password.
            File.WriteAllText(Application.persistentDataPath + "/data",
                "True\nTrue\n" + aese.Func_AESEncrypt128("alice@example.com") + "\n" + aese.Func_AESEncrypt128("alice1234"));
            BuildLobby();
            pw.contentType = TMP_InputField.ContentType.Password;
            lobby.Set_Start();
            Assert.Equal("alice@example.com", id.text);
            Assert.Equal("alice1234", pw.text);

            // The first click shows the password as plain text, swaps to sprite 1 and focuses the
            // field; the second click reverses both.
            btnView.onClick.Invoke();
            Assert.Same(sprView[1], btnView.image.sprite);
            Assert.Equal(TMP_InputField.ContentType.Standard, pw.contentType);
            Assert.True(pw.isFocused);
            btnView.onClick.Invoke();
            Assert.Same(sprView[0], btnView.image.sprite);
            Assert.Equal(TMP_InputField.ContentType.Password, pw.contentType);

            // Only the password remembered: it is the third line, here under the key that the setting gives.
            TestScene.Reset();
            Loaded();
            // The key has to be set before the new GP_AESE is created; the earlier instance
            // encrypts differently, as the next assert checks.
            Environment.SetEnvironmentVariable("CODINGBLOCK_AES_KEY", "0123456789abcdef");
            string keyed = new GP_AESE().Func_AESEncrypt128("pw#2");
            Assert.NotEqual(aese.Func_AESEncrypt128("pw#2"), keyed);
            // The first flag is False, so the email stays empty and the password is read from the
            // third line.
            File.WriteAllText(Application.persistentDataPath + "/data", "False\nTrue\n" + keyed);
            BuildLobby();
            lobby.Set_Start();
            Assert.Equal("", id.text);
            Assert.Equal("pw#2", pw.text);
        }

        [Fact]
        public void Progress_ClearedStageIsUploaded_AndReadBackAsTheStageToStartAt()
        {
            p.Program.user = new User { email = "alice@example.com", memberSeq = "1001", name = "Alice" };
            p.Program.nowContents = "alice";
            bool uploaded = false, read = false;
            // Uploads the stage named "alice_2" for the current contents and waits for the
            // callback.
            p.Network.Set_ClearState("alice_2", () => uploaded = true);
            Assert.True(Engine.RunUntil(() => uploaded, 10f));

            // startStageNum is set to 5 first, so the later asserts show that the read overwrote
            // it.
            p.Program.startStageNum = 5;
            p.Network.Get_ClearState("alice", () => read = true);
            Assert.True(Engine.RunUntil(() => read, 10f));
            // current_step "alice_3" was stored: the third stage (index 2) is the one to start at.
            Assert.Equal(2, p.Program.startStageNum);

            read = false;
            // Contents with nothing stored read back as stage 0.
            p.Network.Get_ClearState("mermaid", () => read = true);
            Assert.True(Engine.RunUntil(() => read, 10f));
            Assert.Equal(0, p.Program.startStageNum);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void UserInfo_ShowsNameCreditAndLicenceDays_UnderTheNetworkBlock_AndItsLinksConfirmFirst()
        {
            // As a successful login leaves the user.
            p.Program.user = new User { email = "alice@example.com", memberSeq = "1001", name = "Alice" };
            p.Program.user.licence.Add("storybuilder");
            p.Program.user.expairedDate.Add("2099-12-31 23:59:59");
            var group = Comp<CanvasGroup>("UserInfo");
            group.gameObject.SetActive(false);
            TMP_Text name = Comp<TextMeshProUGUI>("Name", group.transform), days = Comp<TextMeshProUGUI>("Licence", group.transform),
                credit = Comp<TextMeshProUGUI>("Credit", group.transform);
            Button close = Button(group.transform, "Close"), fix = Button(group.transform, "Fix"), leave = Button(group.transform, "Leave");
            // Private fields are wired by name; btn_Close takes an array, so more than one close
            // button can be given.
            var info = Set(Comp<GP_Popup_UserInfo>("UserInfoHost"), ("group_UserInfo", group), ("txt_Name", name),
                ("txt_Licence", days), ("txt_Credit", credit), ("btn_Close", new[] { close }), ("btn_Unregister", leave),
                ("btn_FixInfo", fix));
            Engine.Step();

            info.Set_InfoPopup(true);
            Assert.True(NetworkBlock.gameObject.activeSelf);
            // The group stays hidden while the requests run and only shows, interactable, once the
            // answers have filled it.
            Assert.False(group.gameObject.activeSelf);
            Assert.True(Engine.RunUntil(() => group.gameObject.activeSelf && group.interactable, 10f));
            Assert.Equal("120", credit.text);
            Assert.Equal("120", p.Credit.Func_GetMyCreditInfo()[1]);
            Assert.Equal("Alice", name.text);
            // left is negative while today is before the expiry; for example, 30 days before
            // expiry left is -30 and the text starts "D-30".
            int left = (DateTime.Today - new DateTime(2099, 12, 31)).Days;
            Assert.Equal($"D{left} <size=13>(~2099-12-31)", days.text);
            Assert.True(Engine.RunUntil(() => !NetworkBlock.gameObject.activeSelf, 2f));

            fix.onClick.Invoke();
            Assert.Equal("EditMyInfo", PopupKey());
            // Confirming EditMyInfo with the right button opens one URL ending in mypage.php.
            Press(Popups().Single(), right: true);
            Engine.Step();
            Assert.EndsWith("mypage.php", Engine.OpenedUrls.Single());
            leave.onClick.Invoke();
            Assert.Equal("unregiUser", PopupKey());
            // Declining the unregister popup opens nothing, so the URL list still holds only the
            // mypage link.
            Press(Popups().Single(), right: false);
            Engine.Step();
            Assert.Empty(Popups());
            Assert.Single(Engine.OpenedUrls);

            close.onClick.Invoke();
            Assert.True(Engine.RunUntil(() => !group.gameObject.activeSelf, 2f));
        }
    }
}

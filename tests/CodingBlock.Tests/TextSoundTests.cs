/*
 * Checks the Lobby managers that TestScene builds: start-up restore of saved settings, text lookup
 * and setters, the settings popup, sound playback and scene-change fades, and video with timed
 * talk lines. Each test resets the engine and sets PlayerPrefs before Loaded or Managers, so
 * start-up reads them. It then drives the components by invoking UI events and advancing engine
 * time.
 */
using System.Linq;
using Allavex;
using Allavex.CodingBlock;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

namespace CodingBlock.Tests
{
    /// <summary>Start-up, texts, the settings popup, sounds and video.</summary>
    public class TextSoundTests
    {
        [Fact]
        public void StartUp_RestoresSavedLanguageVolumeAndAutoSave()
        {
            TestScene.Reset();
            // Language, Volume and AutoSave are saved before the managers start, so start-up
            // restores them instead of starting over.
            PlayerPrefs.SetInt("Language", 3);
            PlayerPrefs.SetFloat("Volume", 0.25f);
            PlayerPrefs.SetInt("AutoSave", 1);
            var p = TestScene.Loaded();
            // A setter added after the load fills itself on the next step with the text of key Yes
            // in the saved language.
            var label = TestScene.Text(p.View, "Label", "Yes");
            Engine.Step();

            Assert.Equal(3, p.Setting.Get_NowLanguage());
            Assert.Equal("はい", label.text);
            Assert.Equal(0.25f, p.Sound.Get_Volume(Type_Sound.BGM));
            // The one saved Volume sets the BGM volume, the effects volume and the settings
            // slider.
            Assert.Equal(0.25f, p.Sound.Get_Volume(Type_Sound.Effects));
            Assert.Equal(0.25f, Engine.GetField<Slider>(p.Setting, "slider_Vol").value);
            // A saved AutoSave of 1 reads as off. The settings test shows the auto-save button
            // storing 1 when it turns IsAutoSave false.
            Assert.False(p.Program.IsAutoSave);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void StartUp_WithoutSavedVolumeStartsOverFromSystemLanguage()
        {
            TestScene.Reset();
            // With no saved Volume, start-up starts over. It takes the language from the system
            // (Japanese becomes index 3), saves the default volume 0.7 and turns auto-save on
            // despite the saved 1.
            Engine.SystemLanguage = SystemLanguage.Japanese;
            PlayerPrefs.SetInt("AutoSave", 1);
            var p = TestScene.Loaded();
            var label = TestScene.Text(p.View, "Label", "Yes");
            Engine.Step();

            Assert.Equal(3, PlayerPrefs.GetInt("Language"));
            Assert.Equal("はい", label.text);
            Assert.Equal(0.7f, PlayerPrefs.GetFloat("Volume"));
            Assert.True(p.Program.IsAutoSave);
        }

        [Fact]
        public void Texts_FillSettersOnceLoadedInTheChosenLanguage()
        {
            TestScene.Reset();
            PlayerPrefs.SetInt("Language", 1);
            PlayerPrefs.SetFloat("Volume", 0.7f);
            // Managers without Loaded leaves the text table still loading, so the checks can see
            // setters and callbacks on both sides of the load.
            var p = TestScene.Managers();
            int loadedCalls = 0;
            // A load-complete action registered before the load runs once, when the load ends.
            p.Text.Set_TextLoadCompAct(() => loadedCalls++);
            // A setter that asks before the load (it never starts: its parent is inactive) is filled when the load ends.
            var early = TestScene.Text(TestScene.Obj("Hidden", p.View, false).transform, "Early", "Req_Play");
            early.GetComponent<GP_TextSetter_TMP>().Set_KeyAndText("Req_Play");
            // Until the load ends, the setter keeps an empty text.
            Assert.Equal("", early.text);
            Assert.False(p.Text.Get_TextLoadState());

            Engine.RunUntil(() => p.Text.Get_TextLoadState(), 5f);
            // Language 1 gives the English text.
            Assert.Equal("Start the game?", early.text);
            Assert.Equal(1, loadedCalls);
            // An action registered after the load runs at once.
            p.Text.Set_TextLoadCompAct(() => loadedCalls++);
            Assert.Equal(2, loadedCalls);

            var unknown = TestScene.Text(p.View, "Unknown", "NoSuchKey");
            // Four objects, one per language index. The image setter keeps only the one at the
            // chosen index, 1, active.
            var images = Enumerable.Range(0, 4).Select(i => TestScene.Obj("Lang" + i, p.View)).ToArray();
            var imageSetter = TestScene.Obj("ImageText", p.View, false);
            TestScene.Set(imageSetter.AddComponent<GP_TextSetter_TMP>(), ("obj_ImgText", images));
            imageSetter.SetActive(true);
            Engine.Step();
            // A key that is missing from the table shows Not Found.
            Assert.Equal("Not Found", unknown.text);
            Assert.Equal(new[] { false, true, false, false }, images.Select(i => i.activeSelf));

            // Set_LocaleCode changes the language of Get_Text answers at once.
            p.Text.Set_LocaleCode(0);
            Assert.Equal("게임을 시작할까요?", p.Text.Get_Text("Req_Play"));

            var adaptive = TestScene.Comp<GP_TextAdaptive>("Adaptive", p.View);
            TestScene.Set(adaptive, ("txt_target", (TMP_Text)unknown));
            // Get_Text then returns the looked-up text of the key Lang_English.
            adaptive.Set_Language("Lang_English");
            Assert.Equal("English", adaptive.Get_Text());
        }

        [Fact]
        public void Settings_PopupSetsVolumeLanguageAndAutoSave()
        {
            TestScene.Reset();
            var p = TestScene.Loaded();
            var call = TestScene.Button(p.View, "SettingButton");
            call.gameObject.AddComponent<GP_SettingCall>();
            var label = TestScene.Text(p.View, "Label", "Yes");
            Engine.Step();

            call.onClick.Invoke();
            var group = Engine.GetField<CanvasGroup>(p.Setting, "group_Setting");
            Assert.True(group.gameObject.activeSelf);
            // The group fades in over about 0.5 s and ends fully visible and interactable.
            Engine.Wait(0.5f);
            Assert.Equal(1f, group.alpha);
            Assert.True(group.interactable);

            // Setting only the slider value sets both volumes and saves Volume, through the
            // slider's change event.
            Engine.GetField<Slider>(p.Setting, "slider_Vol").value = 0.4f;
            Assert.Equal(0.4f, p.Sound.Get_Volume(Type_Sound.BGM));
            Assert.Equal(0.4f, p.Sound.Get_Volume(Type_Sound.Effects));
            Assert.Equal(0.4f, PlayerPrefs.GetFloat("Volume"));

            Assert.Equal("Yes", label.text);
            // The language dropdown relabels texts already shown and saves Language.
            Engine.GetField<TMP_Dropdown>(p.Setting, "dd_Lan").value = 0;
            Assert.Equal("예", label.text);
            Assert.Equal(0, PlayerPrefs.GetInt("Language"));

            var auto = Engine.GetField<Button>(p.Setting, "btn_AutoUpdate");
            var close = Engine.GetField<Button[]>(p.Setting, "btn_Close")[0];
            // Auto-save starts on here, so the button turns it off and stores 1. Both buttons stay
            // not interactable until about 0.5 s has passed.
            auto.onClick.Invoke();
            Assert.False(p.Program.IsAutoSave);
            Assert.Equal(1, PlayerPrefs.GetInt("AutoSave"));
            Assert.False(auto.interactable || close.interactable);
            Engine.Wait(0.5f);
            Assert.True(auto.interactable && close.interactable);

            // Close fades the group out and then deactivates it.
            close.onClick.Invoke();
            Engine.Wait(0.5f);
            Assert.False(group.gameObject.activeSelf);

            var toggle = TestScene.Obj("Toggle", p.View, false);
            var tog = toggle.AddComponent<Toggle>();
            var txt = TestScene.Comp<TextMeshProUGUI>("ToggleText", toggle.transform);
            // GP_SettingToggle colours its text by the toggle: color_Checked when it is on,
            // color_Normal when it is off.
            TestScene.Set(toggle.AddComponent<GP_SettingToggle>(), ("txt_Target", (object)txt),
                ("color_Normal", (object)Color.white), ("color_Checked", (object)Color.black));
            toggle.SetActive(true);
            Engine.Step();
            tog.isOn = true;
            Assert.Equal(Color.black, txt.color);
            tog.isOn = false;
            Assert.Equal(Color.white, txt.color);
        }

        [Fact]
        public void Sounds_PlayBgmAndEffectsOnFreeSourcesAndStopByName()
        {
            TestScene.Reset();
            var p = TestScene.Loaded();
            bool loaded = false;
            // The load callback runs on the next step, not inside the call.
            p.Sound.Func_LoadAudioClips(new[] { "bgm_Lobby", "fx_Click" }, () => loaded = true);
            Assert.False(loaded);
            Engine.Step();
            Assert.True(loaded);

            p.Sound.Set_Volume(0.5f, Type_Sound.Effects);
            p.Sound.Set_Sound("bgm_Lobby", Type_Sound.BGM, true);
            p.Sound.Set_Sound("fx_Click", Type_Sound.Effects);
            // walk is played even though it was not in the loaded list.
            p.Sound.Set_Sound("walk", Type_Sound.Effects, true);
            Engine.Step(3);

            var sources = p.Camera.GetComponents<AudioSource>();
            // Each sound takes its own source on the camera, so three play at once.
            Assert.Equal(3, sources.Count(s => s.isPlaying));
            var bgm = sources.Single(s => s.clip?.name == "bgm_Lobby");
            var walk = sources.Single(s => s.clip?.name == "walk");
            Assert.True(bgm.loop && walk.loop);
            // Music keeps the default volume 0.7, while effects follow the 0.5 set above.
            Assert.Equal(0.7f, bgm.volume);
            Assert.Equal(0.5f, walk.volume);
            // The only source without a clip carries the effects volume.
            Assert.Equal(0.5f, sources.Single(s => s.clip == null).volume);

            // Stopping by clip name stops that source and leaves the music playing.
            p.Sound.Func_StopSound("walk");
            Assert.False(walk.isPlaying);
            Assert.True(bgm.isPlaying);

            // A scene change takes the camera and its sources: stopping the music then has nothing left to stop.
            p.Program.Set_LoadScene("Stage");
            Engine.Step(3);
            // Unity's overloaded == reports the destroyed source as null.
            Assert.True(bgm == null);
            // Stopping the music with its source gone adds no exception, as the last assert
            // checks.
            p.Sound.Func_StopBGM();
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void Sounds_SceneChangeFadesOutAndClearsAllButCommonClips()
        {
            TestScene.Reset();
            var p = TestScene.Managers();
            // 01_BUTTON is named a common clip and loaded on its own before any sound plays.
            TestScene.Set(p.Sound, ("info_CommonClip", new[] { new CommonClip { name_Clip = "01_BUTTON" } }));
            p.Sound.Set_ClipLoadOnly("01_BUTTON");
            Engine.RunUntil(() => p.Text.Get_TextLoadState(), 5f);
            // The camera is kept across loads, so its sources can be checked after the scene
            // change.
            Object.DontDestroyOnLoad(p.Camera.gameObject);

            // The music starts from the load callback, once bgm_Stage is loaded.
            p.Sound.Func_LoadAudioClips(new[] { "bgm_Stage" }, () => p.Sound.Set_Sound("bgm_Stage", Type_Sound.BGM, true));
            p.Sound.Set_Sound("01_BUTTON", Type_Sound.Effects, true);
            Engine.Step(3);
            var sources = p.Camera.GetComponents<AudioSource>();
            var bgm = sources.Single(s => s.clip?.name == "bgm_Stage");
            var fx = sources.Single(s => s.clip?.name == "01_BUTTON");

            // Loading Middle fades the music to 0 within 0.5 s while the effect keeps 0.7. It also
            // unloads every clip except the common one.
            p.Program.Set_LoadScene("Middle");
            Engine.Wait(0.5f);
            Assert.Equal("Middle", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.Equal(0f, bgm.volume);
            Assert.Equal(0.7f, fx.volume);
            Assert.False(p.Sound.Func_ClipLoadCheck("bgm_Stage"));
            Assert.True(p.Sound.Func_ClipLoadCheck("01_BUTTON"));

            // The next scene's music, asked for while that fade still runs, plays on the kept source at the music volume.
            p.Program.Set_LoadScene("Stage");
            Engine.Step();
            p.Sound.Set_Sound("bgm_Next", Type_Sound.BGM, true);
            Engine.Wait(0.5f);
            Assert.Equal(("bgm_Next", true, 0.7f), (bgm.clip.name, bgm.isPlaying, bgm.volume));
        }

        [Fact]
        public void Sounds_SetterPlaysOnPointerUpAndMuteRestoresVolumes()
        {
            TestScene.Reset();
            var p = TestScene.Loaded();
            var setter = TestScene.Comp<GP_SoundSetter>("Button", p.View);
            TestScene.Set(setter, ("name_Clip", "01_BUTTON"), ("type_Sound", Type_Sound.Effects));
            // A pointer-up plays the setter's clip on the camera's source.
            setter.OnPointerUp(new PointerEventData());
            Engine.Step(2);
            Assert.True(p.Camera.GetComponent<AudioSource>().isPlaying);

            p.Sound.Set_Volume(0.6f, Type_Sound.BGM);
            p.Sound.Set_Volume(0.5f, Type_Sound.Effects);
            var tog = TestScene.Comp<Toggle>("Mute", p.View);
            tog.gameObject.AddComponent<GP_Toggle_Mute>();
            Engine.Step();
            // Muting sets all three volumes to zero, and the playing source's volume too.
            tog.isOn = true;
            Assert.Equal(0f, p.Sound.Get_Volume(Type_Sound.BGM));
            Assert.Equal(0f, p.Sound.Get_Volume(Type_Sound.Effects));
            Assert.Equal(0f, p.Sound.Get_Volume(Type_Sound.Narrations));
            Assert.Equal(0f, p.Camera.GetComponent<AudioSource>().volume);
            // Unmuting restores the earlier values, with Narrations at 1. The saved Volume then
            // matches the BGM value.
            tog.isOn = false;
            Assert.Equal(0.6f, p.Sound.Get_Volume(Type_Sound.BGM));
            Assert.Equal(0.5f, p.Sound.Get_Volume(Type_Sound.Effects));
            Assert.Equal(1f, p.Sound.Get_Volume(Type_Sound.Narrations));
            Assert.Equal(0.6f, PlayerPrefs.GetFloat("Volume"));
        }

        [Fact]
        public void Video_PreparesShowsTimedTalksAndEnds()
        {
            TestScene.Reset();
            var p = TestScene.Loaded();
            var go = TestScene.Obj("EndVideo", p.View, false);
            var vp = go.AddComponent<VideoPlayer>();
            // GP_Video loads the clip named by name_Video. GP_EndVideo_Alice shows key_Talk[i] in
            // the bubble once the video time reaches targetTime[i] seconds.
            TestScene.Set(go.AddComponent<GP_Video>(), ("vp", vp), ("name_Video", "Alice_End"));
            var bubble = TestScene.Comp<Image>("Bubble", go.transform);
            var txt = TestScene.Comp<TextMeshProUGUI>("Talk", bubble.transform);
            var video = TestScene.Set(go.AddComponent<GP_EndVideo_Alice>(), ("img_TalkBubble", bubble),
                ("txt_Content", (TMP_Text)txt), ("key_Talk", new[] { "Video_Talk_0", "Video_Talk_1" }),
                ("targetTime", new[] { 1f, 2f }));
            go.SetActive(true);
            Engine.Step();
            bool prepared = false, ended = false;
            video.Set_PrepareEvent(() => prepared = true);
            video.Set_EndEvent(() => ended = true);

            // The prepare event fires within 1 s, with the clip set but not playing. Another 1.5 s
            // shows no talk, because the times follow the video clock, not real time.
            Assert.True(Engine.RunUntil(() => prepared, 1f));
            Assert.Equal("Alice_End", vp.clip.name);
            Assert.False(vp.isPlaying);
            Engine.Wait(1.5f);
            Assert.Equal("", txt.text);

            video.Set_PlayVideo();
            // After Set_PlayVideo, the first line appears once video time passes 1 s, and the
            // second after 2 s.
            Assert.True(Engine.RunUntil(() => txt.text != "", 1.5f));
            Assert.Equal("We are out at last!", txt.text);
            Assert.True(vp.time > 1);
            Assert.True(Engine.RunUntil(() => txt.text == "Thank you for your help.", 1.5f));
            Assert.False(ended);
            // The end event comes only once playback reaches within 0.1 s of the clip's length.
            Assert.True(Engine.RunUntil(() => ended, 10f));
            Assert.True(vp.time >= vp.clip.length - 0.1);
        }
    }
}

/*
 * Plays background music, effects and narration from clips loaded through Addressables, reusing
 * idle AudioSources and tagging each with its category so volume, stop and fade calls can target
 * one category. The manager survives scene loads and registers with GP_ProgramManager. While a
 * scene is changing, it cancels pending plays and fades out non-effect sources. After the change,
 * it drops scene clips and releases their handles. Set_Sound starts a load when the clip is
 * missing, plus a coroutine that plays the clip once it appears in clips; Func_LoadAudioClips
 * loads a batch ahead of time.
 */
using System.Collections.Generic;
using System.Collections;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.AddressableAssets;

using Allavex.CodingBlock;

using DG.Tweening;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Allavex.CodingBlock
{
    /// <summary>
    /// Pairs an AudioSource with the category it last played, which Set_Volume, Func_Scram and
    /// Func_StopBGM filter on.
    /// </summary>
    [System.Serializable]
    public class SourceGroup
    {
        public AudioSource source;
        public Type_Sound type_Sound;
    }

    [System.Serializable]
    public class CommonClip
    {
        public string name_Clip;
        public Type_Sound type;
    }

    public class GP_Manager_Sound : MonoBehaviour
    {
        private static GP_Manager_Sound instance;

        public static GP_Manager_Sound Inn
        {
            get
            {
                if (instance == null)
                {
                    instance = FindAnyObjectByType<GP_Manager_Sound>();
                }

                return instance;
            }
        }

        [SerializeField] List<SourceGroup> sources = new List<SourceGroup>();
        [SerializeField] List<AudioClip> clips = new List<AudioClip>();
        [SerializeField] private CommonClip[] info_CommonClip;
        /// <summary>
        /// Entries in clips before this index survive scene changes; it is set from
        /// info_CommonClip's length in Start.
        /// </summary>
        private int idx_CommonClip = 0;

        private List<string> clipNames = new List<string>();

        /// <summary>
        /// Handles of single-clip loads; a finished handle is released on scene change only once
        /// its clip is no longer in clips.
        /// </summary>
        private List<AsyncOperationHandle<AudioClip>> list_handles = new List<AsyncOperationHandle<AudioClip>>();

        private List<Coroutine> list_clipWait = new List<Coroutine>();

        /// <summary>
        /// Per-category levels applied when a source starts playing; Set_Volume also pushes changes
        /// to live sources.
        /// </summary>
        [SerializeField,Range(0f,1f)] private float volume_BGM = 0.7f;
        [SerializeField,Range(0f,1f)] private float volume_Effect = 0.7f;
        [SerializeField,Range(0f,1f)] private float volume_Narration = 1f;

        private AsyncOperationHandle<System.Collections.Generic.IList<UnityEngine.AudioClip>> group_LoadHandle;

        private SourceGroup source_BGM;

        private UnityAction act_Scram;
        private UnityAction act_Refresh;

        private UnityAction act_loadsComplete;

        private void Start()
        {

            DontDestroyOnLoad(gameObject);

            act_Refresh += () =>
            {
                Func_ClearClipData();
            };

            act_Scram += () => { Func_Scram(); };

            GP_ProgramManager.Instance.Set_SceneChangedAct(act_Refresh);
            GP_ProgramManager.Instance.Set_SceneChangingAct(act_Scram);

            idx_CommonClip = info_CommonClip.Length;
        }


        private void Func_ClearClipData()
        {

            try
            {
                if (group_LoadHandle.IsDone)
                    Addressables.Release(group_LoadHandle);
            }
            catch
            {
                Debug.Log("handle is null");

            }

            // Trims clips back to the common entries; e.g. with 3 common clips and 7 loaded,
            // indices 6 down to 3 are removed.
            for (int i = clips.Count - 1; i >= idx_CommonClip; i--)
            {
                clips.RemoveAt(i);
            }

            // Then releases finished single-clip handles whose result is gone, leaving running
            // loads and still-listed clips untouched.
            for (int i = list_handles.Count - 1; i >= 0; i--)
            {
                if (list_handles[i].IsDone && !clips.Contains(list_handles[i].Result))
                {
                    Addressables.Release(list_handles[i]);
                    list_handles.RemoveAt(i);
                }
            }
        }


        public void Set_Sound(string _clipName, Type_Sound _type, bool _isLoop = false)
        {
            bool isLoaded = false;
            for (int i = 0; i < clips.Count; i++)
            {
                if (string.Compare(_clipName, clips[i].name) == 0)
                {
                    isLoaded = true;
                    break;
                }
            }

            if (!isLoaded)
            {

                // A second call for a name that is still loading starts another load, because only
                // finished clips are checked.
                Func_LoadClipSet(_clipName);
            }

            list_clipWait.Add(StartCoroutine(Func_WaitClipLoad(_clipName, _isLoop, _type)));
        }

        public void Set_ClipLoadOnly(string _clipName)
        {
            bool isLoaded = false;
            for (int i = 0; i < clips.Count; i++)
            {
                if (string.Compare(_clipName, clips[i].name) == 0)
                {
                    isLoaded = true;
                    break;
                }
            }
            if (!isLoaded)
            {
                Func_LoadClipSet(_clipName);
            }
        }

        public void Func_LoadClipSet(string _clipName)
        {

            clipNames.Add(_clipName);

            for (int i = list_handles.Count - 1; i >= 0; i--)
            {
                // Finished handles that failed are removed from the list here without being
                // released.
                if (list_handles[i].IsDone && list_handles[i].Status != AsyncOperationStatus.Succeeded)
                {
                    list_handles.RemoveAt(i);
                }
            }

            AsyncOperationHandle<AudioClip> handle = Addressables.LoadAssetAsync<AudioClip>(_clipName);

            handle.Completed += Handle_Completed;
            list_handles.Add(handle);
        }

        private void Handle_Completed(AsyncOperationHandle<AudioClip> obj)
        {
            if (obj.Status == AsyncOperationStatus.Succeeded)
            {
                clips.Add(obj.Result);
            }
            else
            {
                Debug.LogError("Asset for " + obj.DebugName + " failed to load.");
                Debug.LogError(obj.OperationException.Message);
            }
        }

        /// <summary>
        /// Polls at the end of each frame until a clip with the target name is in clips or no
        /// tracked load is still running; if none turns up, the request ends without playing.
        /// Func_Scram stops these coroutines.
        /// </summary>
        IEnumerator Func_WaitClipLoad(string _targetName, bool _isLoop, Type_Sound _type)
        {
            int _findNum = -1;

            do
            {
                yield return new WaitForEndOfFrame();
                for (int i = 0; i < clips.Count; i++)
                {
                    if (string.Compare(_targetName, clips[i].name) == 0)
                    {
                        _findNum = i;
                        break;
                    }

                }
            } while (_findNum <= -1 && list_handles.Exists(h => !h.IsDone));

            if (_findNum <= -1)
                yield break;

            SourceGroup _source = Get_Source();
            _source.type_Sound = _type;

            if (_type == Type_Sound.BGM)
            {
                // For music, the existing BGM source is reused while it still exists; DOKill
                // cancels a fade, such as the one Func_Scram starts, before the volume is
                // restored.
                if(source_BGM == null || source_BGM?.source==null)
                {
                    source_BGM = _source;
                }
                source_BGM.source.DOKill();
                source_BGM.source.volume = volume_BGM;
            }
            else if (_type == Type_Sound.Effect)
            {
                _source.source.volume = volume_Effect;
            }
            else if (_type == Type_Sound.Narrations)
            {
                _source.source.volume = volume_Narration;
            }


            if (_type != Type_Sound.BGM)
            {
                // Looping effects or narration take over the source's clip; one-shots use
                // PlayOneShot, which leaves the source's assigned clip as it was.
                if (_isLoop)
                {
                    _source.source.loop = true;
                    _source.source.clip = clips[_findNum];
                    _source.source.Play();
                }
                else
                {
                    _source.source.loop = false;
                    _source.source.PlayOneShot(clips[_findNum]);
                }
            }
            else
            {
                source_BGM.source.loop = true;
                source_BGM.source.clip = clips[_findNum];
                source_BGM.source.Play();
            }
        }

        /// <summary>
        /// Checks finished clips only; a clip still loading reports false.
        /// </summary>
        public bool Func_ClipLoadCheck(string _name)
        {
            bool isLoaded = false;

            for (int i = 0; i < clips.Count; i++)
            {
                if (clips[i].name == _name)
                {
                    isLoaded = true;
                    break;
                }
            }

            return isLoaded;
        }

        /// <summary>
        /// Scans from the end, dropping destroyed sources, and returns the first one not playing.
        /// When all are busy, a new AudioSource is added to the main camera, which therefore has to
        /// exist.
        /// </summary>
        private SourceGroup Get_Source()
        {

            for (int i = sources.Count - 1; i >= 0; i--)
            {
                if (sources[i].source == null)
                {
                    sources.RemoveAt(i);
                    continue;
                }

                if (!sources[i].source.isPlaying)
                {
                    return sources[i];
                }
            }

            SourceGroup sg = new SourceGroup();
            sg.source = Camera.main.gameObject.AddComponent<AudioSource>();
            sources.Add(sg);
            return sources[sources.Count - 1];
        }
        public void Set_Volume(float _volume, Type_Sound _type)
        {

            if (_type == Type_Sound.BGM)
                volume_BGM = _volume;
            else if (_type == Type_Sound.Effect)
                volume_Effect = _volume;
            else if (_type == Type_Sound.Narrations)
                volume_Narration = _volume;


            // Applies the new level to every live source currently tagged with that category and
            // prunes destroyed ones.
            for (int i = sources.Count - 1; i >= 0; i--)
            {
                if (sources[i].source == null)
                {
                    sources.RemoveAt(i);
                }
                else if (sources[i].type_Sound == _type)
                {
                    sources[i].source.volume = _volume;
                }
            }
        }

        /// <summary>
        /// Any category other than BGM or Effect reports the narration volume.
        /// </summary>
        public float Get_Volume(Type_Sound _type)
        {
            if (_type == Type_Sound.BGM)
                return volume_BGM;
            else if (_type == Type_Sound.Effect)
                return volume_Effect;
            else
                return volume_Narration;
        }


        /// <summary>
        /// Runs as the scene starts changing: cancels waiting plays so nothing starts
        /// mid-transition, and fades music and narration to zero over 0.3 seconds while effects
        /// keep playing.
        /// </summary>
        private void Func_Scram()
        {
            //거슬리는 코루틴 스탑 시키기
            for (int i = 0; i < list_clipWait.Count; i++)
            {
                StopCoroutine(list_clipWait[i]);
            }
            list_clipWait.Clear();

            for (int i = sources.Count - 1; i >= 0; i--)
            {
                if (sources[i].source == null)
                {
                    sources.RemoveAt(i);
                }
                else if (sources[i].type_Sound != Type_Sound.Effect)
                {
                    DOTweenModuleAudio.DOFade(sources[i].source, 0, 0.3f);
                }
            }
        }

        public void Func_StopBGM()
        {
            for (int i = sources.Count - 1; i >= 0; i--)
            {
                if (sources[i].source == null)
                {
                    sources.RemoveAt(i);
                }
                else if (sources[i].type_Sound == Type_Sound.BGM)
                {
                    sources[i].source.Stop();
                }
            }
        }

        /// <summary>
        /// Matches on each source's assigned clip, so a sound started with PlayOneShot is stopped
        /// only if that source's clip has the same name.
        /// </summary>
        public void Func_StopSound(string _clipName)
        {
            for (int i = sources.Count - 1; i >= 0; i--)
            {
                if (sources[i].source == null)
                {
                    sources.RemoveAt(i);
                }
                else
                {
                    if (sources[i].source.clip != null)
                    {
                        if (string.Compare(sources[i].source.clip.name, _clipName) == 0)
                            sources[i].source.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Releases the previous batch handle if it has finished, then loads every clip matching
        /// any name in _set and appends each one to clips. _completeAct runs once on success; a
        /// failure is logged, and the callback is kept until the next batch replaces it.
        /// </summary>
        public void Func_LoadAudioClips(string[] _set, UnityAction _completeAct)
        {
            try
            {
                if (group_LoadHandle.IsDone)
                    Addressables.Release(group_LoadHandle);
            }
            catch
            {

            }

            act_loadsComplete = _completeAct;
            group_LoadHandle = Addressables.LoadAssetsAsync<AudioClip>(
                    _set,
                    _clip =>
                    {

                            // 이 작업이 완료되면 Action<T>로 실행
                            // T는 Addressable에서 로드된 에셋 

                            // 한 작업이 완료될 때마다 실행됩니다.
                        clips.Add(_clip);
                        }, Addressables.MergeMode.Union
               );

            group_LoadHandle.Completed -= Func_ClipsLoadCompleted;
            group_LoadHandle.Completed += Func_ClipsLoadCompleted;
        }

        private void Func_ClipsLoadCompleted(AsyncOperationHandle<System.Collections.Generic.IList<UnityEngine.AudioClip>> obj)
        {
             if (obj.Status == AsyncOperationStatus.Succeeded)
            {
                act_loadsComplete?.Invoke();
                act_loadsComplete = null;
            }
            else
            {
                Debug.LogError(obj.OperationException.Message);
            }

        }
    }
}

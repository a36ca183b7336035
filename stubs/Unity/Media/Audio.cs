// Stand-in for Unity's audio module (AudioClip, AudioSource): playing is state that runs out with frame time, no sound.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        internal AudioClip(string clipName, float seconds)
        {
            name = clipName;
            length = seconds;
        }

        public float length { get; private set; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;

        private bool playingClip;
        private float clipTime;
        private float oneShotLeft;

        public bool isPlaying
        {
            get { return (playingClip && clip != null && (loop || clipTime < clip.length)) || oneShotLeft > 0f; }
        }

        public void Play()
        {
            // Play does not check isActiveAndEnabled in this stub, while Unity refuses to play a
            // disabled audio source and logs a warning.
            playingClip = clip != null;
            clipTime = 0f;
            MediaClock.Add(this);
        }

        public void PlayOneShot(AudioClip shot)
        {
            if (shot != null)
            {
                oneShotLeft = Mathf.Max(oneShotLeft, shot.length);
                MediaClock.Add(this);
            }
        }

        public void Stop()
        {
            if (destroyed)
            {
                throw new MissingReferenceException("The object of type 'AudioSource' has been destroyed but you are still trying to access it.");
            }
            playingClip = false;
            clipTime = 0f;
            oneShotLeft = 0f;
        }

        // Advances the clip and the one-shots; false once nothing plays.
        internal bool Advance(float dt)
        {
            if (playingClip && clip != null)
            {
                clipTime += dt;
                if (loop && clipTime >= clip.length && clip.length > 0f)
                {
                    clipTime %= clip.length;
                }
            }
            oneShotLeft = Mathf.Max(0f, oneShotLeft - dt);
            if (!isPlaying)
            {
                playingClip = false;
            }
            return isPlaying;
        }
    }

    // Advances every playing AudioSource and VideoPlayer once a frame (Engine.OnUpdate).
    internal static class MediaClock
    {
        private static readonly List<Component> playing = new List<Component>();

        static MediaClock()
        {
            Engine.OnUpdate += Tick;
            Engine.OnReset += () => playing.Clear();
        }

        public static void Add(Component player)
        {
            if (!playing.Contains(player))
            {
                playing.Add(player);
            }
        }

        private static void Tick()
        {
            float dt = Time.deltaTime;
            foreach (Component player in playing.ToArray())
            {
                bool keep = player != null;
                if (keep && player is AudioSource source)
                {
                    keep = source.Advance(dt);
                }
                else if (keep && player is Video.VideoPlayer video)
                {
                    keep = video.Advance(dt);
                }
                if (!keep)
                {
                    playing.Remove(player);
                }
            }
        }
    }
}

// Stand-in for Unity's video module (UnityEngine.Video): a clip is a name and a length; playing advances time, no picture.
namespace UnityEngine.Video
{
    public sealed class VideoClip : Object
    {
        internal VideoClip(string clipName, double seconds)
        {
            name = clipName;
            length = seconds;
        }

        public double length { get; private set; }
    }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public event EventHandler loopPointReached;

        public RenderTexture targetTexture;

        private VideoClip videoClip;
        private bool prepared;
        private bool wantPlay;
        private bool playing;

        public VideoClip clip
        {
            get { return videoClip; }
            set
            {
                videoClip = value;
                prepared = false;
                playing = false;
                wantPlay = false;
                time = 0;
            }
        }

        public double time { get; set; }

        public bool isPlaying
        {
            get { return playing; }
        }

        // A new clip is prepared during the next frame and plays from then on; a prepared one plays at once.
        public void Play()
        {
            if (videoClip == null)
            {
                return;
            }
            if (time >= videoClip.length)
            {
                time = 0;
            }
            wantPlay = true;
            playing = prepared;
            MediaClock.Add(this);
        }

        public void Pause()
        {
            wantPlay = false;
            playing = false;
        }

        internal bool Advance(float dt)
        {
            if (!wantPlay || videoClip == null)
            {
                return false;
            }
            if (!prepared)
            {
                prepared = true;
                playing = true;
                return true;
            }
            time += dt;
            if (time >= videoClip.length)
            {
                time = videoClip.length;
                playing = false;
                wantPlay = false;
                // The clip always stops at its end here, since there is no isLooping setting, so
                // it never starts over as Unity's player does with looping turned on.
                loopPointReached?.Invoke(this);
                return false;
            }
            return true;
        }
    }
}

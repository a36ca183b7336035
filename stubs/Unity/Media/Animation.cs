// Stand-in for Unity's animation and particle modules (Animator, legacy Animation, AnimationClip, ParticleSystem):
// parameters, triggers and played states are recorded, nothing moves.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly HashSet<string> triggers = new HashSet<string>();

        // Stand-in only: the last trigger set and the last state played, for the host and tests to read.
        public string lastTrigger { get; private set; }
        public string lastPlayedState { get; private set; }

        public void SetTrigger(string name)
        {
            triggers.Add(name);
            lastTrigger = name;
        }

        public void ResetTrigger(string name)
        {
            triggers.Remove(name);
        }

        // A trigger reads as a bool while it is set, as in Unity.
        public bool GetBool(string name)
        {
            return triggers.Contains(name);
        }

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        public float GetFloat(string name)
        {
            float value;
            return floats.TryGetValue(name, out value) ? value : 0f;
        }

        public void Play(string stateName)
        {
            lastPlayedState = stateName;
        }

        // Unity 6: back to the controller's defaults.
        public void ResetControllerState()
        {
            floats.Clear();
            triggers.Clear();
            lastTrigger = null;
            lastPlayedState = null;
        }
    }

    public sealed class AnimationClip : Object
    {
        public float length = 1f;
    }

    public class Animation : Behaviour
    {
        public AnimationClip clip;
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }
}

// Stand-in (Unity): AudioClip, AudioSource, AnimationClip, AnimationState and the legacy Animation
// component. Plain: values are kept; nothing sounds and no pose moves. Play/Stop/CrossFade set which
// clips are playing, and IsPlaying/isPlaying answer from that.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }
        /// <summary>
        /// Always false in this stub, while Unity reports the clip's load-in-background import
        /// setting.
        /// </summary>
        public bool loadInBackground { get { return false; } }
        /// <summary>A clip of the given length (in samples per channel); its data is silence.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples < 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: bad length, channels or frequency");
            return new AudioClip { name = name ?? "", samples = lengthSamples, channels = channels, frequency = frequency };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float time { get; set; }
        /// <summary>
        /// Once Play is called, this stays true until Stop or Pause, because nothing advances here;
        /// in Unity it turns false when a non-looping clip ends.
        /// </summary>
        public bool isPlaying { get { return playing && !paused; } }
        bool playing, paused;

        /// <summary>Host: the clips played so far with PlayOneShot, the last one, and how many times Play was called.</summary>
        public int oneShotCount { get; private set; }
        public AudioClip lastOneShot { get; private set; }
        public int playCount { get; private set; }

        public void Play() { if (clip != null) { playing = true; paused = false; time = 0f; playCount++; } }
        /// <summary>
        /// Both delayed overloads ignore the delay and start at once, unlike Unity, which waits
        /// before playing.
        /// </summary>
        public void Play(ulong delay) { Play(); }
        public void PlayDelayed(float delay) { Play(); }
        public void Stop() { playing = false; paused = false; time = 0f; }
        public void Pause() { if (playing) paused = true; }
        public void UnPause() { paused = false; }
        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip == null) return; oneShotCount++; lastOneShot = clip; }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { PlayClipAtPoint(clip, position, 1f); }
        /// <summary>
        /// Does nothing in this stub; Unity plays the clip through a temporary object placed at the
        /// point.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }

    public sealed class AnimationClip : Object
    {
        public AnimationClip() { name = ""; }
        public float length { get; set; }
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; } = WrapMode.Default;
        public bool legacy { get; set; } = true;
    }

    public sealed class AnimationState
    {
        internal int owner;   // instance id of the Animation it belongs to
        internal AnimationState Copy(int newOwner) { var c = (AnimationState)MemberwiseClone(); c.owner = newOwner; return c; }
        internal AnimationState(AnimationClip clip, string name, int owner)
        {
            this.clip = clip; this.name = name; this.owner = owner;
            wrapMode = clip != null ? clip.wrapMode : WrapMode.Default;
        }
        public AnimationClip clip { get; private set; }
        public string name { get; set; }
        public float length { get { return clip != null ? clip.length : 0f; } }
        /// <summary>
        /// Never advances while a state plays in this stub; Unity moves it forward each frame by
        /// speed.
        /// </summary>
        public float time { get; set; }
        public float normalizedTime { get { return length > 0f ? time / length : 0f; } set { time = value * length; } }
        public float speed { get; set; } = 1f;
        public float normalizedSpeed { get { return length > 0f ? speed / length : 0f; } set { speed = value * length; } }
        public float weight { get; set; }
        public int layer { get; set; }
        public bool enabled { get; set; }
        public WrapMode wrapMode { get; set; }
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        List<AnimationState> list = new List<AnimationState>();
        // The states of this component; a copy made by Instantiate takes copies of the original's states.
        List<AnimationState> states
        {
            get
            {
                int id = GetInstanceID();
                if (list.Count > 0 && list[0].owner != id) list = list.ConvertAll(s => s.Copy(id));
                return list;
            }
        }
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public AnimationCullingType cullingType { get; set; } = AnimationCullingType.AlwaysAnimate;
        public WrapMode wrapMode { get; set; } = WrapMode.Default;
        public bool animatePhysics { get; set; }
        /// <summary>Host: how many times Sample was called.</summary>
        public int sampleCount { get; private set; }

        /// <summary>The state of the clip added under this name, or null.</summary>
        public AnimationState this[string name]
        {
            get { foreach (var s in states) if (s.name == name) return s; return null; }
        }
        public IEnumerator GetEnumerator() { return states.ToArray().GetEnumerator(); }
        public int GetClipCount() { return states.Count; }
        public AnimationClip GetClip(string name) { var s = this[name]; return s != null ? s.clip : null; }

        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null || string.IsNullOrEmpty(newName)) return;
            RemoveClip(newName);
            states.Add(new AnimationState(clip, newName, GetInstanceID()));
            if (this.clip == null) this.clip = clip;
        }
        public void RemoveClip(string clipName) { states.RemoveAll(s => s.name == clipName); }
        public void RemoveClip(AnimationClip clip) { states.RemoveAll(s => s.clip == clip); }

        public bool isPlaying { get { foreach (var s in states) if (s.enabled) return true; return false; } }
        public bool IsPlaying(string name) { var s = this[name]; return s != null && s.enabled; }

        AnimationState Default() { if (clip == null) return null; foreach (var s in states) if (s.clip == clip) return s; return null; }
        public bool Play() { return Play(PlayMode.StopSameLayer); }
        public bool Play(PlayMode mode) { var s = Default(); return s != null && Play(s.name, mode); }
        public bool Play(string animation) { return Play(animation, PlayMode.StopSameLayer); }
        public bool Play(string animation, PlayMode mode)
        {
            var st = this[animation];
            if (st == null) return false;
            foreach (var s in states)
                if (s != st && (mode == PlayMode.StopAll || s.layer == st.layer)) { s.enabled = false; s.time = 0f; s.weight = 0f; }
            // A clip that is not already playing starts from its beginning.
            if (!st.enabled) st.time = 0f;
            st.enabled = true; st.weight = 1f;
            return true;
        }
        /// <summary>Fades the clip in over fadeLength while the others fade out; the stand-in switches at once.</summary>
        public void CrossFade(string animation) { CrossFade(animation, 0.3f, PlayMode.StopSameLayer); }
        public void CrossFade(string animation, float fadeLength) { CrossFade(animation, fadeLength, PlayMode.StopSameLayer); }
        public void CrossFade(string animation, float fadeLength, PlayMode mode)
        {
            var st = this[animation];
            if (st == null) return;
            foreach (var s in states)
                if (s != st && (mode == PlayMode.StopAll || s.layer == st.layer)) { s.enabled = false; s.weight = 0f; }
            st.enabled = true; st.weight = 1f;
        }
        /// <summary>
        /// The fade length is ignored and the weight is set at once; Unity blends toward
        /// targetWeight over fadeLength.
        /// </summary>
        public void Blend(string animation, float targetWeight = 1f, float fadeLength = 0.3f)
        {
            var st = this[animation];
            if (st != null) { st.enabled = true; st.weight = targetWeight; }
        }
        public void Stop() { foreach (var s in states) { s.enabled = false; s.time = 0f; s.weight = 0f; } }
        public void Stop(string name) { var s = this[name]; if (s != null) { s.enabled = false; s.time = 0f; s.weight = 0f; } }
        public void Rewind() { foreach (var s in states) s.time = 0f; }
        public void Rewind(string name) { var s = this[name]; if (s != null) s.time = 0f; }
        /// <summary>
        /// Only counts calls in this stub; Unity applies the pose of the current states to the
        /// object.
        /// </summary>
        public void Sample() { sampleCount++; }
    }
}

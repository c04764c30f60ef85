/*
 * Gives a creature a positional voice that layers its cries. Init builds a 3D AudioSource with
 * linear rolloff and seeds a random generator. Play looks up a clip, jitters its pitch and fires
 * it as a one-shot. OnState turns state changes into cries. Update runs footsteps, paced by the
 * CreatureController's ground speed, and a randomized idle-call timer. Update does nothing until
 * Init has set info.
 */
using System;
using UnityEngine;

namespace Daltarex
{
    // Creature voice: a 3D audio source on the creature. PlayOneShot so overlapping
    // cries layer instead of cutting off.
    public class CreatureAudio : MonoBehaviour
    {
        SoundInfo info;
        AudioSource src;
        System.Random rng;
        float idleTimer;
        float stepTimer;
        CreatureController cc;

        public void Init(SoundInfo s, int seed)
        {
            info = s;
            // Mixing a constant into the seed keeps the pitch and timing sequence repeatable for a
            // given creature seed.
            rng = new System.Random(seed ^ 0x5EED);
            src = gameObject.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 4f;
            // A zero or tiny configured range still leaves at least 10 m, above the 4 m
            // minDistance.
            src.maxDistance = Mathf.Max(10f, s.range);
            src.dopplerLevel = 1f;
            // The first idle call lands at a random point within one interval.
            idleTimer = (float)(rng.NextDouble() * s.idleInterval);
        }

        AudioClip Clip(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var c = GameDatabase.Instance.GetAudioClip(path);
            if (c == null) XenoLog.Warn("Sound not found: " + path);
            return c;
        }

        public void Play(string path, float pitchJitter = 0.08f)
        {
            var c = Clip(path);
            if (c == null || src == null) return;
            // Pitch varies by up to ±pitchJitter, so a base pitch of 1 with jitter 0.08 gives
            // anywhere from 0.92 to 1.08.
            src.pitch = info.pitch * (1f + (float)(rng.NextDouble() * 2 - 1) * pitchJitter);
            src.volume = Mathf.Clamp01(info.volume * GameSettings.SHIP_VOLUME);
            src.PlayOneShot(c);
        }

        public void OnState(CreatureState s)
        {
            switch (s)
            {
                case CreatureState.Alert: Play(info.alert); break;
                case CreatureState.Attack: Play(info.attack); break;
                case CreatureState.Flee: Play(info.flee); break;
                case CreatureState.Screech: Play(info.flyby, 0.12f); break;
                case CreatureState.Burrow: Play(info.dig); break;
                case CreatureState.Roar: Play(info.roar, 0.05f); break;
            }
        }

        void Update()
        {
            if (info == null) return;
            if (cc == null) cc = GetComponent<CreatureController>();
            Footsteps();
            if (string.IsNullOrEmpty(info.idle) || info.idleInterval <= 0f) return;
            idleTimer -= Time.deltaTime;
            if (idleTimer > 0f) return;
            // The next wait is 0.5 to 1.5 times idleInterval. It is reset before the sleep check,
            // so a sleeping or buried creature skips calls without them piling up.
            idleTimer = info.idleInterval * (0.5f + (float)rng.NextDouble());
            if (cc != null && (cc.state == CreatureState.Sleep || cc.state == CreatureState.Underground)) return;
            Play(info.idle);
        }

        // Footfalls, paced by the creature's own stride.
        void Footsteps()
        {
            if (string.IsNullOrEmpty(info.footstep) || info.stepInterval <= 0f) return;
            if (cc == null || cc.def == null) return;
            float sp = Mathf.Abs(cc.speed);
            if (cc.airborne || sp < 0.3f || cc.state == CreatureState.Underground)
            {
                // While stopped, airborne or buried, the timer is capped at 30% of the interval,
                // so the first step after moving again comes quickly.
                stepTimer = Mathf.Min(stepTimer, info.stepInterval * 0.3f);
                return;
            }
            float per = cc.def.model != null && cc.def.model.moveAnimSpeed > 0f
                ? cc.def.model.moveAnimSpeed : Mathf.Max(0.5f, cc.def.speed);
            // The stride rate is speed over the animation's natural speed, clamped to 0.3 to 2.5.
            // At moveAnimSpeed 4 and speed 8 the rate is 2, so a 0.5 s stepInterval gives a
            // footfall every 0.25 s.
            stepTimer -= Time.deltaTime * Mathf.Clamp(sp / per, 0.3f, 2.5f);
            if (stepTimer > 0f) return;
            stepTimer = info.stepInterval;
            Play(info.footstep, 0.1f);
        }
    }
}

using System;
using System.Collections.Generic;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// A partner's action plays its sound locally first and the same action arrives again from
    /// the network; this is what tells the two apart. A sound played while handling the network
    /// always plays. Otherwise a sound is held back only when the same sound already started
    /// within the audio's minimum delay and that one did not come from the network.
    /// </summary>
    internal static class CoopSounds
    {
        /// <summary>How deep we are inside playing sounds that came from the network.</summary>
        [ThreadStatic]
        private static int fromOthers;

        /// <summary>
        /// Sources started while playing network sounds. Their own repeats are never held back,
        /// only local repeats are.
        /// </summary>
        private static readonly HashSet<SoundController> theirs = new HashSet<SoundController>();
        private static readonly AccessTools.FieldRef<LazyAudio, List<SoundController>> ActiveSources =
            AccessTools.FieldRefAccess<LazyAudio, List<SoundController>>("activeSources");
        private static readonly AccessTools.FieldRef<LazyAudio, float> MinDelay =
            AccessTools.FieldRefAccess<LazyAudio, float>("minDelayTimeBetweenSounds");

        public static bool Active => CoopSession.Role != CoopRole.None;

        public static void BeginFromOthers() => fromOthers++;
        /// <summary>
        /// Clamped at zero so an extra End cannot leave the counter negative and break the next
        /// Begin.
        /// </summary>
        public static void EndFromOthers() => fromOthers = Math.Max(0, fromOthers - 1);
        public static bool PlayingFromOthers => fromOthers > 0;

        public static bool AllowAnyway(LazyAudio audio, string id)
        {
            if (!Active) return false;
            // Anything played inside Begin/EndFromOthers is the partner's action and always plays.
            if (fromOthers > 0) return true;
            var sources = ActiveSources(audio);
            if (sources == null) return false;
            // Example: with a 0.1s minimum delay at time 5.0, a matching local sound started after
            // 4.9 holds this one back.
            float window = Time.time - MinDelay(audio);
            foreach (var source in sources)
                if (source != null && source.id == id && source.startTime > window && !theirs.Contains(source))
                    return false;
            return true;
        }

        /// <summary>How far from our own character a mirrored sound can still be heard.</summary>
        private const float HearingRange = 20f;

        /// <summary>Whether a sound played at this spot is near enough to our own character to hear.</summary>
        public static bool Audible(Vector3 position)
        {
            var body = MainGame.PlayerController?.PhysicalBody;
            return body == null || (body.transform.position - position).sqrMagnitude <= HearingRange * HearingRange;
        }

        public static void Started(SoundController controller)
        {
            if (fromOthers <= 0 || controller == null) return;
            // Pooled controllers are reused, so once over 64 entries the set keeps only those that
            // are still active.
            if (theirs.Count > 64)   // pooled sources are reused; only count the ones still alive
                theirs.RemoveWhere(c => c == null || !c.gameObject.activeSelf);
            theirs.Add(controller);
        }

        /// <summary>
        /// Also clears the nesting depth, so a session that ended mid-playback cannot leave sounds
        /// marked as network sounds.
        /// </summary>
        public static void Reset() { theirs.Clear(); fromOthers = 0; }
    }
}

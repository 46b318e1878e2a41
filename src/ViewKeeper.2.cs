/*
 * A partner's target object is kept out of chunking by setting an extra ignore flag on it, and the
 * flag is cleared after a quiet period. Keep, on the host only, stamps a deadline in kept and sets
 * the flag the first time an object is held. Tick, at most once a second, releases objects whose
 * deadline has passed or whose key is null. Reset releases everything and zeroes Loaded, which
 * counts objects whose view was bare when they were first kept.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GK2Coop
{
    // When a partner acts on an object that is off this machine's screen, the
    // object is lifted out of chunking here for a few seconds so its view is
    // loaded; once nobody has acted on it for that long, it is handed back.
    internal static class ViewKeeper
    {
        /// <summary>
        /// Keep sets this flag and Release clears it, so both must use the same value.
        /// </summary>
        private const ChunkingIgnoreType ForPartner = (ChunkingIgnoreType)64;
        private const float KeepSeconds = 10f;

        private static readonly Dictionary<Wgo, float> kept = new Dictionary<Wgo, float>();
        private static float nextCheck;

        public static int Loaded { get; private set; }

        public static void Keep(Wgo wgo)
        {
            if (wgo == null || CoopSession.Role != CoopRole.Host)
            {
                return;
            }

            bool held = kept.ContainsKey(wgo);
            // Each further action pushes the deadline to ten seconds from now, measured on
            // unscaled time so pausing or time scale doesn't shorten or stretch it.
            kept[wgo] = Time.unscaledTime + KeepSeconds;
            if (held)
            {
                return;
            }

            // Checked before the flag is set, so Loaded counts only objects that had no view yet;
            // the log then shows whether setting the flag produced one at once.
            bool bare = wgo.MainWgoPart == null;
            try
            {
                ChunkedObjectUtility.UpdateFlag(wgo, ForPartner, true);
                if (bare)
                {
                    Loaded++;
                    CoopLog.Debug($"{wgo.Data?.id} is off our screen: loaded its view for a partner's action " +
                        $"({(wgo.MainWgoPart != null ? "ready" : "still bare")}).");
                }
            }
            catch (System.Exception e)
            {
                CoopLog.Debug($"Couldn't load {wgo.Data?.id}'s view for a partner's action: {e.Message}");
            }
        }

        public static void Tick()
        {
            if (kept.Count == 0 || Time.unscaledTime < nextCheck)
            {
                return;
            }

            nextCheck = Time.unscaledTime + 1f;
            List<Wgo> done = null;
            foreach (KeyValuePair<Wgo, float> k in kept)
            {
                if (k.Key == null || Time.unscaledTime >= k.Value)
                {
                    // Expired entries are collected first and removed after the loop, since the
                    // dictionary can't be changed while it is being enumerated.
                    done ??= new List<Wgo>();
                    done.Add(k.Key);
                }
            }

            if (done == null)
            {
                return;
            }

            foreach (Wgo wgo in done)
            {
                kept.Remove(wgo);
                Release(wgo);
            }
        }

        public static void Reset()
        {
            foreach (Wgo wgo in new List<Wgo>(kept.Keys))
            {
                Release(wgo);
            }

            kept.Clear();
            Loaded = 0;
        }

        private static void Release(Wgo wgo)
        {
            if (wgo == null)
            {
                return;
            }

            try
            {
                // Failures are only logged, so one object that can't be released doesn't stop Tick
                // or Reset from releasing the rest.
                ChunkedObjectUtility.UpdateFlag(wgo, ForPartner, false);
            }
            catch (System.Exception e)
            {
                CoopLog.Debug($"Couldn't hand {wgo.Data?.id}'s view back: {e.Message}");
            }
        }
    }
}

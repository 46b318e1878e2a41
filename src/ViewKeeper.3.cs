/*
 * On the host, keeps a world object flagged in the chunking system for ten seconds after each Keep
 * call, then clears the flag. Keep records an expiry per object and sets the flag only when the
 * object is first added. Tick is meant to be called often, and at most once a second it releases
 * entries that have expired or been destroyed. Reset releases everything and sets Loaded back to
 * zero.
 */
using System.Collections.Generic;
using ComponentChunking;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop
{
    // A host wgo that only a partner's machine can see could come back as nothing but a
    // footprint: the game stops giving a world object its view once nobody here can see it.
    // Keeping the real thing loaded for a few seconds is what lets a partner's action
    // land on it.
    static class ViewKeeper
    {
        const ChunkingIgnoreType ForPartner = ChunkingIgnoreType.Saving;
        const float KeepSeconds = 10f;

        static readonly Dictionary<Wgo, float> kept = new();
        static float nextCheck;

        public static int Loaded { get; private set; }

        public static void Keep(Wgo wgo)
        {
            if ((Object)wgo == (Object)null || CoopSession.Role != CoopRole.Host)
                return;
            var fresh = !kept.ContainsKey(wgo);
            // Every call pushes the expiry to now plus ten seconds. For example, Keep at t=5 and
            // again at t=12 holds the object until t=22. Unscaled time is used, so game time
            // scaling does not change the hold.
            kept[wgo] = Time.unscaledTime + KeepSeconds;
            if (!fresh)
                return;
            // Checked before flagging, so Loaded counts only objects that had no main part when
            // first kept.
            var wasBare = (Object)wgo.MainWgoPart == (Object)null;
            try
            {
                ChunkedObjectUtility.UpdateFlag(wgo, ForPartner, true);
                if (wasBare)
                {
                    Loaded++;
                    CoopLog.Debug($"{wgo.Data?.id} is off our screen: loaded its view for a partner's action ({((Object)wgo.MainWgoPart == (Object)null ? "still bare" : "ready")}).");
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
                return;
            // Scans at most once a second, so a release can come up to about a second after
            // expiry.
            nextCheck = Time.unscaledTime + 1f;
            List<Wgo> released = null;
            foreach (var pair in kept)
                if ((Object)pair.Key == (Object)null || Time.unscaledTime >= pair.Value)
                    (released ??= new List<Wgo>()).Add(pair.Key);
            if (released == null)
                return;
            foreach (var wgo in released)
            {
                kept.Remove(wgo);
                Release(wgo);
            }
        }

        public static void Reset()
        {
            foreach (var wgo in new List<Wgo>(kept.Keys))
                Release(wgo);
            kept.Clear();
            Loaded = 0;
        }

        static void Release(Wgo wgo)
        {
            // A destroyed object is only dropped from the dictionary; its flag is not touched.
            if ((Object)wgo == (Object)null)
                return;
            try
            {
                ChunkedObjectUtility.UpdateFlag(wgo, ForPartner, false);
            }
            catch (System.Exception e)
            {
                CoopLog.Debug($"Couldn't hand {wgo.Data?.id}'s view back: {e.Message}");
            }
        }
    }
}

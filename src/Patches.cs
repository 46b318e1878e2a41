using System;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop
{
    // Lets a sound through that the game's IsValidTimePlaybackSound check
    // refused, when the co-op sound rules allow it anyway.
    [HarmonyPatch(typeof(LazyAudio), "IsValidTimePlaybackSound")]
    internal static class OtherPlayersSoundsOverlap
    {
        /// <summary>
        /// This only widens the check. A sound the game already accepts stays accepted, and only
        /// refused ones are put to the co-op rules.
        /// </summary>
        private static void Postfix(LazyAudio __instance, string id, ref bool __result)
        {
            if (!__result && CoopSounds.AllowAnyway(__instance, id))
            {
                __result = true;
            }
        }
    }

    // Every sound the game starts is handed to the co-op sound tracking.
    [HarmonyPatch(typeof(LazyAudio), "PlaySound")]
    internal static class NoteOtherPlayersSounds
    {
        /// <summary>
        /// This runs after PlaySound and gets the controller it returned.
        /// </summary>
        private static void Postfix(SoundController __result)
        {
            CoopSounds.Started(__result);
        }
    }

    // A sound played at another player's avatar is marked as coming from
    // the others for the length of the call. The state is passed to the
    // finalizer so the close pairs with the open, also when the call throws.
    [HarmonyPatch(typeof(LazyAudio), "PlayAtGameObject")]
    internal static class SoundsAtOtherPlayers
    {
        /// <summary>
        /// When __state is false the finalizer does nothing, so EndFromOthers runs only after a
        /// matching BeginFromOthers.
        /// </summary>
        private static void Prefix(Transform obj, out bool __state)
        {
            __state = CoopSounds.Active && PlayerSync.IsAvatarTransform(obj);
            if (__state)
            {
                CoopSounds.BeginFromOthers();
            }
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state)
            {
                CoopSounds.EndFromOthers();
            }
            return __exception; // let an exception go through; this only cleans up
        }
    }
}

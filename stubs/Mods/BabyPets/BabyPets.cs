// Stands in for "GK2 Baby Pets Companion Mod" (com.comunidade.gk2.babypetsmod 1.2.0), another author's BepInEx mod
// that can't be had here: a small working replacement with only what GK2 Co-op reaches (src/ModCompat.cs
// HookBabyPets: its three Harmony patch classes on the game's PlayerView, each with a Postfix). Its work: a baby pet
// walks behind the player whose view updates, looks where that player looks, and says whom it follows.
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GK2BabyPetsMod
{
    [BepInPlugin("com.comunidade.gk2.babypetsmod", "GK2 Baby Pets Companion Mod", "1.2.0")]
    public class BabyPetsPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            new Harmony("com.comunidade.gk2.babypetsmod").PatchAll(typeof(BabyPetsPlugin).Assembly);
        }
    }

    internal static class Pet
    {
        public static Transform Owner;
        public static Vector3 Target, Position;
        public static Vector2 Facing;
        private static string told;

        public static void Tell()
        {
            var now = Owner == null ? null : "Your baby pet follows " + Owner.root.name + ", looking " + Facing + ".";
            if (now != null && now != told) BabyPetsPlugin.Log.LogInfo(told = now);
        }
    }

    // The pet's spot: a step behind the player, away from where they look.
    [HarmonyPatch(typeof(PlayerView), "UpdatePosition")]
    internal static class PlayerViewUpdatePositionPatch
    {
        private static void Postfix(PlayerView __instance)
        {
            Pet.Owner = __instance.transform;
            Pet.Target = __instance.transform.position - new Vector3(Pet.Facing.x, 0f, Pet.Facing.y);
            Pet.Tell();
        }
    }

    // The pet trots to its spot, on whole pixels (16 a metre).
    [HarmonyPatch(typeof(PlayerView), "LateUpdate")]
    internal static class PlayerViewLateUpdatePatch
    {
        private static void Postfix(PlayerView __instance)
        {
            var next = Vector3.MoveTowards(Pet.Position, Pet.Target, 4f * Time.deltaTime);
            Pet.Position = new Vector3(Mathf.Round(next.x * 16f) / 16f, 0f, Mathf.Round(next.z * 16f) / 16f);
        }
    }

    [HarmonyPatch(typeof(PlayerView), "UpdateAnimationDirection")]
    internal static class PlayerViewUpdateAnimationDirectionPatch
    {
        private static void Postfix(Vector2 direction)
        {
            if (direction.sqrMagnitude < 0.01f) return;
            Pet.Facing = direction;
            Pet.Tell();
        }
    }
}

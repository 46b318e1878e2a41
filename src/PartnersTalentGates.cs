/*
 * Harmony patches reroute the game's talent, mastery and perk queries through OwnTalents so a
 * partner's own values can take the place of the host's. The resource-read prefixes replace the
 * result outright and skip the original whenever OwnTalents supplies a value. The mastery postfix
 * adds a delta on top of the game's own level. The perk postfixes overwrite a sum the game has
 * already computed. The CraftParamsData getters are each bracketed by a BeginCraftOwner call and a
 * matching EndCraftOwner call.
 */
using System.Collections.Generic;
using System.Reflection;

using HarmonyLib;

namespace GK2Coop
{
    // --- per-talent resource reads ---

    [HarmonyPatch(typeof(PlayerData), "GetRes")]
    internal static class PartnersTalentValues
    {
        private static bool Prefix(PlayerData __instance, string type, ref float __result)
        {
            // When OwnTalents has no value for this player and type, returning true lets the
            // game's own GetRes run unchanged.
            if (!OwnTalents.TryRes(__instance, type, out var v)) return true;

            __result = v;
            // Returning false makes Harmony skip the original, so the value set here is what
            // callers receive.
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerData), "GetResInt")]
    internal static class PartnersTalentValuesInt
    {
        private static bool Prefix(PlayerData __instance, string type, ref int __result)
        {
            if (!OwnTalents.TryRes(__instance, type, out var v)) return true;

            // The cast truncates toward zero, so 2.7 becomes 2 and -2.7 becomes -2.
            __result = (int)v;
            return false;
        }
    }

    // --- the mastery branch for crafting talents ---

    [HarmonyPatch(typeof(PlayerController), "GetMasteryLevelForTalentBranch")]
    internal static class PartnersTalentMastery
    {
        private static void Postfix(PlayerController __instance, string talentId, ref int __result)
        {
            // The game's own level is always computed first and the delta is added to it, so a
            // zero delta leaves the level unchanged.
            __result += OwnTalents.MasteryDelta(__instance, talentId);
        }
    }

    // --- craft-time bonuses ---

    [HarmonyPatch(typeof(PlayerController), "GetPerksCraftMasteryBonusValue")]
    internal static class PartnersPerkMastery
    {
        private static void Postfix(PlayerController __instance, CraftDefBase craftDef, ref int __result)
        {
            // The original sum has already been computed and is replaced only when TryPerkSum
            // succeeds; the cast truncates, so 3.9 becomes 3.
            if (OwnTalents.TryPerkSum(__instance, craftDef, p => p.craftMasteryBonus, out var sum))
                __result = (int)sum;
        }
    }

    [HarmonyPatch(typeof(PlayerController), "GetPerksCraftStartTicksBonusValue")]
    internal static class PartnersPerkStartTicks
    {
        private static void Postfix(PlayerController __instance, CraftDefBase craftDef, ref int __result)
        {
            if (OwnTalents.TryPerkSum(__instance, craftDef, p => p.craftStartTicks, out var sum))
                __result = (int)sum;
        }
    }

    [HarmonyPatch(typeof(PlayerController), "GetPerksCraftAddTotalProgressTicksValue")]
    internal static class PartnersPerkProgressTicks
    {
        private static void Postfix(PlayerController __instance, CraftDefBase craftDef, ref int __result)
        {
            if (OwnTalents.TryPerkSum(__instance, craftDef, p => p.craftTotalProgressTicksBonus, out var sum))
                __result = (int)sum;
        }
    }

    [HarmonyPatch(typeof(PlayerController), "GetPerksEnergyBonusValue")]
    internal static class PartnersPerkEnergy
    {
        private static void Postfix(PlayerController __instance, CraftDefBase craftDef, ref float __result)
        {
            // The float results keep the sum as it is, with no truncation.
            if (OwnTalents.TryPerkSum(__instance, craftDef, p => p.energyAdd, out var sum))
                __result = sum;
        }
    }

    [HarmonyPatch(typeof(PlayerController), "GetPerksInsanityBonusValue")]
    internal static class PartnersPerkInsanity
    {
        private static void Postfix(PlayerController __instance, CraftDefBase craftDef, ref float __result)
        {
            if (OwnTalents.TryPerkSum(__instance, craftDef, p => p.insanityAdd, out var sum))
                __result = sum;
        }
    }

    // --- owner scoping of CraftParamsData durations ---

    [HarmonyPatch]
    internal static class PartnersCraftValues
    {
        /// <summary>
        /// All three property getters share the same prefix and finalizer.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.PropertyGetter(typeof(CraftParamsData), "MasteryValue");
            yield return AccessTools.PropertyGetter(typeof(CraftParamsData), "PerksCraftStartTicksBonusValue");
            yield return AccessTools.PropertyGetter(typeof(CraftParamsData), "PerksCraftAddTotalProgressTicksValue");
        }

        /// <summary>
        /// __state records whether this call opened an owner scope, so only that call closes it.
        /// </summary>
        private static void Prefix(CraftParamsData __instance, out bool __state)
        {
            __state = OwnTalents.BeginCraftOwner(__instance);
        }

        /// <summary>
        /// A Harmony finalizer runs even if the getter throws, so an opened scope is always closed;
        /// no EndCraftOwner call is made when Begin returned false.
        /// </summary>
        private static void Finalizer(bool __state)
        {
            if (__state) OwnTalents.EndCraftOwner();
        }
    }
}

/*
 * Harmony patches on the prayer window and on storing a sermon's result: on a client, crafts made
 * or erased for the chosen sermon are flagged local for the length of the call, and a stored
 * collection is first given to SermonSync, which may send it to the host and skip the game's own
 * storing.
 */
using System.Collections.Generic;
using System.Reflection;
using GK2;
using HarmonyLib;

namespace GK2Coop
{
    // While the craft of the chosen sermon is created or a craft that hasn't
    // started is erased, a client's craft is marked as local.
    [HarmonyPatch]
    internal static class PartnerSermonCraftStaysHere
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(UIPrayWindowData), "CreateCraftElementForChosenSermon");
            yield return AccessTools.Method(typeof(UIPrayWindowData), "EraseNonStartedCraft");
        }

        private static void Prefix() { if (CoopSession.Role == CoopRole.Client) SermonSync.LocalCraft = true; }
        /// <summary>
        /// The finalizer runs even when the patched method throws, so the flag never outlives the
        /// call.
        /// </summary>
        private static void Finalizer() => SermonSync.LocalCraft = false;
    }

    [HarmonyPatch(typeof(WgoDataExtensions), nameof(WgoDataExtensions.StoreSermonResult))]
    internal static class PartnerSermonCollection
    {
        private static bool Prefix(WgoData data, SermonResultData sermonResultData)
        {
            // False skips the game's storing; after an exception true is returned, so the game
            // stores the collection itself.
            try { return SermonSync.BeforeStoreResult(data, sermonResultData); }
            catch (System.Exception e) { CoopLog.Error("Sending the sermon's collection to the host failed", e); return true; }
        }
    }
}

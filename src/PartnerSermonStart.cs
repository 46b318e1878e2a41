/*
 * Patches around a sermon's start and end tell SermonSync before and after, flag the craft as
 * local while our sermon is active, and bracket the item scripts with Begin and End.
 */
using GK2;
using HarmonyLib;

namespace GK2Coop
{
    [HarmonyPatch(typeof(UIPrayWindowData), nameof(UIPrayWindowData.StartCraft))]
    internal static class PartnerSermonStart
    {
        private static void Prefix()
        {
            SermonSync.BeforeStart();
            // This is read after BeforeStart, so a client's sermon that starts now already counts
            // as Active.
            SermonSync.LocalCraft = SermonSync.Active;
            ItemScripts.Begin("A sermon's start");
        }
        private static void Postfix() { SermonSync.AfterStart(); }
        /// <summary>
        /// This runs even if StartCraft throws, so the flag and the script bracket are always
        /// closed.
        /// </summary>
        private static void Finalizer() { SermonSync.LocalCraft = false; ItemScripts.End(); }
    }

    [HarmonyPatch(typeof(UIPrayWindowData), "OnPrayFinished")]
    internal static class PartnerSermonEnd
    {
        private static void Prefix() => ItemScripts.Begin("A sermon's end");
        private static void Finalizer()
        {
            ItemScripts.End();
            SermonSync.AfterFinish();
        }
    }
}

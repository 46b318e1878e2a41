using ComponentChunking;
using HarmonyLib;

namespace GK2Coop
{
    // Everything that changes what a container holds funnels through
    // Inventory.NotifyItemsAdded / NotifyItemsRemoved, so each change is passed on from there.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.NotifyItemsAdded))]
    static class ContainerAddsGoOut
    {
        /// <summary>
        /// Both hooks run after the game has updated the inventory, so the sync reads the new
        /// contents.
        /// </summary>
        static void Postfix(Inventory __instance) => ContainerSync.OnInventoryEvent(__instance);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.NotifyItemsRemoved))]
    static class ContainerRemovesGoOut
    {
        static void Postfix(Inventory __instance) => ContainerSync.OnInventoryEvent(__instance);
    }
}

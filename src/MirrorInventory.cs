using HarmonyLib;

namespace GK2Coop
{
    // Every item added to or removed from an inventory is handed to ContainerSync.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.NotifyItemsAdded))]
    internal static class ContainerAddsGoOut
    {
        private static void Postfix(Inventory __instance)
        {
            // As a Postfix, this runs once the inventory already holds the change that
            // ContainerSync reads.
            ContainerSync.OnInventoryEvent(__instance);
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.NotifyItemsRemoved))]
    internal static class ContainerRemovesGoOut
    {
        private static void Postfix(Inventory __instance)
        {
            ContainerSync.OnInventoryEvent(__instance);
        }
    }
}

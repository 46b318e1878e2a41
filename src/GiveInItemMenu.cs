/*
 * Harmony postfix on the inventory item's context-menu builder: for a givable item it adds one
 * "Give to <name>" option per player from GiveItems.Others, passing each player's near flag to the
 * option. Choosing one closes the context menu and hands the player and item to GiveItems.Pick.
 * Failures are only logged, so the menu still opens.
 */
using HarmonyLib;
using LazyBearTechnology;

namespace GK2Coop
{
    [HarmonyPatch(typeof(PlayerInventoryUIItemOpHandler), "FillContextPressData")]
    internal static class GiveInItemMenu
    {
        private static void Postfix(Item item, UIContextMenuWindowData contextMenuWindowData)
        {
            try
            {
                if (contextMenuWindowData?.Options == null || !GiveItems.Givable(item))
                    return;

                foreach (var (id, name, near) in GiveItems.Others())
                {
                    contextMenuWindowData.Options.Add(new UIContextMenuWindowWidgetData(Lang.T("Give to " + name), delegate
                    {
                        LazyUI.GetWindow<UIContextMenuWindow>().Close();
                        GiveItems.Pick(id, name, item);
                    }, near));
                }
            }
            catch (System.Exception ex)
            {
                CoopLog.Warn("Adding Give to the item menu failed: " + ex.Message);
            }
        }
    }
}

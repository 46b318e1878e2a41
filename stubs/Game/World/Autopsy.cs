// Stand-in of the game's own assembly (not the real game): a new game's autopsy table, six steps east and two south
// of the start, with a body on it. It is a craft station (J beside it: its craft window) whose recipes are the
// autopsy's steps (each an autopsy craft: blood, then the heart); U beside it opens the autopsy window
// (UIAutopsyWindow, on the table's body: Close).
using LazyBearTechnology;
using UnityEngine;

public static class AutopsyRoom
{
    public const string Table = "autopsy_table";
    public static readonly CraftDef[] Steps =
    {
        new CraftDef { id = "craft_autopsy_blood", isAutopsyCraft = true, output = { new Item("blood", 1) }, craftsIn = { Table } },
        new CraftDef { id = "craft_autopsy_heart", isAutopsyCraft = true, output = { new Item("heart", 1) }, craftsIn = { Table } },
    };
    private static UIAutopsyWindow window;

    internal static void AddDefs(GameBalance balance)
    {
        balance.data[Table] = new WGODef { id = Table };
        foreach (var step in Steps)
        {
            balance.data[step.id] = step;
            balance.craftDefs.Add(step);
            balance.data[step.output[0].id] = new ItemDef { id = step.output[0].id };
        }
    }

    internal static void FillWorld(WorldData world, string sceneId)
    {
        if (!world.AddWgoData(Table, new Vector3(7f, 0f, -2f), sceneId, "", out var table, true)) return;
        table.CraftComponent = new CraftComponent { craftableObject = table };
        table.Inventory.AddItemToInventory(new Item(FightWorld.Corpse, 1));
    }

    internal static void Open(WgoData table)
    {
        if (window == null)
        {
            window = new GameObject("UIAutopsyWindow").AddComponent<UIAutopsyWindow>();
            window.Init();
        }
        window.Open(new UIAutopsyWindowData(table.Inventory.GetItemByGroupId("body")) { Wgo = table });
    }
}

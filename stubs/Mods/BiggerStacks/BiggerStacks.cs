// A made-up mod for the tests (no such published mod): it raises a stack size, so a host with it in its BepInEx/plugins
// has an item stacking higher than the game's own (src/StackSizes.cs then sends the host's sizes to the partners).
// Its work: once the game's balance has sticks, a stack of them holds [Stacks] Sticks (its config; 50 by default, the
// game's is 20).
using BepInEx;
using BepInEx.Configuration;

namespace BiggerStacks
{
    [BepInPlugin("example.biggerstacks", "Bigger Stacks", "1.0.0")]
    public class BiggerStacksPlugin : BaseUnityPlugin
    {
        private ConfigEntry<int> sticks;

        private void Awake() => sticks = Config.Bind("Stacks", "Sticks", 50, "How many sticks one stack holds.");

        private void Update()
        {
            if (GameBalance.Me != null && GameBalance.Me.data.TryGetValue("stick", out var def) && def is ItemDef stick)
                stick.stackCount = sticks.Value;
        }
    }
}

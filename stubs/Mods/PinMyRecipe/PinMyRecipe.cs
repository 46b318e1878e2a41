// Stands in for "Pin My Recipe" (example.author.gk2.recipepin 1.6.0), another author's BepInEx mod that can't be had
// here: a small working replacement with only what GK2 Co-op reaches (src/ModCompat.cs FindPin and CraftSentToHost:
// the static instance, failed, the static playerCraftDepth, RunGuarded(Action) and CompleteCraft(CraftElementBase,
// int)). Its work: in a world, its window has "pin <output>" for each recipe; the pinned one shows "<output> pinned:
// made N". The player's crafts (CraftComponent.TryStartCraft, patched: playerCraftDepth counts the calls in progress)
// that the game takes count for the pin, through RunGuarded and CompleteCraft; a throw in there turns the mod off.
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PinMyRecipe
{
    [BepInPlugin("example.author.gk2.recipepin", "Pin My Recipe", "1.6.0")]
    public class PinPlugin : BaseUnityPlugin
    {
        private static PinPlugin instance;
        private static int playerCraftDepth;
        private bool failed;
        private string pinned;
        private int made;

        private void Awake()
        {
            instance = this;
            new Harmony("example.author.gk2.recipepin").Patch(AccessTools.Method(typeof(CraftComponent), nameof(CraftComponent.TryStartCraft)),
                new HarmonyMethod(typeof(PinPlugin), nameof(CraftBegins)) { priority = Priority.First },
                new HarmonyMethod(typeof(PinPlugin), nameof(CraftEnds)));
        }

        private static void CraftBegins() => playerCraftDepth++;

        // A craft the game took (not one another patch kept it from) counts for the pin.
        private static void CraftEnds(CraftElementBase craftElement, bool __result, bool __runOriginal)
        {
            playerCraftDepth--;
            if (__runOriginal && __result && !instance.failed) instance.RunGuarded(() => instance.CompleteCraft(craftElement, craftElement.Count));
        }

        private void RunGuarded(Action action)
        {
            try { action(); }
            catch (Exception e) { failed = true; Logger.LogError("Pin My Recipe is off: " + e.Message); }
        }

        private void CompleteCraft(CraftElementBase element, int count)
        {
            if (element.CraftId != pinned) return;
            made += count;
            Logger.LogInfo($"Made {count} for the pin of {pinned}: {made} in all.");
        }

        private void OnGUI()
        {
            if (MainGame.PlayerController == null || failed) return;
            GUILayout.Window(73501, new Rect(10f, 560f, 200f, 80f), _ =>
            {
                foreach (var def in GameBalance.Me.craftDefs)
                {
                    var output = def.output.First().id;
                    if (def.id == pinned) GUILayout.Label(output + " pinned: made " + made);
                    else if (GUILayout.Button("pin " + output)) { pinned = def.id; made = 0; }
                }
            }, "Pin My Recipe");
        }
    }
}

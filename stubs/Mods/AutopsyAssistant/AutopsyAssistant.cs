// Stands in for "Autopsy Assistant" (com.codex.graveyardkeeper2.autopsyassistant 1.3.5), another author's BepInEx
// mod that can't be had here: a small working replacement with only what GK2 Co-op reaches (src/ModCompat.cs
// FindAutopsy: the static Instance, its batch fields batchComponent, schedulingBatch, advancingBatch, busy and
// batchData, and the static AfterQueueFinish(CraftComponent)). Its work: while the game's autopsy window is open, its
// own window's "Do every step" starts the table's autopsy steps one after another on the body in the window; each time
// the game finishes a craft at that table (its postfix on CraftComponent.Finish), the next step starts, as long as the
// body is still on the table.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace AutopsyAssistant
{
    [BepInPlugin("com.codex.graveyardkeeper2.autopsyassistant", "Autopsy Assistant", "1.3.5")]
    public class AutopsyAssistantPlugin : BaseUnityPlugin
    {
        public static AutopsyAssistantPlugin Instance;
        private static readonly AccessTools.FieldRef<UIAutopsyWindowData, Item> Body = AccessTools.FieldRefAccess<UIAutopsyWindowData, Item>("bodyItem");
        private CraftComponent batchComponent;
        private UIAutopsyWindowData batchData;
        private bool schedulingBatch, advancingBatch, busy;
        private readonly Queue<CraftDefBase> steps = new Queue<CraftDefBase>();

        private void Awake()
        {
            Instance = this;
            new Harmony("com.codex.graveyardkeeper2.autopsyassistant").PatchAll(typeof(AutopsyAssistantPlugin).Assembly);
        }

        private void OnGUI()
        {
            var window = LazyUI.GetWindow<UIAutopsyWindow>();
            if (window == null || !window.IsShown || batchComponent != null) return;
            GUILayout.Window(73911, new Rect(440f, 520f, 200f, 60f), _ =>
            {
                if (GUILayout.Button("Do every step")) StartBatch(Traverse.Create(window).Field("data").GetValue<UIAutopsyWindowData>());
            }, "Autopsy Assistant");
        }

        private void StartBatch(UIAutopsyWindowData data)
        {
            var table = data?.Wgo;
            if (table?.CraftComponent == null) return;
            batchData = data;
            batchComponent = table.CraftComponent;
            steps.Clear();
            foreach (var def in GameBalance.Me.craftDefs.Where(d => d.isAutopsyCraft && d.craftsIn.Contains(table.id))) steps.Enqueue(def);
            schedulingBatch = true;
            try { StartNext(); }
            finally { schedulingBatch = false; }
        }

        /// <summary>A craft at a table ended: the batch there goes on once nothing in its queue is left to do.</summary>
        public static void AfterQueueFinish(CraftComponent component)
        {
            var me = Instance;
            if (me == null || me.busy || component == null || component != me.batchComponent
                || component.craftElementsQueue.Any(e => e != null && !e.IsFinished)) return;
            me.advancingBatch = true;
            try { me.StartNext(); }
            finally { me.advancingBatch = false; }
        }

        private void StartNext()
        {
            var body = Body(batchData);
            if (steps.Count == 0 || body == null || batchData.Wgo.Inventory?.Data?.Inventory?.Contains(body) != true)
            {
                Logger.LogInfo("Autopsy batch at " + batchData.Wgo.id + " ended (" + steps.Count + " steps left).");
                batchComponent = null;
                batchData = null;
                steps.Clear();
                return;
            }
            var step = steps.Dequeue();
            busy = true;
            try { batchComponent.TryStartCraft(WorldWorkshop.NewElement(step)); }
            finally { busy = false; }
            Logger.LogInfo("Autopsy step " + step.id + " started on " + body.id + ".");
        }
    }

    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.Finish))]
    internal static class CraftFinishedPatch
    {
        private static void Postfix(CraftComponent __instance) => AutopsyAssistantPlugin.AfterQueueFinish(__instance);
    }
}

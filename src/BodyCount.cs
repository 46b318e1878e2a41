using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop
{
    // After a save has been corrected (SaveFixer.Apply), counts the bodies that are in the world and carried, and writes
    // that number back to the counter the morgue uses (cur_bodies_count).
    //
    // While playing, bodies near the player that have fallen under the map are dropped again at a body spawn point.
    //
    // Both are left alone on a client, and when the standalone body count mod is installed.
    internal static class BodyCount
    {
        private const string Key = "cur_bodies_count";
        private const string Body = "body_corpse";
        // The standalone mod that does the same.
        private const string StandaloneGuid = "com.gk2bodycount.recount";

        private const float Every = 3f;          // seconds between each look
        private const float Near = 40f;          // only bodies this close to the player, across the ground, are looked at
        private const float Under = 2f;          // metres below the ground above it before a body counts as fallen through
        private const float DeepUnder = 60f;     // how far below the player a body with nothing above it counts as lost
        private const int GroundMask = 6144;

        private static float next;
        private static bool warned;
        private static bool? standalone;

        private static bool LeftToStandalone
        {
            get
            {
                if (!standalone.HasValue)
                {
                    // Looked up once and then cached; a plugin loaded after the first look is not
                    // noticed.
                    standalone = Chainloader.PluginInfos.ContainsKey(StandaloneGuid);
                    if (standalone.Value)
                        CoopLog.Info("GK2 Body Count Fix is installed: the morgue's body count and bodies under the map are left to it.");
                }
                return standalone.Value;
            }
        }

        public static void Tick()
        {
            if (!Plugin.RescueBodies.Value || Time.unscaledTime < next) return;
            next = Time.unscaledTime + Every;
            var game = MainGame.Instance;
            var body = game == null ? null : MainGame.PlayerController?.PhysicalBody;
            if (game == null || game.gameState != MainGame.GameState.Normal || MainGame.IsGamePaused || MainGame.PlayerData == null ||
                body == null || CoopSession.Role == CoopRole.Client || LeftToStandalone)
            {
                // Clearing here means a pause, a menu or a scene change never carries half a
                // sighting over into later play.
                seen.Clear();
                return;
            }
            var pos = body.transform.position;
            var sceneId = MainGame.PlayerData.currentGameSceneId;
            var scene = LazySingleton<GameSceneManager>.Instance.LoadedGameScenes.FirstOrDefault(s => s != null && s.Id == sceneId);
            var drops = scene?.GameSceneData?.droppedItems;
            if (drops == null) { seen.Clear(); return; }

            // Only in this scene: a body under a map other than the one the player is in is not looked for.
            var lost = new Dictionary<DropData, Vector3>();
            foreach (var d in scene.GameSceneData.droppedItems)
            {
                if (d?.Item?.id != Body || d.IsRemoving) continue;
                var view = scene.GetDropView(d.Item);
                var at = view != null ? view.transform.position : d.Position;
                var near = new Vector2(at.x - pos.x, at.z - pos.z);
                if (near.magnitude <= Near && Lost(at, pos.y)) lost[d] = at;
            }
            // A body dropped from the count before its second sighting starts over, so only two
            // looks in a row, about Every seconds apart, move it.
            foreach (var d in seen.Keys.Where(d => !lost.ContainsKey(d)).ToList()) seen.Remove(d);   // taken up, or no longer near the player
            foreach (var kvp in lost)
            {
                seen.TryGetValue(kvp.Key, out var prior);
                seen[kvp.Key] = prior + 1;
                // The first sight can be a body still falling from where it was dropped; a second one a few seconds later keeps it.
                if (prior + 1 < 2) continue;
                seen.Remove(kvp.Key);
                Rescue(kvp.Key, kvp.Value, sceneId);
            }
        }

        // Where a body that fell under the map is dropped again: the first of these the save has.
        internal static readonly string[] Spots = { "RT_morgue_body_spawn", "RT_body_spawn" };

        // Looked up by name: a game version without them leaves the morgue's count as it is.
        private static readonly System.Reflection.MethodInfo CountInWorld = AccessTools.Method(typeof(SaveCodeFixes_Helper), "CountBodyCorpses", new[] { typeof(WorldData) });
        private static readonly System.Reflection.MethodInfo CountInItems = AccessTools.Method(typeof(SaveCodeFixes_Helper), "CountBodyCorpsesInItems", new[] { typeof(System.Collections.Generic.IReadOnlyList<Item>) });

        // How many looks in a row each body has been seen under the map.
        private static readonly Dictionary<DropData, int> seen = new Dictionary<DropData, int>();

        // A body is lost when nothing is below it, and either there is ground at least Under metres above it,
        // or, with nothing above it either, it is far below the player.
        internal static bool Lost(Vector3 at, float playerY)
        {
            // Ground anywhere below the body, from half a metre above it, means it still rests on
            // the map, so it is never moved.
            if (Hits(at + Vector3.up * 0.5f, 1000f).Any()) return false;
            // The downward ray starts DeepUnder above the higher of body and player: for a body at
            // -10 and a player at 5, it starts at 65 and runs 75 metres.
            var from = Mathf.Max(at.y, playerY) + DeepUnder;
            var below = Hits(new Vector3(at.x, from, at.z), from - at.y).ToList();
            // The lowest ground hit above the body is the surface it fell through; being less than
            // Under below it counts as resting on it.
            if (below.Count > 0) return below.Min(h => h.point.y) - at.y >= Under;
            // With no ground above or below, only a body more than DeepUnder below the player
            // counts as lost, so one at the edge of the map is left alone.
            return at.y < playerY - DeepUnder;
        }

        private static IEnumerable<RaycastHit> Hits(Vector3 from, float distance)
        {
            return Physics.RaycastAll(from, Vector3.down, distance, GroundMask, QueryTriggerInteraction.Ignore)
                .Where(h => h.collider != null && h.collider.GetComponentInParent<DropView>() == null);
        }

        private static void Rescue(DropData drop, Vector3 from, string sceneId)
        {
            var points = MainGame.Instance.GameSave?.worldData?.gdPointsData;
            // The first spot in Spots that the save has is used, so the morgue spot wins over the
            // general one.
            var spot = points == null ? null : Spots.Select(id => points.GetGDPointDataById(id)).FirstOrDefault(p => p != null);
            if (spot == null)
            {
                // Warned once per game run, since a save without either spot would otherwise log
                // every few seconds.
                if (!warned)
                {
                    warned = true;
                    CoopLog.Warn("A body fell under the map in " + sceneId + ", but there's no spot to put it (" + string.Join(", ", Spots) + "): left where it is.");
                }
                return;
            }
            var item = drop.Item;
            // The drop is removed before the new one is made; if DropItem fails, the body is gone
            // from where it was and is not put back.
            MainGame.Instance.dropSystem.RemoveDrop(drop, drop.WorldId);
            if (!MainGame.Instance.dropSystem.DropItem(item, spot.GameSceneDataId, spot.Position, null))
            {
                CoopLog.Warn("A body fell under the map in " + sceneId + " at " + from + ", and dropping it again at " + spot.Id + " failed.");
                return;
            }
            CoopLog.Info("A body fell under the map in " + sceneId + " at " + from + ": dropped again at " + spot.Id + " in " + spot.GameSceneDataId + ".");
        }

        [HarmonyPatch(typeof(SaveFixer), nameof(SaveFixer.Apply))]
        internal static class Recount
        {
            private static void Postfix(GameSave gameSave)
            {
                // Only the host or a single player recounts; a client's save is a copy of the
                // host's world.
                if (!Plugin.RecountBodies.Value || CoopSession.Role == CoopRole.Client || LeftToStandalone)  return; 
                if (gameSave?.playerData == null || gameSave.worldData == null) return;
                try
                {
                    if (CountInWorld == null || CountInItems == null)
                    {
                        CoopLog.Warn("The game's body count isn't where it was in Graveyard Keeper 2 1.010: the morgue's count is left as it is.");
                        return;
                    }
                    var inWorld = (int)CountInWorld.Invoke(null, new object[] { gameSave.worldData });
                    // Bodies carried by partners count as unburied as well, so a joined player's
                    // load is not lost from the morgue count.
                    var carried = PartnerProfiles.CarriedItems().Sum(items => (int)CountInItems.Invoke(null, new object[] { items }));
                    // The host's overhead items are added to the world count, since carried bodies
                    // are not in the world data.
                    inWorld += (int)CountInItems.Invoke(null, new object[] { gameSave.playerData.OverheadItems }) + carried;
                    var recorded = gameSave.playerData.GetResInt(Key);
                    CoopLog.Debug("Bodies in the world: " + Describe(gameSave) + "; " + carried + " carried by partners");
                    if (inWorld == recorded)
                    {
                        CoopLog.Info("Unburied bodies: " + recorded + ", the same as the bodies in the world.");
                        return;
                    }
                    // Set only when the numbers differ, so an already correct save is left
                    // untouched.
                    gameSave.playerData.SetRes(Key, inWorld);
                    CoopLog.Info("Unburied bodies: " + recorded + " -> " + inWorld + ", the bodies in the world.");
                }
                catch (Exception ex)
                {
                    // Reflection wraps errors in TargetInvocationException; the base exception
                    // gives the game's own message.
                    CoopLog.Warn("Recounting the morgue's bodies failed, the count is left as it was: " + ex.GetBaseException().Message);
                }
            }
        }

        private static string Describe(GameSave gameSave)
        {
            var places = new List<string>();
            foreach (var scene in gameSave.worldData.gameSceneDataList ?? new List<GameSceneData>())
            {
                if (scene == null) continue;
                foreach (var d in (scene.droppedItems ?? new List<DropData>()).Where(d => d?.Item?.id == Body))
                    places.Add("ground in " + scene.id + " at " + d.Position + "");
                foreach (var d in (scene.queuedDrops ?? new List<DropData>()).Where(d => d?.Item?.id == Body))
                    places.Add("waiting to drop in " + scene.id + " at " + d.Position + "");
                foreach (var w in (scene.wgoDataList ?? new List<WgoData>()).Where(w => w?.id == "grave_body"))
                    places.Add("open grave in " + scene.id + " at " + w.Position + "");
            }
            // Used only for the debug log, listing every body place by scene so a wrong count can
            // be traced.
            return places.Count == 0 ? "none on the ground or in open graves" : string.Join("; ", places);
        }

    }
}

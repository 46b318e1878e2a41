// Stands in for "Zombie Chores" (gk2.ZombieChores 1.2.10), another author's BepInEx mod that can't be had here: a
// small working replacement with only what GK2 Co-op reaches (src/ModCompat.cs HookChores: FishPutDownPatch.Applies;
// src/FisherView.cs: the list of fishers, Fishers.All/Add/Remove, and each Fisher's fields). Its work: a player who
// carries a worker zombie and uses water with a free zombie spot on its bank puts the zombie down there to fish
// (its prefix on the game's ReservoirInteractionHandler.Interact); each fisher waits for a bite, pulls, and a fish
// that bit is caught.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace ZombieChores
{
    [BepInPlugin("gk2.ZombieChores", "Zombie Chores", "1.2.10")]
    public class ZombieChoresPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            new Harmony("gk2.ZombieChores").PatchAll(typeof(ZombieChoresPlugin).Assembly);
        }

        private void Update() => Fishers.Tick(Time.deltaTime);
    }

    public enum FishPhase { Waiting, Pulling }

    public class Fisher
    {
        public SGuid Zombie, Spot;
        public string Area;
        public Vector3 Dock;
        public Direction Facing;
        public FishPhase Phase;
        public float Left, PullSeconds = 2f;
        public bool Lands;
    }

    public static class Fishers
    {
        public const float WaitSeconds = 5f;
        private static readonly List<Fisher> rows = new List<Fisher>();

        public static IEnumerable<Fisher> All => rows;

        public static Fisher Add(ZombieWgoData zombie, WgoData spot, string area, Vector3 dock, Direction facing)
        {
            var row = new Fisher { Zombie = zombie.UniqueId, Spot = spot.UniqueId, Area = area, Dock = dock, Facing = facing, Left = WaitSeconds };
            rows.Add(row);
            ZombieChoresPlugin.Log.LogInfo(zombie.Name + " fishes at " + spot.id + ".");
            return row;
        }

        public static void Remove(Fisher row, string by)
        {
            if (rows.Remove(row)) ZombieChoresPlugin.Log.LogInfo("A fisher stopped (" + by + ").");
        }

        // Waiting ends in a bite or none; the pull lands the fish that bit.
        internal static void Tick(float deltaTime)
        {
            foreach (var row in rows)
            {
                if ((row.Left -= deltaTime) > 0f) continue;
                if (row.Phase == FishPhase.Waiting)
                {
                    row.Phase = FishPhase.Pulling;
                    row.Lands = Random.value < 0.5f;
                    row.Left = row.PullSeconds;
                    continue;
                }
                if (row.Lands) ZombieChoresPlugin.Log.LogInfo((MainGame.ZombieSystemData?.GetZombie(row.Zombie)?.Name ?? "A zombie") + " caught a fish.");
                row.Phase = FishPhase.Waiting;
                row.Lands = false;
                row.Left = WaitSeconds;
            }
        }
    }

    [HarmonyPatch(typeof(ReservoirInteractionHandler), nameof(ReservoirInteractionHandler.Interact))]
    public static class FishPutDownPatch
    {
        /// <summary>Whether the player (the one using the water, else the game's) carries a zombie and the water has
        /// a zombie spot on its bank that no fisher holds.</summary>
        public static bool Applies(ReservoirInteractionHandler handler, PlayerController interactor, Item zombie)
        {
            var player = interactor != null ? interactor.PlayerData : MainGame.PlayerData;
            var spot = handler?.AssignedWgo;
            if (player == null || spot?.Data?.UniqueId == null) return false;
            if (zombie == null && !player.TryGetOverheadItem(IsZombie, out zombie)) return false;
            return spot.TryGetDockPointForWorker(true, player.position.Value) != null && !Fishers.All.Any(f => f.Spot == spot.Data.UniqueId);
        }

        private static bool IsZombie(Item item) => item?.Definition?.itemGroupIds?.Contains("zombie") == true;

        private static bool Prefix(ReservoirInteractionHandler __instance, PlayerController interactor, ref bool __result)
        {
            var player = interactor != null ? interactor.PlayerData : MainGame.PlayerData;
            if (!Applies(__instance, interactor, null) || !player.TryGetOverheadItem(IsZombie, out var item)) return true;
            var spot = __instance.AssignedWgo;
            var dock = spot.TryGetDockPointForWorker(true, player.position.Value);
            var zombie = MainGame.ZombieSystemData?.PutZombieFromStoreToGameSceneAsCommon(player, item, spot.Data.WorldId, dock.transform.position, dock.Direction);
            if (zombie == null) return true;
            player.RemoveOverheadItem(item);
            Fishers.Add(zombie, spot.Data, spot.Data.WorldId, dock.transform.position, dock.Direction);
            __result = true;
            return false;
        }
    }
}

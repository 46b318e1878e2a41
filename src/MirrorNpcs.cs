using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GK2Coop
{
    // On a client only the movers this machine owns are stepped: wisps, a
    // sermon's actors and the player's own mover. Every other walk is ended,
    // unless a fight is going on around the host.
    [HarmonyPatch(typeof(MovementSystem), nameof(MovementSystem.CustomUpdate))]
    internal static class HostRunsMovement
    {
        private static bool Prefix(float deltaTime)
        {
            if (!NpcSync.ClientFollowsHost)
            {
                return true;
            }

            List<MovementComponent> movers = MainGame.Instance.GameSave?.movementSystemData?.movingObjects;
            MovementComponent playerMover = MainGame.PlayerController?.MovementComponent;
            if (movers != null)
            {
                // Walks backwards and rechecks the bound, since stepping a mover or ending its
                // walk may shrink the list.
                for (int i = movers.Count - 1; i >= 0; i--)
                {
                    if (i < movers.Count)
                    {
                        if (NpcSync.IsWisp(movers[i]) || SermonSync.IsActorMover(movers[i]) || movers[i] == playerMover)
                        {
                            movers[i].Update(deltaTime);
                        }
                        else if (!CombatSync.FightAroundHost)
                        {
                            // During a fight around the host, other movers are left as they are,
                            // neither stepped nor ended.
                            NpcSync.EndStrayWalk(movers[i]);
                        }
                    }
                }
            }

            // On a client the original never runs.
            return false;
        }
    }

    // The whole-scene systems - NPC life, zombies, delayed spawns and events,
    // conveyors, crafting, game logics and drops - are shared world state and
    // run on the host alone.
    [HarmonyPatch]
    internal static class HostRunsWorldSystems
    {
        /// <summary>
        /// Also read by HostRunsWorldSystemsAlone. Each type here needs a CustomUpdate(float) for
        /// TargetMethods to find.
        /// </summary>
        public static readonly HashSet<System.Type> Systems = new HashSet<System.Type>
        {
            typeof(NPCLifeSimulator),
            typeof(ZombieSystem),
            typeof(ZombiePorterSystem),
            typeof(WgoDelayedSpawnSystem),
            typeof(WgoDelayedEventsSystem),
            typeof(WgoCustomDeathSystem),
            typeof(ConveyorSystem),
            typeof(CraftSystem),
            typeof(GameLogicsSystem),
            typeof(DropSystem)
        };

        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (System.Type system in Systems)
            {
                yield return AccessTools.Method(system, "CustomUpdate", new[] { typeof(float) });
            }
        }

        private static bool Prefix()
        {
            return !NpcSync.ClientFollowsHost;
        }
    }

    // A ScheduledUpdate that holds one of those systems runs its other
    // updatables itself on a client, leaving the host's systems out.
    [HarmonyPatch(typeof(ScheduledUpdate), nameof(ScheduledUpdate.CallUpdate))]
    internal static class HostRunsWorldSystemsAlone
    {
        private static bool Prefix(ScheduledUpdate __instance, float deltaTime, bool applyTimeMultiplier)
        {
            // A null list counts as holding no host system, so the original runs.
            if (!NpcSync.ClientFollowsHost || __instance?.customUpdatables?.Exists(
                    u => u != null && HostRunsWorldSystems.Systems.Contains(u.GetType())) != true)
            {
                return true;
            }

            if (applyTimeMultiplier)
            {
                // The multiplier is applied once here, before any updatable sees deltaTime.
                deltaTime *= MainGame.UpdateManager.TimeMultiplier;
            }

            foreach (ICustomUpdatable updatable in __instance.customUpdatables)
            {
                // Matched on the exact type, so a subclass of a listed system still runs.
                if (updatable != null && !HostRunsWorldSystems.Systems.Contains(updatable.GetType()))
                {
                    updatable.CustomUpdate(deltaTime);
                }
            }

            return false;
        }
    }
}

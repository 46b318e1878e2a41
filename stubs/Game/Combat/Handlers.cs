// Stand-in of the game's own assembly (not the real game): what happens when a player uses a zombie, a body
// table, a grave, a flag or another fight/zombie work place.
using LazyBearTechnology;

namespace LazyBearTechnology
{
    public class ZombieInteractionHandler : WGOInteractionHandlerBase
    {
        public ZombieInteractionHandler Init(Wgo wgo)
        {
            assignedWgo = wgo;
            return this;
        }

        // The player picks the zombie up: it leaves the scene for the zombie store and is carried overhead.
        public override bool Interact(PlayerController interactor)
        {
            var zombie = assignedWgo?.Data as ZombieWgoData;
            var player = interactor != null ? interactor.PlayerData : MainGame.PlayerData;
            var zombies = MainGame.ZombieSystemData;
            if (zombie?.ZombieItem == null || player == null || player.HasOverheadItem || zombies == null) return false;
            MainGame.WorldData?.RemoveWgoDataFromGameScene(zombie, true);
            zombies.zombieOnSceneWgoIds.Remove(zombie.UniqueId);
            zombies.zombieDrops.Add(zombie);
            zombies.ResetCache();
            player.AddOverheadItem(zombie.ZombieItem);
            return base.Interact(interactor);
        }
    }

    public class ZombieCarrierInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
    public class ZombieClayInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
    public class ZombieMineInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
    public class ZombieSandInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
    public class ZombieSawmillInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
    public class FightersContainerInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
    public class ChoirPlaceInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
    public class AutopsyInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
    public class EmbalmInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
    public class GraveInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
    public class ResurrectionInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
    public class CrowNestInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }

    public class CrematoriumInteractionHandler : WGOInteractionHandlerBase
    {
        public override bool Interact(PlayerController interactor)
        {
            var player = interactor != null ? interactor.PlayerData : MainGame.PlayerData;
            if (player == null || !player.TryGetOverheadItem(CrematoriumCremation.IsCrematableOverhead, out var item)) return false;
            player.RemoveOverheadItem(item);
            if (CrematoriumCremation.IsWorkerZombie(item)) CrematoriumCremation.ReleaseBodyLimit(true, item.UniqueId);
            return base.Interact(interactor);
        }
    }
}

public class ZombieDropInteractionHandler : BigDropInteractionHandler { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
// The player takes the flag up and carries it (nobody else can take it meanwhile).
public class FlagInteractionHandler : WGOInteractionHandlerBase
{
    public override bool Interact(PlayerController interactor)
    {
        if (interactor == null || assignedWgo == null || interactor.attachedWgo != null || AgentsGroupFlagController.LockedFlags.Contains(assignedWgo)) return false;
        interactor.AttachTheFlag(assignedWgo);
        AgentsGroupFlagController.SetInteractionLocked(assignedWgo, true);
        return base.Interact(interactor);
    }
}
public class FlagStandInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
public class BarricadeInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }

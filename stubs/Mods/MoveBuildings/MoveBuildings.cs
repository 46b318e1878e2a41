// Stands in for "GK2 Move Buildings" (gk2.movebuilding 0.7.5), another author's BepInEx mod that can't be had here:
// a small working replacement with only what GK2 Co-op reaches (src/ModCompat.cs HookMoveBuildings:
// GK2MoveBuilding.Upgrade.OnAppeared(WgoData) and TryReplace(Wgo), GK2MoveBuilding.Move.Finish()). Its work: in a
// world, outside build mode, F2 upgrades the fence one step ahead of the player in place (TryReplace: the game's
// WorldData.ReplaceWgoData to a stone fence), and the upgrade, once there, keeps the fence's turn (OnAppeared).
// Move is the mod's move of a building, which only ends here (Finish); nothing in the stand-in starts one.
using System.Linq;
using BepInEx;
using UnityEngine;

namespace GK2MoveBuilding
{
    [BepInPlugin("gk2.movebuilding", "GK2 Move Buildings", "0.7.5")]
    public class MoveBuildingsPlugin : BaseUnityPlugin
    {
        private void Update()
        {
            var player = MainGame.PlayerController;
            if (player == null || MainGame.WorldData == null || BuildController.Instance?.IsBuildModeActive == true ||
                !LazyInput.IsInputActive() || !Input.GetKeyDown(KeyCode.F2)) return;
            var spot = player.transform.position + new Vector3(0f, 0f, PlayerControls.StepMeters);
            var ahead = MainGame.WorldData.gameSceneDataList.SelectMany(s => s.wgoDataList)
                .FirstOrDefault(w => w?.id == Builds.Fence.wgoId && Vector3.Distance(w.Position, spot) < 0.75f);
            if (ahead == null) return;
            var view = GameScene.GetWgoViewGlobal(ahead.UniqueId) ?? new GameObject(ahead.id).AddComponent<Wgo>();
            view.Data = ahead;
            Upgrade.TryReplace(view);
        }
    }

    public static class Upgrade
    {
        private static int turn;

        public static bool TryReplace(Wgo wgo)
        {
            if (wgo?.Data == null) return false;
            turn = wgo.Data.MainWgoPartData?.rotationIndex ?? 0;
            wgo.Data = MainGame.WorldData.ReplaceWgoData(wgo.Data, WorldYard.StoneFence);
            OnAppeared(wgo.Data);
            return wgo.Data != null;
        }

        public static void OnAppeared(WgoData data)
        {
            if (data?.MainWgoPartData != null) data.MainWgoPartData.rotationIndex = turn;
        }
    }

    public static class Move
    {
        public static void Finish() { }
    }
}

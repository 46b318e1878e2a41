// Stands in for "Keeper's Relocation Service" (com.example.gk2.movestations 2.3.7), another author's BepInEx mod that
// can't be had here: a small working replacement with only what GK2 Co-op reaches (src/ModCompat.cs HookRelocation:
// the plugin's movingData and originalPos, PlaceStation() and PlaceNativePreviewStation()). Its work: in a world, F3
// picks up the station (a world object with a craft component) within 3 m of the player; F3 again sets it down one
// step ahead of the player (PlaceStation, through PlaceNativePreviewStation: the game's WorldData.RelocateWgoData).
using System.Linq;
using BepInEx;
using UnityEngine;

namespace KeepersRelocation
{
    [BepInPlugin("com.example.gk2.movestations", "Keeper's Relocation Service", "2.3.7")]
    public class RelocationPlugin : BaseUnityPlugin
    {
        private WgoData movingData;
        private Vector3 originalPos;

        private void Update()
        {
            var player = MainGame.PlayerController;
            if (player == null || MainGame.WorldData == null || !LazyInput.IsInputActive() || !Input.GetKeyDown(KeyCode.F3)) return;
            if (movingData != null) { PlaceStation(); return; }
            var here = player.transform.position;
            movingData = MainGame.WorldData.gameSceneDataList.SelectMany(s => s.wgoDataList)
                .Where(w => w?.CraftComponent != null && Vector3.Distance(w.Position, here) <= 3f)
                .OrderBy(w => Vector3.Distance(w.Position, here)).FirstOrDefault();
            if (movingData != null) originalPos = movingData.Position;
        }

        public void PlaceStation()
        {
            PlaceNativePreviewStation();
            Logger.LogInfo($"Moved {movingData.id} from {originalPos} to {movingData.Position}.");
            movingData = null;
        }

        public void PlaceNativePreviewStation()
        {
            var spot = MainGame.PlayerController.transform.position + new Vector3(0f, 0f, PlayerControls.StepMeters);
            MainGame.WorldData.RelocateWgoData(movingData, spot, null, -1);
        }
    }
}

/*
 * Describes a teleport to a fixed position in a scene that is looked up by id in the current
 * save's world data. A null or empty environment preset falls back to "outdoor".
 */
using UnityEngine;

namespace GK2Coop
{
    /// <summary>A teleport to a position in a scene given by its id.</summary>
    internal sealed class CoopTeleportData : TeleportDataBase
    {
        private readonly string scene;
        private readonly Vector3 position;

        public CoopTeleportData(string scene, Vector3 position, string environmentPreset)
            : base(string.IsNullOrEmpty(environmentPreset) ? "outdoor" : environmentPreset, "", null, false, 0.3f)
        {
            this.scene = scene;
            this.position = position;
        }

        public override string GetDestinationId()
        {
            // The scene id gets a fixed prefix, so scene "farm" gives the destination id
            // "gk2coop_farm".
            return "gk2coop_" + scene;
        }

        public override GameSceneData GetDestinationSceneData()
        {
            return MainGame.Instance.GameSave.worldData.GetGameSceneDataById(scene);
        }

        public override Vector3 GetPosition()
        {
            return position;
        }
    }
}

// Stands in for "A Grave Move" (example.author2.gk2.benchmover 1.0.9), another author's BepInEx mod that can't be had
// here: a small working replacement with only what GK2 Co-op reaches (src/ModCompat.cs HookGraveMove: the plugin's
// nested MoveSession with its Parts, MovePart with its Data, and CommitMove(MoveSession)). Its work: in a world, F4
// lifts the grave (grave_*) or bench within 2.5 m of the player, with what stands within 1 m of it; F4 again sets them
// down (CommitMove) around the spot one step ahead of the player, each part as far from it as from the first.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace AGraveMove
{
    [BepInPlugin("example.author2.gk2.benchmover", "A Grave Move", "1.0.9")]
    public class GraveMovePlugin : BaseUnityPlugin
    {
        private class MoveSession { public List<MovePart> Parts = new List<MovePart>(); }
        private class MovePart { public WgoData Data; public Vector3 Offset; }

        private MoveSession session;

        private void Update()
        {
            var player = MainGame.PlayerController;
            if (player == null || MainGame.WorldData == null || !LazyInput.IsInputActive() || !Input.GetKeyDown(KeyCode.F4)) return;
            var here = player.transform.position;
            if (session != null) { CommitMove(session); return; }
            var all = MainGame.WorldData.gameSceneDataList.SelectMany(s => s.wgoDataList).Where(w => w != null).ToList();
            var first = all.Where(w => (w.id.StartsWith("grave_") || (w.id.Contains("bench") && !w.id.Contains("workbench")))
                    && Vector3.Distance(w.Position, here) <= 2.5f)
                .OrderBy(w => Vector3.Distance(w.Position, here)).FirstOrDefault();
            if (first == null) return;
            session = new MoveSession();
            foreach (var w in all.Where(w => Vector3.Distance(w.Position, first.Position) <= 1f))
                session.Parts.Add(new MovePart { Data = w, Offset = w.Position - first.Position });
        }

        private void CommitMove(MoveSession moving)
        {
            var spot = MainGame.PlayerController.transform.position + new Vector3(0f, 0f, PlayerControls.StepMeters);
            foreach (var part in moving.Parts) part.Data.Position = spot + part.Offset;
            Logger.LogInfo($"Set down {string.Join(", ", moving.Parts.Select(p => p.Data.id))} at {spot}.");
            session = null;
        }
    }
}

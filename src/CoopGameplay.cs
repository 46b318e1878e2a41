/*
 * Patches around pausing, saving, loading and starting games in co-op. A save on a blocked copy is
 * skipped outright. Any other save has its network players stripped, partner profiles and prepaid
 * materials written in, and its success callback wrapped. The Finalizer then clears those
 * additions and puts the stripped players back. The loading and new-game hooks run only for the
 * host or a solo game.
 */
using System;
using HarmonyLib;

namespace GK2Coop
{
    [HarmonyPatch(typeof(MainGame), "PauseGame")]
    internal static class NoMenuPauseInCoop
    {
        private static bool Prefix() => !CoopSession.KeepWorldRunning;
    }

    // Client copies of the host's world are never saved; the host's save
    // carries the partners and the prepaid materials.
    [HarmonyPatch(typeof(SaveSystem), "Save")]
    internal static class CoopSaveGuard
    {
        /// <summary>
        /// Static, so it carries state from the Prefix to the Finalizer of a save and is shared by
        /// every save call, unlike __state.
        /// </summary>
        private static bool partnersIn;

        private static bool Prefix(GameSave gameSave, ref Action callbackSuccessful, ref NetworkPlayersStash __state)
        {
            if (CoopSession.BlockSaves)
            {
                CoopLog.Info("Skipped a save: this game is a co-op copy of the host's world.");
                // The callback still fires, so the caller carries on as it would after a
                // successful save, although nothing was written.
                callbackSuccessful?.Invoke();
                return false;
            }
            // The stash passes through __state to the Finalizer, which puts it back once the save
            // is done.
            __state = NetworkPlayersStash.Strip(gameSave);
            partnersIn = false;
            try
            {
                int count = PartnerProfiles.PutIntoSave(gameSave);
                partnersIn = count > 0;
                // Prepaid materials alone also count as added. A failure here is logged, and the
                // partners stay in the save.
                try { partnersIn |= CraftSync.PutPrepaidIntoSave(gameSave); }
                catch (Exception ex) { CoopLog.Error("Putting prepaid materials into the save failed", ex); }
                Action original = callbackSuccessful;
                // PartnerProfiles.Saved hears the count only once the save reports success, and
                // before the caller's own callback runs.
                callbackSuccessful = () =>
                {
                    PartnerProfiles.Saved(count);
                    original?.Invoke();
                };
            }
            catch (Exception ex)
            {
                CoopLog.Error("Putting partners into the save failed", ex);
            }
            // The save runs even if adding the partners failed.
            return true;
        }

        /// <summary>
        /// Runs whether or not Save threw: partner entries are cleared from clientPlayers first,
        /// then the stripped players are restored.
        /// </summary>
        private static void Finalizer(GameSave gameSave, NetworkPlayersStash __state)
        {
            if (partnersIn)
            {
                gameSave?.clientPlayers?.Clear();
                partnersIn = false;
            }
            __state?.Restore(gameSave);
        }
    }

    [HarmonyPatch(typeof(MainGame), "ContinueGame")]
    internal static class PartnersFromSave
    {
        private static void Prefix(SaveSlotData saveSlotData, GameSave gameSave)
        {
            if (CoopSession.Role == CoopRole.Client) return;
            // Each step has its own try, so one failure doesn't stop the next. MendSave has no
            // try, so its exception leaves the prefix.
            try { ZombieStore.RepairSave(gameSave); }
            catch (Exception ex) { CoopLog.Error("Checking the save's zombies failed", ex); }
            try { CraftSync.TakePrepaidFromSave(gameSave); }
            catch (Exception ex) { CoopLog.Error("Reading prepaid materials from the save failed", ex); }
            try { PartnerProfiles.OnWorldLoading(gameSave, saveSlotData?.slotName); }
            catch (Exception ex) { CoopLog.Error("Reading partners from the save failed", ex); }
            SaveMend.MendSave(gameSave);
        }
    }

    [HarmonyPatch(typeof(MainGame), "CreateGameSaveAndStart")]
    internal static class NoPartnersInNewGame
    {
        private static void Prefix()
        {
            if (CoopSession.Role == CoopRole.Client) return;
            try
            {
                CraftSync.OnNewGame();
                PartnerProfiles.OnNewGame(MainGame.Instance?.SaveSlotData?.slotName);
            }
            catch (Exception ex)
            {
                CoopLog.Error("Starting the new game's partner list failed", ex);
            }
        }
    }

    [HarmonyPatch(typeof(WgoData), "RunLogicsAfterDeath")]
    internal static class ClientRunsOwnWorldLogic
    {
        private static void Prefix(WgoData __instance, out bool __state)
        {
            WorldSync.NoteDeathRun(__instance);
            // True only on a client with HostRunsWorld off and only when SuspendCoopFlag reports
            // success. Only then does the Finalizer restore the flag, and it does so even if the
            // death logic threw.
            __state = CoopSession.Role == CoopRole.Client && !Plugin.HostRunsWorld.Value && CoopNetwork.SuspendCoopFlag();
        }

        private static void Finalizer(bool __state)
        {
            if (__state) CoopNetwork.RestoreCoopFlag();
        }
    }
}

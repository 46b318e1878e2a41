using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UIExtensions = UnityEngine.UI.UIExtensions;

namespace GK2Coop
{
    // A new game the host starts while partners wait in the lobby is sent
    // to them, and its intro is held until they've loaded it - or until
    // they've taken too long - so the story begins for everyone together.
    internal static class Lobby
    {
        private static readonly AccessTools.FieldRef<MainGame, bool> StartingNewGameField =
            AccessTools.FieldRefAccess<MainGame, bool>("startingNewGame");

        private static readonly AccessTools.FieldRef<UIMainMenuWindow, LazyButton> NewGameButton =
            AccessTools.FieldRefAccess<UIMainMenuWindow, LazyButton>("startNewGameButton");

        private static readonly AccessTools.FieldRef<UIMainMenuWindow, LazyButton> ContinueButton =
            AccessTools.FieldRefAccess<UIMainMenuWindow, LazyButton>("continueGameButton");

        private static readonly AccessTools.FieldRef<UIMainMenuWindow, LazyButton> LoadButton =
            AccessTools.FieldRefAccess<UIMainMenuWindow, LazyButton>("loadGameButton");

        private static readonly AccessTools.FieldRef<UIMainMenuWindow, LazyButton> ConsolesButton =
            AccessTools.FieldRefAccess<UIMainMenuWindow, LazyButton>("consolesGameButton");


        /// <summary>
        /// Seconds after the hold begins before the intro is let through even with partners still
        /// loading.
        /// </summary>
        const float MaxHold = 120f;      // better the intro late than the players never meeting at all

        static bool holding;
        public static bool Holding { get { return holding; } }
        static bool releasing;           // set while the held intro is let through
        static float heldSince;
        static float nextNotice;
        static bool introOwed;           // hosting stopped while the intro was being held: start it when playing resumes
        static float inGameSince = -1f;
        /// <summary>
        /// Starts far enough in the past that the 60-second "recent" window in BeforeNewGameStarts
        /// is closed before any partner has been sent off.
        /// </summary>
        static float releasedAt = -100f;
        static List<ulong> waitingFor = new List<ulong>();

        public static void Reset()
        {
            // A hold cut short by Reset isn't lost: introOwed stays set until TickAlways starts
            // the intro.
            introOwed |= holding;
            holding = false;
            releasing = false;
            inGameSince = -1f;
            waitingFor = new List<ulong>();
        }

        // Called at the start of every new game the host starts. True lets
        // the intro begin; false holds it until the partners arrive.
        public static bool BeforeNewGameStarts()
        {
            // StartIntro fires this same trigger again; releasing lets that second firing through
            // instead of holding it once more.
            if (releasing || CoopSession.Role != CoopRole.Host)
                return true;

            // Partners sent off from the lobby a short while ago who
            // haven't loaded yet are waited for as well.
            bool recent = waitingFor.Any(id =>
                !CoopSession.ReadyClients.Contains(id) && PartnerProfiles.NameOf(id) != null) &&
                Time.unscaledTime - releasedAt < 60f;
            if (!PartnerProfiles.LobbyWaiting && !recent)
                return true;

            holding = true;
            heldSince = Time.unscaledTime;
            // Partners already being waited for are kept, and ones just taken from the lobby are
            // added without doubles.
            waitingFor = waitingFor.Concat(PartnerProfiles.ReleaseLobby()).Distinct().ToList();
            CoopSession.Status = "Your new game is ready. Sending it to your partners; the intro starts when they've loaded.";
            CoopLog.Info($"New game started with {waitingFor.Count} partner(s) in the lobby: holding the intro until they've loaded.");
            return false;
        }

        // Called from the coop update loop: sends the game to partners in
        // the lobby, and lets a held intro through once they've loaded.
        public static void Tick()
        {
            if (CoopSession.Role != CoopRole.Host)
                return;

            if (!CoopSession.IsInGame)
            {
                inGameSince = -1f;
                return;
            }

            if (inGameSince < 0f)
                inGameSince = Time.unscaledTime;

            // Partners still in the lobby once the game has been going a
            // moment are sent it.
            if (!holding && PartnerProfiles.LobbyWaiting &&
                Time.unscaledTime - inGameSince > 3f && !StartingNewGame() &&
                !CoopSession.IsLoadingOverlayShown())
            {
                waitingFor = PartnerProfiles.ReleaseLobby();
                releasedAt = Time.unscaledTime;
                CoopLog.Info($"Game loaded; sending it to {waitingFor.Count} partner(s) from the lobby.");
            }

            if (!holding)
                return;

            List<ulong> missing = waitingFor
                .Where(id => !CoopSession.ReadyClients.Contains(id) && PartnerProfiles.NameOf(id) != null)
                .ToList();
            bool tooLong = Time.unscaledTime - heldSince > MaxHold;

            // MaxHold makes this true at the latest 120 seconds after heldSince, so the intro
            // never waits for ever.
            if (missing.Count == 0 || tooLong)
            {
                holding = false;
                CoopLog.Info(tooLong
                    ? "Partners took too long to load; starting the intro anyway."
                    : "Everyone has loaded: starting the intro.");
                StartIntro();
                CoopSession.Status = "Hosting. Everyone is in.";
                return;
            }

            if (Time.unscaledTime >= nextNotice)
            {
                // The toast is shown for 3.2 seconds and repeated every 3, so it stays on screen
                // without a gap.
                nextNotice = Time.unscaledTime + 3f;
                string names = string.Join(", ", missing.Select(id => PartnerProfiles.NameOf(id) ?? $"Player {id}"));
                CoopRunner.Toast("Waiting for " + names + " to load before the story starts...", 3.2f);
            }
        }

        static void StartIntro()
        {
            releasing = true;
            try
            {
                // This is the same event type HoldIntroForLobby holds; releasing is cleared in
                // finally even when the trigger throws, so later new games are held again.
                GlobalEventsSystem.FireTrigger((GlobalEventsSystem.Event.Type)1, "");
            }
            finally
            {
                releasing = false;
            }
        }

        // Runs whatever the role: an intro still held when hosting stopped
        // is started once we're in a game, and the menu's buttons follow
        // whether we're waiting for a host.
        public static void TickAlways()
        {
            // Only once no role is left: a new hosting session would hold its own intro.
            if (introOwed && CoopSession.Role == CoopRole.None)
            {
                introOwed = false;
                // The owed intro is dropped, not kept, when we aren't in a game by then.
                if (CoopSession.IsInGame)
                {
                    CoopLog.Info("Stopped hosting while the intro waited for partners: starting it now.");
                    StartIntro();
                }
            }

            TickMenuLock();
        }

        // While we wait for the host's world, the main menu's game buttons
        // are hidden, and shown again once we no longer wait.
        public static UIMainMenuWindow Menu { get { return menu; } }
        public static bool MenuShown
        {
            get { return menu != null && menu.IsShown && menu.gameObject.activeInHierarchy; }
        }

        static UIMainMenuWindow menu;
        static bool menuLocked;

        public static bool PartnerWaiting { get { return CoopSession.ClientWaitingForWorld; } }

        public static void OnMenuOpened(UIMainMenuWindow window)
        {
            menu = window;
            // A newly opened menu is taken as unlocked, so the next line hides its buttons if
            // we're waiting.
            menuLocked = false;
            TickMenuLock();
        }

        static void TickMenuLock()
        {
            bool waiting = PartnerWaiting;
            // Buttons change only when the waiting state flips, and only while the menu is active
            // in the scene; a change while it's hidden is applied on a later tick.
            if (menu == null || waiting == menuLocked || !menu.gameObject.activeInHierarchy)
                return;

            menuLocked = waiting;
            try
            {
                ShowGameButtons(menu, !waiting);
                CoopLog.Info(waiting
                    ? "Hid the main menu's game buttons while we wait for the host."
                    : "Gave the main menu's game buttons back.");
            }
            catch (Exception ex)
            {
                CoopLog.Warn($"Changing the main menu's buttons failed: {ex.Message}");
            }
        }

        // Shown, the buttons are the ones the game's save state calls for.
        static void ShowGameButtons(UIMainMenuWindow window, bool show)
        {
            // These are the buttons the menu would show on its own: New Game is hidden under
            // limited save slots, where the consoles button takes its place.
            bool anySave = SaveSystem.GetLastSaveSlot() != null;
            bool limited = SaveSystem.IsLimitedSaveSlotsEnabled;

            SetActive(NewGameButton(window), show && !limited);
            SetActive(ContinueButton(window), show && anySave);
            SetActive(LoadButton(window), show && anySave && !limited);
            SetActive(ConsolesButton(window), show && limited);

            // The layout and gamepad navigation are rebuilt, since buttons appearing or vanishing
            // change both.
            UIExtensions.RefreshContentFitterAndDisable(window.transform.GetComponent<RectTransform>());
            if (LazyInput.IsGamepadActive)
                window.GetComponent<GamepadNavigationController>()?.ReinitItems();
        }

        static void SetActive(LazyButton button, bool active)
        {
            if (button != null)
                button.gameObject.SetActive(active);
        }

        // The main menu stays shut while the host's world is here.
        public static bool RefuseMenu()
        {
            if (!HostsWorldHere)
                return false;

            CoopLog.Info("Kept the main menu shut: the host's world is here.");
            return true;
        }

        // Joined to a host and in, or loading into, their world.
        public static bool HostsWorldHere
        {
            get { return CoopSession.Role == CoopRole.Client && (CoopSession.ClientLoadingWorld || CoopSession.ClientInWorld); }
        }

        // While we wait for the host's world, no game of our own is
        // started or loaded.
        public static bool RefuseOwnGame()
        {
            if (!PartnerWaiting)
                return false;

            CoopRunner.Toast("You're connected to a host: their game starts here when they start it. To play on your own, open the Co-op menu and click Leave.", 5f);
            CoopLog.Info("Refused to start or load our own game while waiting for the host's.");
            return true;
        }

        static bool StartingNewGame()
        {
            try { return MainGame.Instance != null && StartingNewGameField(MainGame.Instance); }
            catch { return false; }
        }

        public static string Describe()
        {
            return $"lobby={PartnerProfiles.LobbyWaiting} holding={holding}";
        }
    }


    // The main menu's info panel stays hidden while the host's world is here.
    [HarmonyPatch(typeof(MainGame), "SetMainMenuInfoPanelEnabled")]
    internal static class KeepMenuLabelsShutForPartner
    {
        static bool Prefix(bool isEnabled)
        {
            // A request to hide the panel always goes through; only showing it is stopped.
            return !isEnabled || !Lobby.HostsWorldHere;
        }
    }


    // The main menu stays shut while the host's world is here; when it
    // opens, its game buttons follow whether we're waiting for a host.
    [HarmonyPatch(typeof(UIMainMenuWindow), "Open")]
    internal static class LockMenuForPartner
    {
        static bool Prefix()
        {
            try { return !Lobby.RefuseMenu(); }
            catch (Exception ex) { CoopLog.Error("Checking the main menu opening failed", ex); return true; }
        }

        static void Postfix(UIMainMenuWindow __instance, bool __runOriginal)
        {
            // When the Prefix kept the menu shut, there is no menu to lock.
            if (!__runOriginal)
                return;
            try { Lobby.OnMenuOpened(__instance); }
            catch (Exception ex) { CoopLog.Error("Locking the main menu failed", ex); }
        }
    }


    // Every way the main menu and the save slot windows start or load a
    // game of our own.
    [HarmonyPatch]
    internal static class RefuseOwnGameForPartner
    {
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(UIMainMenuWindow), "OnStartNewGameButtonClicked");
            yield return AccessTools.Method(typeof(UIMainMenuWindow), "OnContinueButtonClicked");
            yield return AccessTools.Method(typeof(UIMainMenuWindow), "OnLoadButtonClicked");
            yield return AccessTools.Method(typeof(UIMainMenuWindow), "OnConsolesGameButtonClicked");
            yield return AccessTools.Method(typeof(UISaveSlotsWindow), "OnSaveSlotSelectedHandler");
            yield return AccessTools.Method(typeof(UISaveSlotsWindowLimited), "OnSaveSlotSelectedHandler");
        }

        /// <summary>
        /// When the check throws, the game start goes ahead.
        /// </summary>
        static bool Prefix() { try { return !Lobby.RefuseOwnGame(); } catch (Exception ex) { CoopLog.Error("Checking a game start from the menu failed", ex); return true; } }
    }


    // The story's start, made to wait: the trigger the game fires when a
    // new game is ready is what starts the intro - held, it waits until
    // Lobby fires it again.
    [HarmonyPatch(typeof(GlobalEventsSystem), "FireTrigger")]
    internal static class HoldIntroForLobby
    {
        static bool Prefix(GlobalEventsSystem.Event.Type type)
        {
            // Only event type 1, the one the game fires when a new game is ready, is held; all
            // others go straight through.
            if (type != (GlobalEventsSystem.Event.Type)1)
                return true;

            try { return Lobby.BeforeNewGameStarts(); }
            catch (Exception ex) { CoopLog.Error("Holding the intro for the lobby failed", ex); return true; }
        }
    }


    // A joining client's screen goes black as the loading overlay hides,
    // until it's been placed next to the host.
    [HarmonyPatch(typeof(UILoadingOverlay), "Hide")]
    internal static class BlackBeforeJoinReveal
    {
        static void Prefix()
        {
            if (CoopSession.Role == CoopRole.Client && StandIn.WantsBlackOut)
            {
                // The flag is cleared first, so the screen blacks out once per join even if the
                // overlay hides again.
                StandIn.WantsBlackOut = false;
                StandIn.BlackOut();
                CoopLog.Debug("Blacked out the screen until we're next to the host.");
            }
        }
    }
}

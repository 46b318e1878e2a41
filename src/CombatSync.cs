/*
 * Carries the co-op fight protocol over one channel: OnCombat reads a leading op byte and each
 * case acts only for the role it serves. Tick paces the timed work. On the host that is HP changes
 * and wave progress every 0.25 s and partner targets every 0.5 s. On a client it is stamina and
 * placement each tick, and stance, music and hotbar every 0.5 s. Host and client state live in
 * static fields that Reset clears. The patches feed in game events, and a client's UpdateStance
 * turns the host's broadcast state into showing the level, arming and leaving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;
using Unity.Netcode;

namespace GK2Coop
{
    /// <summary>
    /// Fights. The host runs them; partners take part in them.
    ///
    /// Host:
    ///   • A partner's avatar standing in the running fight's arena is a fight target.
    ///     Damage on it is restored at once and sent to that partner.
    ///   • Partners' hits on enemies arrive as numbers and are applied like any other damage.
    ///   • The HP of damaged objects in the scenes partners are in is sent every 0.25 s.
    ///
    /// Client:
    ///   • Our hits on enemies are sent to the host instead of being applied here.
    ///   • Hits on us come from the host; the one that would drop us knocks us out
    ///     until the fight ends.
    ///   • The host's fight level, wave timeline, music and end windows are shown here too.
    /// </summary>
    internal static class CombatSync
    {
        /// <summary>
        /// OpDamage, OpKnockedOut and OpSectorsWanted travel from a client to the host; every other
        /// op here travels from the host to clients. ProjectileSync.OpShot shares the same switch
        /// in OnCombat, so a new op value must also differ from it.
        /// </summary>
        private const byte OpFightState = 1;
        private const byte OpDamage = 2;
        private const byte OpPlayerHit = 3;
        private const byte OpKnockedOut = 4;
        private const byte OpHp = 5;
        private const byte OpWaves = 6;
        private const byte OpHitFx = 7;
        // The host started a fight jingle (fight start, win, lose): we play it too.
        private const byte OpFightSound = 8;
        private const byte OpFightExit = 9;
        private const byte OpSectorsWanted = 11;
        private const byte OpSquads = 12;

        /// <summary>How often the host sends HP changes and the wave progress.</summary>
        private const float HpInterval = 0.25f;
        /// <summary>How long after our own hit on an object a higher HP from the host is ignored.</summary>
        private const float LocalHitGrace = 1.2f;

        /// <summary>
        /// Diagnostic counters shown by Describe. Sent counts HP chunks and the state, squad,
        /// player-hit, damage and sector-request messages, not waves, hit effects, jingles or
        /// exits. Applied counts HP values set and partner damage applied.
        /// </summary>
        public static int Sent;
        public static int Applied;

        /// <summary>
        /// Deadlines use Time.unscaledTime, so sending keeps its pace when the game's time scale is
        /// changed or paused.
        /// </summary>
        private static float nextHp;

        // How fast we notice a target appearing or leaving.
        private static float nextTargets;
        /// <summary>
        /// Wave sends share HpInterval but keep their own deadline, because they only run while the
        /// fight is in Start.
        /// </summary>
        private static float nextWaves;

        /// <summary>
        /// Our own wave processor, created once by ShowTimeline and kept across scene loads. It
        /// only holds the host's numbers.
        /// </summary>
        private static FightingLevelPresetProcessor shownWaves;
        private static bool timelineShown;
        /// <summary>
        /// The last wave numbers from OpWaves. They are kept even while no timeline is shown, so a
        /// timeline opened later starts at the host's current point.
        /// </summary>
        private static float hostWavesProgress;
        private static float hostWavesTotal;
        /// <summary>
        /// The fight level we still have to go to; null when no placement is pending.
        /// </summary>
        private static string placeFor;
        /// <summary>
        /// levelShown and shownLevel let UpdateStance show the level once per fight level, and tell
        /// LeaveFight which level to hide.
        /// </summary>
        private static bool levelShown;
        private static bool levelLoadedHere;
        /// <summary>
        /// True while our weapon is out for the host's fight. It makes TickStamina run and
        /// InHostFight true.
        /// </summary>
        private static bool armed;
        /// <summary>
        /// Makes FightGear.EnsureOwn run once per fight; UpdateStance clears it whenever no fight
        /// is on.
        /// </summary>
        private static bool gearChecked;
        /// <summary>
        /// While true, further hits on us are swallowed, our hits aren't sent and potions are
        /// unusable. Only GetUp clears it.
        /// </summary>
        private static bool knockedOut;
        private static bool endWindowShown;
        private static float nextStanceCheck;
        /// <summary>
        /// While true, OnLocalAttackHit lets the game handle our hit as usual instead of sending it
        /// to the host.
        /// </summary>
        public static bool ApplyingRemote;
        /// <summary>
        /// The level we were already placed for. A repeated OpFightState for the same level then
        /// doesn't move us again.
        /// </summary>
        private static string placedLevel;
        /// <summary>
        /// Makes the "waiting for the fight's scene" message log once per level.
        /// </summary>
        private static string placeWaitLogged;

        /// <summary>
        /// Near a start point means within 2 m across the ground and 2 m up or down; AlreadyInside
        /// uses both.
        /// </summary>
        private const float AtStartRange = 2f;
        private const float AtStartHeight = 2f;
        /// <summary>
        /// Seconds after a fight ends during which the host's teleport out of the arena still takes
        /// partners along.
        /// </summary>
        private const float ExitWindow = 300f;
        private const float ArenaMargin = 2f;
        /// <summary>
        /// A spit hits an avatar when its path passes within 0.45 m of the feet across the ground,
        /// and from 0.2 m below the feet up to 1.7 m above them.
        /// </summary>
        private const float SpitHitRadius = 0.45f;
        private const float BodyHeight = 1.7f;

        /// <summary>
        /// The HP component's private event fields. SetHp and KnockOut invoke them so listeners
        /// such as bars react to HP set from outside. A field not found leaves null, and the ?.
        /// calls then skip the event.
        /// </summary>
        private static readonly System.Reflection.FieldInfo HpChangedField = AccessTools.Field(typeof(HPComponent), "OnHpChanged");
        private static readonly System.Reflection.FieldInfo FirstDamageField = AccessTools.Field(typeof(HPComponent), "OnFirstDamageDealt");
        private static readonly System.Reflection.FieldInfo FullHpField = AccessTools.Field(typeof(HPComponent), "OnFullHpRestored");

        private static readonly System.Reflection.MethodInfo EnsureLevelMethod = AccessTools.Method(typeof(FightingGameController), "EnsureFightingLevelLoaded");
        /// <summary>
        /// ShowLevel clears this flag, calls EnsureFightingLevelLoaded and reads it back to learn
        /// whether that call loaded the level, then restores the old value.
        /// </summary>
        private static readonly AccessTools.FieldRef<FightingGameController, bool> WasLevelLoadedField = AccessTools.FieldRefAccess<FightingGameController, bool>("wasLevelLoaded");
        private static readonly AccessTools.FieldRef<PlayerPhysicalBody, PlayerData> BodyPlayerDataField = AccessTools.FieldRefAccess<PlayerPhysicalBody, PlayerData>("playerData");
        private static readonly AccessTools.FieldRef<PlayerData, SGuid> PlayerGuidField = AccessTools.FieldRefAccess<PlayerData, SGuid>("guid");

        /// <summary>The host's fight as its broadcasts found it.</summary>
        private static FightState hostState = FightState.None;
        /// <summary>
        /// Kept from the last non-empty level id, so a None state sent after the controller dropped
        /// its level still names the fight.
        /// </summary>
        private static string hostLevel = "";
        /// <summary>
        /// The host's scene at its last state change. FightInOurArea compares it with our own
        /// scene.
        /// </summary>
        private static string hostScene = "";

        /// <summary>Hosting: the partners that are fight targets right now.</summary>
        private static readonly Dictionary<ulong, PlayerPhysicalBody> registered = new();

        /// <summary>A remote player's avatar HP, and whose it is.</summary>
        private static readonly Dictionary<HPComponent, ulong> avatarHp = new();
        /// <summary>
        /// Partners who reported a knock-out. They aren't made targets again and their hits are
        /// ignored until the fight leaves Start.
        /// </summary>
        private static readonly HashSet<ulong> knockedOutPartners = new();

        /// <summary>Hosting: the HP last sent per object, and the scene each partner last got a full HP list for.</summary>
        private static readonly Dictionary<string, long> sentHp = new();
        /// <summary>
        /// Per client, the scene it last got a full damaged-HP list for. A change of scene triggers
        /// a new full list.
        /// </summary>
        private static readonly Dictionary<ulong, string> hpSceneSentTo = new();

        /// <summary>The wave timeline the fight level builds on the host.</summary>
        private static readonly AccessTools.FieldRef<FightingGameController, FightingLevelPresetProcessor> HostWavesField = AccessTools.FieldRefAccess<FightingGameController, FightingLevelPresetProcessor>("presetProcessor");
        /// <summary>
        /// Private setters and the progress event of the wave processor, used to push the host's
        /// numbers into our own copy.
        /// </summary>
        private static readonly System.Reflection.MethodInfo WavesProgressSetter = AccessTools.PropertySetter(typeof(FightingLevelPresetProcessor), "CurrentProgress");
        private static readonly System.Reflection.MethodInfo WavesTotalSetter = AccessTools.PropertySetter(typeof(FightingLevelPresetProcessor), "TotalDuration");
        private static readonly System.Reflection.FieldInfo WavesProgressEvent = AccessTools.Field(typeof(FightingLevelPresetProcessor), "OnProgressChanged");

        /// <summary>Client: the host's fight as he last told us.</summary>
        private static FightState fightHere = FightState.None;
        /// <summary>
        /// Client copies of the host's fight level and scene from OpFightState. They are empty
        /// outside a fight and after Reset.
        /// </summary>
        private static string fightLevel = "";
        private static string fightScene = "";
        private static string shownLevel = "";

        /// <summary>
        /// Per partner, when the "isn't a fight target" message was last logged. It keeps that
        /// message to once every 5 s.
        /// </summary>
        private static readonly Dictionary<ulong, float> notTargetLogged = new();
        /// <summary>
        /// Only the fighters we made active combatants ourselves, so UnmarkFighters doesn't clear a
        /// flag the game set.
        /// </summary>
        private static readonly HashSet<string> markedFighters = new();
        /// <summary>
        /// Fighters whose chunk culling we turned off. Each one is switched once, and
        /// UnmarkFighters switches it back.
        /// </summary>
        private static readonly HashSet<string> unculledFighters = new();
        /// <summary>
        /// -1 means nothing logged yet, so the first count, even 0, is logged.
        /// </summary>
        private static int fightersLogged = -1;
        /// <summary>
        /// Object uid mapped to the unscaled time until which a higher HP from the host is ignored.
        /// </summary>
        private static readonly Dictionary<string, float> recentLocalHits = new();

        /// <summary>
        /// The damage effect's private PlayColorBlink, invoked by reflection with the effect's
        /// settings.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ColorBlinkMethod = AccessTools.Method(typeof(DamageEffectComponent), "PlayColorBlink");

        /// <summary>
        /// True on the host from the first fight state other than None until the state goes back to
        /// None.
        /// </summary>
        public static bool HostInFight => CoopSession.Role == CoopRole.Host && hostState != FightState.None;

        /// <summary>The fight level the host's fight is on, "" outside one.</summary>
        public static string HostFightLevel => fightLevel;

        // A readable name for a fight participant, for the logs.
        public static string DescribeFighter(ICombatEntity entity)
        {
            // Our own body is labelled "host"; a registered avatar gets its partner's label, or
            // else "player" and the client id. Anything else gets its type name.
            if (entity == null) return "?";
            if (entity == (ICombatEntity)MainGame.PlayerController?.PhysicalBody) return "host";
            foreach (var kv in registered)
                if (kv.Value == entity) return PlayerSync.Get(kv.Key)?.Label ?? $"player {kv.Key}";
            return entity.GetType().Name;
        }

        /// <summary>
        /// Client only: the host has a fight in any state, whatever scene we are in.
        /// </summary>
        public static bool FightAroundHost => CoopSession.Role == CoopRole.Client && fightHere != FightState.None;

        public static void Reset()
        {
            // Our fight music goes back to the normal playlist.
            if (fightMusic != null)
            {
                // The music switch may fail during shutdown, and its errors are ignored so the
                // rest of Reset still runs.
                try { LazyAudio.StopPlaylist(fightMusic); LazyAudio.PlayPlaylist("gameplay"); } catch { }
                fightMusic = null;
            }
            // LeaveFight must run before the fields below are cleared, since it reads armed,
            // levelShown and shownLevel to disarm and hide the level.
            if (armed || levelShown)
            {
                try { LeaveFight("session ended"); } catch (Exception ex) { CoopLog.Error("Putting the weapon away failed", ex); }
            }
            CloseFightEnd();
            HideTimeline();
            hostWavesProgress = 0f;
            hostWavesTotal = 0f;
            hostState = FightState.None;
            hostLevel = "";
            hostScene = "";
            exitUntil = -1f;
            // Unregister also removes the partner's avatarHp entries. The Clear after it covers
            // any entry left without a registered body.
            UnregisterPartners("session ended");
            avatarHp.Clear();
            knockedOutPartners.Clear();
            sentHp.Clear();
            hpSceneSentTo.Clear();
            fightHere = FightState.None;
            fightLevel = "";
            fightScene = "";
            placeFor = null;
            placedLevel = null;
            placeWaitLogged = null;
            hostSquads.Clear();
            levelShown = false;
            levelLoadedHere = false;
            shownLevel = "";
            armed = false;
            gearChecked = false;
            potionsShown = false;
            // GetUp does nothing unless we are knocked out. LeaveFight above also calls it; this
            // covers a knock-out with no level shown.
            GetUp();
            markedFighters.Clear();
            recentLocalHits.Clear();
            ApplyingRemote = false;
            Sent = 0;
            Applied = 0;
        }

        public static void Tick()
        {
            // The host only works while at least one ready client exists and a game is running. A
            // client only works once in the world.
            if (CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients && CoopSession.IsInGame)
            {
                // Each deadline is set from now, not from the last deadline, so a late frame leads
                // to one send rather than several catch-up sends.
                if (Time.unscaledTime >= nextHp) { nextHp = Time.unscaledTime + HpInterval; SendHp(); }
                if (Time.unscaledTime >= nextTargets) { nextTargets = Time.unscaledTime + 0.5f; UpdatePartnerTargets(); }
                if (hostState == FightState.Start && Time.unscaledTime >= nextWaves)
                {
                    nextWaves = Time.unscaledTime + HpInterval;
                    SendWaves();
                }
            }
            else if (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld)
            {
                // Stamina and placement run every frame; the stance check and the music and hotbar
                // updates run every 0.5 s.
                TickStamina();
                TickPlacement();
                if (Time.unscaledTime >= nextStanceCheck)
                {
                    nextStanceCheck = Time.unscaledTime + 0.5f;
                    UpdateStance();
                    UpdateFightMusic();
                    UpdateHotBar();
                }
            }
        }

        /// <summary>The fight playlist we started, null while none plays.</summary>
        private static string fightMusic;

        /// <summary>
        /// While we're in the area of the host's running fight, the fight playlist plays
        /// instead of the normal one ("sewer_fight" for a level inside a dungeon).
        /// </summary>
        private static void UpdateFightMusic()
        {
            string scene = MainGame.PlayerData?.currentGameSceneId;
            // Fight music plays only while the host's fight is started (Loading doesn't count) and
            // we are in its scene.
            bool inside = fightHere == FightState.Start && !string.IsNullOrEmpty(scene) && scene == fightScene;
            try
            {
                // A non-null fightMusic marks our playlist as playing. The name is kept so the
                // same playlist is stopped later, even if the fight level changes.
                if (inside && fightMusic == null)
                {
                    var lvl = MainGame.GetFightingLevel(fightLevel);
                    fightMusic = lvl != null && lvl.IsInsideDungeon ? "sewer_fight" : "fight";
                    LazyAudio.StopPlaylist("gameplay");
                    LazyAudio.PlayPlaylist(fightMusic);
                    CoopLog.Debug($"Fight music on ({fightMusic}).");
                }
                else if (!inside && fightMusic != null)
                {
                    LazyAudio.StopPlaylist(fightMusic);
                    LazyAudio.PlayPlaylist("gameplay");
                    CoopLog.Debug("Fight music off.");
                    fightMusic = null;
                }
            }
            catch (Exception ex) { CoopLog.Debug("Switching the fight music failed: " + ex.Message); }
        }

        /// <summary>Is the host in a fight, and are we in the scene it's in?</summary>
        public static bool InHostFightArea()
        {
            string scene = MainGame.PlayerData?.currentGameSceneId;
            // Loading counts as well as Start. An empty or unknown scene of ours counts as
            // outside.
            return fightHere != FightState.None && !string.IsNullOrEmpty(scene) && scene == fightScene;
        }

        /// <summary>Is a fight on in the scene we are in: our own as the host, or the host's as a partner?</summary>
        public static bool FightInOurArea =>
            (HostInFight && MainGame.PlayerData?.currentGameSceneId == hostScene) || InHostFightArea();

        /// <summary>Is the position inside the arena of the host's fight level, in our scene?</summary>
        public static bool InHostFightArena(Vector3 position)
        {
            // The level is only looked up when we are in the host's fight scene; elsewhere the
            // answer is false.
            var level = InHostFightArea() ? MainGame.GetFightingLevel(fightLevel) : null;
            if (level == null) return false;
            var b = ArenaOf(level);
            // A zero-size arena, which ArenaOf returns for a level without zone colliders, counts
            // as no arena, so nothing is inside it.
            return b.size.sqrMagnitude > 0.01f && InBounds(b, position);
        }

        /// <summary>Hosting: a fight jingle played here is played for the partners too.</summary>
        public static void OnHostJingle(string id)
        {
            // Only the three fight jingles are forwarded; every other sound played through this
            // overload stays local.
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients
                || (id != "fight_start" && id != "fight_win" && id != "fight_lose")) return;
            using (var writer = CoopMessages.NewWriter())
            {
                // The using variable can't be passed by ref, so writes go through the local copy
                // w. The same pattern repeats for each message below.
                var w = writer;
                w.WriteValueSafe(OpFightSound);
                CoopMessages.WriteString(ref w, id);
                CoopMessages.SendToReadyClients("GK2Coop.Combat", w, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// The host's win or lose jingle opens the matching end window here.
        /// </summary>
        private static void ShowFightEnd(string jingle)
        {
            if (jingle != "fight_win" && jingle != "fight_lose") return;
            try
            {
                // The fight definition is looked up by the client's copy of the host's level id.
                // If it is unknown here, no window opens.
                var def = GameBalance.Me.GetData<FightDef>(fightLevel);
                if (def == null) { CoopLog.Debug($"No fight '{fightLevel}' here to show the end of."); return; }
                var data = new FightEndWindowData(def);
                if (jingle == "fight_win")
                {
                    var win = LazyUI.GetWindow<FightWinWindow>();
                    // An end window already showing isn't opened a second time.
                    if (!win.IsShown) win.Open(data);
                }
                else
                {
                    var lose = LazyUI.GetWindow<FightLoseWindow>();
                    if (!lose.IsShown) lose.Open(data);
                }
                // Marks that an end window was opened, for CloseFightEnd.
                endWindowShown = true;
            }
            catch (Exception ex) { CoopLog.Warn("Showing the fight's end failed: " + ex.Message); }
        }

        /// <summary>Closes the end window we opened, once the host's fight has moved on.</summary>
        private static void CloseFightEnd()
        {
            if (!endWindowShown) return;
            // Cleared before the close attempt, so a close that throws isn't tried again on each
            // later call.
            endWindowShown = false;
            try { LazySingleton<FightingGameController>.Instance?.TryCloseFightEndWindows(); }
            catch (Exception ex) { CoopLog.Warn("Closing the fight's end failed: " + ex.Message); }
        }

        private static string HitSound(int weaponType)
        {
            // Weapon codes arrive as ints. -1 means no weapon and gives no sound. ItemType.None
            // marks a hit on a player.
            if (weaponType < 0) return null;
            switch ((ItemType)weaponType)
            {
                case ItemType.Sword:   return "sword_hit";
                case ItemType.Spear:   return "spear_hit_zombie";
                case ItemType.Bow:     return "bow_hit_zombie";
                case ItemType.Spitter: return "spitter_hit";
                case ItemType.None:    return "zombie_hit_player"; // a hit on a player
                default:               return null;
            }
        }

        /// <summary>
        /// A hit's sound, the target's damage effect and its colour blink, played here.
        /// </summary>
        private static void PlayHitFeedback(Component target, Vector3 hitPosition, Vector3 direction, int weaponType, bool withSound)
        {
            if (target == null) return;
            try
            {
                // A zero hit position means none was sent, as for enemy hits and hits on us. The
                // effect then plays 0.8 m above the target's origin.
                var pos = hitPosition.sqrMagnitude > 0.0001f ? hitPosition : target.transform.position + Vector3.up * 0.8f;
                var sound = withSound ? HitSound(weaponType) : null;
                if (sound != null) LazyAudio.PlayAtPos(sound, pos);
                // Inactive children count too. A target with no damage effect settings gets only
                // the sound.
                var effect = target.GetComponentInChildren<DamageEffectComponent>(true);
                var settings = effect != null ? effect.Settings : null;
                if (settings == null) return;
                if (!string.IsNullOrEmpty(settings.fxName)) WorldFX.Spawn(pos, settings.fxName);
                ColorBlinkMethod?.Invoke(effect, new object[] { settings });
            }
            catch (Exception ex) { CoopLog.Debug("Playing a hit's effect failed: " + ex.Message); }
        }

        /// <summary>
        /// Hosting, in a fight: a hit on an object or on the host's own player is played
        /// for the partners too.
        /// </summary>
        public static void AfterHostHit(ICombatEntity target, AttackContext context)
        {
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || hostState == FightState.None || target == null) return;
            // -1 tells clients the hit had no weapon, so HitSound gives no sound for it.
            int weapon = context.weaponDef != null ? (int)context.weaponDef.type : -1;
            // Objects are named by uid, and the host's own body by ServerClientId. Hits on
            // partners' avatars aren't echoed here; the partner gets its loss through OnHpDamaged
            // instead.
            if (target is Wgo w)
            {
                if (w.Data?.UniqueId != null)
                    SendHitFx(w.Data.UniqueId.Id, 0, weapon, context.Damage > 0, context.hitPosition, context.direction, null);
            }
            else if (target is PlayerPhysicalBody p && p == MainGame.PlayerController?.PhysicalBody)
                SendHitFx(null, NetworkManager.ServerClientId, weapon, context.Damage > 0, context.hitPosition, context.direction, null);
        }

        /// <summary>
        /// Hosting, in a fight: an enemy's hit on an object or on the host's own player
        /// is played for the partners too.
        /// </summary>
        public static void AfterZombieHit(ICombatEntity target)
        {
            // Unlike AfterHostHit, there is no null check on the target; the patch only calls this
            // for a target that was a live Unity object.
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || hostState == FightState.None) return;
            if (target is Wgo w)
            {
                // Enemy hits on objects carry weapon -1 and no sound. Hits on the host's player
                // carry code 0 with sound.
                if (w.Data?.UniqueId != null)
                    SendHitFx(w.Data.UniqueId.Id, 0, -1, false, Vector3.zero, Vector3.zero, null);
            }
            else if (target is PlayerPhysicalBody p && p == MainGame.PlayerController?.PhysicalBody)
                SendHitFx(null, NetworkManager.ServerClientId, 0, true, Vector3.zero, Vector3.zero, null);
        }

        /// <summary>The host's OP_HITFX: an object's uid, or else a player's id (0 for the host).</summary>
        private static void SendHitFx(string uid, ulong player, int weapon, bool withSound,
                                      Vector3 position, Vector3 direction, ulong? except)
        {
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpHitFx);
                CoopMessages.WriteString(ref w, uid ?? "");
                w.WriteValueSafe(player);
                w.WriteValueSafe(weapon);
                w.WriteValueSafe((byte)(withSound ? 1 : 0));
                CoopMessages.WriteVector3(ref w, position);
                CoopMessages.WriteVector3(ref w, direction);
                // Unreliable delivery fits here, since a lost message only loses an effect. except
                // leaves out the client whose own hit this is, because it already played it.
                CoopMessages.SendToReadyClients("GK2Coop.Combat", w, NetworkDelivery.Unreliable, except);
            }
        }

        private static Component HitTarget(string uid, ulong player)
        {
            // A uid wins over the player id. The host sends its own body as ServerClientId, which
            // on a client resolves through PlayerSync to the host's avatar.
            if (!string.IsNullOrEmpty(uid))
                return GameScene.GetWgoViewGlobal(SGuid.Parse(uid));
            if (player == CoopNetwork.LocalClientId) return MainGame.PlayerController?.PhysicalBody;
            return PlayerSync.Get(player)?.Body;
        }

        /// <summary>We were brought into the host's fight's scene: we don't go to its start point.</summary>
        public static void NoteBroughtTo(string scene)
        {
            // Only a pending placement for the fight's scene is cancelled. placedLevel is set so a
            // repeated OpFightState for the same level doesn't place us again.
            if (placeFor != null && scene == fightScene)
            {
                CoopLog.Info($"Sent beside someone in fight level '{placeFor}'s area: not going to its start point.");
                placedLevel = placeFor;
                placeFor = null;
            }
        }

        /// <summary>
        /// When the host's fight starts somewhere we're not yet standing, we go to the
        /// fight level's start point, near it in the host's direction.
        /// </summary>
        private static void TickPlacement()
        {
            // While a story scene plays or StandIn is busy, placeFor is kept and the placement is
            // tried again next frame.
            if (placeFor == null || StorySync.Watching || StandIn.Active || StandIn.Moving) return;
            var controller = MainGame.PlayerController;
            var data = MainGame.PlayerData;
            if (controller?.PhysicalBody == null || data == null) return;
            // In another scene, placeFor stays set, so we are placed when we arrive in the fight's
            // scene. The message logs once per level.
            if (!string.IsNullOrEmpty(fightScene) && data.currentGameSceneId != fightScene)
            {
                if (placeWaitLogged != placeFor)
                {
                    placeWaitLogged = placeFor;
                    CoopLog.Info("The host's fight '" + placeFor + "' is in '" + fightScene + "', we're in '" + data.currentGameSceneId + "': we go to it if we come there.");
                }
                return;
            }

            var level = MainGame.GetFightingLevel(placeFor);
            // An unknown level also keeps placeFor, so the placement is retried each frame until
            // it is found.
            if (level == null) return;
            string token = placeFor;
            // Cleared before the teleport, so each level causes at most one placement per
            // OpFightState.
            placeFor = null;

            var start = MainGame.WorldData?.gdPointsData?.GetGDPointDataById(level.LevelGdPointId);
            // Already in the arena, or near the start point: the level is marked placed and we
            // don't move.
            if (AlreadyInside(level, start, controller.PhysicalBody.transform.position))
            {
                placedLevel = token;
                CoopLog.Info($"Already inside fight level '{token}'.");
                return;
            }
            // Without a start point, placedLevel stays unset. The next OpFightState for the same
            // level then asks for placement again.
            if (start == null)
            {
                CoopLog.Warn($"Fight level '{token}' has no start point '{level.LevelGdPointId}' here.");
                return;
            }
            placedLevel = token;

            // Anything carried overhead is dropped before the teleport.
            if (data.HasOverheadItem) data.DropOverheadItem();
            var hostSaid = PlayerSync.Host;
            // The direction the host last reported, or zero when there is no host state. SpotNear
            // picks our spot from the start point and this direction.
            var relative = hostSaid != null ? hostSaid.Direction : Vector2.zero;
            var pos = StandIn.SpotNear(start.Position, relative);
            PlayerController.Teleport(new CoopTeleportData(start.GameSceneDataId, pos, level.EnvironmentPreset));
            CoopLog.Info($"Went to fight level '{token}'s start point ({level.LevelGdPointId}), as the host did.");
        }

        /// <summary>Are we already in the level's arena, or (for a level with a way back) at its start point?</summary>
        private static bool AlreadyInside(FightingLevel level, GDPointData start, Vector3 position)
        {
            // A level without a fightback point is tested against its arena. One with a fightback
            // point is tested against its start point. For example, dx 1.2 and dz 1.5 give 3.69,
            // which is at most 4, so we count as there if the height differs by no more than 2 m.
            if (string.IsNullOrEmpty(level.FightbackGdPointId))
            {
                var arena = ArenaOf(level);
                return arena.size.sqrMagnitude > 0.01f && InBounds(arena, position);
            }
            if (start == null) return false;
            float dx = position.x - start.Position.x, dz = position.z - start.Position.z;
            return dx * dx + dz * dz <= AtStartRange * AtStartRange
                && Mathf.Abs(position.y - start.Position.y) <= AtStartHeight;
        }

        /// <summary>Armed without a fight of our own, the game doesn't run our stamina: we tick it.</summary>
        private static void TickStamina()
        {
            // Only while armed and not paused.
            if (!armed || MainGame.IsGamePaused) return;
            try
            {
                var controller = LazySingleton<FightingGameController>.Instance;
                // A controller with a fight state of its own already runs stamina, so a second
                // update is skipped.
                if (controller != null && controller.CurrentFightState != FightState.None) return;
                MainGame.PlayerData?.staminaSystem?.UpdateStaminaLogic(Time.deltaTime);
            }
            catch (Exception ex) { CoopLog.Debug("Refilling stamina failed: " + ex.Message); }
        }

        /// <summary>
        /// Puts max HP in the high 32 bits and HP in the low 32, so one long compares both. For
        /// example, max 100 and HP 37 give 429496729637. The uint cast keeps HP's bits from
        /// spreading into the max half.
        /// </summary>
        private static long Pack(HPComponent hp) => (long)hp.MaxHpValue << 32 | (uint)hp.Hp;

        /// <summary>
        /// Hosting: HP that changed since the last send, in the scenes partners are in; and
        /// to a partner who came into a new scene, the HP of everything damaged there.
        /// </summary>
        private static void SendHp()
        {
            // The first pass sends HP changes in every scene that holds a partner, to all ready
            // clients.
            var scenes = NpcSync.ScenesWithPartners();
            var changed = new List<HpEntry>();
            foreach (var scene in scenes)
            {
                foreach (var data in SceneObjects(scene))
                {
                    var hp = data.HpComponent;
                    if (hp == null || hp.MaxHpValue <= 0 || data.UniqueId == null) continue;
                    string uid = data.UniqueId.Id;
                    long packed = Pack(hp);
                    bool known = sentHp.TryGetValue(uid, out var last);
                    // Every object seen is recorded. Its first sighting only sets a baseline and
                    // isn't sent, because known is still false then.
                    sentHp[uid] = packed;
                    // Objects at 0 HP aren't sent, except fighters in a squad of the current
                    // level.
                    if (known && last != packed && (hp.Hp > 0 || InSquad(data)))
                        changed.Add(new HpEntry { Uid = uid, Hp = hp.Hp, Max = hp.MaxHpValue });
                }
            }
            SendHpEntries(changed, null);

            // The second pass serves a partner whose scene differs from the last one it got a full
            // list for. It gets every object there that is below max, and alive or in a squad.
            foreach (var id in CoopSession.ReadyClients.ToList())
            {
                var remote = PlayerSync.Get(id);
                // A partner with no state or scene yet is skipped without recording, so it is
                // served once its scene is known.
                if (remote == null || !remote.HasState || string.IsNullOrEmpty(remote.Scene)) continue;
                if (hpSceneSentTo.TryGetValue(id, out var sentScene) && sentScene == remote.Scene) continue;
                hpSceneSentTo[id] = remote.Scene;
                var damaged = new List<HpEntry>();
                foreach (var data in SceneObjects(remote.Scene))
                {
                    var hp = data.HpComponent;
                    if (hp == null || hp.MaxHpValue <= 0) continue;
                    if ((hp.Hp > 0 || InSquad(data)) && hp.Hp < hp.MaxHpValue && data.UniqueId != null)
                        damaged.Add(new HpEntry { Uid = data.UniqueId.Id, Hp = hp.Hp, Max = hp.MaxHpValue });
                }
                SendHpEntries(damaged, id);
                if (damaged.Count > 0)
                    CoopLog.Debug($"Sent the HP of {damaged.Count} damaged objects in '{remote.Scene}' to {remote.Label}.");
            }
        }

        private static IEnumerable<WgoData> SceneObjects(string scene)
        {
            var sceneData = MainGame.WorldData?.GetGameSceneDataById(scene);
            if (sceneData == null) return Enumerable.Empty<WgoData>();
            // Returns a list copy without null entries. An unknown scene gives an empty sequence.
            return sceneData.wgoDataList.Where(d => d != null).ToList();
        }

        /// <summary>OP_HP, in messages of at most 80 entries.</summary>
        private static void SendHpEntries(List<HpEntry> entries, ulong? onlyTo)
        {
            // 80 entries per message; 170 entries go out as 80, 80 and 10. An empty list sends
            // nothing, and Sent counts each message.
            for (int start = 0; start < entries.Count; start += 80)
            {
                var chunk = entries.Skip(start).Take(80).ToList();
                using (var writer = CoopMessages.NewWriter())
                {
                    var w = writer;
                    w.WriteValueSafe(OpHp);
                    w.WriteValueSafe(chunk.Count);
                    foreach (var entry in chunk)
                    {
                        CoopMessages.WriteString(ref w, entry.Uid);
                        w.WriteValueSafe(entry.Hp);
                        w.WriteValueSafe(entry.Max);
                    }
                    if (onlyTo.HasValue) CoopMessages.SendTo("GK2Coop.Combat", onlyTo.Value, w, NetworkDelivery.ReliableSequenced);
                    else CoopMessages.SendToReadyClients("GK2Coop.Combat", w, NetworkDelivery.ReliableSequenced);
                }
                Sent++;
            }
        }

        /// <summary>Client: we hit this object, so a higher HP from the host is ignored for a while.</summary>
        public static void NoteLocalHit(WgoData data)
        {
            // Only on a client, and only for objects with a uid. A new hit pushes the deadline to
            // 1.2 s from now.
            if (data?.UniqueId != null && CoopSession.Role == CoopRole.Client)
                recentLocalHits[data.UniqueId.Id] = Time.unscaledTime + LocalHitGrace;
        }

        /// <summary>An HP a hit reported: the host takes it only when lower, a client as the host's.</summary>
        public static void ApplyHitHp(WgoData data, int hp, int max)
        {
            var component = data?.HpComponent;
            // A reported HP of 0 or less is ignored, so a hit report never sets an object to zero
            // here.
            if (component == null || hp <= 0 || max <= 0) return;
            if (CoopSession.Role == CoopRole.Host)
            {
                // The host only lowers HP from a report, so a stale report can't heal an object.
                if (hp < component.Hp) SetHp(data, hp, max);
            }
            else ApplyHostHp(data, hp, max);
        }

        private static void ApplyHostHp(WgoData data, int hp, int max)
        {
            var component = data.HpComponent;
            if (component == null) return;
            // Only a rise is suppressed during the grace period; a lower HP is always taken. If we
            // hit at 10.0 s, a higher value arriving at 10.5 s is dropped and one at 11.3 s
            // applies.
            if (hp > component.Hp && recentLocalHits.TryGetValue(data.UniqueId.Id, out var until) && Time.unscaledTime < until) return;
            SetHp(data, hp, max);
        }

        /// <summary>Sets an object's HP and raises the HP events its listeners expect.</summary>
        private static void SetHp(WgoData data, int hp, int max)
        {
            var component = data.HpComponent;
            // Objects waiting out a delayed death are left alone. An unchanged HP and max returns
            // without raising events.
            if (component == null || component.isDeathDelayed || (component.Hp == hp && component.MaxHpValue == max)) return;
            // Read before any change, because the flag is rewritten just below.
            bool firstDamage = !component.WasDamagedAtLeastOnce;
            // The max is set first, so the clamp of the new HP uses the new max.
            if (component.MaxHpValue != max) component.SetCustomHpValue(max, true);
            component.SetCustomHpValue(Mathf.Clamp(hp, 0, max), false);
            bool full = hp >= max;
            // Full HP counts as undamaged, so a later first damage raises OnFirstDamageDealt
            // again.
            component.wasDamagedAtLeastOnce = !full;
            try
            {
                // For example, 30 of 50 on an undamaged object raises first-damage and HP-changed.
                // 50 of 50 raises HP-changed, then full-restored.
                if (firstDamage && !full) (FirstDamageField?.GetValue(component) as Action)?.Invoke();
                (HpChangedField?.GetValue(component) as Action<HPComponent>)?.Invoke(component);
                if (full) (FullHpField?.GetValue(component) as Action)?.Invoke();
            }
            catch (Exception ex) { CoopLog.Warn($"HP change listeners on {data.id} failed: {ex.Message}"); }
            Applied++;
        }

        /// <summary>The arena of the fight that just ended, for taking partners out along with the host.</summary>
        private static Bounds exitArena;
        /// <summary>
        /// exitUntil below 0 means no exit window is open.
        /// </summary>
        private static string exitScene;
        private static bool exitWayBackSeen;
        private static float exitUntil = -1f;

        /// <summary>Hosting: the host's fight state changed.</summary>
        public static void OnHostFightState(FightingGameController controller, FightState state)
        {
            if (CoopSession.Role != CoopRole.Host) return;
            hostState = state;
            string level = controller.CurrentLevel != null ? controller.CurrentLevel.id : "";
            // A state change with no current level keeps the previous level id.
            if (!string.IsNullOrEmpty(level)) hostLevel = level;
            hostScene = MainGame.PlayerData?.currentGameSceneId ?? "";
            CoopLog.Info($"Host fight state: {state} (level '{hostLevel}', area '{hostScene}').");
            // Sector changes are dropped when a fight loads or ends.
            if (state == FightState.Loading || state == FightState.None) EffectSync.ClearSectorChanges();
            // The arena of the fight that just ended is kept for ExitWindow seconds, for
            // OnHostTeleport. A level without an arena opens no window.
            if (state == FightState.None && controller.CurrentLevel != null)
            {
                var arena = ArenaOf(controller.CurrentLevel);
                if (arena.size.sqrMagnitude > 0.01f)
                {
                    exitArena = arena;
                    exitScene = hostScene;
                    exitUntil = Time.unscaledTime + ExitWindow;
                    exitWayBackSeen = false;
                }
                else CoopLog.Info($"Fight level '{hostLevel}' has no arena to take partners out of.");
            }
            // Any state other than Start removes every target and forgets knock-outs, so
            // knocked-out partners can fight in the next fight.
            if (state != FightState.Start)
            {
                UnregisterPartners("fight is " + state);
                knockedOutPartners.Clear();
            }
            if (CoopSession.HasReadyClients)
            {
                // Squads go out before the state. The state makes a client arm, and arming draws
                // the timeline with those squads.
                WorldStateSync.SendFightLevels(false);
                if (state == FightState.Start) SendSquads(null);
                SendFightState(null);
            }
        }

        /// <summary>
        /// Hosting: after a fight, the host's teleport out of its arena takes the partners
        /// still standing in the arena along.
        /// </summary>
        public static void OnHostTeleport(TeleportDataBase data)
        {
            // Our own co-op teleports are ignored, as is any teleport while no exit window is
            // open.
            if (CoopSession.Role != CoopRole.Host || exitUntil < 0f || data == null || data is CoopTeleportData) return;
            // An expired window, or a new fight having started, closes the window without bringing
            // anyone.
            if (Time.unscaledTime > exitUntil || hostState != FightState.None) { exitUntil = -1f; return; }
            // The first teleport after the fight is always examined. Later ones only when
            // StorySync.HostSceneNow() holds.
            bool first = !exitWayBackSeen;
            exitWayBackSeen = true;
            if (!first && !StorySync.HostSceneNow()) return;
            var body = MainGame.PlayerController?.PhysicalBody;
            string to = data.GetDestinationSceneData()?.id;
            var dest = data.GetPosition();
            if (body == null || string.IsNullOrEmpty(to)) return;
            var origin = body.transform.position;
            // A way back that lands inside the same arena keeps the window open, so a later
            // teleport out can still bring partners.
            if (to == exitScene && InBounds(exitArena, dest))
            {
                if (first) CoopLog.Info($"The fight's way back {dest} is inside its arena: partners stay, unless a scene takes us out.");
                return;
            }
            // Teleporting from outside the arena brings no one, and the window stays open.
            if (MainGame.PlayerData?.currentGameSceneId != exitScene || !InBounds(exitArena, origin))
            {
                if (first) CoopLog.Info($"Going to the fight's way back, but we're not in its arena ({origin}): partners aren't brought along.");
                return;
            }
            // The window is used once. Clients then decide for themselves, in StandIn.LeaveArena,
            // whether they stand in the arena.
            exitUntil = -1f;
            if (!CoopSession.HasReadyClients) return;

            // An empty environment preset is sent as "outdoor".
            string env = string.IsNullOrEmpty(data.environmentPreset) ? "outdoor" : data.environmentPreset;
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpFightExit);
                CoopMessages.WriteString(ref w, exitScene);
                CoopMessages.WriteVector3(ref w, exitArena.center);
                CoopMessages.WriteVector3(ref w, exitArena.size);
                CoopMessages.WriteString(ref w, to);
                CoopMessages.WriteVector3(ref w, dest);
                CoopMessages.WriteString(ref w, env);
                CoopMessages.SendToReadyClients("GK2Coop.Combat", w, NetworkDelivery.ReliableSequenced);
            }
            CoopLog.Info($"Leaving the fight's arena for {dest} in '{to}' (light '{env}'): partners still in it come along.");
        }

        /// <summary>Inside the arena's ground area, with a margin around its edge; height isn't checked.</summary>
        private static bool InBounds(Bounds arena, Vector3 position)
        {
            // Only x and z are tested, with a 2 m margin: an arena from x 10 to 20 accepts x from
            // 8 to 22.
            return position.x >= arena.min.x - ArenaMargin && position.x <= arena.max.x + ArenaMargin
                && position.z >= arena.min.z - ArenaMargin && position.z <= arena.max.z + ArenaMargin;
        }

        /// <summary>
        /// A fight level's arena: the world-space bounds of the corners of its zone colliders.
        /// </summary>
        private static Bounds ArenaOf(FightingLevel level)
        {
            Bounds b = default;
            bool any = false;
            foreach (var col in level.ZoneDefineColliders)
            {
                if (col == null) continue;
                // Half the collider's size. Each of the 8 corners picks a sign per axis from the
                // bits of i; for example i = 5 (binary 101) gives +x, -y, +z.
                var e = col.size * 0.5f;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    // TransformPoint applies the collider's position, rotation and scale, so
                    // rotated zones still enclose their true corners.
                    var point = col.transform.TransformPoint(col.center + corner);
                    // The first corner starts the bounds at zero size. With no collider the
                    // default zero-size Bounds is returned, which callers reject by size.
                    if (any) b.Encapsulate(point); else { b = new Bounds(point, Vector3.zero); any = true; }
                }
            }
            return b;
        }

        /// <summary>The host's fight state, level and scene, to one partner or to all.</summary>
        private static void SendFightState(ulong? onlyTo)
        {
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpFightState);
                // The state goes out as a byte. The client casts it back to FightState in
                // OpFightState, reading level and scene in the same order.
                w.WriteValueSafe((byte)hostState);
                CoopMessages.WriteString(ref w, hostLevel ?? "");
                CoopMessages.WriteString(ref w, hostScene ?? "");
                if (onlyTo.HasValue) CoopMessages.SendTo("GK2Coop.Combat", onlyTo.Value, w, NetworkDelivery.ReliableSequenced);
                else CoopMessages.SendToReadyClients("GK2Coop.Combat", w, NetworkDelivery.ReliableSequenced);
            }
            Sent++;
        }

        /// <summary>A new client gets the fight's state.</summary>
        public static void OnClientReady(ulong clientId)
        {
            // Forgets the scene this client got HP for, so the next SendHp sends it the full list
            // of damaged objects.
            hpSceneSentTo.Remove(clientId);
            // Only mid-fight does a joining client need the levels, squads and state at once.
            // Squads go before the state, as in OnHostFightState.
            if (hostState != FightState.None)
            {
                WorldStateSync.SendFightLevels(false);
                SendSquads(clientId);
                SendFightState(clientId);
            }
        }

        /// <summary>
        /// A partner is a fight target while the host's fight is on and he's visible in the
        /// host's scene, inside the level's bounds and not knocked out.
        /// </summary>
        private static void UpdatePartnerTargets()
        {
            var controller = LazySingleton<FightingGameController>.Instance;
            // Outside a started fight, every registered partner is removed.
            if (controller == null || controller.CurrentFightState != FightState.Start)
            {
                if (registered.Count > 0) UnregisterPartners("no fight");
                return;
            }
            string scene = MainGame.PlayerData?.currentGameSceneId;
            // Uses the level's LevelBounds here, not the zone colliders that ArenaOf measures.
            // When no bounds are known, anyone in our scene counts as in the arena.
            var arena = controller.CurrentLevel != null ? controller.CurrentLevel.LevelBounds : default;
            bool arenaKnown = arena.size.sqrMagnitude > 0.01f;
            foreach (var id in CoopSession.ReadyClients.ToList())
            {
                var remote = PlayerSync.Get(id);
                // Tests the partner's reported target position, with the same 2 m margin as
                // InBounds.
                bool inArena = !arenaKnown || (remote != null
                    && remote.Target.x >= arena.min.x - ArenaMargin && remote.Target.x <= arena.max.x + ArenaMargin
                    && remote.Target.z >= arena.min.z - ArenaMargin && remote.Target.z <= arena.max.z + ArenaMargin);
                bool shouldBeInFight = remote != null && remote.Body != null && remote.Visible
                    && remote.HasState && remote.Scene == scene && inArena
                    && !knockedOutPartners.Contains(id);

                // A partner who can't be a target is logged at most once every 5 s, with each
                // reason listed.
                if (!shouldBeInFight && remote != null
                    && (!notTargetLogged.TryGetValue(id, out var lastLogged) || Time.unscaledTime - lastLogged > 5f))
                {
                    notTargetLogged[id] = Time.unscaledTime;
                    CoopLog.Debug($"{remote.Label} isn't a fight target: body={remote.Body != null} visible={remote.Visible} state={remote.HasState} scene='{remote.Scene}' (ours '{scene}') inArena={inArena} knockedOut={knockedOutPartners.Contains(id)}.");
                }

                registered.TryGetValue(id, out var registeredBody);
                // A partner already registered with a different body is re-registered, so the game
                // targets the current avatar.
                if (shouldBeInFight && registeredBody != remote.Body)
                {
                    // The object cast compares the raw reference and skips Unity's overloaded
                    // null, so a destroyed body still gets unregistered.
                    if ((object)registeredBody != null) Unregister(id, registeredBody);
                    Register(id, remote);
                }
                else if (!shouldBeInFight && (object)registeredBody != null)
                {
                    Unregister(id, registeredBody);
                }
            }

            // Anyone who's gone: his avatar goes too.
            foreach (var id in registered.Keys.Where(c => !CoopSession.ReadyClients.Contains(c)).ToList())
                Unregister(id, registered[id]);
        }

        /// <summary>The partner's avatar gets an id of its own.</summary>
        public static void GiveOwnId(PlayerData data) => PlayerGuidField(data) = new SGuid();

        private static void Register(ulong clientId, RemotePlayer remote)
        {
            try
            {
                var controller = remote.Controller;
                var data = controller != null ? controller.PlayerData : null;
                if (data == null) return;

                // Points the body's private playerData at the remote controller's PlayerData. That
                // data's hpComponent is filled to full and recorded in avatarHp.
                BodyPlayerDataField(remote.Body) = data;
                data.hpComponent.RestoreFullHp();
                remote.Body.IsActiveCombatant = true;

                LazySingleton<FightingGameController>.Instance.RegisterTargetNonPersistent(remote.Body, -1, -1, true);
                // The bookkeeping happens only after the game accepted the target. If any step
                // throws, nothing is recorded and the next update tries again.
                registered[clientId] = remote.Body;
                avatarHp[data.hpComponent] = clientId;
                CoopLog.Info($"{remote.Label} is now a fight target.");
            }
            catch (Exception ex)
            {
                CoopLog.Error($"Making {remote.Label} a fight target failed", ex);
            }
        }

        /// <summary>Removes a partner from the fight targets and stops the enemies coming for him.</summary>
        private static void Unregister(ulong clientId, PlayerPhysicalBody body)
        {
            // Our records go first, so they are cleared even if the game calls below throw.
            registered.Remove(clientId);
            foreach (var hp in avatarHp.Where(p => p.Value == clientId).Select(p => p.Key).ToList())
                avatarHp.Remove(hp);
            try
            {
                // The raw reference test lets a destroyed body still be removed from the game's
                // targets and from agents' paths.
                if ((object)body != null)
                {
                    LazySingleton<FightingGameController>.Instance.UnregisterTarget(body);
                    StopAgentsOn(body);
                }
                // This sets IsActiveCombatant to false after the body is removed from the targets.
                if (body != null) body.IsActiveCombatant = false;
            }
            catch (Exception ex) { CoopLog.Warn($"Removing a partner from the fight targets failed: {ex.Message}"); }
        }

        /// <summary>Paths to the body go out of date, and agents commanded at it stop.</summary>
        private static void StopAgentsOn(PlayerPhysicalBody body)
        {
            // Searches every agent group, inactive ones included, so no group keeps chasing the
            // removed body.
            foreach (var group in UnityEngine.Object.FindObjectsByType<AgentsGroupBehaviourController>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                foreach (var path in AgentPathsField(group))
                    if (path != null && PathEntityField(path) == (ICombatEntity)body) path.isOutDated = true;
                // Iterates over a copy of the agents while their commands are stopped.
                foreach (var agent in group.Agents.ToList())
                    if (agent != null) if (agent.MobCommand?.TargetEntity == (ICombatEntity)body) agent.StopCommandExecution(true);
            }
        }

        private static readonly AccessTools.FieldRef<AgentsGroupBehaviourController, List<PathCalculationData>> AgentPathsField = AccessTools.FieldRefAccess<AgentsGroupBehaviourController, List<PathCalculationData>>("pathCalculationDataList");
        private static readonly AccessTools.FieldRef<PathCalculationData, ICombatEntity> PathEntityField = AccessTools.FieldRefAccess<PathCalculationData, ICombatEntity>("entity");

        /// <summary>A partner went: out of the fight targets.</summary>
        public static void OnPartnerLeft(ulong clientId)
        {
            // A leaving partner also loses the knock-out mark, so a return in the same fight makes
            // him a target again.
            knockedOutPartners.Remove(clientId);
            if (registered.TryGetValue(clientId, out var body)) Unregister(clientId, body);
        }

        /// <summary>
        /// The spit's private fields for its last position and hit state, and its private
        /// FinalizeHit, used for hits on partners' avatars.
        /// </summary>
        private static readonly AccessTools.FieldRef<SpitProjectile, Vector3> SpitFromField = AccessTools.FieldRefAccess<SpitProjectile, Vector3>("previousPosition");
        private static readonly AccessTools.FieldRef<SpitProjectile, bool> SpitHasFromField = AccessTools.FieldRefAccess<SpitProjectile, bool>("hasPreviousPosition");
        private static readonly AccessTools.FieldRef<Projectile, bool> ProjectileHitField = AccessTools.FieldRefAccess<Projectile, bool>("wasHit");
        private static readonly AccessTools.FieldRef<Projectile, bool> ProjectileSpawnedField = AccessTools.FieldRefAccess<Projectile, bool>("isSpawned");
        private static readonly System.Reflection.MethodInfo SpitFinalizeHit = AccessTools.Method(typeof(SpitProjectile), "FinalizeHit");

        /// <summary>Hosting: where a spit was before this move, while partners are targets.</summary>
        public static Vector3? SpitStart(SpitProjectile spit)
        {
            // No registered partner, no previous position yet, or a spit that already hit: no
            // check this frame.
            if (CoopSession.Role != CoopRole.Host || registered.Count == 0 || spit == null
                || !SpitHasFromField(spit) || ProjectileHitField(spit)) return null;
            return SpitFromField(spit);
        }

        /// <summary>Hosting: a spit whose move crossed a partner's avatar hits it.</summary>
        public static void CheckSpit(SpitProjectile spit, Vector3 from)
        {
            // A spit not spawned or already hit is skipped, as is every spit when FinalizeHit
            // can't be found.
            if (!ProjectileSpawnedField(spit) || ProjectileHitField(spit) || SpitFinalizeHit == null) return;
            // After the move, previousPosition holds the spit's new point, so from and to span
            // this frame's move.
            var to = SpitFromField(spit);
            foreach (var kv in registered.ToList())
            {
                var body = kv.Value;
                if (body == null || !body.IsActiveCombatant) continue;
                if (!SpitCrosses(from, to, body.CombatEntityPosition, out var point)) continue;
                // The projectile's own hit handling runs on the first avatar crossed, and the loop
                // ends, so one move hits one avatar at most.
                SpitFinalizeHit.Invoke(spit, new object[] { null, body, 1f, point });
                CoopLog.Debug($"Spit hit {PlayerSync.Get(kv.Key)?.Label ?? kv.Key.ToString()}.");
                return;
            }
        }

        /// <summary>Does the segment from-to pass within 0.45 m of the feet, between just below them and the body's height?</summary>
        private static bool SpitCrosses(Vector3 from, Vector3 to, Vector3 feet, out Vector3 point)
        {
            var a = new Vector2(from.x, from.z);
            var b = new Vector2(to.x - from.x, to.z - from.z);
            var p = new Vector2(feet.x, feet.z);
            // Projects the feet onto the move across the ground, with t clamped to 0..1; a move of
            // zero length tests its start. For example, from (0,1,0) to (2,1,0) with feet at
            // (1,0,0.3) gives t 0.5 and point (1,1,0). That is 0.3 m across the ground and 1 m up,
            // which is a hit.
            float t = b.sqrMagnitude < 0.000001f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, b) / b.sqrMagnitude);
            point = Vector3.Lerp(from, to, t);
            return (new Vector2(point.x, point.z) - p).sqrMagnitude <= SpitHitRadius * SpitHitRadius
                && point.y >= feet.y - 0.2f && point.y <= feet.y + BodyHeight;
        }

        /// <summary>All partners out of the fight targets.</summary>
        public static void UnregisterPartners(string why)
        {
            if (registered.Count == 0) return;
            CoopLog.Info($"Removing {registered.Count} partners from the fight targets ({why}).");
            // Iterates over a copy, because Unregister removes from registered.
            foreach (var kv in registered.ToList()) Unregister(kv.Key, kv.Value);
        }

        /// <summary>
        /// A partner's avatar lost HP: it is restored, and the loss is sent to the partner.
        /// </summary>
        public static void OnHpDamaged(HPComponent component, int before)
        {
            // Acts only on the host, and only for an HP component recorded as a partner's avatar.
            if (CoopSession.Role != CoopRole.Host || component == null || !avatarHp.TryGetValue(component, out var clientId)) return;
            int lost = before - component.Hp;
            // The avatar is restored in every case, so it never dies on the host; its owner takes
            // the damage instead.
            component.RestoreFullHp();
            // A hit that cost nothing sends nothing.
            if (lost <= 0) return;

            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpPlayerHit);
                w.WriteValueSafe(lost);
                CoopMessages.SendTo("GK2Coop.Combat", clientId, w, NetworkDelivery.ReliableSequenced);
            }
            Sent++;
            CoopLog.Debug($"{PlayerSync.Get(clientId)?.Label ?? clientId.ToString()} was hit for {lost}.");
        }

        // A partner's hit on an object, applied here.
        private static void HostApplyPartnerDamage(ulong sender, string uid, int damage)
        {
            // A uid the host doesn't know gives null data. The checks below then skip everything
            // but NoteHarvestHit, which gets null data.
            var data = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));

            // The partner has to be near what he hit.
            if (data != null && !HostGuard.Near(sender, data.Position, data.id, HostGuard.DefaultRange)) return;

            // HostGuard may lower the damage per sender and object; what remains, if above 0, is
            // applied.
            damage = HostGuard.LimitDamage(sender, uid, damage);
            DropSync.NoteHarvestHit(data, sender);

            var hp = data?.HpComponent;
            if (hp == null || damage <= 0) return;
            var view = GameScene.GetWgoViewGlobal(data.UniqueId);

            // This ApplyDamage passes through RelayPartnerDamage. The component isn't our player's
            // or an avatar's, so TakeLethalHit and OnHpDamaged both leave it alone.
            hp.ApplyDamage(damage);
            Applied++;
            CoopLog.Debug($"{PlayerSync.Get(sender)?.Label ?? sender.ToString()} hit {data.id} for {damage} (HP {hp.Hp}/{hp.MaxHpValue}).");

            // The object's own on-hit logic, as if hit from the partner's position.
            if (view == null) return;
            try
            {
                var hostPawn = MainGame.PlayerController.PhysicalBody;
                var attacker = PlayerSync.Get(sender);
                // The hit comes from the partner's last known position, or from the host's body if
                // the partner is unknown.
                var origin = attacker != null ? attacker.Position : hostPawn.transform.position;
                var dir = (data.Position - origin).normalized;
                // The context names the host's body as attacker with the default team value, since
                // the partner has no combat entity here.
                var context = new AttackContext(hostPawn, default(LazyConsts.Fighting.TeamType), null, null, origin, dir, data.Position, damage);
                view.OnOtherCombatTargetHitMe(context);
            }
            catch (Exception ex)
            {
                CoopLog.Warn($"On-hit logic for {data.id} failed: {ex.Message}");
            }
        }

        /// <summary>Our gear, the host's level, weapon out or away, and the fighters around us, after the host's fight state.</summary>
        private static void UpdateStance()
        {
            // The gear check resets between fights, so FightGear.EnsureOwn runs once at the start
            // of each fight.
            if (fightHere == FightState.None)
            {
                gearChecked = false;
            }
            else if (!gearChecked)
            {
                if (MainGame.PlayerController?.PlayerData != null)
                {
                    gearChecked = true;
                    FightGear.EnsureOwn(MainGame.PlayerController, true);
                }
            }
            string scene = MainGame.PlayerController?.PlayerData?.currentGameSceneId;
            bool inside = fightHere != FightState.None && !string.IsNullOrEmpty(scene) && scene == fightScene;
            if (inside)
            {
                // The level is shown again when the host's fight moves to another level.
                if (!levelShown || shownLevel != fightLevel) ShowLevel();
            }

            // The weapon is out only while the fight is started and we are in its scene.
            bool fighting = inside && fightHere == FightState.Start;
            if (fighting && !armed)
            {
                Arm();
            }
            else if (!fighting && armed)
            {
                Disarm();
            }
            // Leaving the scene, or the fight ending, hides the level and returns before fighters
            // are marked.
            if (!inside && levelShown)
            {
                LeaveFight(fightHere == FightState.None ? "the fight ended" : "we left the fight's area");
                return;
            }
            if (inside) MarkFighters(scene);
        }

        // Potions can be used in the host's fight's area while we're not knocked out.
        public static bool PotionsUsable => InHostFightArea() && !knockedOut;
        /// <summary>
        /// The PotionsUsable value last passed to the hotbar.
        /// </summary>
        private static bool potionsShown;

        private static readonly AccessTools.FieldRef<HUD, UIHotBarWidget> HotBarField = AccessTools.FieldRefAccess<HUD, UIHotBarWidget>("hotBarWidget");

        // The hotbar is redrawn when potions become usable or stop being so.
        private static void UpdateHotBar()
        {
            // The hotbar is redrawn only when the value changes, not every 0.5 s.
            if (potionsShown == PotionsUsable) return;
            potionsShown = PotionsUsable;
            try { HotBarField(LazyUI.Get<HUD>())?.Redraw(); }
            catch (Exception ex) { CoopLog.Debug("Redrawing the hotbar failed: " + ex.Message); }
        }

        /// <summary>Loads and shows the host's fight level here.</summary>
        private static void ShowLevel()
        {
            // The flags are set before loading, so a failed load isn't retried every 0.5 s, only
            // when the level changes.
            levelShown = true;
            shownLevel = fightLevel;
            if (string.IsNullOrEmpty(fightLevel)) return;
            var controller = LazySingleton<FightingGameController>.Instance;

            // WorldSync.ApplyingRemote is raised during the load and then restored to its saved
            // value rather than cleared, so an outer caller's setting survives.
            bool saved = WorldSync.ApplyingRemote;
            WorldSync.ApplyingRemote = true;
            try
            {
                bool was = WasLevelLoadedField(controller);
                WasLevelLoadedField(controller) = false;
                EnsureLevelMethod?.Invoke(controller, new object[] { fightLevel });
                levelLoadedHere = WasLevelLoadedField(controller);
                WasLevelLoadedField(controller) = was;
            }
            catch (Exception ex) { CoopLog.Error($"Loading fight level '{fightLevel}' here failed", ex); }
            finally { WorldSync.ApplyingRemote = saved; }

            try
            {
                var level = MainGame.GetFightingLevel(fightLevel);
                if (level != null)
                {
                    WorldStateSync.EnsureFightStage(level, fightHere == FightState.Start ? 4 : 3);
                    level.SetActive(true);
                    level.SetBorderObjectsActive(true);
                    // Sectors are asked for only when the fight is already started; the host
                    // answers only in that state.
                    if (fightHere == FightState.Start) AskForSectors();
                }
                CoopLog.Info($"Showing the host's fight level '{fightLevel}' (loaded here: {levelLoadedHere}, found: {level != null}).");
            }
            catch (Exception ex) { CoopLog.Error($"Showing fight level '{fightLevel}' failed", ex); }
        }

        // Ask the host for the fight's sectors.
        private static void AskForSectors()
        {
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpSectorsWanted);
                CoopMessages.SendToHost("GK2Coop.Combat", w, NetworkDelivery.ReliableSequenced);
            }
            Sent++;
        }

        /// <summary>Weapon out for the host's fight: gear, full stamina, the wave timeline and the capture banners.</summary>
        private static void Arm()
        {
            // Set before the steps below, so a failure doesn't make UpdateStance retry arming
            // every 0.5 s.
            armed = true;
            try
            {
                var controller = MainGame.PlayerController;

                MainGame.PlayerData.RemoveInteractingItem();

                FightGear.EnsureOwn(controller, true);
                controller.SetArmorView(true);
                FightGear.DrawWeapon(controller);

                var sword = controller.Sword;
                var bow = controller.Bow;
                // The sword, else the bow, else none; an id of "empty" counts as none. It is only
                // used for the log line.
                var weapon = sword != null && sword.id != "empty" ? sword.Definition
                           : bow != null && bow.id != "empty" ? bow.Definition : null;

                MainGame.PlayerData.staminaSystem.SetMax();
                controller.View.UpdateStaminaBarState();
                ShowTimeline();
                string hostName = PlayerSync.Host?.Label ?? "the host";
                CoopRunner.Toast("Fight! Help " + hostName + ": attack the enemies.", 6f);
                CoopLog.Info($"Joined {hostName}'s fight with {(weapon != null ? weapon.id : "the default sword")}.");
                ShowOverlay();
            }
            catch (Exception ex) { CoopLog.Error("Getting the weapon out failed", ex); }
        }

        /// <summary>Hosting: the wave timeline's progress, to everyone.</summary>
        private static void SendWaves()
        {
            var processor = HostWavesField(LazySingleton<FightingGameController>.Instance);
            // Only while the host's timeline plays. UnreliableSequenced lets a late, older
            // progress update be dropped.
            if (processor == null || !processor.IsPlaying) return;
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpWaves);
                w.WriteValueSafe(processor.CurrentProgress);
                w.WriteValueSafe(processor.TotalDuration);
                CoopMessages.SendToReadyClients("GK2Coop.Combat", w, NetworkDelivery.UnreliableSequenced);
            }
        }

        // Our copy of the host's wave timeline, shown on the HUD and fed the host's numbers.
        private static void ShowTimeline()
        {
            if (timelineShown) return;
            try
            {
                var level = MainGame.GetFightingLevel(fightLevel);
                var hud = LazyUI.Get<HUD>();
                if (level?.FightingLevelPreset == null || hud == null)
                {
                    CoopLog.Debug($"No wave timeline for '{fightLevel}' here (level {(level != null ? "has no preset" : "not found")}).");
                    return;
                }
                // The processor is made once and reused in later fights; only its numbers are
                // replaced.
                if (shownWaves == null)
                {
                    // A processor of our own, never ticked: it only holds the host's numbers.
                    var go = new GameObject("GK2Coop fight waves");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    shownWaves = go.AddComponent<FightingLevelPresetProcessor>();
                }
                // The host's last known numbers go in before drawing, so the timeline opens at the
                // host's point.
                SetShownWaves(hostWavesProgress, hostWavesTotal);
                FillSquads(level);
                hud.DrawFightingTimeline(new UIFightingTimelineRendererData(level.FightingLevelPreset, shownWaves, level));
                hud.SetMode(HUDMode.Fighting);
                timelineShown = true;
                CoopLog.Info($"Showing the host's wave timeline for '{fightLevel}'.");
            }
            catch (Exception ex) { CoopLog.Warn("Showing the wave timeline failed: " + ex.Message); }
        }

        private static void HideTimeline()
        {
            // Squads are emptied even when no timeline was shown, since FillSquads may have run
            // before a failed draw.
            EmptySquads();
            if (!timelineShown) return;
            timelineShown = false;
            try
            {
                var hud = LazyUI.Get<HUD>();
                // The HUD is put back only if it is still in Fighting mode.
                if (hud != null && hud.Mode == HUDMode.Fighting)
                {
                    hud.HideFightingTimeline();
                    hud.SetMode(HUDMode.Exploring);
                }
            }
            catch (Exception ex) { CoopLog.Warn("Putting the HUD back after the fight failed: " + ex.Message); }
        }

        private static void SetShownWaves(float progress, float total)
        {
            if (shownWaves == null) return;
            // The total is set first, so the normalized progress raised below uses the new total.
            WavesTotalSetter?.Invoke(shownWaves, new object[] { total });
            // The upper bound is max(total, progress), so only values below 0 change: progress 130
            // of 120 stays 130, and -1 becomes 0.
            WavesProgressSetter?.Invoke(shownWaves, new object[] { Mathf.Clamp(progress, 0f, Mathf.Max(total, progress)) });
            (WavesProgressEvent?.GetValue(shownWaves) as System.Action<float>)?.Invoke(shownWaves.ProgressNormalized);
        }

        /// <summary>OP_SQUADS: each ally spawn's squad slot and fighters.</summary>
        private static void SendSquads(ulong? onlyTo)
        {
            var spawns = LazySingleton<FightingGameController>.Instance?.CurrentLevel?.AlliesSpawns;
            if (spawns == null) return;
            // The fighters have to be known to the partners before their uids are.
            WorldSync.FlushNewObjects();

            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpSquads);
                // The count covers every spawn, including those without fighters. The client
                // numbers spawns by their order here and skips empty ones.
                w.WriteValueSafe(spawns.Count);
                foreach (var spawn in spawns)
                {
                    // Only fighters with a uid are sent, since the client finds them by uid.
                    var kids = spawn.Fighters.Where(f => f?.UniqueId != null).ToList();
                    w.WriteValueSafe(spawn.SquadSlotIndex);
                    w.WriteValueSafe(kids.Count);
                    foreach (var k in kids) CoopMessages.WriteString(ref w, k.UniqueId.Id);
                }
                if (onlyTo.HasValue) CoopMessages.SendTo("GK2Coop.Combat", onlyTo.Value, w, NetworkDelivery.ReliableSequenced);
                else CoopMessages.SendToReadyClients("GK2Coop.Combat", w, NetworkDelivery.ReliableSequenced);
            }
            Sent++;
        }

        /// <summary>
        /// hostSquads holds the squads from the last OpSquads. filledSpawns holds our level's
        /// spawns that FillSquads changed, for EmptySquads.
        /// </summary>
        private static readonly List<Squad> hostSquads = new();
        private static readonly List<AlliesSpawn> filledSpawns = new();

        // The host's squads go into our copy of the level's ally spawns: slot and fighters.
        private static void FillSquads(FightingLevel level)
        {
            foreach (var squad in hostSquads)
            {
                // The spawn index is the order in the host's message; an index past our level's
                // spawn list is skipped.
                var spawn = squad.Spawn < level.AlliesSpawns.Count ? level.AlliesSpawns[squad.Spawn] : null;
                if (spawn == null)
                {
                    CoopLog.Debug($"No ally spawn {squad.Spawn} on '{level.id}' here.");
                    continue;
                }
                SpawnSlotField(spawn) = squad.Slot;
                // Appends the fighters whose uids are known here. Unknown uids are dropped, and
                // EmptySquads clears the list again.
                SpawnFightersField(spawn).AddRange(
                    squad.Fighters.Select(uid => MainGame.WorldData?.GetWgoData(SGuid.Parse(uid))).Where(d => d != null));
                filledSpawns.Add(spawn);
            }
        }

        /// <summary>Empties the ally spawns we filled.</summary>
        private static void EmptySquads()
        {
            foreach (var spawn in filledSpawns)
                if (spawn != null)
                {
                    SpawnFightersField(spawn).Clear();
                    // -1 is written back as the spawn's slot when the squad is removed.
                    SpawnSlotField(spawn) = -1;
                }
            filledSpawns.Clear();
        }

        // Is the object a fighter in one of the current level's squads?
        private static bool InSquad(WgoData data)
        {
            var level = LazySingleton<FightingGameController>.Instance?.CurrentLevel;
            // A fighter counts if any ally spawn of the current level lists its WgoData; no
            // controller or level means no.
            return level?.AlliesSpawns.Any(s => s.Fighters.Contains(data)) == true;
        }

        private static readonly AccessTools.FieldRef<AlliesSpawn, List<WgoData>> SpawnFightersField = AccessTools.FieldRefAccess<AlliesSpawn, List<WgoData>>("fighters");
        private static readonly AccessTools.FieldRef<AlliesSpawn, int> SpawnSlotField = AccessTools.FieldRefAccess<AlliesSpawn, int>("squadSlotIndex");

        private static void Disarm()
        {
            // Timeline and overlay go first, then the flag, then the gear; a failure in the gear
            // part still leaves us disarmed.
            HideTimeline();
            HideOverlay();
            armed = false;
            try
            {
                var controller = MainGame.PlayerController;
                controller.AttackComponent.UnequipWeapon();
                controller.SetArmorView(false);
                controller.View.UpdateStaminaBarState();
            }
            catch (Exception ex) { CoopLog.Error("Putting the weapon away failed", ex); }
        }

        private static readonly AccessTools.FieldRef<FightingGameController, UIFightingOverlayData> OverlayField = AccessTools.FieldRefAccess<FightingGameController, UIFightingOverlayData>("uiFightingOverlayData");
        /// <summary>
        /// The level whose overlay we drew, so HideOverlay can stop that level even after
        /// fightLevel changed.
        /// </summary>
        private static string overlayLevel;

        /// <summary>
        /// The fight's capture banners (UIFightingOverlay) for the host's level, drawn here.
        /// </summary>
        private static void ShowOverlay()
        {
            try
            {
                var controller = LazySingleton<FightingGameController>.Instance;
                var level = MainGame.GetFightingLevel(fightLevel);
                // An overlay already held by the controller isn't replaced.
                if (controller == null || level == null || OverlayField(controller) != null) return;
                var data = new UIFightingOverlayData(controller);
                OverlayField(controller) = data;
                LazyUI.GetElement<UIFightingOverlay>().Draw(data);
                level.OnPlay();
                overlayLevel = fightLevel;
            }
            catch (Exception ex) { CoopLog.Warn("Showing the fight's capture banners failed: " + ex.Message); }
        }

        private static void HideOverlay()
        {
            var controller = LazySingleton<FightingGameController>.Instance;
            if (controller == null || overlayLevel == null) return;
            try
            {
                MainGame.GetFightingLevel(overlayLevel)?.OnStop();
                LazyUI.GetWindow<UIFightingOverlay>().Hide();
            }
            catch (Exception ex) { CoopLog.Debug("Hiding the fight's capture banners failed: " + ex.Message); }
            // Cleared even when hiding failed, so ShowOverlay can draw again in the next fight.
            OverlayField(controller) = null;
            overlayLevel = null;
        }

        /// <summary>Out of the host's fight: weapon away, fighters unmarked, the level hidden, full HP, and up again.</summary>
        private static void LeaveFight(string why)
        {
            if (armed) Disarm();
            UnmarkFighters();
            if (levelShown && !string.IsNullOrEmpty(shownLevel))
            {
                try
                {
                    var level = MainGame.GetFightingLevel(shownLevel);
                    if (level != null)
                    {
                        level.SetActive(false);
                        level.SetBorderObjectsActive(false);
                    }
                }
                catch (Exception ex) { CoopLog.Error($"Hiding fight level '{shownLevel}' failed", ex); }
            }
            // Errors restoring HP are ignored, so the flags below are always reset.
            try { MainGame.PlayerData?.hpComponent?.RestoreFullHp(); } catch { }
            CoopLog.Info($"Left the fight ({why}).");
            levelShown = false;
            levelLoadedHere = false;
            shownLevel = "";
            GetUp();
        }

        /// <summary>
        /// The fighters in our scene become active combatants here and are drawn wherever
        /// the camera is.
        /// </summary>
        private static void MarkFighters(string scene)
        {
            var fighterIds = GameBalance.Me?.fighterWgoIdsCache;
            if (fighterIds == null) return;
            int found = 0;
            int drawn = 0;
            foreach (var data in SceneObjects(scene))
            {
                // Fighters are recognised by their data id in the balance data's fighter cache;
                // objects without a uid or a view are skipped.
                if (data.UniqueId == null || !fighterIds.Contains(data.id)) continue;
                var view = GameScene.GetWgoViewGlobal(data.UniqueId);
                if (view == null) continue;
                found++;
                // Only fighters that weren't already active combatants are recorded, so
                // UnmarkFighters clears just those.
                if (!view.IsActiveCombatant)
                {
                    view.IsActiveCombatant = true;
                    markedFighters.Add(data.UniqueId.Id);
                }
                // HashSet.Add is true only the first time, so culling is switched off once per
                // fighter until UnmarkFighters.
                if (unculledFighters.Add(data.UniqueId.Id))
                {
                    try { ChunkedObjectUtility.UpdateFlag(view, ChunkingIgnoreType.Fighting, true); }
                    catch (Exception ex) { CoopLog.Debug($"Drawing fighter {data.id} wherever the camera is failed: {ex.Message}"); }
                }
                if (view.MainWgoPart != null) drawn++;
            }
            // Logs only when the number of fighters found changes.
            if (found != fightersLogged)
            {
                fightersLogged = found;
                CoopLog.Info($"Fighters in the host's fight here: {found}, {drawn} drawn.");
            }
        }

        private static void UnmarkFighters()
        {
            foreach (var uid in markedFighters)
            {
                // Each fighter gets its own try, so one failure doesn't stop the others being
                // restored.
                try
                {
                    var view = GameScene.GetWgoViewGlobal(SGuid.Parse(uid));
                    if (view != null) view.IsActiveCombatant = false;
                }
                catch { }
            }
            markedFighters.Clear();
            foreach (var uid in unculledFighters)
            {
                try
                {
                    var view = GameScene.GetWgoViewGlobal(SGuid.Parse(uid));
                    if (view != null) ChunkedObjectUtility.UpdateFlag(view, ChunkingIgnoreType.Fighting, false);
                }
                catch { }
            }
            unculledFighters.Clear();
            fightersLogged = -1;
        }

        /// <summary>
        /// Client, with the host running the world: our hit on an object isn't applied here
        /// but sent to the host, after the target's armor. Returns whether the game goes on with the hit.
        /// </summary>
        public static bool OnLocalAttackHit(AttackComponent attacker, ICombatEntity target, AttackContext context)
        {
            // Outside a client in a host-run world, or while ApplyingRemote is set, the game
            // handles the hit as usual.
            if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || !Plugin.HostRunsWorld.Value || ApplyingRemote) return true;
            var pawn = MainGame.PlayerController;
            // Hits by any attack component other than ours, such as other players' avatars
            // animated here, are dropped.
            if (pawn == null || attacker != pawn.AttackComponent) return false;
            // Hits on anything but a world object with a uid, and every hit while knocked out, are
            // dropped without being sent.
            if (target is not Wgo wgo || wgo.Data?.UniqueId == null || knockedOut) return false;

            int armor = 0;
            try { armor = target.ArmorValue; } catch { }
            // The target's armor is taken off here, with a floor of 0. For example, 12 against
            // armor 5 sends 7; against armor 15 nothing is sent, but the feedback still plays.
            int damage = Mathf.Clamp(context.Damage - armor, 0, int.MaxValue);
            if (damage > 0)
            {
                using (var writer = CoopMessages.NewWriter())
                {
                    var w = writer;
                    w.WriteValueSafe(OpDamage);
                    CoopMessages.WriteString(ref w, wgo.Data.UniqueId.Id);
                    w.WriteValueSafe(damage);
                    // The weapon and where it hit, for the host to play the hit for the others.
                    w.WriteValueSafe(context.weaponDef != null ? (int)context.weaponDef.type : -1);
                    CoopMessages.WriteVector3(ref w, context.hitPosition);
                    CoopMessages.WriteVector3(ref w, context.direction);
                    CoopMessages.SendToHost("GK2Coop.Combat", w, NetworkDelivery.ReliableSequenced);
                }
                Sent++;
            }

            // Feedback plays locally at once, without waiting for the host.
            PlayLocalHitFeedback(attacker, target, context);
            return false;
        }

        /// <summary>
        /// Our own hit's sound and the target's damage effect, played here at once.
        /// </summary>
        private static void PlayLocalHitFeedback(AttackComponent attacker, ICombatEntity target, AttackContext context)
        {
            try
            {
                // A sound needs both damage and a weapon, and only sword, spear and bow have one.
                if (context.Damage > 0 && context.weaponDef != null)
                {
                    string sound = null;
                    switch (context.weaponDef.type)
                    {
                        case ItemType.Sword: sound = "sword_hit"; break;
                        case ItemType.Spear: sound = "spear_hit_zombie"; break;
                        case ItemType.Bow:   sound = "bow_hit_zombie"; break;
                    }
                    // An arrow's hit sounds where it hit, the others at the attacker.
                    if (sound != null)
                    {
                        if (context.weaponDef.type == ItemType.Bow)
                            LazyAudio.PlayAtPos(sound, context.hitPosition);
                        else
                            LazyAudio.PlayAtGameObject(sound, attacker.transform);
                    }
                }
                // The damage effect plays for every hit, even one that did no damage.
                DamageEffectComponent.TryPlayEffect(target, context);
            }
            catch (Exception ex) { CoopLog.Debug("Playing our hit's effect failed: " + ex.Message); }
        }

        /// <summary>A hit on us from the host's fight.</summary>
        private static void OnPlayerHit(int damage)
        {
            var hp = MainGame.PlayerData?.hpComponent;
            // Nothing happens while knocked out, or for a hit that did no damage after armor.
            if (hp == null || knockedOut || damage <= 0) return;

            // The player-hit sound and effect play even for the hit that knocks us out.
            PlayHitFeedback(MainGame.PlayerController?.PhysicalBody, Vector3.zero, Vector3.zero, (int)ItemType.None, true);

            // The hit that would drop us knocks us out instead.
            if (hp.Hp - damage > 0) hp.ApplyDamage(damage);
            else KnockOut(hp);
        }

        /// <summary>
        /// In the host's fight's area, a hit that would drop us knocks us out instead; once
        /// knocked out, further hits are ignored. Returns whether the hit was taken over.
        /// </summary>
        public static bool TakeLethalHit(HPComponent hp, int damage)
        {
            // Only our own player's HP in the host's fight area, and never when immune or for no
            // damage; anything else goes to the game.
            if (hp != MainGame.PlayerData?.hpComponent || !InHostFightArea() || hp.IsImmuneToDamage || damage <= 0) return false;
            if (knockedOut) return true;
            // A hit that leaves at least 1 HP is applied by the game. For example, 20 HP against
            // 20 damage leaves 0 and knocks us out.
            if (hp.Hp - damage > 0) return false;

            KnockOut(hp);
            return true;
        }

        /// <summary>Kept at 1 HP and down until the fight ends; the host is told.</summary>
        private static void KnockOut(HPComponent hp)
        {
            // HP is held at 1 instead of 0, so the game's death never starts.
            hp.SetCustomHpValue(1, false);
            hp.wasDamagedAtLeastOnce = true;
            // The HP event is raised so our bar shows the drop.
            try { (HpChangedField?.GetValue(hp) as System.Action<HPComponent>)?.Invoke(hp); } catch { }

            // The flag is set before GoDown and the message, so any hit arriving meanwhile is
            // swallowed.
            knockedOut = true;
            GoDown();
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpKnockedOut);
                // The host marks us knocked out, removes our avatar from its targets and ignores
                // our hits until the fight leaves Start.
                CoopMessages.SendToHost("GK2Coop.Combat", w, NetworkDelivery.ReliableSequenced);
            }
            CoopRunner.Toast("You're knocked out until the fight ends.", 8f);
            CoopLog.Info("Knocked out in the host's fight.");
        }

        // Control taken and the death animation played, without the game's death.
        private static void GoDown()
        {
            try
            {
                var controller = MainGame.PlayerController;
                // Takes control as a Dialog-type takeover; GetUp gives the same type back.
                controller.SetControlTakenType(TakenControlType.Dialog, false);
                // Our empty StayDown replaces the death animation's finish callback, so the
                // animation ends without the game's death handling.
                controller.View.PlayerAnimation.SetCustomDeathAnimationFinishedCallback(StayDown);
                controller.View.PlayerAnimation.SetState(AnimationState.DeathStart);
            }
            catch (Exception ex) { CoopLog.Warn("Going down failed: " + ex.Message); }
        }

        /// <summary>The death animation finished: we stay down until GetUp.</summary>
        private static void StayDown() { }

        /// <summary>Up again with control back and full HP, if we were knocked out.</summary>
        private static void GetUp()
        {
            if (!knockedOut) return;
            // The flag is cleared first, so a failure below doesn't leave us marked knocked out.
            knockedOut = false;
            try
            {
                var controller = MainGame.PlayerController;
                var animation = controller.View.PlayerAnimation;
                // Undoes GoDown in reverse: callback cleared, control back, then the animation
                // leaves the death state.
                animation.SetCustomDeathAnimationFinishedCallback(null);
                controller.SetControlTakenType(TakenControlType.Dialog, true);
                animation.SetState(AnimationState.Normal);
                animation.SetTrigger(animation.PlayerDeathExitTriggerId);
                MainGame.PlayerData.hpComponent.RestoreFullHp();
            }
            catch (Exception ex) { CoopLog.Warn("Getting up failed: " + ex.Message); }
        }

        public static void OnCombat(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte op);
            // A client not yet in the world only takes the fight state and squads, so it knows the
            // fight when it arrives; other ops are dropped unread.
            if (CoopSession.Role == CoopRole.Client && !CoopSession.ClientInWorld && op != OpFightState && op != OpSquads) return;

            switch (op)
            {
                case OpFightState:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        // Read in the order SendFightState writes: state byte, level, scene.
                        reader.ReadValueSafe(out byte state);
                        fightLevel = CoopMessages.ReadString(ref reader);
                        fightScene = CoopMessages.ReadString(ref reader);
                        var before = fightHere;
                        var wasPlaced = placedLevel;
                        fightHere = (FightState)state;

                        CoopLog.Info($"Host fight state {fightHere} (level '{fightLevel}', area '{fightScene}').");
                        // Any state but Start closes our end windows and gets us up.
                        if (fightHere != FightState.Start) { CloseFightEnd(); GetUp(); }
                        if (fightHere == FightState.None)
                        {
                            // A fight over clears all placement state, so the next fight on the
                            // same level places us again.
                            placeFor = null; placedLevel = null; placeWaitLogged = null;
                        }
                        // A fight on a level we haven't been placed for yet: we go to it.
                        else if (!string.IsNullOrEmpty(fightLevel) && fightLevel != wasPlaced)
                            placeFor = fightLevel;
                        if (fightHere == FightState.None && before != FightState.None && levelShown)
                            CoopRunner.Toast("The fight is over.", 5f);
                        else if (fightHere == FightState.Loading && before == FightState.None)
                            CoopRunner.Toast($"{PlayerSync.Host?.Label ?? "The host"} is getting ready for a fight.", 5f);
                        // Reacts at once instead of waiting for the next 0.5 s check.
                        if (CoopSession.ClientInWorld) UpdateStance();
                    }
                    break;

                case OpSquads:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        // The squads are replaced as a whole. ShowTimeline later fills the level's
                        // spawns from them.
                        hostSquads.Clear();
                        reader.ReadValueSafe(out int spawns);
                        for (int s = 0; s < spawns; s++)
                        {
                            // Spawn is the spawn's index in the host's list; spawns with no
                            // fighters aren't kept.
                            var squad = new Squad { Spawn = s, Fighters = new() };
                            reader.ReadValueSafe(out squad.Slot);
                            reader.ReadValueSafe(out int kids);
                            for (int k = 0; k < kids; k++) squad.Fighters.Add(CoopMessages.ReadString(ref reader));
                            if (kids > 0) hostSquads.Add(squad);
                        }
                    }
                    break;

                case OpDamage:
                    if (CoopSession.Role == CoopRole.Host)
                    {
                        // A knocked-out partner's hits don't count.
                        if (knockedOutPartners.Contains(sender)) break;
                        string uid = CoopMessages.ReadString(ref reader);
                        reader.ReadValueSafe(out int damage);
                        int weapon = (int)ItemType.Sword;
                        Vector3 pos = default, dir = default;
                        // A damage message without the weapon and position fields counts as a
                        // sword hit at a zero position, which PlayHitFeedback treats as the
                        // target's centre.
                        if (reader.Position < reader.Length)
                        {
                            reader.ReadValueSafe(out weapon);
                            pos = CoopMessages.ReadVector3(ref reader);
                            dir = CoopMessages.ReadVector3(ref reader);
                        }
                        HostApplyPartnerDamage(sender, uid, damage);

                        // The hit played here, and for everyone but its sender.
                        CoopSounds.BeginFromOthers();
                        // A non-empty uid resolves to the object; the sender id is passed only as
                        // a fallback.
                        try { PlayHitFeedback(HitTarget(uid, sender), pos, dir, weapon, true); }
                        finally { CoopSounds.EndFromOthers(); }
                        // Clients other than the sender get the hit's effect; the sender already
                        // played it.
                        SendHitFx(uid, sender, weapon, true, pos, dir, except: sender);
                    }
                    break;

                case OpHitFx:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        string uid = CoopMessages.ReadString(ref reader);
                        reader.ReadValueSafe(out ulong player);
                        reader.ReadValueSafe(out int weapon);
                        reader.ReadValueSafe(out byte sound);
                        var pos = CoopMessages.ReadVector3(ref reader);
                        var dir = CoopMessages.ReadVector3(ref reader);
                        // Only in the host's fight's area.
                        if (InHostFightArea())
                        {
                            CoopSounds.BeginFromOthers();
                            // Played only if we are in the host's fight's scene.
                            try { PlayHitFeedback(HitTarget(uid, player), pos, dir, weapon, sound != 0); }
                            finally { CoopSounds.EndFromOthers(); }
                        }
                    }
                    break;

                case OpFightSound: // the host's fight start, win or lose
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        string jingle = CoopMessages.ReadString(ref reader);
                        if (InHostFightArea())
                        {
                            // The PlayAndForget patch ignores this call on a client, so the jingle
                            // isn't sent back.
                            LazyAudio.PlayAndForget(jingle);
                            ShowFightEnd(jingle);
                        }
                    }
                    break;

                case OpPlayerHit:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        reader.ReadValueSafe(out int damage);
                        // Our own body's armor is taken off here on the client; 10 against armor 4
                        // leaves 6. The result has a floor of 0.
                        int incoming = damage - (MainGame.PlayerController?.PhysicalBody?.ArmorValue ?? 0);
                        OnPlayerHit(Mathf.Clamp(incoming, 0, int.MaxValue));
                    }
                    break;

                case OpKnockedOut:
                    if (CoopSession.Role == CoopRole.Host)
                    {
                        // Marked before unregistering, so the next UpdatePartnerTargets doesn't
                        // register the partner again.
                        knockedOutPartners.Add(sender);
                        if (registered.TryGetValue(sender, out var body)) Unregister(sender, body);
                        TroopSync.OnKnockedOut(sender);
                        CoopRunner.Toast($"{PlayerSync.Get(sender)?.Label ?? "A partner"} is knocked out.", 5f);
                        CoopLog.Info($"{PlayerSync.Get(sender)?.Label ?? sender.ToString()} is knocked out.");
                    }
                    break;

                case OpWaves:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        reader.ReadValueSafe(out float progress);
                        reader.ReadValueSafe(out float total);
                        hostWavesProgress = progress;
                        hostWavesTotal = total;
                        // The numbers are always stored; they are pushed into our timeline only
                        // while it is shown.
                        if (timelineShown) SetShownWaves(progress, total);
                    }
                    break;

                // The same reader is handed on, positioned after the op byte.
                case ProjectileSync.OpShot: // a shot, handled by ProjectileSync
                    ProjectileSync.OnShot(sender, reader);
                    break;

                case OpFightExit:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        string arenaScene = CoopMessages.ReadString(ref reader);
                        var arenaC = CoopMessages.ReadVector3(ref reader);
                        var arenaS = CoopMessages.ReadVector3(ref reader);
                        string dest = CoopMessages.ReadString(ref reader);
                        var destPos = CoopMessages.ReadVector3(ref reader);
                        string env = CoopMessages.ReadString(ref reader);
                        // The host sends the arena and destination; StandIn.LeaveArena decides
                        // whether we stand in that arena.
                        StandIn.LeaveArena(arenaScene, new Bounds(arenaC, arenaS), dest, destPos, env);
                    }
                    break;

                case OpSectorsWanted:
                    // Sectors are sent only during a started fight, and only to a ready client.
                    if (CoopSession.Role == CoopRole.Host && hostState == FightState.Start && CoopSession.ReadyClients.Contains(sender))
                        EffectSync.SendSectors(sender);
                    break;

                case OpHp:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        reader.ReadValueSafe(out int entries);
                        for (int i = 0; i < entries; i++)
                        {
                            string uid = CoopMessages.ReadString(ref reader);
                            reader.ReadValueSafe(out int hp);
                            reader.ReadValueSafe(out int max);
                            // A uid unknown here is skipped; the reads above still run, so later
                            // entries stay aligned.
                            var data = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
                            if (data != null) ApplyHostHp(data, hp, max);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// True only on a client while armed, i.e. in the scene of the host's started fight.
        /// </summary>
        public static bool InHostFight => CoopSession.Role == CoopRole.Client && armed;

        public static string Describe()
        {
            // Clients report their copy of the host's fight; the host reports its own fight and
            // target counts.
            if (CoopSession.Role != CoopRole.Host)
                return $"fight={fightHere} level='{fightLevel}' shown={levelShown} armed={armed} knockedOut={knockedOut} marked={markedFighters.Count} applied={Applied}";
            return $"fight={hostState} level='{hostLevel}' targets={registered.Count} hpTracked={sentHp.Count} sent={Sent} applied={Applied}";
        }

        /// <summary>
        /// One object's HP and max for OP_HP, keyed by uid.
        /// </summary>
        private struct HpEntry
        {
            public string Uid;
            public int Hp;
            public int Max;
        }

        /// <summary>
        /// One ally spawn's squad from OpSquads: its index in the host's list, its slot and its
        /// fighters' uids.
        /// </summary>
        private struct Squad
        {
            public int Spawn;
            public int Slot;
            public List<string> Fighters;
        }
    }
}

/*
 * Keeps each zombie's changeable state the same between the co-op host and its clients. Once a
 * second the host hashes every zombie on a scene a partner has open, and every dropped zombie,
 * into a signature. When that signature differs from the last one sent, it serializes a Sheet and
 * sends it to the ready clients. A client sends its own edits up to the host: changes in the
 * zombie window set a dirty flag that Tick flushes, and renames go through the SetName postfix.
 * The host's OnSheet applies the body, equipment and name, keeps its own perks and points, relays
 * the result to the other clients and records the signature so the poll does not send it again. A
 * perk bought on a client is stopped by a prefix and sent as OpTalent. OnTalent checks it, buys it
 * in the host's game and answers with a sheet. The Applying flag stops applied changes from being
 * echoed back.
 */
using HarmonyLib;
using LazyBearTechnology;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using static GK2Coop.CoopMessages;

namespace GK2Coop
{
    /// <summary>
    /// A zombie's "sheet" is everything about it that changes after it is built: the item on its body, its
    /// equipment, the talents taken, the red/blue/green tech points, and its name.
    /// The host watches the zombies on scenes its partners have open and sends a sheet to the clients
    /// whenever one has changed. A client's own changes are sent up to the host, which takes them in and
    /// tells the rest. Perk purchases made on a client are asked of the host's game.
    /// </summary>
    internal static class ZombieSheets
    {
        /// <summary>Message kind of a zombie's sheet.</summary>
        public const byte OpSheet = 8;

        /// <summary>A perk somebody bought on a zombie - asked of the host's game, so it can refuse a perk the zombie already has.</summary>
        public const byte OpTalent = 9;

        /// <summary>
        /// Both ends serialize and deserialize this same type with Odin, so changing its fields
        /// changes what each side can read from the other.
        /// </summary>
        [Serializable]
        public class Sheet
        {
            /// <summary>
            /// The zombie's body item as a whole object, nested inventory included; Apply either
            /// mirrors its inventory and count into the existing item or swaps the item in.
            /// </summary>
            public Item item;
            /// <summary>
            /// Ids of the equipped items; a null here becomes SGuid.Empty in Apply.
            /// </summary>
            public SGuid hand;
            public SGuid armor;
            public SGuid collar;
            public SGuid weapon;
            /// <summary>
            /// On the host, OnSheet overwrites talents, disabled and the three point counts with
            /// the host's own values before applying, so in practice only host-to-client sheets
            /// change them.
            /// </summary>
            public List<ZombieTalentData> talents;
            public List<string> disabled;
            public int red;
            public int blue;
            public int green;
            public string name;
            /// <summary>
            /// Passed with the name to SetName, and only when the name actually differs.
            /// </summary>
            public bool nameRandomed;
        }

        /// <summary>
        /// Ref accessors to private fields, looked up by name once; they are both read and assigned
        /// through, in Signature, Capture and Apply.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZombieWgoData, Item> ZombieItemField =
            AccessTools.FieldRefAccess<ZombieWgoData, Item>("zombieItem");

        private static readonly AccessTools.FieldRef<Item, List<Item>> ItemInventoryField =
            AccessTools.FieldRefAccess<Item, List<Item>>("inventory");

        private static readonly AccessTools.FieldRef<ZombieWgoData, bool> NameRandomedField =
            AccessTools.FieldRefAccess<ZombieWgoData, bool>("nameRandomed");

        /// <summary>
        /// Private window methods looked up once; a lookup that finds nothing leaves null, which
        /// the ?.Invoke calls in RedrawOpenWindow skip.
        /// </summary>
        private static readonly MethodInfo WindowPointsMethod = AccessTools.Method(typeof(UIZombieWorkerWindow), "OnTechPointsChanged");
        private static readonly MethodInfo WindowPerksMethod = AccessTools.Method(typeof(UIZombieWorkerWindow), "OnTalentLevelUpPurchased");
        private static readonly MethodInfo WindowSkullsMethod = AccessTools.Method(typeof(UIZombieWorkerWindow), "RedrawSkulls");

        /// <summary>
        /// Seconds of unscaled time between host scans, so a paused or slowed game still polls at
        /// the same rate.
        /// </summary>
        private const float PollInterval = 1f;

        /// <summary>
        /// The window event is hooked on the first Tick and never unhooked; Reset leaves this flag
        /// alone so the handler is not added twice.
        /// </summary>
        private static bool subscribed;
        /// <summary>
        /// Unscaled time at which TickHost next scans; zero makes the next tick scan at once.
        /// </summary>
        private static float nextPoll;
        /// <summary>
        /// Set by the NoteZombieWindow patch whenever a zombie window's data is built, and compared
        /// by reference in RedrawOpenWindow.
        /// </summary>
        private static ZombieWgoData windowZombie;
        /// <summary>
        /// Set on a client by OnWindowChanged and consumed by Tick, so several widget changes
        /// between ticks become a single sheet.
        /// </summary>
        private static bool windowDirty;

        /// <summary>The last sheets seen, by zombie id, cut back to a signature - not the sheets themselves, which would hold on to living objects.</summary>
        private static readonly Dictionary<string, int> sent = new Dictionary<string, int>();

        /// <summary>True only while a sheet is being applied, so the postfix that announces a change to the host does not answer it.</summary>
        public static bool Applying { get; private set; }

        /// <summary>
        /// Counters read only by Describe.
        /// </summary>
        public static int Sent { get; private set; }
        public static int Applied { get; private set; }

        /// <summary>A client renaming a zombie the world holds sends its sheet to the host.</summary>
        public static void OnRenamed(ZombieWgoData zombie)
        {
            // Skips renames caused by Apply itself, anything off a connected client, and zombies
            // the world data does not hold (for example one held only by the zombie system).
            if (Applying || CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld
                || zombie?.UniqueId == null || MainGame.WorldData?.GetWgoData(zombie.UniqueId) == null)
            {
                return;
            }
            // The whole sheet goes up, not just the name; the host applies body, equipment and
            // name from it.
            SendSheet(zombie, toHost: true);
            CoopLog.Info($"Renamed {zombie.id} to '{zombie.Name}': sent to the host.");
        }

        /// <summary>
        /// Clears all session state except the event subscription, which stays hooked across
        /// sessions.
        /// </summary>
        public static void Reset()
        {
            sent.Clear();
            nextPoll = 0f;
            windowZombie = null;
            windowDirty = false;
            Applying = false;
            Sent = 0;
            Applied = 0;
        }

        /// <summary>A fresh connection - send the host's game the sheets again.</summary>
        public static void OnClientReady()
        {
            // With no signatures left, every watched zombie counts as changed, and nextPoll = 0
            // lets the very next TickHost resend them all.
            sent.Clear();
            nextPoll = 0f;
        }

        public static void Tick()
        {
            // Done before the in-game check so the hook is in place from the first call.
            if (!subscribed)
            {
                UIZombieWorkerWindowData.OnBodyItemAddOrRemove += OnWindowChanged;
                subscribed = true;
            }
            if (!CoopSession.IsInGame)
            {
                return;
            }
            if (CoopSession.Role == CoopRole.Host)
            {
                if (CoopSession.HasReadyClients)
                {
                    TickHost();
                }
                return;
            }
            // A client sends at most one sheet per Tick, for the zombie whose window was last
            // opened.
            if (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && windowDirty)
            {
                windowDirty = false;
                var zombie = windowZombie;
                if (zombie?.UniqueId != null)
                {
                    SendSheet(zombie, toHost: true);
                }
            }
        }

        /// <summary>
        /// On the host: watch the zombies on scenes a partner has open, and the dropped zombies, and send a
        /// sheet for any that changed. A dropped zombie first takes on the item lying for it, if there is one.
        /// </summary>
        private static void TickHost()
        {
            // Throttles the scan to once per PollInterval.
            if (UnityEngine.Time.unscaledTime < nextPoll)
            {
                return;
            }
            nextPoll = UnityEngine.Time.unscaledTime + PollInterval;
            var zombieSystem = MainGame.ZombieSystemData;
            var partnerScenes = NpcSync.ScenesWithPartners();
            // With no partner scene open, nothing is scanned, dropped zombies included.
            if (zombieSystem?.zombieOnSceneWgoIds == null || partnerScenes.Count == 0)
            {
                return;
            }
            // Loops over a copy of the ids, so the set is not enumerated while zombies are being
            // read and sent.
            foreach (var uid in zombieSystem.zombieOnSceneWgoIds.ToList())
            {
                var zombie = zombieSystem.GetZombie(uid);
                // Only zombies standing on a scene some partner has open are watched.
                if (zombie?.UniqueId != null && partnerScenes.Contains(zombie.WorldId))
                {
                    SendIfChanged(zombie);
                }
            }
            // Dropped zombies are checked whatever scene they belong to.
            var drops = zombieSystem.zombieDrops?.Where(z => z?.UniqueId != null).ToList();
            if (drops == null || drops.Count == 0)
            {
                return;
            }
            // One pass over all scenes' drops replaces a scene search per zombie.
            var lying = LyingDrops(drops);
            foreach (var zombie in drops)
            {
                // A lying item is matched by carrying the zombie's own guid; the zombie takes it
                // on before its signature is made, so the sheet reflects it.
                if (lying.TryGetValue(zombie.UniqueId.Guid, out var drop))
                {
                    zombie.SetZombieItem(drop.Item);
                }
                SendIfChanged(zombie);
            }
        }

        /// <summary>
        /// The first time a zombie is seen it has no stored signature and is always sent;
        /// afterwards only a changed signature sends.
        /// </summary>
        private static void SendIfChanged(ZombieWgoData zombie)
        {
            var signature = Signature(zombie);
            var uid = zombie.UniqueId.Id;
            if (sent.TryGetValue(uid, out var previous) && previous == signature)
            {
                return;
            }
            sent[uid] = signature;
            SendSheet(zombie, toHost: false);
        }

        /// <summary>
        /// Rolling hash (17, then ×31 plus each part) in unchecked arithmetic, so overflow wraps
        /// instead of throwing. It covers the item tree, the four equipped ids, each talent's id,
        /// value and studied count, the number of disabled level-ups, the three point counts and
        /// the name. nameRandomed is not part of it. Tech points are weighted 1, 7 and 13, so with
        /// all else equal one red point adds 961 to the result (31×31) and one blue point adds 217
        /// (7×31). Signatures are only compared within this process, so string hash codes need not
        /// match the other side's.
        /// </summary>
        private static int Signature(ZombieWgoData zombie)
        {
            unchecked
            {
                var hash = 17;
                hash = (hash * 31) + ItemSignature(ZombieItemField(zombie), 0);
                hash = (hash * 31) + (zombie.equippedHand?.Id?.GetHashCode() ?? 0);
                hash = (hash * 31) + (zombie.equippedArmor?.Id?.GetHashCode() ?? 0);
                hash = (hash * 31) + (zombie.equippedCollar?.Id?.GetHashCode() ?? 0);
                hash = (hash * 31) + (zombie.equippedWeapon?.Id?.GetHashCode() ?? 0);
                foreach (var talent in zombie.talentData ?? new List<ZombieTalentData>())
                {
                    hash = (hash * 31) + (talent?.id?.GetHashCode() ?? 0);
                    hash = (hash * 31) + (talent?.curTalentValue ?? 0);
                    hash = (hash * 31) + (talent?.studiedLevelUps?.Count ?? 0);
                }
                hash = (hash * 31) + (zombie.disabledTalentLevelUps?.Count ?? 0);
                hash = (hash * 31) + zombie.techRed;
                hash = (hash * 31) + (zombie.techBlue * 7);
                hash = (hash * 31) + (zombie.techGreen * 13);
                hash = (hash * 31) + (zombie.Name?.GetHashCode() ?? 0);
                return hash;
            }
        }

        /// <summary>
        /// Recurses into inventories only while depth &lt; 3. Items at depth 3 add their id, count
        /// and unique id, but their own contents are not looked at. An empty slot adds 0.
        /// </summary>
        private static int ItemSignature(Item item, int depth)
        {
            unchecked
            {
                if (item == null)
                {
                    return 0;
                }
                var hash = ((item.id?.GetHashCode() ?? 0) * 31) + item.Count;
                hash = (hash * 31) + (item.UniqueId?.Id?.GetHashCode() ?? 0);
                if (depth < 3 && item.Inventory != null)
                {
                    foreach (var inner in item.Inventory)
                    {
                        hash = (hash * 31) + ItemSignature(inner, depth + 1);
                    }
                }
                return hash;
            }
        }

        /// <summary>
        /// Holds references to the zombie's live item and lists, not copies; SendSheet serializes
        /// them straight away. EnsureEquipmentSlotGuids is called before the equipped fields are
        /// read.
        /// </summary>
        private static Sheet Capture(ZombieWgoData zombie)
        {
            zombie.EnsureEquipmentSlotGuids();
            return new Sheet
            {
                item = ZombieItemField(zombie),
                hand = zombie.equippedHand,
                armor = zombie.equippedArmor,
                collar = zombie.equippedCollar,
                weapon = zombie.equippedWeapon,
                talents = zombie.talentData,
                disabled = zombie.disabledTalentLevelUps,
                red = zombie.techRed,
                blue = zombie.techBlue,
                green = zombie.techGreen,
                name = zombie.Name,
                nameRandomed = NameRandomedField(zombie),
            };
        }

        /// <summary>
        /// Message layout: op byte, zombie id string, then the Odin blob, sent reliably and in
        /// order. Toward clients it goes to every ready client except the one given in except.
        /// </summary>
        private static void SendSheet(ZombieWgoData zombie, bool toHost, ulong? except = null)
        {
            byte[] blob;
            try
            {
                blob = Sirenix.Serialization.SerializationUtility.SerializeValue(Capture(zombie), Sirenix.Serialization.DataFormat.Binary);
            }
            catch (Exception ex)
            {
                // A sheet that cannot be packed is logged and dropped; nothing is sent and Sent is
                // not counted.
                CoopLog.Warn($"Packing {zombie.id}'s sheet failed: {ex.Message}");
                return;
            }
            using (var writer = NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpSheet);
                WriteString(ref w, zombie.UniqueId.Id);
                WriteBytes(ref w, blob);
                if (toHost)
                {
                    SendToHost("GK2Coop.Zombies", w, NetworkDelivery.ReliableSequenced);
                }
                else
                {
                    SendToReadyClients("GK2Coop.Zombies", w, NetworkDelivery.ReliableSequenced, except);
                }
            }
            Sent++;
            CoopLog.Debug($"Sent {zombie.id}'s sheet ({zombie.UniqueId.Id}) to {(toHost ? "the host" : "the partners")}.");
        }

        /// <summary>
        /// The item lying on the ground for a zombie the world data doesn't hold: first on the sender's
        /// scene, then on any scene of the save.
        /// </summary>
        private static DropData LyingDrop(ZombieWgoData zombie, ulong sender)
        {
            if (zombie?.UniqueId == null || MainGame.WorldData?.GetWgoData(zombie.UniqueId) != null)
            {
                return null;
            }
            var uid = zombie.UniqueId.Guid;
            var scene = PlayerSync.Get(sender)?.Scene;
            var drop = Lying(MainGame.WorldData?.GetGameSceneDataById(scene ?? string.Empty)?.droppedItems, uid);
            if (drop != null)
            {
                return drop;
            }
            foreach (var gameScene in MainGame.Instance?.GameSave?.worldData?.gameSceneDataList ?? new List<GameSceneData>())
            {
                drop = Lying(gameScene?.droppedItems, uid);
                if (drop != null)
                {
                    return drop;
                }
            }
            return null;
        }

        /// <summary>
        /// First non-empty dropped item whose unique id carries the zombie's guid.
        /// </summary>
        private static DropData Lying(List<DropData> drops, System.Guid zombieGuid)
        {
            return drops?.FirstOrDefault(d => d?.Item?.UniqueId != null && !d.Item.IsEmpty && d.Item.UniqueId.Guid == zombieGuid);
        }

        /// <summary>All the items lying for the zombies, in one pass over the drops.</summary>
        private static Dictionary<System.Guid, DropData> LyingDrops(List<ZombieWgoData> zombies)
        {
            // If several scenes hold an item for the same zombie, the last one scanned wins,
            // whereas Lying returns the first match.
            var wanted = new HashSet<System.Guid>(zombies.Select(z => z.UniqueId.Guid));
            var lying = new Dictionary<System.Guid, DropData>();
            foreach (var gameScene in MainGame.Instance?.GameSave?.worldData?.gameSceneDataList ?? new List<GameSceneData>())
            {
                foreach (var drop in gameScene?.droppedItems ?? new List<DropData>())
                {
                    if (drop?.Item?.UniqueId != null && !drop.Item.IsEmpty && wanted.Contains(drop.Item.UniqueId.Guid))
                    {
                        lying[drop.Item.UniqueId.Guid] = drop;
                    }
                }
            }
            return lying;
        }

        /// <summary>The zombie a sheet is about: its own in world data, else the zombie system's.</summary>
        private static ZombieWgoData Find(string uid)
        {
            // A world object with this id that is not a zombie casts to null, so the zombie system
            // is asked instead.
            var id = SGuid.Parse(uid);
            return MainGame.WorldData?.GetWgoData(id) as ZombieWgoData ?? MainGame.ZombieSystemData?.GetZombie(id);
        }

        /// <summary>
        /// Runs on both roles. It finds the zombie and has it take on any lying item. On the host
        /// it then checks the sender is near that item, or else near the zombie. Only after that is
        /// the sheet deserialized and applied; the host also relays it, and either side redraws an
        /// open window.
        /// </summary>
        public static void OnSheet(ulong sender, ref FastBufferReader reader)
        {
            var uid = ReadString(ref reader);
            var blob = ReadBytes(ref reader);
            var host = CoopSession.Role == CoopRole.Host;
            if (host ? !CoopSession.HasReadyClients : !CoopSession.ClientInWorld)
            {
                return;
            }
            var zombie = Find(uid);
            if (zombie == null)
            {
                return;
            }
            // An item already lying for the zombie in this game: make sure the zombie holds it before the
            // sheet is applied.
            var drop = LyingDrop(zombie, sender);
            if (drop != null)
            {
                zombie.SetZombieItem(drop.Item);
            }
            // The position of the lying item counts when there is one, because a dropped zombie's
            // own position may not be where the sender is.
            if (host && !HostGuard.Near(sender, drop?.Position ?? zombie.Position, zombie.id))
            {
                return;
            }
            Sheet sheet;
            try
            {
                sheet = SafeOdin.Deserialize<Sheet>(blob);
            }
            catch (Exception ex)
            {
                CoopLog.Warn($"Reading {zombie.id}'s sheet failed: {ex.Message}");
                return;
            }
            if (sheet == null)
            {
                return;
            }
            if (host)
            {
                // Perks and tech points are decided by the host's game (see OnTalent): a partner's sheet
                // brings its body, equipment and name, while the zombie keeps the perks and points it has here.
                sheet.talents = zombie.talentData;
                sheet.disabled = zombie.disabledTalentLevelUps;
                sheet.red = zombie.techRed;
                sheet.blue = zombie.techBlue;
                sheet.green = zombie.techGreen;
            }
            Apply(zombie, sheet);
            if (host)
            {
                var label = PlayerSync.Get(sender)?.Label ?? $"Player {sender}";
                React(zombie);
                // Recording the new signature keeps the next poll from sending this same sheet to
                // everyone again.
                sent[uid] = Signature(zombie);
                // The sender already has this sheet, so only the other partners get it.
                SendSheet(zombie, toHost: false, except: sender);
                CoopLog.Info($"{label} changed {zombie.id}'s equipment or body ({uid}).");
            }
            // Runs on the host too, for a window the host has open on the same zombie.
            RedrawOpenWindow(zombie);
        }

        /// <summary>Puts what the zombie now has into the window that is already open on it.</summary>
        private static void RedrawOpenWindow(ZombieWgoData zombie)
        {
            // Only the zombie whose window this game last opened is redrawn, and only while that
            // window is shown.
            if (zombie == null || windowZombie != zombie)
            {
                return;
            }
            try
            {
                var window = LazyUI.GetWindow<UIZombieWorkerWindow>();
                if (window == null || !window.IsShown)
                {
                    return;
                }
                // The arguments must match the private method's parameters; a mismatch throws and
                // lands in the catch below as a debug line.
                WindowPointsMethod?.Invoke(window, new object[] { null, zombie, "tech_red", 0 });
                WindowPerksMethod?.Invoke(window, null);
                WindowSkullsMethod?.Invoke(window, null);
            }
            catch (Exception ex)
            {
                CoopLog.Debug($"Redrawing {zombie.id}'s window failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Applying stays true for the whole call and is reset in finally even on an exception.
        /// That keeps the rename postfix, window-change notes and the purchase prefix from reacting
        /// to what the sheet itself sets.
        /// </summary>
        private static void Apply(ZombieWgoData zombie, Sheet sheet)
        {
            Applying = true;
            try
            {
                var item = ZombieItemField(zombie);
                // Same item in place - keep the item object and just mirror what its body now carries.
                // Another item replaces the whole thing.
                if (item != null && sheet.item != null && item.id == sheet.item.id)
                {
                    ItemInventoryField(item) = ItemInventoryField(sheet.item) ?? new List<Item>();
                    item.Count = sheet.item.Count;
                }
                else if (sheet.item != null)
                {
                    ZombieItemField(zombie) = sheet.item;
                }
                zombie.equippedHand = sheet.hand ?? SGuid.Empty;
                zombie.equippedArmor = sheet.armor ?? SGuid.Empty;
                zombie.equippedCollar = sheet.collar ?? SGuid.Empty;
                zombie.equippedWeapon = sheet.weapon ?? SGuid.Empty;
                // Missing lists become empty ones, so later code reading talentData or
                // disabledTalentLevelUps never meets null.
                zombie.talentData = sheet.talents ?? new List<ZombieTalentData>();
                zombie.disabledTalentLevelUps = sheet.disabled ?? new List<string>();
                zombie.techRed = sheet.red;
                zombie.techBlue = sheet.blue;
                zombie.techGreen = sheet.green;
                // An empty name never clears the zombie's name, and an unchanged one does not call
                // SetName.
                if (!string.IsNullOrEmpty(sheet.name) && sheet.name != zombie.Name)
                {
                    zombie.SetName(sheet.name, sheet.nameRandomed);
                }
                Applied++;
            }
            finally
            {
                Applying = false;
            }
        }

        /// <summary>
        /// What the game itself does after a zombie's equipment changed, by the kind of zombie.
        /// </summary>
        private static void React(ZombieWgoData zombie)
        {
            try
            {
                switch (zombie.ZombieType)
                {
                    case ZombieType.Crafter:
                    case ZombieType.CrafterUnlimited:
                        zombie.CrafterOnToolChanged();
                        break;
                    case ZombieType.ConveyorCrafter:
                        zombie.ConveyorCrafterOnToolChanged();
                        break;
                    case ZombieType.Gardener:
                        zombie.GardenerOnToolChanged();
                        break;
                    case ZombieType.Quarryman:
                        zombie.QuarrymanOnToolChanged();
                        break;
                    case ZombieType.Alchemist:
                    case ZombieType.Cannon:
                    case ZombieType.Companion:
                        break;
                    default:
                        zombie.FighterOnEquipmentChange();
                        break;
                }
            }
            catch (Exception ex)
            {
                CoopLog.Warn($"{zombie.id} taking on its new equipment failed: {ex.Message}");
            }
        }

        /// <summary>
        /// A client buying a level-up on a zombie: the purchase is asked of the host's game rather than
        /// carried out here. Every way of buying one calls the same method, so they all become asks.
        /// </summary>
        public static bool BeforePurchase(ZombieWgoData zombie, TalentLevelUpDef def, bool free)
        {
            if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || !Plugin.HostRunsWorld.Value || Applying
                || zombie?.UniqueId == null || def == null)
            {
                return true;
            }
            using (var writer = NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpTalent);
                WriteString(ref w, zombie.UniqueId.Id);
                WriteString(ref w, def.id);
                w.WriteValueSafe(free ? (byte)1 : (byte)0);
                SendToHost("GK2Coop.Zombies", w, NetworkDelivery.ReliableSequenced);
            }
            CoopLog.Info($"Buying {def.id} for {zombie.id}: the host's game does it.");
            // Skipping the original means the client's zombie changes only when the host's
            // answering sheet arrives.
            return false;
        }

        /// <summary>
        /// Checks run in this order: the zombie, def and talent branch exist; the zombie takes on
        /// any lying item; a perk already held is answered with a sheet only; the sender must be
        /// near; the perk must be a zombie perk in the Available state. Only then is it bought.
        /// </summary>
        public static void OnTalent(ulong sender, ref FastBufferReader reader)
        {
            var uid = ReadString(ref reader);
            var perk = ReadString(ref reader);
            reader.ReadValueSafe(out byte free);
            if (CoopSession.Role != CoopRole.Host)
            {
                return;
            }
            var label = PlayerSync.Get(sender)?.Label ?? $"Player {sender}";
            var zombie = Find(uid);
            var def = GameBalance.Me.GetDataOrNull<TalentLevelUpDef>(perk);
            if (zombie == null || def == null || zombie.GetTalentBranch(def.talentId) == null)
            {
                CoopLog.Warn($"{label} bought {perk} for zombie {uid}, which isn't here.");
                InteractionProxy.Refuse(sender, "That isn't there in the host's game; nothing happened.");
                return;
            }
            var drop = LyingDrop(zombie, sender);
            if (drop != null)
            {
                zombie.SetZombieItem(drop.Item);
            }
            // The buyer's screen still offered a perk the zombie already has - the sheet goes back and
            // nothing is paid.
            if (zombie.IsTalentLevelUpStudied(def.id))
            {
                CoopLog.Info($"{label} bought {perk} for {zombie.id}, which it already has.");
                AnswerWithSheet(zombie);
                return;
            }
            if (!HostGuard.Near(sender, drop?.Position ?? zombie.Position, zombie.id))
            {
                InteractionProxy.Refuse(sender, "That zombie is too far away in the host's game: no perk was bought.");
                return;
            }
            // The client's free flag is only logged; the purchase below always passes false.
            if (free != 0)
            {
                CoopLog.Warn($"{label}'s game bought {perk} for {zombie.id} as free: charged as the game does.");
            }
            if (!def.isZombiePerk || zombie.GetLevelUpState(def) != TalentLevelUpDef.State.Available)
            {
                CoopLog.Info($"{label} bought {perk} for {zombie.id}, which it can't take in this game: refused.");
                InteractionProxy.Refuse(sender, "That zombie can't take that perk right now: no points were spent.");
                AnswerWithSheet(zombie);
                return;
            }
            // On the host the purchase prefix returns true (role is Host), so this runs the game's
            // own purchase.
            zombie.PurchaseTalentLevelUp(def, false);
            AnswerWithSheet(zombie);
            RedrawOpenWindow(zombie);
            CoopLog.Info($"{label} bought {perk} for {zombie.id}.");
        }

        /// <summary>
        /// Records the signature first so the next poll does not resend the sheet. The sheet goes
        /// to every ready client, buyer included, which corrects the buyer's screen.
        /// </summary>
        private static void AnswerWithSheet(ZombieWgoData zombie)
        {
            sent[zombie.UniqueId.Id] = Signature(zombie);
            SendSheet(zombie, toHost: false);
        }

        /// <summary>Notes the zombie whose window was opened.</summary>
        public static void OnWindowOpened(ZombieWgoData zombie)
        {
            // Clearing the flag keeps an edit noted for a previous window from being sent as this
            // zombie's sheet.
            windowZombie = zombie;
            windowDirty = false;
        }

        public static void OnWindowChanged()
        {
            // Only a client marks the window dirty, and not while a sheet is being applied.
            if (CoopSession.Role == CoopRole.Client && windowZombie != null && !Applying)
            {
                windowDirty = true;
            }
        }

        /// <summary>
        /// Status line built from the two counters.
        /// </summary>
        public static string Describe() => $"sheets sent={Sent} applied={Applied}";
    }

    /// <summary>Notes which zombie's window is on screen, for the client's edits to it.</summary>
    [HarmonyPatch]
    internal static class NoteZombieWindow
    {
        /// <summary>
        /// Patches every declared constructor, so whichever one the game uses notes the zombie.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods() => AccessTools.GetDeclaredConstructors(typeof(UIZombieWorkerWindowData)).Cast<MethodBase>();

        /// <summary>
        /// Exceptions are swallowed so a failure here never stops the window from being built.
        /// </summary>
        private static void Postfix(UIZombieWorkerWindowData __instance)
        {
            try
            {
                ZombieSheets.OnWindowOpened(__instance.ZombieWgoData);
            }
            catch (Exception ex)
            {
                CoopLog.Debug($"Noting the zombie window failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// An equipment change in the zombie's widget is noted as a change of the open window. On a client
    /// whose world the host runs, the zombie itself is not updated locally: the host's sheet does it.
    /// </summary>
    [HarmonyPatch(typeof(ZombieEquipmentInventoryWidgetData), "TryUpdateZombie")]
    internal static class ZombieEquipmentChanged
    {
        /// <summary>
        /// Marks the window dirty first, so even when the original is skipped (a client whose world
        /// the host runs), the next Tick sends this zombie's sheet.
        /// </summary>
        private static bool Prefix()
        {
            ZombieSheets.OnWindowChanged();
            return !(CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && Plugin.HostRunsWorld.Value);
        }
    }

    /// <summary>
    /// A zombie level-up bought on a client asks the host's game instead of being carried out there - in
    /// every way it can be bought, since they are all the same method.
    /// </summary>
    [HarmonyPatch(typeof(ZombieWgoData), nameof(ZombieWgoData.PurchaseTalentLevelUp))]
    internal static class ZombieLevelUpOnHost
    {
        /// <summary>
        /// On an exception the prefix returns true, so the game buys the perk locally instead of
        /// dropping the purchase.
        /// </summary>
        private static bool Prefix(ZombieWgoData __instance, TalentLevelUpDef def, bool free)
        {
            try
            {
                return ZombieSheets.BeforePurchase(__instance, def, free);
            }
            catch (Exception ex)
            {
                CoopLog.Error("Sending a zombie level-up to the host failed", ex);
                return true;
            }
        }
    }

    /// <summary>
    /// Renaming a zombie on a client sends its sheet, which carries the name, to the host, whose game then
    /// renames the same zombie.
    /// </summary>
    [HarmonyPatch(typeof(ZombieWgoData), nameof(ZombieWgoData.SetName))]
    internal static class ZombieRenameToHost
    {
        /// <summary>
        /// A postfix, so the sheet is captured after SetName has stored the new name.
        /// </summary>
        private static void Postfix(ZombieWgoData __instance)
        {
            ZombieSheets.OnRenamed(__instance);
        }
    }
}

/*
 * Defines the named Netcode messages the mod exchanges, sends each incoming one to its handler,
 * and offers send and serialization helpers. Register wraps every entry of the handler table in a
 * callback. That callback counts the message, passes it through HostGuard, and then either runs
 * the handler or, on a client still loading, copies the payload into a list. FlushKept later
 * replays that list in arrival order, and Reset throws it away. Payloads are built in a writer
 * from NewWriter with the Write helpers, and the Read helpers read them back in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// The mod's wire protocol: named messages carrying hand-packed structs.
    /// </summary>
    internal static class CoopMessages
    {
        /// <summary>
        /// Each constant is the exact name a message is registered and sent under, so both peers
        /// must use the same string.
        /// </summary>
        public const string PlayerState = "GK2Coop.State";
        public const string PlayerInfo = "GK2Coop.Info";
        public const string Time = "GK2Coop.Time";
        public const string Story = "GK2Coop.Story";
        public const string World = "GK2Coop.World";
        public const string Request = "GK2Coop.Request";
        public const string Npc = "GK2Coop.Npc";
        public const string Drops = "GK2Coop.Drops";
        public const string Economy = "GK2Coop.Economy";
        public const string Knowledge = "GK2Coop.Knowledge";
        public const string Containers = "GK2Coop.Containers";
        public const string Sleep = "GK2Coop.Sleep";
        public const string WorldState = "GK2Coop.WorldState";
        public const string Vendors = "GK2Coop.Vendors";
        public const string Effects = "GK2Coop.Effects";
        public const string Crafts = "GK2Coop.Crafts";
        public const string Locks = "GK2Coop.Locks";
        public const string Combat = "GK2Coop.Combat";
        public const string Conveyors = "GK2Coop.Conveyors";
        public const string Progress = "GK2Coop.Progress";
        public const string Zombies = "GK2Coop.Zombies";
        public const string Director = "GK2Coop.Director";
        public const string Tutorial = "GK2Coop.Tutorial";
        public const string Travel = "GK2Coop.Travel";
        public const string Troops = "GK2Coop.Troops";
        public const string ItemScripts = "GK2Coop.ItemScripts";
        public const string Sermons = "GK2Coop.Sermons";
        public const string Buffs = "GK2Coop.Buffs";
        public const string Achievements = "GK2Coop.Achievements";
        public const string Fishing = "GK2Coop.Fishing";
        public const string Fighters = "GK2Coop.Fighters";
        public const string Map = "GK2Coop.Map";
        public const string Session = "GK2Coop.Session";
        /// <summary>The World and Zombies messages, under the names MilitarySync and StationOrders send on.</summary>
        public const string Channel = World;
        /// <summary>
        /// Same string as Zombies, so a message sent on ZombiesChannel reaches
        /// InteractionProxy.OnZombies.
        /// </summary>
        public const string ZombiesChannel = Zombies;

        /// <summary>
        /// Maps each name to a handler that takes the sender's client id and a reader at the
        /// payload. Register subscribes every entry and FlushKept looks held messages up here, so a
        /// name missing from this table is neither received nor replayed.
        /// </summary>
        private static readonly Dictionary<string, Action<ulong, FastBufferReader>> handlers =
            new Dictionary<string, Action<ulong, FastBufferReader>>
            {
                { PlayerState, PlayerSync.OnState },
                { PlayerInfo, PlayerSync.OnInfo },
                { Time, TimeSync.OnTime },
                { Story, StorySync.OnStory },
                { World, WorldSync.OnWorld },
                { Request, StorySync.OnRequest },
                { Npc, NpcSync.OnNpc },
                { Drops, DropSync.OnDrops },
                { Economy, EconomySync.OnEconomy },
                { Knowledge, KnowledgeSync.OnKnowledge },
                { Containers, ContainerSync.OnContainers },
                { Sleep, SleepSync.OnSleep },
                { WorldState, WorldStateSync.OnWorldState },
                { Vendors, VendorSync.OnVendors },
                { Effects, EffectSync.OnEffects },
                { Crafts, CraftSync.OnCrafts },
                { Locks, ChestLocks.OnLocks },
                { Combat, CombatSync.OnCombat },
                { Conveyors, ConveyorSync.OnConveyors },
                { Progress, ProgressSync.OnProgress },
                { Zombies, InteractionProxy.OnZombies },
                { Troops, TroopSync.OnTroops },
                { ItemScripts, GK2Coop.ItemScripts.OnItemScripts },
                { Sermons, SermonSync.OnSermons },
                { Buffs, BuffSync.OnBuffs },
                { Achievements, AchievementSync.OnAchievements },
                { Fishing, FishingSync.OnFishing },
                { Fighters, FighterSync.OnFighters },
                { Map, MapSync.OnMap },
                { Session, SessionTools.OnSession },
                { Director, StandIn.OnDirector },
                { Tutorial, TutorialSync.OnTutorial },
                { Travel, SceneWait.OnTravel },
                { "GK2Coop.Profile", PartnerProfiles.OnMessage }
            };

        // Messages a client still loading holds back and applies once it is in the world.
        private static readonly HashSet<string> KeptWhileLoading = new HashSet<string>
        {
            Drops, Progress, Knowledge, Zombies
        };

        /// <summary>
        /// Held payloads paired with their message names, in the order they arrived.
        /// </summary>
        private static readonly List<KeyValuePair<string, byte[]>> kept =
            new List<KeyValuePair<string, byte[]>>();

        /// <summary>
        /// Maps a short message name plus an exception type name to the unscaled time of the last
        /// warning logged for it.
        /// </summary>
        private static readonly Dictionary<string, float> sendFailures = new Dictionary<string, float>();

        public static void Register()
        {
            CustomMessagingManager messaging = NetworkManager.Singleton.CustomMessagingManager;
            foreach (KeyValuePair<string, Action<ulong, FastBufferReader>> handler in handlers)
            {
                // Copies the pair into locals so each closure captures its own name and handler.
                string name = handler.Key;
                Action<ulong, FastBufferReader> action = handler.Value;
                messaging.RegisterNamedMessageHandler(name, (ulong sender, FastBufferReader reader) =>
                {
                    // Counted before the guard, so rejected messages still appear in the totals.
                    // Short logs GK2Coop.State as State, since the prefix is eight characters.
                    CoopLog.CountReceived(Short(name), reader.Length);

                    // A message that either check refuses is dropped silently, before the loading
                    // hold or any handler sees it.
                    if (!HostGuard.Admitted(sender, name) || !HostGuard.Count(sender, reader.Length))
                    {
                        return;
                    }

                    // Only a client not yet in the world holds messages, and only the four names
                    // in KeptWhileLoading. Every other message, and everything on the host, is
                    // handled at once.
                    if (CoopSession.Role == CoopRole.Client && !CoopSession.ClientInWorld && KeptWhileLoading.Contains(name))
                    {
                        Keep(name, reader);
                        return;
                    }

                    try
                    {
                        // An exception from the handler is logged with the name and sender and
                        // goes no further.
                        action(sender, reader);
                    }
                    catch (Exception e)
                    {
                        CoopLog.Error($"Handling {name} from {sender} failed", e);
                    }
                });
            }
        }

        private static void Keep(string name, FastBufferReader reader)
        {
            // Takes only what is left from the reader's current position, then copies it into a
            // managed array so it outlives this callback's reader.
            int size = reader.Length - reader.Position;
            byte[] bytes = new byte[size];
            reader.ReadBytesSafe(ref bytes, size);
            kept.Add(new KeyValuePair<string, byte[]>(name, bytes));
        }

        /// <summary>Applies the messages that arrived while the game was swapping the world under them.</summary>
        public static void FlushKept()
        {
            if (kept.Count > 0)
            {
                CoopLog.Info($"Applying {kept.Count} other changes the host made while we were loading.");
            }
            foreach (KeyValuePair<string, byte[]> message in kept)
            {
                try
                {
                    // Each replay gets a fresh Temp reader over the stored bytes, which the using
                    // block disposes when the handler returns.
                    using (FastBufferReader reader = new FastBufferReader(message.Value, Allocator.Temp))
                    {
                        // Replays report the host as the sender and skip HostGuard and the loading
                        // check, which already ran on arrival. Every stored key came from
                        // KeptWhileLoading, so the lookup finds it.
                        handlers[message.Key](NetworkManager.ServerClientId, reader);
                    }
                }
                catch (Exception e)
                {
                    CoopLog.Error($"Applying {message.Key} from the host failed", e);
                }
            }
            // Emptied after the loop, so each held message is applied once even if some fail.
            kept.Clear();
        }

        public static void Reset()
        {
            kept.Clear();
        }

        public static FastBufferWriter NewWriter()
        {
            // Starts at 256 bytes and can grow to 1024 × 1024 = 1,048,576 bytes. The Temp
            // allocation belongs to the caller, who must dispose it.
            return new FastBufferWriter(256, Allocator.Temp, 1024 * 1024);
        }

        /// <summary>Sends a named message to a client.</summary>
        public static void SendTo(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
            {
                return;
            }

            // Reliable and ReliableSequenced become fragmented sequenced delivery, so they aren't
            // held to one packet. Unreliable modes are upgraded only above 1100 bytes: 1500 bytes
            // goes out as ReliableFragmentedSequenced, while 800 bytes keeps its mode.
            if (delivery == NetworkDelivery.Reliable || delivery == NetworkDelivery.ReliableSequenced)
            {
                delivery = NetworkDelivery.ReliableFragmentedSequenced;
            }
            else if (writer.Length > 1100)
            {
                delivery = NetworkDelivery.ReliableFragmentedSequenced;
            }

            try
            {
                manager.CustomMessagingManager.SendNamedMessage(name, clientId, writer, delivery);
            }
            catch (Exception e)
            {
                // A payload the transport can't take makes the send itself
                // throw; logging the first reason is enough.
                string key = Short(name) + "|" + e.GetType().Name;
                // Warns at most once per 30 seconds for each message and exception type. A failure
                // at 10 s logs and stores 10; one at 25 s is silent because 15 is not over 30; one
                // at 41 s logs again and stores 41.
                if (!sendFailures.TryGetValue(key, out float warnedAt) || UnityEngine.Time.unscaledTime - warnedAt > 30f)
                {
                    sendFailures[key] = UnityEngine.Time.unscaledTime;
                    CoopLog.Warn($"Sending {Short(name)} ({writer.Length} bytes) to client {clientId} failed: {e.Message}");
                }
                return;
            }
            CoopLog.CountSent(Short(name), writer.Length);
        }

        public static void SendToHost(string name, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            SendTo(name, NetworkManager.ServerClientId, writer, delivery);
        }

        public static void SendToReadyClients(string name, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced, ulong? except = null)
        {
            // ToList copies the ready set so it can change during the sends. The except id, when
            // given, is skipped.
            foreach (ulong clientId in CoopSession.ReadyClients.ToList())
            {
                if (!except.HasValue || clientId != except.Value)
                {
                    SendTo(name, clientId, writer, delivery);
                }
            }
        }

        public static void SendToWorldClients(string name, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced, ulong? except = null)
        {
            // Ready clients go first, then those still loading, each with the same writer; the
            // except id is skipped in both passes.
            SendToReadyClients(name, writer, delivery, except);

            foreach (ulong clientId in CoopSession.LoadingClients.ToList())
            {
                if (!except.HasValue || clientId != except.Value)
                {
                    SendTo(name, clientId, writer, delivery);
                }
            }
        }

        public static void WriteVector3(ref FastBufferWriter writer, Vector3 v)
        {
            // Three floats, 12 bytes, in x, y, z order, which ReadVector3 must match.
            writer.WriteValueSafe(v.x);
            writer.WriteValueSafe(v.y);
            writer.WriteValueSafe(v.z);
        }

        public static Vector3 ReadVector3(ref FastBufferReader reader)
        {
            reader.ReadValueSafe(out float x);
            reader.ReadValueSafe(out float y);
            reader.ReadValueSafe(out float z);
            return new Vector3(x, y, z);
        }

        public static void WriteString(ref FastBufferWriter writer, string s)
        {
            // A null string goes out as empty, so the receiver never gets null from this writer.
            writer.WriteValueSafe(s ?? "");
        }

        public static string ReadString(ref FastBufferReader reader)
        {
            reader.ReadValueSafe(out string s);
            return s;
        }

        public static void WriteBytes(ref FastBufferWriter writer, byte[] bytes)
        {
            bytes = bytes ?? Array.Empty<byte>();
            // An int length prefix comes before the bytes; a null array goes out as length 0.
            writer.WriteValueSafe(bytes.Length);
            writer.WriteBytesSafe(bytes, bytes.Length);
        }

        public static byte[] ReadBytes(ref FastBufferReader reader)
        {
            reader.ReadValueSafe(out int length);
            // Checked before allocating, so a bad prefix throws instead of reading past the end. A
            // prefix of 5000 with 100 bytes left throws, and so does any negative one. A zero
            // length returns an empty array without reading.
            if (length < 0 || length > reader.Length - reader.Position)
            {
                throw new OverflowException($"A block of {length} bytes where {reader.Length - reader.Position} are left");
            }
            byte[] bytes = new byte[length];
            if (length > 0)
            {
                reader.ReadBytesSafe(ref bytes, length);
            }
            return bytes;
        }

        // Keeps messages readable in logs; foreign names keep their own.
        private static string Short(string name) => name.StartsWith("GK2Coop.") ? name.Substring(8) : name;
    }
}

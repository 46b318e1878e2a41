/*
 * The host serializes its current GameSave with the game's save serializer, which it reaches by
 * reflection, gzips it when it can, and streams it to one joiner. The stream is a begin message
 * followed by fixed-size chunks, sent as reliable, sequenced named messages. The joiner checks the
 * header, fills a preallocated buffer chunk by chunk, then decompresses and deserializes the save
 * and passes it to the session, which later answers with a ready message. Download and send state
 * sit in static fields shared by all calls, so RegisterHandlers needs a live NetworkManager, and
 * Reset clears leftovers between sessions. NetworkPlayersStash lets the host serialize the save
 * without its network players and put them back afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using Sirenix.Serialization;
using UnityEngine;

namespace GK2Coop;

/// <summary>
/// Moves the host's world to a joiner: the whole GameSave is serialized with the game's own
/// OdinBinaryFileSerializer, optionally gzip-compressed, and streamed in chunks.
/// </summary>
internal static class WorldTransfer
{
    /// <summary>
    /// Handlers are matched by name, so host and client must use these exact strings.
    /// </summary>
    private const string BeginMessage = "GK2Coop.WorldBegin";
    private const string ChunkMessage = "GK2Coop.WorldChunk";
    private const string ReadyMessage = "GK2Coop.ClientReady";

    /// <summary>
    /// Sent first in the begin message; a client whose value differs leaves instead of reading the
    /// chunks.
    /// </summary>
    private const int ProtocolVersion = 1;
    /// <summary>
    /// 48 KB per chunk: a 100,000-byte payload makes (100000 + 49151) / 49152 = 3 chunks, and the
    /// last one carries 100000 - 98304 = 1,696 bytes.
    /// </summary>
    private const int ChunkSize = 48 * 1024;
    /// <summary>
    /// SendWorld yields one frame after every 8 chunks, so at most 384 KB is queued per frame.
    /// </summary>
    private const int ChunksPerFrame = 8;

    // client side
    private static byte[] incoming;
    /// <summary>
    /// Size of the save after decompression; Decompress requires its output to be exactly this
    /// long.
    /// </summary>
    private static int incomingRawLength;
    private static int incomingChunks;
    private static int receivedChunks;
    private static bool incomingCompressed;

    /// <summary>Fraction of the world received so far while a download is in progress, else 0.</summary>
    public static float ReceiveProgress =>
        incomingChunks != 0 ? (float)receivedChunks / incomingChunks : 0f;
    /// <summary>
    /// OnBegin allocates the buffer, and OnChunk sets it back to null on completion or on a bad
    /// chunk.
    /// </summary>
    public static bool IsReceiving => incoming != null;

    /// <summary>Fraction streamed so far to each joiner whose world is currently being sent.</summary>
    public static IReadOnlyDictionary<ulong, float> SendProgress => sendProgress;
    /// <summary>
    /// Keyed by client id; an entry exists only while SendWorld is streaming to that client.
    /// </summary>
    private static readonly Dictionary<ulong, float> sendProgress = new Dictionary<ulong, float>();

    /// <summary>
    /// Evaluated by reflection on every access, so each call gets whatever serializer SaveSystem
    /// holds at that moment.
    /// </summary>
    private static OdinBinaryFileSerializer Serializer =>
        (OdinBinaryFileSerializer)AccessTools.Property(typeof(SaveSystem), "OdinBinaryFileSerializer")
            .GetValue(null);

    /// <summary>One object's bytes, serialized with the save serializer's settings where available.</summary>
    public static byte[] SerializeObject(object value)
    {
        // If the serializer's own context can't be read, the catch logs and serialization goes on
        // with this default context.
        var context = new SerializationContext();
        try
        {
            var shared = AccessTools.Field(typeof(OdinBinaryFileSerializer), "serializationContext")
                ?.GetValue(Serializer) as SerializationContext;
            if (shared != null)
            {
                context.Config           = shared.Config;
                context.Binder           = shared.Binder;
                context.StringReferenceResolver = shared.StringReferenceResolver;
                context.GuidReferenceResolver   = shared.GuidReferenceResolver;
                context.IndexReferenceResolver  = shared.IndexReferenceResolver;
            }
        }
        catch (Exception e) { CoopLog.Debug($"Using default Odin settings for an object: {e.Message}"); }

        // A null or empty result is turned into an exception so callers never get an empty
        // payload.
        var bytes = SerializationUtility.SerializeValue(value, DataFormat.Binary, context);
        if (bytes == null || bytes.Length == 0)
            throw new InvalidOperationException("the serializer returned nothing");
        return bytes;
    }

    public static object DeserializeObject(byte[] bytes)
    {
        // Mirrors SerializeObject, but the binder is not copied from the shared context; it is set
        // after the try.
        var context = new DeserializationContext();
        try
        {
            var shared = AccessTools.Field(typeof(OdinBinaryFileSerializer), "deserializationContext")
                ?.GetValue(Serializer) as DeserializationContext;
            if (shared != null)
            {
                context.Config                  = shared.Config;
                context.StringReferenceResolver = shared.StringReferenceResolver;
                context.GuidReferenceResolver   = shared.GuidReferenceResolver;
                context.IndexReferenceResolver  = shared.IndexReferenceResolver;
            }
        }
        catch (Exception e) { CoopLog.Debug($"Using default Odin settings for an object: {e.Message}"); }

        // Data from another machine: types are resolved through the safe binder.
        context.Binder = SafeBinder.Instance;

        // Returned as object; the caller casts to the type it expects.
        return SerializationUtility.DeserializeValue<object>(bytes, DataFormat.Binary, context);
    }

    /// <summary>
    /// Reads a GameSave with the save serializer, temporarily swapping in a safe deserialization
    /// context and putting the previous one back afterwards.
    /// </summary>
    private static GameSave DeserializeSave(byte[] raw)
    {
        var serializer = Serializer;
        // The old context is captured before the swap so the finally block can restore it even if
        // Deserialize throws. When the field lookup failed, SaveReadContext is null and both the
        // get and the sets are skipped.
        object previous = SaveReadContext?.GetValue(serializer);
        // Only the config and the reference resolvers are copied from the donor; the binder is
        // left as SafeOdin.Context created it.
        var context = SafeOdin.Context();
        var donor = previous as DeserializationContext;
        if (donor != null)
        {
            context.Config           = donor.Config;
            context.StringReferenceResolver = donor.StringReferenceResolver;
            context.GuidReferenceResolver   = donor.GuidReferenceResolver;
            context.IndexReferenceResolver  = donor.IndexReferenceResolver;
        }
        SaveReadContext?.SetValue(serializer, context);
        try
        {
            return serializer.Deserialize<GameSave>(raw);
        }
        finally
        {
            SaveReadContext?.SetValue(serializer, previous);
        }
    }
    /// <summary>
    /// Looked up once when the class is initialized.
    /// </summary>
    private static readonly FieldInfo SaveReadContext =
        AccessTools.Field(typeof(OdinBinaryFileSerializer), "deserializationContext");

    public static void RegisterHandlers()
    {
        // Must run after NetworkManager.Singleton exists, and before any transfer message arrives.
        var messaging = NetworkManager.Singleton.CustomMessagingManager;
        messaging.RegisterNamedMessageHandler(BeginMessage, OnBegin);
        messaging.RegisterNamedMessageHandler(ChunkMessage, OnChunk);
        messaging.RegisterNamedMessageHandler(ReadyMessage, OnReady);
    }

    /// <summary>
    /// incomingRawLength and incomingCompressed are not reset here; the next OnBegin overwrites
    /// them before they are read again.
    /// </summary>
    public static void Reset()
    {
        sendProgress.Clear();
        incoming = null;
        incomingChunks = 0;
        receivedChunks = 0;
    }

    // ---------------------------------------------------------------- host side

    /// <summary>
    /// Host: serialize and stream the world to a joiner.
    /// </summary>
    public static IEnumerator SendWorld(ulong clientId)
    {
        byte[] raw;
        int rawLength;
        bool compressed;
        try
        {
            // The client is marked as loading before packaging starts; the catch undoes this with
            // OnClientNotLoading on any failure.
            CoopSession.OnClientLoading(clientId);
            raw = SerializeHostWorld();
            ContainerSync.NoteWorldPacked(clientId);
            rawLength = raw.Length;
            // If compression fails, payload is the raw array and compressed is false, so
            // raw.Length equals rawLength, the relation OnBegin requires for uncompressed
            // transfers.
            compressed = TryCompress(raw, out var payload);
            raw = payload;
            CoopLog.Info($"World for player {clientId}: {rawLength / 1024} KB, sending {raw.Length / 1024} KB{(compressed ? " (gzip)" : "")}.");
        }
        catch (Exception e)
        {
            CoopSession.OnClientNotLoading(clientId);
            CoopSession.Status = $"Couldn't package your world: {e.Message}";
            CoopLog.Error("World transfer failed", e);
            yield break;
        }

        // Ceiling division; an empty payload gives 0 chunks, and then only the begin message is
        // sent.
        var chunks = (raw.Length + ChunkSize - 1) / ChunkSize;
        using (var writer = new FastBufferWriter(32, Allocator.Temp))
        {
            // The field order here must match the reads in OnBegin: four ints and one byte, 17
            // bytes, which fit in the 32-byte writer.
            var protocol = ProtocolVersion;
            writer.WriteValueSafe(protocol);
            writer.WriteValueSafe(rawLength);
            writer.WriteValueSafe(raw.Length);
            writer.WriteValueSafe(chunks);
            var compressedByte = (byte)(compressed ? 1 : 0);
            writer.WriteValueSafe(compressedByte);
            Send(BeginMessage, clientId, writer);
        }

        sendProgress[clientId] = 0f;
        for (var i = 0; i < chunks; i++)
        {
            // Checked before each chunk; if the joiner has gone, its progress entry is removed and
            // streaming stops.
            if (!IsConnected(clientId)) { sendProgress.Remove(clientId); yield break; }
            var offset = i * ChunkSize;
            var length = Math.Min(ChunkSize, raw.Length - offset);
            // The 16 extra bytes hold the index and length ints written ahead of the chunk data.
            using (var writer = new FastBufferWriter(length + 16, Allocator.Temp))
            {
                writer.WriteValueSafe(i);
                writer.WriteValueSafe(length);
                writer.WriteBytesSafe(raw, length, offset);
                Send(ChunkMessage, clientId, writer);
            }
            // For example, after the 3rd of 12 chunks, progress reads 0.25.
            sendProgress[clientId] = (i + 1f) / chunks;
            if ((i + 1) % ChunksPerFrame == 0) yield return null;
        }
        // Sending is done at this point, but the joiner has not yet loaded; OnReady reports that
        // later.
        sendProgress.Remove(clientId);
        CoopSession.Status = $"World sent to player {clientId}. Waiting for them to load...";
    }

    /// <summary>Client: tells the host the received world has been loaded.</summary>
    public static void SendReady()
    {
        using (var writer = new FastBufferWriter(4, Allocator.Temp))
        {
            // OnReady never reads this value; getting the message is the signal.
            var ready = 1;
            writer.WriteValueSafe(ready);
            Send(ReadyMessage, NetworkManager.ServerClientId, writer);
        }
    }

    /// <summary>
    /// The host's world as the joiner should receive it. The network players are stripped for
    /// the serialization and put back afterwards.
    /// </summary>
    private static byte[] SerializeHostWorld()
    {
        MoveSync.PutBackForJoiner();
        var gameSave = MainGame.Instance.GameSave;
        var stripped = NetworkPlayersStash.Strip(gameSave);
        try
        {
            // Runs after the players are stripped, so whatever it prepares reflects the save
            // without them.
            gameSave.OnBeforeSerialize();
            var raw = Serializer.Serialize(gameSave);
            if (raw == null || raw.Length == 0)
                throw new InvalidOperationException("the save serializer returned nothing (see the log above)");
            return raw;
        }
        finally
        {
            // Restored in finally so the players come back even if serialization throws; stripped
            // is null when nothing was removed.
            stripped?.Restore(gameSave);
        }
    }

    // ---------------------------------------------------------------- client side

    private static void OnBegin(ulong senderClientId, FastBufferReader reader)
    {
        if (CoopSession.Role != CoopRole.Client) return;
        reader.ReadValueSafe(out int protocol);
        reader.ReadValueSafe(out int rawLength);
        reader.ReadValueSafe(out int length);
        reader.ReadValueSafe(out int chunks);
        reader.ReadValueSafe(out byte compressedByte);
        // The version is checked before any other field is trusted.
        if (protocol != ProtocolVersion)
        {
            CoopSession.Status = $"The host runs a different version of the co-op mod (protocol {protocol}, you have {ProtocolVersion}).";
            CoopSession.Leave(true);
            return;
        }
        // The chunk count must equal the ceiling of length over ChunkSize, worked out in long so
        // lengths near int.MaxValue can't overflow; 100,000 bytes must announce 3 chunks. An
        // uncompressed transfer must also announce equal raw and payload lengths.
        if (length < 0 || rawLength < 0
            || chunks != (int)(((long)length + ChunkSize - 1) / ChunkSize)
            || (compressedByte == 0 && rawLength != length))
        {
            CoopSession.Status = "The host sent an invalid world description.";
            CoopLog.Warn($"Invalid world description: {rawLength} raw bytes, {length} bytes, {chunks} chunks.");
            CoopSession.Leave(true);
            return;
        }
        incomingRawLength = rawLength;
        incomingChunks = chunks;
        incomingCompressed = compressedByte != 0;
        // The buffer is sized to the payload once; each chunk is copied in at index * ChunkSize.
        incoming = new byte[length];
        receivedChunks = 0;
        CoopSession.Status = $"Downloading the host's world ({length / 1024} KB)...";
        CoopRunner.CloseMenus();
    }

    private static void OnChunk(ulong senderClientId, FastBufferReader reader)
    {
        // Chunks that arrive with no download in progress are dropped.
        if (CoopSession.Role != CoopRole.Client || incoming == null) return;
        reader.ReadValueSafe(out int index);
        reader.ReadValueSafe(out int length);
        // Each chunk must have exactly its expected size: for 100,000 bytes, indexes 0 and 1 need
        // 49,152 bytes and index 2 needs 1,696.
        if (index < 0 || index >= incomingChunks
            || length != Math.Min(ChunkSize, incoming.Length - index * ChunkSize))
        {
            // With incoming cleared, any later chunks of this transfer fail the check above and
            // are dropped.
            incoming = null;
            CoopSession.Status = "The host sent an invalid piece of the world.";
            CoopLog.Warn($"Invalid world chunk: index {index}, {length} bytes.");
            CoopSession.Leave(true);
            return;
        }
        reader.ReadBytesSafe(ref incoming, length, index * ChunkSize);
        receivedChunks++;
        CoopSession.Status = $"Downloading the host's world... {ReceiveProgress:P0}";
        // The world is decoded only once the count of accepted chunks reaches the announced total.
        if (receivedChunks < incomingChunks) return;

        // incoming is cleared before decoding, so IsReceiving turns false and stray chunks are
        // ignored during and after the decode.
        var raw = incoming;
        incoming = null;
        GameSave save;
        try
        {
            var serialized = incomingCompressed ? Decompress(raw, incomingRawLength) : raw;
            save = DeserializeSave(serialized);
        }
        catch (Exception e)
        {
            CoopSession.Status = $"Couldn't read the host's world: {e.Message}";
            CoopLog.Error("World transfer failed", e);
            CoopSession.Leave(true);
            return;
        }
        CoopLog.Info($"Received the host's world ({incomingRawLength / 1024} KB).");
        CoopSession.OnWorldReceived(save);
    }

    private static void OnReady(ulong senderClientId, FastBufferReader reader)
    {
        // Security: on a running host, any remote may send this. Only count it for a peer this
        // host actually admitted and sent a world to; anything else is ignored.
        if (CoopSession.Role == CoopRole.Host
            && (!PartnerProfiles.IsAdmitted(senderClientId)
                || PartnerProfiles.LobbyClients.Contains(senderClientId)))
        {
            CoopLog.Warn($"Client {senderClientId} said it was ready, but we never let it in or sent it the world: ignored.");
            return;
        }
        CoopSession.OnClientReady(senderClientId);
    }

    private static void Send(string name, ulong clientId, FastBufferWriter writer)
    {
        // Fragmented delivery lets a message be larger than one packet, and sequenced delivery
        // keeps the begin message ahead of its chunks.
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
            name, clientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
    }

    /// <summary>
    /// Whether the client is still connected, so that no chunks are sent to a joiner who has
    /// already left.
    /// </summary>
    private static bool IsConnected(ulong clientId)
    {
        var net = NetworkManager.Singleton;
        // Also false once the network manager is gone or has stopped listening.
        return net != null && net.IsListening && net.ConnectedClientsIds.Contains(clientId);
    }

    // ----------------------------------------------------- compression

    private static bool TryCompress(byte[] raw, out byte[] payload)
    {
        try
        {
            // Starting capacity is a third of the raw size; the stream grows if the output is
            // larger.
            using (var stream = new MemoryStream(raw.Length / 3))
            {
                // The gzip stream is disposed before ToArray so its final block is flushed into
                // the memory stream.
                using (var gzip = new GZipStream(stream, CompressionMode.Compress))
                    gzip.Write(raw, 0, raw.Length);
                payload = stream.ToArray();
                return true;
            }
        }
        catch (Exception e)
        {
            CoopLog.Warn($"Compression unavailable, sending the world uncompressed: {e.Message}");
            payload = raw;
            return false;
        }
    }

    private static byte[] Decompress(byte[] payload, int rawLength)
    {
        using (var gzip = new GZipStream(new MemoryStream(payload), CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            // Inflates in 48 KB reads.
            var buffer = new byte[ChunkSize];
            int nread;
            while ((nread = gzip.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Stops as soon as the output would pass the announced size, so an oversized
                // stream is never fully expanded in memory.
                if (output.Length + nread > rawLength)
                    throw new InvalidDataException($"world data is larger than announced ({rawLength} bytes)");
                output.Write(buffer, 0, nread);
            }
            // Short output is rejected too, so a successful result is exactly rawLength bytes.
            if (output.Length < rawLength)
                throw new EndOfStreamException($"world data ended early ({output.Length} of {rawLength} bytes)");
            return output.ToArray();
        }
    }
}

/// <summary>
/// Temporarily removes the network players from a GameSave so the transfer copy of the world
/// does not carry them, and puts them back afterwards.
/// </summary>
internal sealed class NetworkPlayersStash
{
    private NetworkPlayer hostPlayer;
    private List<NetworkPlayer> clientPlayers;

    public static NetworkPlayersStash Strip(GameSave gameSave)
    {
        // Returns null when there is nothing to strip, and callers treat a null stash as nothing
        // to restore.
        if (gameSave == null || (gameSave.hostPlayer == null && (gameSave.clientPlayers == null || gameSave.clientPlayers.Count == 0)))
            return null;
        // The list is copied because the save's own list is cleared in place next, and that same
        // list object stays in the save.
        var stash = new NetworkPlayersStash
        {
            hostPlayer = gameSave.hostPlayer,
            clientPlayers = gameSave.clientPlayers != null ? new List<NetworkPlayer>(gameSave.clientPlayers) : null,
        };
        gameSave.hostPlayer = null;
        gameSave.clientPlayers?.Clear();
        return stash;
    }

    public void Restore(GameSave gameSave)
    {
        gameSave.hostPlayer = hostPlayer;
        if (clientPlayers != null)
        {
            // Creates a list if the save has none, then appends, so any players added between
            // Strip and Restore end up ahead of the stashed ones.
            gameSave.clientPlayers ??= new List<NetworkPlayer>();
            gameSave.clientPlayers.AddRange(clientPlayers);
        }
    }
}

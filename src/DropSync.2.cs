using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using Sirenix.Serialization;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop;

// Keeps drops that lie on the ground in sync across a game: a salvaged plank dropped by one
// player shows up (and can be picked up) for the others, wherever they are.
//
// In a game with clients the host owns the ground. An add or remove that happens here is
// broadcast; adds and removes that arrive from other machines are applied too.
internal static class DropSync
{
	/// <summary>
	/// First byte of every GK2Coop.Drops message; both ends must agree on these values.
	/// </summary>
	private const byte OpAdd = 1, OpRemove = 2, OpMove = 3, OpCount = 4, OpRelease = 5;

	/// <summary>
	/// Collector id meaning nobody picked the drop up. No flight is shown for it.
	/// </summary>
	private const ulong NoCollector = ulong.MaxValue;

	private delegate void WriteBody(FastBufferWriter writer);

	private class Flight
	{
		public GameObject? Visual;
		public Transform? Target;
		public float Started, Speed;
	}

	private class Glide
	{
		public DropData Drop = null!;
		public string Scene = null!;
		public Vector3 Target;
	}

	private struct Claim
	{
		public ulong Owner;
		/// <summary>
		/// In Time.unscaledTime seconds, so a change of time scale doesn't stretch it.
		/// </summary>
		public float Until;
		public string Scene;
	}

	private struct HarvestHit
	{
		public ulong Who;
		public float At;
		public Vector3 Where;
	}

	private static readonly Dictionary<string, int> lastCounts = new();
	private static readonly List<Flight> flights = new();
	private static readonly Dictionary<string, Glide> gliding = new();
	private static readonly Dictionary<string, Vector3> lastPositions = new();

	// Nesting count while something picks up a drop that was sent to the host — set around that
	// removal, so the pickup can be recognised as a pickup.
	private static int localCollecting;

	// Who a drop goes to: a player recorded from their way of getting it.
	private static readonly Dictionary<string, HarvestHit> recentHits = new();

	// Drops held for the player whose work made them.
	private static readonly Dictionary<string, Claim> claims = new();

	private static readonly AccessTools.FieldRef<DropData, DropType> DropTypeField =
		AccessTools.FieldRefAccess<DropData, DropType>("dropType");

	// Whose the next things the player makes at a station are: a stack, one active process at a time.
	private static readonly List<ulong?> makingFor = new();

	private static readonly MethodInfo? CreateDropViewMethod =
		AccessTools.Method(typeof(GameScene), "CreateDropView");

	// Set while a drop is being thrown from overhead, so a client forwards it like one dropped by hand.
	public static bool DroppingOverhead;

	// Set while a drop from another machine is being added here.
	public static bool Mirroring;

	/// <summary>
	/// Not while applying a host message, or the client would send it back.
	/// </summary>
	private static bool ClientCanForward =>
		CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && !WorldSync.ApplyingRemote;

	// A client's copy of the host's world: the tech points lying around in it are left out.
	public static void OnPartnerWorld(GameSave? save)
	{
		var left = 0;
		// Cleared from every scene of the copy; a null save or list is skipped.
		foreach (var scene in save?.WorldData?.gameSceneDataList ?? [])
			if (scene?.techPointDrops is { Count: > 0 } points) { left += points.Count; points.Clear(); }
		if (left > 0) CoopLog.Info($"Left out {left} of the host's tech points lying around from our copy of the world.");
	}

	// Set while a building is being scrapped: what it returns goes to whoever scrapped it.
	private static int buildRemoving;
	public static void BeginLocalCollect() => localCollecting++;
	/// <summary>
	/// Never below zero, so an extra End can't offset the next Begin.
	/// </summary>
	public static void EndLocalCollect() => localCollecting = Math.Max(0, localCollecting - 1);

	// The collector a mirrored pickup came with, while it's being removed here. Deliberately not
	// localCollecting — that would make the tutorial's intro-drop filter think the local player
	// picked it up when it was somebody else.
	private static ulong? forwardedCollector;

	public static void BeginBuildRemove() => buildRemoving++;
	/// <summary>
	/// Never below zero, so an extra End can't offset the next Begin.
	/// </summary>
	public static void EndBuildRemove() => buildRemoving = Math.Max(0, buildRemoving - 1);

	// How far from the local player a client reports moves and count changes.
	private const float ClientReach = 6f;

	// How close a talk reward must be to the player to go to a partner's bag.
	private const float AtHostsFeet = 2.5f;

	// How long a hit on an object counts as work on it.
	private const float HitMemorySeconds = 4f;

	// Only hits this close to where a drop appears count as work for it.
	private const float HarvestRange = 3.5f;

	// How close a player must be to count as the one nearest to the work.
	private const float WorkRange = 4f;

	internal static void NoteHarvestHit(WgoData? data, ulong who)
	{
		if (CoopSession.Role != CoopRole.Host || data?.UniqueId == null) return;
		// Pruned only past 64 entries, and only of stale hits, so the map can stay larger while
		// its hits are fresh.
		recentHits[data.UniqueId.Id] = new HarvestHit { Who = who, At = Time.unscaledTime, Where = data.Position };
		if (recentHits.Count > 64)
			foreach (var key in recentHits.Where(p => Time.unscaledTime - p.Value.At > HitMemorySeconds).Select(p => p.Key).ToList())
				recentHits.Remove(key);
	}

	// What a scrapped building returns stays reserved this long.
	private const float BuildClaimSeconds = 30f;

	/// <summary>
	/// A null is still pushed when not hosting or nobody is ready, so each EndMakeDrop pops its own
	/// entry.
	/// </summary>
	public static void BeginMakeDrop(WgoData? data) =>
		makingFor.Add(CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients ? null : WorkerOf(data));
	/// <summary>
	/// An unmatched End is ignored.
	/// </summary>
	public static void EndMakeDrop() { if (makingFor.Count > 0) makingFor.RemoveAt(makingFor.Count - 1); }

	// Who a drop an object makes belongs to: whoever is scrapping a building, the player at the
	// station, the last recent hit on it, its recent worker, or else the nearest player.
	private static ulong? WorkerOf(WgoData? data)
	{
		// Whatever scrapping returns goes to the local player.
		if (buildRemoving > 0) return CoopNetwork.LocalClientId;
		// Work done by a zombie belongs to nobody.
		if (data == null || data.Worker is ZombieWgoData) return null;
		var doer = CraftSync.Doer;
		if (doer != null) return doer;
		if (data.UniqueId != null && recentHits.TryGetValue(data.UniqueId.Id, out var hit)
			&& Time.unscaledTime - hit.At <= HitMemorySeconds)
			return hit.Who;
		var recentWorker = CraftSync.RecentWorker(data);
		if (recentWorker != null) return recentWorker;
		return NearestPlayer(data.Position);
	}

	private static ulong? NearestPlayer(Vector3 position)
	{
		ulong? best = null;
		// WorkRange squared: only players within 4 units count. The host is taken first and a
		// client must be strictly nearer, so a tie goes to the host.
		var bestDist = WorkRange * WorkRange;
		var hostBody = MainGame.PlayerController?.PhysicalBody;
		if (hostBody != null && (hostBody.transform.position - position).sqrMagnitude <= bestDist)
		{
			best = CoopNetwork.LocalClientId;
			bestDist = (hostBody.transform.position - position).sqrMagnitude;
		}
		foreach (var client in CoopSession.ReadyClients)
		{
			var remote = PlayerSync.Get(client);
			if (remote == null || !remote.HasState || remote.StandingIn) continue;
			var dist = (remote.Target - position).sqrMagnitude;
			if (dist < bestDist) { best = client; bestDist = dist; }
		}
		return best;
	}

	private static ulong? LastHitNear(Vector3 position)
	{
		var now = Time.unscaledTime;
		ulong? best = null;
		var bestWhen = 0f;
		foreach (var hit in recentHits.Values)
			if (now - hit.At <= HitMemorySeconds && (hit.Where - position).sqrMagnitude <= HarvestRange * HarvestRange
				&& (best == null || hit.At > bestWhen))
			{ best = hit.Who; bestWhen = hit.At; }
		return best;
	}

	/// <summary>
	/// Only drops no player dropped, with no special type, and not large, can be reserved.
	/// </summary>
	private static bool Claimable(DropData? drop) =>
		drop?.UniqueId != null && drop.Item?.Definition != null &&
		!drop.IsDroppedFromPlayer && drop.DropType == DropType.None && drop.Size != ItemSize.Large;

	// Reserves a fresh drop for whoever's work made it.
	private static Claim? ClaimIfWorked(string sceneId, DropData drop)
	{
		if (!Claimable(drop)) return null;
		// The innermost BeginMakeDrop wins. A null pushed there means no owner, with no fallback
		// to hits.
		var who = makingFor.Count > 0 ? makingFor[^1] : LastHitNear(drop.Position);
		if (who == null) return null;
		// Scrapping gives 30 s. Otherwise the local player gets 3 s and a partner 3 + 1 = 4 s.
		var seconds = buildRemoving > 0 ? BuildClaimSeconds : ClaimSeconds + (who == CoopNetwork.LocalClientId ? 0 : ClaimTripSeconds);
		var claim = new Claim { Owner = who.Value, Until = Time.unscaledTime + seconds, Scene = sceneId };
		claims[drop.UniqueId.Id] = claim;
		CoopLog.Debug($"Drop {drop.Id} ({drop.UniqueId.Id}) is {OwnerName(who.Value)}'s work: left for them for {seconds:0} s.");
		return claim;
	}

	private static string OwnerName(ulong owner) =>
		owner == CoopNetwork.LocalClientId ? "our" : PlayerSync.Get(owner)?.Label ?? PartnerProfiles.NameOf(owner) ?? $"player {owner}";

	// How long a drop stays reserved for whoever's work made it.
	private const float ClaimSeconds = 3f;

	// On top of ClaimSeconds for a partner, for the message to reach them.
	private const float ClaimTripSeconds = 1f;

	private const float ClaimCheckInterval = 0.2f;
	private static float nextClaimCheck;

	// Set while a drop a client sent is added on the host, so it isn't reserved for anyone.
	private static bool addingPartnersDrop;

	// Counts of messages sent and applied, for diagnostics.
	public static int Sent, Applied;

	private static void TickClaims()
	{
		if (claims.Count == 0 || Time.unscaledTime < nextClaimCheck) return;
		nextClaimCheck = Time.unscaledTime + ClaimCheckInterval;
		if (CoopSession.Role == CoopRole.None) { claims.Clear(); return; }
		var me = CoopNetwork.LocalClientId;
		var bag = MainGame.PlayerController?.PlayerData?.inventory;
		foreach (var pair in claims.ToList())
		{
			var claim = pair.Value;
			// Expired claims are dropped on every machine. Only the owner's machine checks its own
			// bag.
			if (Time.unscaledTime > claim.Until) { claims.Remove(pair.Key); continue; }
			if (claim.Owner != me || bag == null) continue;
			var drop = MainGame.WorldData?.GetGameSceneDataById(claim.Scene)?.droppedItems
				.FirstOrDefault(d => d?.UniqueId != null && d.UniqueId.Id == pair.Key);
			if (drop?.Item == null) { claims.Remove(pair.Key); continue; }
			// Resource drops are never released for lack of room. Others are released when one
			// more of the item doesn't fit.
			if (!drop.IsResDrop && !bag.CanAddItemToInventory(drop.Item.id, 1))
			{
				claims.Remove(pair.Key);
				SendRelease(claim.Scene, pair.Key, null);
				CoopLog.Debug($"No room in our bag for {drop.Id} ({pair.Key}): free for anyone.");
			}
		}
	}

	private static void SendRelease(string sceneId, string uid, ulong? except)
	{
		// A using-declared local is read-only and can't be passed by ref, so it is copied to w.
		using var writer = CoopMessages.NewWriter();
		var w = writer;
		byte op = OpRelease;
		w.WriteValueSafe(in op);
		CoopMessages.WriteString(ref w, sceneId);
		CoopMessages.WriteString(ref w, uid);
		if (CoopSession.Role == CoopRole.Host) CoopMessages.SendToReadyClients("GK2Coop.Drops", w, NetworkDelivery.ReliableSequenced, except);
		else CoopMessages.SendToHost("GK2Coop.Drops", w, NetworkDelivery.ReliableSequenced);
		Sent++;
	}

	// A partner finishing a talk can be rewarded with a single item and a count. That would land
	// in this game's world as a loose item, so it's sent to their bag instead.
	public static bool SendTalkReward(Item? item, string worldId, Vector3 pos)
	{
		var owner = StorySync.PartnerTalkOwner;
		var player = MainGame.PlayerController?.PlayerData;
		if (owner == null || player == null || item?.Definition == null || item.Count <= 0 ||
		    worldId != player.currentGameSceneId) return false;
		// Big items, tech points, resources and bodies stay on the ground as usual.
		var def = item.Definition;
		if (CraftSync.IsBig(item) || def.isTechPoint || item.id.StartsWith("game_res_", StringComparison.Ordinal) || def.itemGroupIds.Contains("body")) return false;
		// 2.5 squared is 6.25.
		if ((pos - player.position.Value).sqrMagnitude > AtHostsFeet * AtHostsFeet) return false;
		// The bag gets a copy. If the copy isn't an Item, a plain item with the same id and count
		// is used instead.
		var copy = SerializationUtility.CreateCopy(item) as Item ?? new Item(item.id, item.Count);
		if (!CraftSync.SendToBag(owner.Value, [copy], "a talk"))
			return false;
		CoopLog.Info($"{item.id} x{item.Count} from {PartnerProfiles.NameOf(owner.Value) ?? "a partner"}'s talk: sent to their bag.");
		return true;
	}

	public static bool StandingInForHost => CoopSession.Role == CoopRole.Client && StandIn.HidesOwnCharacter;

	public static bool ReservedForAnother(DropData? drop)
	{
		if (CoopSession.Role == CoopRole.None || claims.Count == 0 || drop?.UniqueId == null || !claims.TryGetValue(drop.UniqueId.Id, out var claim)) return false;
		if (claim.Owner == CoopNetwork.LocalClientId) return false;
		// A claim lapses when it runs out or its owner has left.
		if (Time.unscaledTime > claim.Until || CoopSession.Role == CoopRole.Host && !CoopSession.ReadyClients.Contains(claim.Owner))
		{ claims.Remove(drop.UniqueId.Id); return false; }
		return true;
	}

	public static void Reset()
	{
		foreach (var flight in flights)
			if (flight.Visual != null) UnityEngine.Object.Destroy(flight.Visual);
		flights.Clear();
		recentHits.Clear();
		claims.Clear();
		makingFor.Clear();
		nextClaimCheck = 0f;
		Sent = 0;
		Applied = 0;
		lastPositions.Clear();
		lastCounts.Clear();
		gliding.Clear();
		localCollecting = 0;
		forwardedCollector = null;
	}

	// How often the ground is checked for moves and count changes.
	private const float MoveCheckInterval = 0.1f;
	private static float nextMoveCheck;

	public static void Tick()
	{
		TickFlights();
		TickClaims();
		var hostSends = CoopSession.Role == CoopRole.Host && CoopSession.HasWorldClients && CoopSession.IsInGame;
		var clientSends = ClientCanForward;
		if (!hostSends && !clientSends) return;
		GlideDrops();
		if (Time.unscaledTime < nextMoveCheck) return;
		nextMoveCheck = Time.unscaledTime + MoveCheckInterval;

		// The host watches every place a client is in; a client only its own.
		var watched = new HashSet<string>();
		if (hostSends)
			foreach (var client in CoopSession.ReadyClients)
			{
				var theirs = PlayerSync.Get(client)?.Scene;
				if (!string.IsNullOrEmpty(theirs)) watched.Add(theirs);
			}
		// A client always watches its own place. The host adds its own only while a client is
		// still loading.
		if (!hostSends || CoopSession.HasLoadingClients)
		{
			var own = MainGame.PlayerController?.PlayerData?.currentGameSceneId;
			if (!string.IsNullOrEmpty(own)) watched.Add(own);
		}
		var body = MainGame.PlayerController?.PhysicalBody;
		var me = body != null ? body.transform.position : Vector3.zero;

		foreach (var sceneId in watched)
		{
			var scene = MainGame.WorldData?.GetGameSceneDataById(sceneId);
			if (scene == null) continue;
			foreach (var drop in scene.droppedItems.ToList())
			{
				if (drop?.UniqueId == null) continue;
				var uid = drop.UniqueId.Id;
				var pos = drop.Position;
				// The host reports everything it watches. A client reports only within ClientReach
				// (6 units, 36 squared).
				var inReach = hostSends || (pos - me).sqrMagnitude <= ClientReach * ClientReach;
				// 0.0025 is 0.05 squared, so moves under 0.05 units aren't sent. A drop seen for
				// the first time is only recorded, never sent as a move.
				if (lastPositions.TryGetValue(uid, out var last) && (last - pos).sqrMagnitude > 0.0025f && inReach)
					SendMove(sceneId, uid, pos, null);
				lastPositions[uid] = pos;
				var count = drop.Count;
				// As with moves, a first sighting is only recorded. A count of zero or less is
				// never sent.
				if (lastCounts.TryGetValue(uid, out var lastCount) && lastCount != count && count > 0 && inReach)
					SendCount(sceneId, uid, count, null);
				lastCounts[uid] = count;
			}
		}
	}

	private static void SendMove(string sceneId, string uid, Vector3 position, ulong? except)
	{
		using var writer = CoopMessages.NewWriter();
		var w = writer;
		byte op = OpMove;
		w.WriteValueSafe(in op);
		CoopMessages.WriteString(ref w, sceneId);
		CoopMessages.WriteString(ref w, uid);
		CoopMessages.WriteVector3(ref w, position);
		// The except id keeps a relayed change from going back to the client that reported it.
		if (CoopSession.Role == CoopRole.Host) CoopMessages.SendToWorldClients("GK2Coop.Drops", w, NetworkDelivery.ReliableFragmentedSequenced, except);
		else CoopMessages.SendToHost("GK2Coop.Drops", w, NetworkDelivery.ReliableSequenced);
	}

	private static void SendCount(string sceneId, string uid, int count, ulong? except)
	{
		using var writer = CoopMessages.NewWriter();
		var w = writer;
		byte op = OpCount;
		w.WriteValueSafe(in op);
		CoopMessages.WriteString(ref w, sceneId);
		CoopMessages.WriteString(ref w, uid);
		w.WriteValueSafe(in count);
		if (CoopSession.Role == CoopRole.Host) CoopMessages.SendToWorldClients("GK2Coop.Drops", w, NetworkDelivery.ReliableFragmentedSequenced, except);
		else CoopMessages.SendToHost("GK2Coop.Drops", w, NetworkDelivery.ReliableSequenced);
		Sent++;
	}

	// A pickup by a visible remote player: a stripped copy of the drop's view flies to them.
	private static void FlyToCollector(string sceneId, DropData drop, ulong collector)
	{
		// No flight for NoCollector or for ourselves.
		if (collector == NoCollector || collector == CoopNetwork.LocalClientId || drop?.Item == null) return;
		var player = PlayerSync.Get(collector);
		if (player == null || player.Body == null || !player.Visible) return;
		try
		{
			var scene = LazyBearTechnology.LazySingleton<GameSceneManager>.Instance.LoadedGameScenes.FirstOrDefault(s => s != null && s.Id == sceneId);
			if (scene == null || !scene.TryGetDropView(drop.Item, out var view) || view == null) return;
			// Copied under an inactive parent, so none of the copy's scripts wake up.
			var holder = new GameObject("GK2Coop flyaway");
			holder.SetActive(false);
			var copy = UnityEngine.Object.Instantiate(view.gameObject, view.transform.position, view.transform.rotation, holder.transform);
			StripToVisuals(copy);
			// The copy leaves the inactive holder only after stripping, because leaving it wakes
			// the copy.
			copy.transform.SetParent(null, true);
			UnityEngine.Object.Destroy(holder);
			copy.name = "GK2Coop flyaway " + drop.Id;
			flights.Add(new Flight { Visual = copy, Target = player.Body.transform, Started = Time.unscaledTime, Speed = 1f });
		}
		catch (Exception e) { CoopLog.Warn("Couldn't show " + drop.Id + " flying to " + player.Label + ": " + e.Message); }
	}

	private static void StripToVisuals(GameObject root)
	{
		// Joints go before the rigidbodies they depend on. DestroyImmediate, not Destroy, so
		// everything is gone before the copy becomes active.
		foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
			if (behaviour != null) UnityEngine.Object.DestroyImmediate(behaviour);
		foreach (var joint in root.GetComponentsInChildren<Joint>(true))
			UnityEngine.Object.DestroyImmediate(joint);
		foreach (var collider in root.GetComponentsInChildren<Collider>(true))
			UnityEngine.Object.DestroyImmediate(collider);
		foreach (var rigidbody in root.GetComponentsInChildren<Rigidbody>(true))
			UnityEngine.Object.DestroyImmediate(rigidbody);
		foreach (var component in root.GetComponentsInChildren<Component>(true))
		{
			if (component == null || component is Transform || component is Renderer || component is MeshFilter || component is UnityEngine.Rendering.SortingGroup) continue;
			// A component that another one still needs can't be removed; it is skipped.
			try { UnityEngine.Object.DestroyImmediate(component); }
			catch { }
		}
	}

	private static void TickFlights()
	{
		for (var i = flights.Count - 1; i >= 0; i--)
		{
			var flight = flights[i];
			if (flight.Visual == null) { flights.RemoveAt(i); continue; }
			var t = flight.Visual.transform;
			// A flight ends after 1.2 s, when its target is gone, when within one step of it, or
			// when more than 8 units away.
			var done = Time.unscaledTime - flight.Started > 1.2f || flight.Target == null;
			// Aims half a unit above the target. With no target the offset is zero.
			var toTarget = (flight.Target != null ? flight.Target.position + Vector3.up * 0.5f : t.position) - t.position;
			// The step is (3 + Speed) units per second, and Speed grows 0.2 per frame: 4.2 on the
			// first frame.
			flight.Speed += 0.2f;
			var step = (3f + flight.Speed) * Time.deltaTime;
			if (done || toTarget.magnitude <= Mathf.Max(0.1f, step) || toTarget.magnitude > 8f)
			{
				UnityEngine.Object.Destroy(flight.Visual);
				flights.RemoveAt(i);
			}
			else t.position += toTarget.normalized * step;
		}
	}

	private static void ApplyMove(string sceneId, DropData drop, Vector3 position)
	{
		drop.Position = position;
		// Recorded so the next check doesn't send this move back as a local one.
		lastPositions[drop.UniqueId.Id] = position;
		gliding[drop.UniqueId.Id] = new Glide { Drop = drop, Scene = sceneId, Target = position };
	}

	// A moved drop's view slides to where it now lies instead of jumping there.
	private static void GlideDrops()
	{
		if (gliding.Count == 0) return;
		// Easing that doesn't depend on frame rate. At 60 fps dt ≈ 0.0167, so 1 − e^(−0.233) ≈
		// 0.21 of the way is covered per frame.
		var blend = 1f - Mathf.Exp(-14f * Time.deltaTime);
		var loaded = LazyBearTechnology.LazySingleton<GameSceneManager>.Instance.LoadedGameScenes;
		foreach (var pair in gliding.ToList())
		{
			var glide = pair.Value;
			var scene = loaded.FirstOrDefault(s => s != null && s.Id == glide.Scene);
			if (scene == null || !scene.TryGetDropView(glide.Drop.Item, out var view) || view == null)
			{ gliding.Remove(pair.Key); continue; }
			var at = view.transform.position;
			// Within 0.02 units (0.0004 squared) it has arrived. More than 5 units off (25
			// squared) it jumps straight there.
			var arrived = (glide.Target - at).sqrMagnitude < 0.0004f || (glide.Target - at).sqrMagnitude > 25f;
			var next = arrived ? glide.Target : Vector3.Lerp(at, glide.Target, blend);
			view.transform.position = next;
			var rigidbody = view.GetComponent<Rigidbody>();
			if (rigidbody != null)
			{
				rigidbody.position = next;
				// Stops the body's own velocity from moving it off the glide.
				rigidbody.linearVelocity = Vector3.zero;
			}
			glide.Drop.Position = next;
			// With the recorded and actual positions equal, Tick doesn't report the glide as a
			// local move.
			lastPositions[pair.Key] = next;
			if (arrived) gliding.Remove(pair.Key);
		}
	}

	public static void OnLocalAdd(string sceneId, DropData drop)
	{
		if (drop?.Item == null || drop.UniqueId == null) return;
		if (WorldSync.ApplyingRemote) return;
		var hostRelays = CoopSession.Role == CoopRole.Host && CoopSession.HasWorldClients;
		// A client forwards only what the player dropped or threw.
		var clientRelays = ClientCanForward && (drop.IsDroppedFromPlayer || DroppingOverhead);
		if (!hostRelays && !clientRelays) return;
		// Held at once: the claim rides in the same message as the add (below).
		var claim = hostRelays && !addingPartnersDrop ? ClaimIfWorked(sceneId, drop) : null;
		byte[] itemBytes;
		// Serialized before sending, so a failure sends nothing.
		try { itemBytes = SerializationUtility.SerializeValue(drop.Item, DataFormat.Binary); }
		catch (Exception e) { CoopLog.Error($"Serializing drop {drop.Id} failed", e); return; }

		Send(w =>
		{
			byte op = OpAdd;
			w.WriteValueSafe(in op);
			CoopMessages.WriteString(ref w, sceneId);
			CoopMessages.WriteString(ref w, drop.UniqueId.Id);
			CoopMessages.WriteVector3(ref w, drop.Position);
			int type = (int)drop.DropType;
			w.WriteValueSafe(in type);
			CoopMessages.WriteBytes(ref w, itemBytes);
			if (claim != null)
			{
				ulong owner = claim.Value.Owner;
				w.WriteValueSafe(in owner);
				// Never less than ClaimSeconds, so the receiver holds the drop at least 3 s even
				// if time has passed here.
				float seconds = Mathf.Max(ClaimSeconds, claim.Value.Until - Time.unscaledTime);
				w.WriteValueSafe(in seconds);
			}
		});
		CoopLog.Debug($"Drop added: {drop.Id} x{drop.Count} ({drop.UniqueId.Id}) in '{sceneId}' at {drop.Position}{(clientRelays && !hostRelays ? " (sent to host)" : "")}.");
	}

	public static void OnLocalRemove(string sceneId, DropData drop, bool wasOnGround = true)
	{
		if (drop?.UniqueId == null) return;
		// Any removal ends a claim, even one applied from elsewhere.
		claims.Remove(drop.UniqueId.Id);
		// Removals from another machine, or of drops that weren't on the ground, aren't sent.
		if (WorldSync.ApplyingRemote || !wasOnGround) return;
		if (!((CoopSession.Role == CoopRole.Host && CoopSession.HasWorldClients) || ClientCanForward)) return;

		// Every player has their own copy of the intro's drops.
		if (localCollecting > 0 && forwardedCollector == null && TutorialSync.Active && CoopSession.Role == CoopRole.Client && TutorialSync.SharedInIntro(drop.Item))
		{
			CoopLog.Debug($"Tutorial: picked up our own copy of {drop.Id}; the others keep theirs.");
			return;
		}
		// A mirrored pickup keeps its collector. A local pickup names us. Anything else goes as
		// NoCollector.
		var collector = forwardedCollector ?? (localCollecting > 0 ? CoopNetwork.LocalClientId : NoCollector);
		Send(w =>
		{
			byte op = OpRemove;
			w.WriteValueSafe(in op);
			CoopMessages.WriteString(ref w, sceneId);
			CoopMessages.WriteString(ref w, drop.UniqueId.Id);
			w.WriteValueSafe(in collector);
		});
		CoopLog.Debug($"Drop removed: {drop.Id} ({drop.UniqueId.Id}) in '{sceneId}'{(collector != NoCollector ? $", picked up by {collector}" : "")}.");
	}

	private static void Send(WriteBody write)
	{
		using var w = CoopMessages.NewWriter();
		write(w);
		if (CoopSession.Role == CoopRole.Host) CoopMessages.SendToWorldClients("GK2Coop.Drops", w, NetworkDelivery.ReliableSequenced);
		else CoopMessages.SendToHost("GK2Coop.Drops", w, NetworkDelivery.ReliableSequenced);
		Sent++;
	}

	// A zombie body with no record of it in this game, living or stored.
	public static bool UnknownZombie(Item? item) =>
		item?.UniqueId != null && item.Definition?.isLinkedToWgo == true &&
		MainGame.ZombieSystemData is { } zsd && zsd.GetZombie(item.UniqueId) == null && ZombieStore.Stored(item.UniqueId) == null;

	private static void SendRemoveTo(string sceneId, string uid, ulong clientId)
	{
		using var writer = CoopMessages.NewWriter();
		var w = writer;
		byte op = OpRemove;
		w.WriteValueSafe(in op);
		CoopMessages.WriteString(ref w, sceneId);
		CoopMessages.WriteString(ref w, uid);
		ulong none = NoCollector;
		w.WriteValueSafe(in none);
		CoopMessages.SendTo("GK2Coop.Drops", clientId, w, NetworkDelivery.ReliableSequenced);
		Sent++;
	}

	// On the host, before a drop is added: a large item whose id is already on this ground is
	// either left out or given its own id.
	public static bool BeforeAdd(GameSceneData? scene, DropData? drop)
	{
		try
		{
			var item = drop?.Item;
			if (CoopSession.Role != CoopRole.Host || WorldSync.ApplyingRemote || item?.UniqueId == null || scene?.droppedItems == null || item.Definition == null || item.Definition.itemSize != ItemSize.Large) return true;
			var guid = item.UniqueId.Guid;
			var existing = scene.droppedItems.FirstOrDefault(d => d?.Item?.UniqueId != null && d.Item.UniqueId.Guid == guid);
			if (existing == null) return true;
			// The same drop or item again, or one linked to a world object, is refused. Any other
			// duplicate gets a new id and goes down.
			if (existing == drop || existing.Item == item || item.Definition.isLinkedToWgo)
			{
				CoopLog.Warn(item.id + " (" + item.UniqueId.Id + ") is already on the ground in '" + scene.id + "': this second drop of it is left out.");
				return false;
			}
			var was = item.UniqueId.Id;
			BodyCopies.GiveOwnId(item);
			CoopLog.Warn("Another " + item.id + " with the id " + was + " is already on the ground in '" + scene.id + "': this one gets its own (" + item.UniqueId.Id + ").");
			return true;
		}
		catch (Exception e) { CoopLog.Debug("Checking a drop's id failed: " + e.Message); return true; }
	}

	// A drop view whose drop is gone from the ground is taken away instead of picked up, and the
	// drop with the same id that does lie there is shown again.
	public static bool RefuseGhostPickup(DropView? view)
	{
		var data = view != null ? view.Data : null;
		if (data == null) return false;
		var ground = MainGame.WorldData?.GetGameSceneDataById(data.WorldId);
		// A drop still waiting in queuedDrops counts as present.
		if (ground == null || ground.droppedItems.Contains(data) || ((ground.queuedDrops ?? []).Contains(data))) return false;
		CoopLog.Warn($"A {data.Id} ({data.UniqueId?.Id}) still showed on the ground after it was gone: taken away instead of picked up.");
		try
		{
			view!.DespawnView();
			var replacement = data.UniqueId == null ? null : ground.droppedItems.FirstOrDefault(d => d?.UniqueId != null && d.UniqueId.Guid == data.UniqueId.Guid);
			var scene = replacement == null ? null : LazyBearTechnology.LazySingleton<GameSceneManager>.Instance.LoadedGameScenes.FirstOrDefault(s => s != null && s.Id == data.WorldId);
			// A fresh view is made only if the replacement has none.
			if (scene != null && !scene.TryGetDropView(replacement!.Item, out var existing))
			{
				// Skipped if the method wasn't found.
				CreateDropViewMethod?.Invoke(scene, [replacement!]);
				CoopLog.Info($"The {replacement.Id} that is on the ground there shows again.");
			}
		}
		catch (Exception e) { CoopLog.Debug("Clearing a stale drop view failed: " + e.Message); }
		return true;
	}

	public static void OnDrops(ulong sender, FastBufferReader reader)
	{
		reader.ReadValueSafe(out byte op);
		string sceneId = CoopMessages.ReadString(ref reader), uid = CoopMessages.ReadString(ref reader);
		var fromHost = CoopSession.Role == CoopRole.Client;
		// Until a client is in the world, host messages are dropped.
		if (fromHost) { if (!CoopSession.ClientInWorld) return; }

		var scene = MainGame.WorldData?.GetGameSceneDataById(sceneId);
		if (scene == null) { CoopLog.Debug($"Drop {op} for unknown area '{sceneId}'."); return; }
		var drop = scene.droppedItems.FirstOrDefault(d => d?.UniqueId != null && d.UniqueId.Id == uid);

		bool wasApplying = WorldSync.ApplyingRemote;
		// On a client, host messages are marked as remote so the local hooks don't send them back.
		// On the host this stays false while a client's change is applied, so OnLocalAdd and
		// OnLocalRemove don't stop early for it and can pass it on to the other clients. The
		// finally restores the earlier value, also on the early returns below.
		WorldSync.ApplyingRemote = fromHost;
		try
		{
			if (op == OpAdd)
			{
				var pos = CoopMessages.ReadVector3(ref reader);
				reader.ReadValueSafe(out int type);
				byte[] bytes = CoopMessages.ReadBytes(ref reader);
				// The owner and seconds follow the add only when the host reserved the drop, so
				// they are read only if bytes remain, and only from the host.
				if (fromHost && reader.Position < reader.Length)
				{
					reader.ReadValueSafe(out ulong owner); reader.ReadValueSafe(out float seconds);
					// Capped at BuildClaimSeconds (30 s). A drop already lying here gets no new
					// claim.
					if (drop == null && seconds > 0) claims[uid] = new Claim { Owner = owner, Until = Time.unscaledTime + Mathf.Min(seconds, BuildClaimSeconds), Scene = sceneId };
				}
				// An id already on this ground isn't added twice; the finally still restores
				// ApplyingRemote.
				if (drop != null) return;
				var deserialized = SafeOdin.Deserialize<Item>(bytes);
				// A client's drop must lie within its reach.
				if (!fromHost && !HostGuard.Near(sender, pos, "a dropped " + (deserialized?.id ?? "item"))) return;
				// A body with no record in the host's game must not go down.
				if (!fromHost && UnknownZombie(deserialized)) { CoopLog.Warn(OwnerName(sender) + " put down zombie " + uid + ", which isn't in the host's game: taken off their ground."); SendRemoveTo(sceneId, uid, sender); return; }
				var newDrop = new DropData(deserialized, pos, sceneId);
				// dropType is written directly through the field ref.
				DropTypeField(newDrop) = (DropType)type;
				// Keeps OnLocalAdd on the host from reserving a client's own drop for whoever
				// worked nearby. Both flags are cleared even if the add throws.
				addingPartnersDrop = !fromHost;
				Mirroring = true; try { scene.AddDrop(newDrop); } finally { addingPartnersDrop = false; Mirroring = false; }
				Applied++;
				CoopLog.Debug($"Mirrored drop {deserialized?.id} x{deserialized?.Count} ({uid}) from {(fromHost ? "host" : $"client {sender}")}.");
			}
			else if (op == OpMove)
			{
				var newPos = CoopMessages.ReadVector3(ref reader);
				// A client's move must start and end within its reach.
				if (drop != null && (fromHost || HostGuard.Near(sender, drop.Position, "a dropped " + drop.Item?.id) && HostGuard.Near(sender, newPos, "a dropped " + drop.Item?.id))) { ApplyMove(sceneId, drop, newPos); if (!fromHost) SendMove(sceneId, uid, newPos, sender); }
			}
			else if (op == OpCount)
			{
				reader.ReadValueSafe(out int count);
				if (drop?.Item != null && count > 0 && drop.Count != count && (fromHost || HostGuard.Near(sender, drop.Position, "a dropped " + drop.Item.id)))
				{
					drop.Item.Count = count;
					drop.NotifyCountChanged();
					// Recorded so Tick doesn't send this count back.
					lastCounts[uid] = count;
					Applied++;
					if (!fromHost) SendCount(sceneId, uid, count, sender);
				}
			}
			else if (op == OpRemove)
			{
				reader.ReadValueSafe(out ulong collector);
				if (drop == null) return;
				// A client can only name itself as the collector.
				if (!fromHost && collector != NoCollector) collector = sender;
				// The host picking up an intro drop: we get ours too.
				if (fromHost && collector == 0 && CoopSession.Role == CoopRole.Client && TutorialSync.Active && drop.Item != null && !drop.IsResDrop && TutorialSync.SharedInIntro(drop.Item))
				{
					TutorialSync.GiveToMe(SerializationUtility.CreateCopy(drop.Item) as Item ?? new Item(drop.Item.id, drop.Item.Count));
					CoopLog.Info($"Tutorial: the host picked up {drop.Item.id} x{drop.Item.Count}; we get ours too.");
				}
				FlyToCollector(sceneId, drop, collector);
				// Lets OnLocalRemove on the host pass the client's collector on instead of
				// NoCollector or the host's id. It is cleared in the finally even if the removal
				// throws.
				forwardedCollector = fromHost ? null : collector;
				try { MainGame.Instance.dropSystem.RemoveDrop(drop, sceneId); }
				finally { forwardedCollector = null; }
				Applied++;
				CoopLog.Debug($"Mirrored pickup of {drop.Id} ({uid}) from {(fromHost ? "host" : $"client {sender}")}.");
			}
			else if (op == OpRelease && claims.TryGetValue(uid, out var claim) && (fromHost || claim.Owner == sender))
			{
				claims.Remove(uid);
				if (!fromHost) SendRelease(sceneId, uid, sender);
				CoopLog.Debug($"{OwnerName(claim.Owner)} has no room for {drop?.Id ?? uid}: free for anyone.");
			}
		}
		catch (Exception e) { CoopLog.Error($"Applying drop {op} {uid} failed", e); }
		finally { WorldSync.ApplyingRemote = wasApplying; }
	}
}

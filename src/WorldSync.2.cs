/*
 * Keeps world objects, their states and values, and the town's houses in step between the host and
 * its clients over one message channel. Local changes come in through OnLocalChange,
 * MarkStateDirty, OnResChanged and the house and perk hooks. They are queued in id-keyed
 * collections (pending adds, dirty states, client values) that Tick drains each frame, or they are
 * sent at once. OnWorld reads each incoming message's first byte and hands it to the state, value,
 * perk, military, lift or house handler, or decodes it as a Change that the host checks in Refuse
 * and then performs in Apply. The ApplyingRemote and applyingState flags hold back re-sending
 * while an incoming change is applied. Reset clears all of this shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
	/// <summary>
	/// Keeps the world objects in step between the host and the clients: objects the host
	/// builds, alters or destroys are sent to the connected clients, those a client builds
	/// go to the host, and the objects' state and values and the town's houses follow.
	/// </summary>
	internal static class WorldSync
	{
		/// <summary>
		/// The first byte of a world message. These values share one byte space with the other op
		/// constants in this class and with MoveSync.OpLifted, and OnWorld tests all of those
		/// before decoding the rest as a Change.
		/// </summary>
		public enum Op : byte { Remove = 1, Replace = 2, Change = 3, Move = 4, Add = 5, Kill = 6, State = 7, Relocate = 12 }

		/// <summary>
		/// One decoded generic world message. A, B and C depend on Op: for Add they are the
		/// definition id, the scene id and the custom tag; for Replace, B is the replacement's
		/// unique id; for Move, A is the target scene; for Kill, B is "view" when the death came
		/// from the view; for Relocate, A is the variation id and Rotation the trailing int.
		/// </summary>
		struct Change
		{
			public Op Op;
			public string UniqueId;
			public string A;
			public string B;
			public string C;
			public Vector3 Position;
			public Vector2 Direction;
			public int Rotation;
			public byte[] Full;
		}

		/// <summary>True between BeginCompound and EndCompound: local changes are not sent on.</summary>
		public static bool InCompound => compoundDepth > 0;
		/// <summary>
		/// A nesting counter, so inner Begin/End pairs don't end the outer bracket. EndCompound
		/// clamps it at zero, so an unmatched End leaves it at zero rather than negative.
		/// </summary>
		static int compoundDepth;
		/// <summary>True while this is applying the host's operation, so that the game's own
		/// callbacks don't send it again.</summary>
		public static bool ApplyingRemote;

		/// <summary>World messages sent, applied, and those whose object wasn't here.</summary>
		public static int Sent, Applied, Missing;

		/// <summary>While above zero a client's build/demolish/move actions are sent to the
		/// host even outside the game's Build mode.</summary>
		static int forcedBuilding;
		/// <summary>
		/// Set while OnStateMessage or OnResMessage writes incoming values, so the state, value and
		/// perk hooks ignore the callbacks those writes fire. Unlike ApplyingRemote it is set and
		/// cleared, not restored to an earlier value.
		/// </summary>
		static bool applyingState;
		/// <summary>
		/// Diagnostic counts of state messages sent and applied, zeroed by Reset.
		/// </summary>
		public static int StatesSent;
		public static int StatesApplied;

		/// <summary>
		/// Reads the stored isInteractable field directly. SendState writes it, and OnStateMessage
		/// compares against it before setting the IsInteractable property.
		/// </summary>
		public static readonly AccessTools.FieldRef<WgoData, bool> InteractableField =
			AccessTools.FieldRefAccess<WgoData, bool>("isInteractable");
		/// <summary>
		/// Adds waiting for the next flush, keyed by unique id. A repeat Add of the same id
		/// replaces the object but keeps the id's first place in pendingAddOrder.
		/// </summary>
		static readonly Dictionary<string, WgoData> pendingAdds = new Dictionary<string, WgoData>();
		/// <summary>
		/// Keeps adds in the order they were first queued, so FlushAllAdds sends them in creation
		/// order.
		/// </summary>
		static readonly List<string> pendingAddOrder = new List<string>();
		/// <summary>
		/// Keyed by unique id, so several marks of one object in a frame become a single send in
		/// Tick.
		/// </summary>
		static readonly Dictionary<string, WgoData> stateDirty = new Dictionary<string, WgoData>();
		/// <summary>
		/// When the host last logged holding back an object's state, which limits that log line to
		/// once per 10 s per object.
		/// </summary>
		static readonly Dictionary<string, float> heldBackLogged = new Dictionary<string, float>();
		/// <summary>
		/// When the host last broadcast each object's state, for the 0.25 s per-object limit in
		/// Tick.
		/// </summary>
		static readonly Dictionary<string, float> lastStateSent = new Dictionary<string, float>();
		/// <summary>
		/// States that hit the 0.25 s limit during one Tick. They are put back into stateDirty at
		/// its end, so they are tried again on later frames.
		/// </summary>
		static readonly Dictionary<string, WgoData> deferredStates = new Dictionary<string, WgoData>();
		/// <summary>
		/// The scene each client was last given states for, so SendStatesToNewArrivals runs once
		/// per scene change of that client.
		/// </summary>
		static readonly Dictionary<ulong, string> stateSceneSentTo = new Dictionary<ulong, string>();

		public static void BeginCompound() => compoundDepth++;
		public static void EndCompound() => compoundDepth = Math.Max(0, compoundDepth - 1);

		/// <summary>A change in this game's world: sent to the clients (host) or to the host
		/// (a client building). New objects wait for the next flush.</summary>
		public static void OnLocalChange(Op op, string uniqueId, string a = "", string b = "", WgoData data = null)
		{
			// An empty id or an open compound returns before anything is recorded, so such an Add
			// is neither queued nor marked fresh or dirty.
			if (string.IsNullOrEmpty(uniqueId) || InCompound)
			{
				return;
			}
			// Only additions this client makes itself, and not those it applies from the host, go
			// to SermonSync. The definition id comes from data when present, else from a.
			if (op == Op.Add && CoopSession.Role == CoopRole.Client && !ApplyingRemote)
			{
				SermonSync.NoteLocalAdd(uniqueId, data?.id ?? a);
			}
			// toClients holds on a host with ready or loading clients. toHost holds on a client
			// that is in build mode or inside a forced build and not applying the host's change. A
			// client never forwards Move.
			bool toClients = ShouldSendChanges;
			bool toHost = CoopSession.Role == CoopRole.Client && ClientBuilding && op != Op.Move;
			if (toClients || toHost)
			{
				// An Add with data is queued until the next FlushAllAdds instead of sent. An Add
				// without data is sent at once with only a and b.
				if (op == Op.Add && data != null)
				{
					if (!pendingAdds.ContainsKey(uniqueId))
					{
						pendingAddOrder.Add(uniqueId);
					}
					pendingAdds[uniqueId] = data;
				}
				else
				{
					// Any queued add of the same id goes out first, so the receiver has the object
					// before the change to it arrives.
					FlushAdd(uniqueId);
					Send(op, uniqueId, a, b, data, null);
				}
				if (toHost)
				{
					CoopLog.Info($"Sent our build-mode {op} of {data?.id ?? uniqueId} to the host.");
				}
			}
			// A new object counts as fresh for 2 s whether or not anything was sent. For example,
			// added at t = 100 it is fresh until 102, and a host Tick at 101.5 sends its state
			// even when no partner is near.
			if (op == Op.Add && data != null)
			{
				justAdded[uniqueId] = Time.unscaledTime + 2f;
				MarkStateDirty(data);
			}
		}

		/// <summary>
		/// Sends a queued add once, with the definition id as a and the scene as b. It is removed
		/// from both collections before Send, so a second flush of the same id finds nothing.
		/// </summary>
		static void FlushAdd(string uniqueId)
		{
			if (!pendingAdds.TryGetValue(uniqueId, out var data))
			{
				return;
			}
			pendingAdds.Remove(uniqueId);
			pendingAddOrder.Remove(uniqueId);
			Send(Op.Add, uniqueId, data.id, data.WorldId, data, null);
		}

		static void FlushAllAdds()
		{
			if (pendingAddOrder.Count > 0)
			{
				// Iterates a copy, because FlushAdd removes each id from pendingAddOrder.
				foreach (var uniqueId in new List<string>(pendingAddOrder))
				{
					FlushAdd(uniqueId);
				}
			}
		}

		public static void MarkStateDirty(WgoData data)
		{
			// Ids that are null, temporary objects, and marks fired while an incoming change is
			// applied are ignored.
			if (data?.UniqueId == null || applyingState || ApplyingRemote || data.isTempObject)
			{
				return;
			}
			if (CoopSession.Role == CoopRole.Host && !CoopSession.IsInGame)
			{
				return;
			}
			// A client that isn't building doesn't queue a full state; the change goes down the
			// value path of OnResChanged instead.
			if (CoopSession.Role != CoopRole.Host && !ClientBuilding)
			{
				OnResChanged(data);
				return;
			}
			// Reached on a host in game or on a building client; Tick sends the object's state.
			stateDirty[data.UniqueId.Id] = data;
		}

		public static void MarkStateDirty(SGuid uid)
		{
			if (uid == null || applyingState || ApplyingRemote)
			{
				return;
			}
			// Passes on a host in game, on a building client, or on a client in the world. The
			// WgoData overload then applies its own gates: a client in the world that isn't
			// building ends up in OnResChanged.
			if ((CoopSession.Role != CoopRole.Host || !CoopSession.IsInGame) && !ClientBuilding
				&& (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld))
			{
				return;
			}
			var data = MainGame.WorldData?.GetWgoData(uid);
			if (data != null)
			{
				MarkStateDirty(data);
			}
		}

		/// <summary>Every frame: the new objects, the client's values, and the states of the
		/// objects that changed (on the host only those near a partner, at most one every 0.25 s).</summary>
		public static void Tick()
		{
			// Adds go out first, so receivers have new objects before the states of the same
			// frame.
			FlushAllAdds();
			if (CoopSession.Role == CoopRole.Client)
			{
				// A client's value messages are limited to one batch every 0.25 s.
				FlushClientRes();
			}
			bool host = CoopSession.Role == CoopRole.Host;
			if (host && ShouldBroadcast)
			{
				SendStatesToNewArrivals();
			}
			if (stateDirty.Count == 0)
			{
				return;
			}
			// A copy is taken and the queue emptied first, so marks made while sending land in the
			// next frame.
			var dirty = new List<WgoData>(stateDirty.Values);
			stateDirty.Clear();
			if (host)
			{
				NpcSync.ScenesWithPartners();
			}
			float now = Time.unscaledTime;
			foreach (var data in dirty)
			{
				// Objects no longer in the world are dropped.
				if (data?.UniqueId == null || MainGame.WorldData?.GetWgoData(data.UniqueId) == null)
				{
					continue;
				}
				string uniqueId = data.UniqueId.Id;
				// A client sends every dirty state to the host, with no distance check and no time
				// limit.
				if (!host)
				{
					SendState(data, null);
					continue;
				}
				// The host remembers each object whose state ever changed, so clients reaching its
				// scene later get it in SendStatesToNewArrivals.
				stateChangedEver.Add(uniqueId);
				bool fresh = justAdded.TryGetValue(uniqueId, out float addedUntil) && now < addedUntil;
				// Only a log line, for objects whose id starts with "npc_", at most once per 10 s
				// per object. Other objects away from partners are also not sent, just not logged.
				if (ShouldBroadcast && !fresh && !NpcSync.NearPartners(data) && data.id != null && data.id.StartsWith("npc_"))
				{
					if (!heldBackLogged.TryGetValue(uniqueId, out float loggedAt) || now - loggedAt > 10f)
					{
						heldBackLogged[uniqueId] = now;
						CoopLog.Debug($"{data.id} changed in '{data.WorldId}' at {data.Position} (hidden={data.IsHidden}), away from partners; sent when one comes near.");
					}
				}
				// Fresh objects skip the time limit and restart it. For example, a state sent at
				// 10.00 and dirty again at 10.10 is deferred and sent on the first Tick at or
				// after 10.25.
				if (ShouldBroadcast && (fresh || NpcSync.NearPartners(data)))
				{
					if (!fresh && lastStateSent.TryGetValue(uniqueId, out float sentAt) && now - sentAt < 0.25f)
					{
						deferredStates[uniqueId] = data;
					}
					else
					{
						lastStateSent[uniqueId] = now;
						SendState(data, null);
					}
				}
			}
			// Deferred states go back into the queue for the next frames.
			foreach (var pair in deferredStates)
			{
				stateDirty[pair.Key] = pair.Value;
			}
			deferredStates.Clear();
			// Expired entries are pruned only once there are more than 200. Below that they stay,
			// and the time comparison already treats them as not fresh.
			if (justAdded.Count > 200)
			{
				foreach (string uniqueId in justAdded.Where(p => p.Value < now).Select(p => p.Key).ToList())
				{
					justAdded.Remove(uniqueId);
				}
			}
		}

		/// <summary>A client that reached another scene gets the state of the changed objects
		/// there and near it.</summary>
		static void SendStatesToNewArrivals()
		{
			// Iterates a copy of the ready clients. Clients with no known state or scene are
			// skipped until PlayerSync has them.
			foreach (ulong clientId in CoopSession.ReadyClients.ToList())
			{
				var player = PlayerSync.Get(clientId);
				if (player == null || !player.HasState || string.IsNullOrEmpty(player.Scene))
				{
					continue;
				}
				if (stateSceneSentTo.TryGetValue(clientId, out string sentScene) && sentScene == player.Scene)
				{
					continue;
				}
				// The scene is recorded and path points are sent on each scene change, even when
				// no object has changed yet.
				stateSceneSentTo[clientId] = player.Scene;
				StandIn.SendPathPoints(clientId);
				if (stateChangedEver.Count == 0)
				{
					continue;
				}
				int count = 0;
				// Covers every scene with partners, not only the client's own scene.
				foreach (string sceneId in NpcSync.ScenesWithPartners())
				{
					var scene = MainGame.WorldData?.GetGameSceneDataById(sceneId);
					if (scene == null)
					{
						continue;
					}
					foreach (var data in scene.wgoDataList.ToList())
					{
						if (data?.UniqueId == null || !stateChangedEver.Contains(data.UniqueId.Id))
						{
							continue;
						}
						// Objects outside the client's scene are sent only within 45 units of its
						// Target (2025 = 45²). For example, 40 units away gives 1600 and is sent;
						// 50 gives 2500 and is not.
						if (sceneId != player.Scene && !((data.Position - player.Target).sqrMagnitude < 2025f))
						{
							continue;
						}
						SendState(data, null, clientId);
						count++;
					}
				}
				if (count > 0)
				{
					CoopLog.Debug($"Sent the state of {count} changed objects in '{player.Scene}' to {player.Label}.");
				}
			}
		}

		/// <summary>
		/// Op bytes outside the Op enum; OnWorld routes them before falling back to a Change.
		/// </summary>
		const byte OpPerkRemove = 9;
		/// <summary>Messages handled by MilitarySync.</summary>
		public const byte OpMilitary = 10;
		public const byte OpMilitaryLists = 11;

		/// <summary>
		/// These must stay consecutive, because OnWorld picks house messages by the range from
		/// OpWsoRemove to OpWsoRepair.
		/// </summary>
		const byte OpWsoRemove = 14, OpWsoAdd = 15, OpWsoRepair = 16;
		/// <summary>
		/// Every house change since Reset, in order. It grows until Reset and is replayed in full
		/// to each client that gets ready.
		/// </summary>
		static readonly List<WsoChange> wsoChanges = new List<WsoChange>();

		/// <summary>
		/// One house change. Only Op and UniqueId are set for a removal; DefId, Scene and Position
		/// only for an add; Stage only for a repair.
		/// </summary>
		struct WsoChange
		{
			public byte Op;
			public string UniqueId;
			// Add
			public string DefId, Scene;
			public Vector3 Position;
			// Repair
			public int Stage;
		}

		/// <summary>
		/// Changes are recorded even with no client ready, so OnClientReady can replay them later.
		/// </summary>
		static bool HostSendsWso => CoopSession.Role == CoopRole.Host && CoopSession.IsInGame;

		/// <summary>A house removed on the host: sent to the clients, and kept for those
		/// who get ready later.</summary>
		public static void OnHostWsoRemoved(WsoData data)
		{
			if (HostSendsWso && data?.UniqueId != null)
			{
				NoteWsoChange(new WsoChange { Op = OpWsoRemove, UniqueId = data.UniqueId.Id });
			}
		}

		/// <summary>A house created on the host: sent to the clients with its kind, scene
		/// and place.</summary>
		public static void OnHostWsoAdded(WsoData data)
		{
			if (HostSendsWso && data?.UniqueId != null)
			{
				NoteWsoChange(new WsoChange
				{
					Op = OpWsoAdd, UniqueId = data.UniqueId.Id, DefId = data.id,
					Scene = data.WorldId, Position = data.Position
				});
			}
		}

		/// <summary>A repair step of a house on the host: sent to the clients.</summary>
		public static void OnHostHouseRepaired(WsoData data, int stage, int partsRepaired)
		{
			// A repair step that repaired no parts is not recorded.
			if (HostSendsWso && data?.UniqueId != null && partsRepaired > 0)
			{
				NoteWsoChange(new WsoChange { Op = OpWsoRepair, UniqueId = data.UniqueId.Id, Stage = stage });
			}
		}

		static void NoteWsoChange(WsoChange change)
		{
			// Recorded before sending, so the list is complete whether or not anyone hears the
			// broadcast.
			wsoChanges.Add(change);
			if (ShouldBroadcast)
			{
				SendWsoChange(change, null);
			}
		}

		/// <summary>
		/// Wire form: op byte and unique id; an add then carries definition id, scene and position,
		/// and a repair its stage as an int.
		/// </summary>
		static void SendWsoChange(WsoChange change, ulong? onlyTo)
		{
			using (var buffer = CoopMessages.NewWriter())
			{
				var writer = buffer;
				writer.WriteValueSafe(change.Op);
				CoopMessages.WriteString(ref writer, change.UniqueId);
				if (change.Op == OpWsoAdd)
				{
					CoopMessages.WriteString(ref writer, change.DefId);
					CoopMessages.WriteString(ref writer, change.Scene);
					CoopMessages.WriteVector3(ref writer, change.Position);
				}
				else if (change.Op == OpWsoRepair)
				{
					writer.WriteValueSafe(change.Stage);
				}
				if (onlyTo.HasValue)
				{
					CoopMessages.SendTo("GK2Coop.World", onlyTo.Value, writer, NetworkDelivery.ReliableSequenced);
				}
				else
				{
					CoopMessages.SendToReadyClients("GK2Coop.World", writer, NetworkDelivery.ReliableSequenced, null);
				}
			}
			Sent++;
		}

		/// <summary>A client got ready in the world: the town's changes so far.</summary>
		public static void OnClientReady(ulong clientId)
		{
			// Replays in recorded order to one client, over a copy of the list.
			foreach (var change in new List<WsoChange>(wsoChanges))
			{
				SendWsoChange(change, clientId);
			}
		}

		/// <summary>
		/// The whole payload is read before the role check. Only a client in the world applies it:
		/// an add is skipped when the house already exists, and a removal or repair is skipped when
		/// it doesn't. Applied counts every message that gets past the role check without an
		/// exception, including skipped ones.
		/// </summary>
		static void OnWsoMessage(byte op, ref FastBufferReader reader)
		{
			string uid = CoopMessages.ReadString(ref reader);
			string defId = "", scene = "";
			var position = Vector3.zero;
			int stage = -1;
			if (op == OpWsoAdd)
			{
				defId = CoopMessages.ReadString(ref reader);
				scene = CoopMessages.ReadString(ref reader);
				position = CoopMessages.ReadVector3(ref reader);
			}
			else if (op == OpWsoRepair)
			{
				reader.ReadValueSafe(out stage);
			}
			var worldData = MainGame.WorldData;
			if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || worldData == null)
			{
				return;
			}
			// The earlier value is restored in finally, so a call made while another apply is
			// running leaves that apply's flag as it was.
			bool previously = ApplyingRemote;
			ApplyingRemote = true;
			try
			{
				var guid = SGuid.Parse(uid);
				var existing = worldData.GetWsoData(guid);
				if (op == OpWsoRemove && existing != null)
				{
					worldData.RemoveWsoDataFromGameScene(existing);
				}
				else if (op == OpWsoAdd && existing == null)
				{
					// An unknown definition id adds nothing.
					var def = GameBalance.Me.GetData<WSODef>(defId);
					if (def != null)
					{
						worldData.AddWsoData(new WsoData(def, guid, position, scene));
					}
				}
				else if (op == OpWsoRepair && existing != null)
				{
					TownUtils.RepairHouse(existing, stage);
				}
				Applied++;
			}
			catch (Exception e)
			{
				CoopLog.Error($"Applying the host's town repair ({op}) to {uid} failed", e);
			}
			finally
			{
				ApplyingRemote = previously;
			}
		}
		const byte OpRes = 8;

		/// <summary>An object's numeric and text values, as sent with its state.</summary>
		static void WriteRes(ref FastBufferWriter w, WgoData data)
		{
			// Wire form: the count of numeric entries, each as type and float, then the count of
			// text pairs, each as key and value. A missing text value is written as "".
			var entries = GameResField.Invoke(data)?.List;
			int count = entries?.Count ?? 0;
			w.WriteValueSafe(count);
			for (int i = 0; i < count; i++)
			{
				CoopMessages.WriteString(ref w, entries[i].type ?? "");
				w.WriteValueSafe(entries[i].value);
			}
			var texts = data.GameResStr;
			int textCount = texts?.Keys.Count ?? 0;
			w.WriteValueSafe(textCount);
			for (int i = 0; i < textCount; i++)
			{
				CoopMessages.WriteString(ref w, texts.Keys[i] ?? "");
				CoopMessages.WriteString(ref w, i < texts.Values.Count ? (texts.Values[i] ?? "") : "");
			}
		}

		class ResValues
		{
			public List<KeyValuePair<string, float>> Numbers = new List<KeyValuePair<string, float>>();
			public List<KeyValuePair<string, string>> Texts = new List<KeyValuePair<string, string>>();
		}

		/// <summary>
		/// Reads exactly what WriteRes wrote, in the same order.
		/// </summary>
		static ResValues ReadRes(ref FastBufferReader reader)
		{
			var values = new ResValues();
			reader.ReadValueSafe(out int numbers);
			for (int i = 0; i < numbers; i++)
			{
				string type = CoopMessages.ReadString(ref reader);
				reader.ReadValueSafe(out float value);
				values.Numbers.Add(new KeyValuePair<string, float>(type, value));
			}
			reader.ReadValueSafe(out int texts);
			for (int i = 0; i < texts; i++)
			{
				string key = CoopMessages.ReadString(ref reader);
				string value = CoopMessages.ReadString(ref reader);
				values.Texts.Add(new KeyValuePair<string, string>(key, value));
			}
			return values;
		}

		/// <summary>
		/// Makes the object's values equal to the sender's. Numbers the sender lacks are set to 0
		/// rather than removed, and only values off by more than 0.0001 are written. For example,
		/// local wood=3, stone=1 and incoming wood=5 set stone to 0 and wood to 5. A type sent
		/// twice keeps its last value.
		/// </summary>
		static void ApplyRes(WgoData data, ResValues res)
		{
			if (res == null)
			{
				return;
			}
			var wanted = new Dictionary<string, float>();
			foreach (var pair in res.Numbers)
			{
				wanted[pair.Key] = pair.Value;
			}
			var current = GameResField.Invoke(data)?.List;
			if (current != null)
			{
				// Iterates a copy of the list while values are being set on it.
				foreach (var atom in new List<LazyBearTechnology.GameResAtom>(current))
				{
					if (!wanted.ContainsKey(atom.type) && Mathf.Abs(atom.value) > 0.0001f)
					{
						data.SetGameRes(atom.type, 0f);
					}
				}
			}
			foreach (var pair in wanted)
			{
				if (Mathf.Abs(data.GetGameRes(pair.Key) - pair.Value) > 0.0001f)
				{
					data.SetGameRes(pair.Key, pair.Value);
				}
			}
			var texts = data.GameResStr;
			if (texts != null)
			{
				// The texts count as unchanged only if the count matches and every incoming key
				// has the same value. Otherwise they are cleared and rewritten in the sender's
				// order.
				bool same = texts.Keys.Count == res.Texts.Count;
				for (int i = 0; same && i < res.Texts.Count; i++)
				{
					same = texts.Get(res.Texts[i].Key, null) == res.Texts[i].Value;
				}
				if (!same)
				{
					texts.Clear();
					foreach (var pair in res.Texts)
					{
						texts.Set(pair.Key, pair.Value);
					}
				}
			}
		}

		/// <summary>
		/// The object's private gameRes field, read by WriteRes, ApplyRes and ResSignature.
		/// </summary>
		static readonly AccessTools.FieldRef<WgoData, LazyBearTechnology.GameRes> GameResField =
			AccessTools.FieldRefAccess<WgoData, LazyBearTechnology.GameRes>("gameRes");

		/// <summary>An object's values changed: the host sends its state on, a client sends
		/// the values of what it works on nearby to the host.</summary>
		public static void OnResChanged(WgoData data)
		{
			// A call that left every value as it was is no change.
			if (data != null && resBefore.Remove(data, out string before) && before == ResSignature(data))
			{
				// The paired BeforeResChange entry is removed whether or not it matches, so each
				// Before is used by at most one call here.
				return;
			}
			if (data?.UniqueId == null || applyingState || ApplyingRemote || data.isTempObject)
			{
				return;
			}
			if (CoopSession.Role == CoopRole.Host)
			{
				if (CoopSession.IsInGame)
				{
					// The host queues a full state for Tick; clients never get a separate value
					// message.
					stateDirty[data.UniqueId.Id] = data;
				}
			}
			else if (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && Plugin.HostRunsWorld.Value)
			{
				var local = MainGame.PlayerController?.PhysicalBody;
				// A client sends values only inside a BeginOwnChange bracket, or for an object in
				// its scene within 6 units of its player (36 = 6²). For example, 5 units gives 25
				// and is sent; 7 gives 49 and is skipped.
				if (ownChangeDepth == 0 && (local == null || data.WorldId != MainGame.PlayerData.currentGameSceneId || (data.Position - local.transform.position).sqrMagnitude > 36f))
				{
					return; // not near us: not our own doing
				}
				resDirty[data.UniqueId.Id] = data;
			}
		}
		/// <summary>
		/// Client objects whose values wait for FlushClientRes, keyed by unique id.
		/// </summary>
		static readonly Dictionary<string, WgoData> resDirty = new Dictionary<string, WgoData>();
		/// <summary>
		/// Value signatures taken by BeforeResChange, keyed by the object itself.
		/// </summary>
		static readonly Dictionary<WgoData, string> resBefore = new Dictionary<WgoData, string>();

		/// <summary>Notes the object's values before a change, for OnResChanged to compare.</summary>
		public static void BeforeResChange(WgoData data)
		{
			if (data != null)
			{
				resBefore[data] = ResSignature(data);
			}
		}

		/// <summary>
		/// For example "wood=3;stone=1", in list order. The result is empty when the object has no
		/// value list, so two calls compare equal only if order and values both match.
		/// </summary>
		static string ResSignature(WgoData data)
		{
			var atoms = GameResField.Invoke(data)?.List;
			return atoms == null ? "" : string.Join(";", atoms.Select(a => a.type + "=" + a.value));
		}
		/// <summary>
		/// Nesting counter for BeginOwnChange/EndOwnChange, clamped at zero like the compound
		/// counter.
		/// </summary>
		static int ownChangeDepth;
		/// <summary>
		/// The earliest time the next client value batch may go out.
		/// </summary>
		static float nextResFlush;

		/// <summary>The client works on an object itself: the resulting values go up to the
		/// host wherever the player stands.</summary>
		public static void BeginOwnChange() => ownChangeDepth++;
		public static void EndOwnChange() => ownChangeDepth = Math.Max(0, ownChangeDepth - 1);

		static void FlushClientRes(bool now = false)
		{
			// now=true skips the wait, but an empty queue still sends nothing.
			if (resDirty.Count == 0 || (!now && Time.unscaledTime < nextResFlush))
			{
				return;
			}
			// The next batch time is set before sending, so a forced flush also restarts the 0.25
			// s wait.
			nextResFlush = Time.unscaledTime + 0.25f;
			foreach (var data in new List<WgoData>(resDirty.Values))
			{
				if (data?.UniqueId == null)
				{
					continue;
				}
				using (var buffer = CoopMessages.NewWriter())
				{
					var writer = buffer;
					// Wire form: OpRes, unique id, main part, extra part count and parts, then the
					// values from WriteRes.
					writer.WriteValueSafe(OpRes);
					CoopMessages.WriteString(ref writer, data.UniqueId.Id);
					WritePart(ref writer, data.MainWgoPartData);
					var parts = data.AdditionalWgoPartsData ?? new List<WgoPartData>();
					writer.WriteValueSafe(parts.Count);
					foreach (var part in parts)
					{
						WritePart(ref writer, part);
					}
					WriteRes(ref writer, data);
					CoopMessages.SendToHost("GK2Coop.World", writer, NetworkDelivery.ReliableSequenced);
				}
				CoopLog.Debug($"Sent {data.id}'s values to the host.");
			}
			resDirty.Clear();
		}

		/// <summary>
		/// The payload is read in full before the role check. The host applies it only when the
		/// sender is within 30 units of the object by HostGuard.Near. Extra parts the sender lacks
		/// are kept here; only OnStateMessage removes them.
		/// </summary>
		static void OnResMessage(ulong sender, ref FastBufferReader reader)
		{
			string uid = CoopMessages.ReadString(ref reader);
			var part = ReadPart(ref reader);
			reader.ReadValueSafe(out int extra);
			var parts = new List<PartState>();
			for (int i = 0; i < extra; i++)
			{
				parts.Add(ReadPart(ref reader));
			}
			ResValues values = ReadRes(ref reader);
			if (CoopSession.Role != CoopRole.Host)
			{
				return;
			}
			var data = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
			if (data == null || !HostGuard.Near(sender, data.Position, data.id, 30f))
			{
				return;
			}
			applyingState = true;
			try
			{
				ApplyPart(data, data.MainWgoPartData, part);
				foreach (var state in parts)
				{
					var existing = (data.AdditionalWgoPartsData ?? new List<WgoPartData>())
						.FirstOrDefault(p => p != null && p.id == state.Id);
					if (existing == null)
					{
						data.AddWgoPart(state.Id, state.Variation ?? "", state.Rotation);
					}
					else
					{
						ApplyPart(data, existing, state);
					}
				}
				ApplyRes(data, values);
				CoopLog.Debug($"{PlayerSync.Get(sender)?.Label ?? sender.ToString()} changed {data.id}: {part.Variation}/{part.Rotation}, {values.Numbers.Count} values.");
			}
			catch (Exception e)
			{
				CoopLog.Error($"Applying {data.id}'s values from {PlayerSync.Get(sender)?.Label ?? sender.ToString()} failed", e);
			}
			finally
			{
				applyingState = false;
			}
			// Marked after applyingState is cleared, otherwise the mark would be ignored. The new
			// state then reaches every client, the sender included.
			MarkStateDirty(data); // everyone else gets the values too
		}

		/// <summary>
		/// The private workerId field, read and written directly by SendState and
		/// ApplyWorkerAndDocks.
		/// </summary>
		static readonly AccessTools.FieldRef<WgoData, SGuid> WorkerIdField =
			AccessTools.FieldRefAccess<WgoData, SGuid>("workerId");
		/// <summary>
		/// The backing field of OnWorkerChanged, read so ApplyWorkerAndDocks can invoke its
		/// delegate after writing the worker directly.
		/// </summary>
		static readonly System.Reflection.FieldInfo WorkerChangedField = AccessTools.Field(typeof(WgoData), "OnWorkerChanged");

		/// <summary>One part of an object: its id, variation and rotation.</summary>
		struct PartState
		{
			public string Id;
			public string Variation;
			public int Rotation;
		}

		/// <summary>
		/// A null part is written as "", "" and -1. ApplyPart ignores an empty variation, so the
		/// receiver leaves its own part as it is.
		/// </summary>
		static void WritePart(ref FastBufferWriter w, WgoPartData part)
		{
			CoopMessages.WriteString(ref w, part?.id ?? "");
			CoopMessages.WriteString(ref w, part?.variationId ?? "");
			w.WriteValueSafe(part?.rotationIndex ?? -1);
		}

		static PartState ReadPart(ref FastBufferReader reader)
		{
			var state = new PartState { Id = CoopMessages.ReadString(ref reader), Variation = CoopMessages.ReadString(ref reader) };
			reader.ReadValueSafe(out state.Rotation);
			return state;
		}

		/// <summary>
		/// Reads fields in exactly the order SendState writes them.
		/// </summary>
		static void OnStateMessage(ulong sender, ref FastBufferReader reader)
		{
			string uid = CoopMessages.ReadString(ref reader);
			var part = ReadPart(ref reader);
			reader.ReadValueSafe(out int extra);
			var parts = new List<PartState>();
			for (int i = 0; i < extra; i++)
			{
				parts.Add(ReadPart(ref reader));
			}
			reader.ReadValueSafe(out int parentCount);
			var parents = new List<string>();
			for (int i = 0; i < parentCount; i++)
			{
				parents.Add(CoopMessages.ReadString(ref reader));
			}
			reader.ReadValueSafe(out int extensionCount);
			var extensions = new List<string>();
			for (int i = 0; i < extensionCount; i++)
			{
				extensions.Add(CoopMessages.ReadString(ref reader));
			}
			string worker = CoopMessages.ReadString(ref reader);
			reader.ReadValueSafe(out int docks);
			var dockIds = new List<string>();
			for (int i = 0; i < docks; i++)
			{
				dockIds.Add(CoopMessages.ReadString(ref reader));
			}
			string dockParent = CoopMessages.ReadString(ref reader);
			reader.ReadValueSafe(out byte hidden);
			reader.ReadValueSafe(out byte interactable);
			ResValues resValues = ReadRes(ref reader);
			reader.ReadValueSafe(out int perkCount);
			var perks = new List<string>();
			for (int i = 0; i < perkCount; i++)
			{
				perks.Add(CoopMessages.ReadString(ref reader));
			}
			string linkedTo = null, linkedFrom = null;
			// The two link strings are optional. When the message ends after the perks, linkedTo
			// stays null and ApplyTownLinks is skipped.
			if (reader.Position < reader.Length) // '' = no link
			{
				linkedTo = CoopMessages.ReadString(ref reader);
				linkedFrom = CoopMessages.ReadString(ref reader);
			}
			if (CoopSession.Role == CoopRole.Client && !CoopSession.ClientInWorld)
			{
				return;
			}
			var data = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
			if (data == null)
			{
				return;
			}
			// A sender farther than 100 units or not allowed to build gets the host's state back,
			// only to them, in place of its change.
			if (CoopSession.Role == CoopRole.Host && (!HostGuard.Near(sender, data.Position, data.id, 100f) || HostGuard.RefuseBuild(sender, false) != null))
			{
				SendState(data, null, sender); // their copy was wrong
				return;
			}
			if (CoopSession.Role == CoopRole.Host && BuildMoveHelper.IsLifted(data.UniqueId))
			{
				CoopLog.Info($"Refused {PartnerProfiles.NameOf(sender) ?? sender.ToString()}'s change to {data.id}: the host is moving it.");
				return;
			}
			applyingState = true;
			bool previouslyApplyingRemote = ApplyingRemote;
			// ApplyingRemote is set only on a client. On the host it stays false while applying,
			// and applyingState alone holds back the state and value marks.
			ApplyingRemote = CoopSession.Role == CoopRole.Client;
			try
			{
				ApplyPart(data, data.MainWgoPartData, part);
				// Extra parts the sender doesn't have are removed first, over a copy because
				// RemoveWgoPart changes the list; then missing parts are added and existing ones
				// updated.
				foreach (var existing in new List<WgoPartData>(data.AdditionalWgoPartsData ?? new List<WgoPartData>()))
				{
					if (existing != null && !parts.Any(p => p.Id == existing.id))
					{
						data.RemoveWgoPart(existing.id);
					}
				}
				foreach (var state in parts)
				{
					var existing = (data.AdditionalWgoPartsData ?? new List<WgoPartData>())
						.FirstOrDefault(p => p != null && p.id == state.Id);
					if (existing == null)
					{
						data.AddWgoPart(state.Id, state.Variation ?? "", state.Rotation);
					}
					else
					{
						ApplyPart(data, existing, state);
					}
				}
				// Workbench parents and extensions are matched by id string: local ones absent
				// from the message are removed, then missing ones are added.
				foreach (var id in new List<SGuid>(data.WorkbenchParents.Where(g => g != null && !parents.Contains(g.Id))))
				{
					data.RemoveWorkbenchParent(id);
				}
				foreach (var id in new List<SGuid>(data.AttachedWorkbenchExtensions.Where(g => g != null && !extensions.Contains(g.Id))))
				{
					data.RemoveWorkbenchExtension(id);
				}
				foreach (string id in parents)
				{
					if (!data.WorkbenchParents.Any(g => g != null && g.Id == id))
					{
						data.AddWorkbenchParent(SGuid.Parse(id));
					}
				}
				foreach (string id in extensions)
				{
					if (!data.AttachedWorkbenchExtensions.Any(g => g != null && g.Id == id))
					{
						data.AddWorkbenchExtension(SGuid.Parse(id));
					}
				}
				ApplyWorkerAndDocks(data, worker, dockIds, dockParent);
				// Hidden and interactable are written only when they differ, so unchanged values
				// fire no setter.
				if (data.IsHidden != (hidden != 0))
				{
					data.IsHidden = hidden != 0;
				}
				if (InteractableField.Invoke(data) != (interactable != 0))
				{
					data.IsInteractable = interactable != 0;
				}
				ApplyRes(data, resValues);
				// Perks and town links are taken only from the host; a host ignores them when they
				// come from a client.
				if (CoopSession.Role == CoopRole.Client)
				{
					ApplyPerks(data, perks);
					if (linkedTo != null)
					{
						ApplyTownLinks(data, linkedTo, linkedFrom);
					}
				}
				StatesApplied++;
				CoopLog.Debug($"Applied the state of {data.id} ({uid}): {part.Variation}/{part.Rotation}, {parts.Count} extra parts, {parents.Count} parents, {extensions.Count} extensions.");
			}
			catch (Exception e)
			{
				CoopLog.Error($"Applying the state of {data.id} ({uid}) failed", e);
			}
			finally
			{
				applyingState = false;
				ApplyingRemote = previouslyApplyingRemote;
			}

			if (CoopSession.Role == CoopRole.Host)
			{
				stateChangedEver.Add(uid);
				// Sent to every ready client with no exception, so the sender also gets the host's
				// resulting state.
				SendState(data, null); // everyone else gets the new state
			}
		}

		/// <summary>Makes the object's perks the sender's list.</summary>
		static void ApplyPerks(WgoData data, List<string> ids)
		{
			// Without a perk list nothing changes. Perks that are null or not listed are removed,
			// then listed ones not present are added, so an id listed twice is added once.
			var perks = data.ActivePerks;
			if (perks == null)
			{
				return;
			}
			perks.RemoveAll(p => p == null || !ids.Contains(p.id));
			foreach (var id in ids)
			{
				if (!perks.Any(p => p.id == id))
				{
					perks.Add(new PerkData(id));
				}
			}
		}

		public static void OnPerksChanged(WgoData data)
		{
			// Only the host reacts, and not to perk changes it makes while applying a client's
			// state.
			if (CoopSession.Role == CoopRole.Host && !applyingState)
			{
				MarkStateDirty(data);
			}
		}

		/// <summary>The client takes a perk off an object: sent to the host.</summary>
		public static void OnLocalPerkRemoved(WgoData data, string perkId)
		{
			// Only a client in the world sends, and not for removals fired while applying the
			// host's state. The message is OpPerkRemove, the unique id, then the perk id.
			if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || ApplyingRemote || applyingState
				|| data?.UniqueId == null || string.IsNullOrEmpty(perkId))
			{
				return; // a state the host sent, or applied here
			}
			using (var buffer = CoopMessages.NewWriter())
			{
				var writer = buffer;
				writer.WriteValueSafe(OpPerkRemove);
				CoopMessages.WriteString(ref writer, data.UniqueId.Id);
				CoopMessages.WriteString(ref writer, perkId);
				CoopMessages.SendToHost("GK2Coop.World", writer, NetworkDelivery.ReliableSequenced);
			}
			CoopLog.Info($"Took perk {perkId} off {data.id}: sent to the host.");
		}

		/// <summary>
		/// Only the host applies it, with no distance check. A missing object or perk is a no-op.
		/// </summary>
		static void OnPerkRemoveMessage(ulong sender, ref FastBufferReader reader)
		{
			string uid = CoopMessages.ReadString(ref reader);
			string perkId = CoopMessages.ReadString(ref reader);
			if (CoopSession.Role != CoopRole.Host)
			{
				return;
			}
			var data = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
			if (data == null || !data.HasPerk(perkId))
			{
				return; // already gone here
			}
			data.RemovePerk(perkId);
			CoopLog.Info($"{PartnerProfiles.NameOf(sender) ?? $"Player {sender}"} took perk {perkId} off {data.id}.");
		}

		/// <summary>
		/// Bypasses the dirty queue and the 0.25 s limit, but sends only while some client is
		/// ready.
		/// </summary>
		public static void SendStateNow(WgoData data)
		{
			if (ShouldBroadcast && data?.UniqueId != null)
			{
				SendState(data, null);
			}
		}

		/// <summary>A client just loaded a level: the state of these objects, and a removal
		/// for those that are gone here.</summary>
		public static void SendContentObjects(ulong clientId, IReadOnlyList<SGuid> uids)
		{
			int sent = 0, gone = 0;
			// A null list is treated as empty. Objects gone on the host become a Remove to that
			// client; the rest get their state and interaction events.
			foreach (var uid in uids ?? new List<SGuid>())
			{
				if (uid == null)
				{
					continue;
				}
				var data = MainGame.WorldData?.GetWgoData(uid);
				if (data == null)
				{
					SendRemove(uid.Id, clientId);
					gone++;
					continue;
				}
				// Marked as changed, so other clients reaching this scene later also get its
				// state.
				stateChangedEver.Add(uid.Id);
				SendState(data, null, clientId);
				EffectSync.SendInteractionEvents(data, clientId);
				sent++;
			}
			CoopLog.Debug($"Sent {sent} objects of a level {PlayerSync.Get(clientId)?.Label ?? clientId.ToString()} just loaded, and {gone} that are gone here.");
		}

		/// <summary>The town link ids' wire form: '' when there is none.</summary>
		public static string LinkText(SGuid link) => !SGuid.IsNullOrEmpty(link) ? link.Id : "";

		/// <summary>Takes the host's town links for the object.</summary>
		static void ApplyTownLinks(WgoData data, string linkedTo, string linkedFrom)
		{
			// Compared through LinkText, so a local null or empty link matches an incoming "". A
			// "" is stored as SGuid.Empty.
			if (LinkText(data.LinkedToTownBuildingUniqueId) != linkedTo)
			{
				data.LinkedToTownBuildingUniqueId = linkedTo == "" ? SGuid.Empty : SGuid.Parse(linkedTo);
				CoopLog.Info($"{data.id} now belongs to {MainGame.WorldData.GetWgoData(data.LinkedToTownBuildingUniqueId)?.id ?? "nothing here"} ({(linkedTo == "" ? "-" : linkedTo)}), as on the host.");
			}
			if (LinkText(data.LinkedFromTownBuildingUniqueId) != linkedFrom)
			{
				data.LinkedFromTownBuildingUniqueId = linkedFrom == "" ? SGuid.Empty : SGuid.Parse(linkedFrom);
				CoopLog.Debug($"{data.id} now belongs to {(linkedFrom == "" ? "nobody" : linkedFrom)}, as on the host.");
			}
		}

		/// <summary>
		/// Wire form: id, main part, extra parts, parents, extensions, worker, one occupant per
		/// main-part dock, dock parent, hidden and interactable bytes, values, perks, then both
		/// town links. A client always sends to the host and ignores except and onlyTo; a host
		/// sends to onlyTo alone, or else to every ready client but except.
		/// </summary>
		static void SendState(WgoData data, ulong? except, ulong? onlyTo = null)
		{
			using (var buffer = CoopMessages.NewWriter())
			{
				var writer = buffer;
				writer.WriteValueSafe((byte)Op.State);
				CoopMessages.WriteString(ref writer, data.UniqueId.Id);
				WritePart(ref writer, data.MainWgoPartData);
				var extra = data.AdditionalWgoPartsData ?? new List<WgoPartData>();
				writer.WriteValueSafe(extra.Count);
				foreach (var part in extra)
				{
					WritePart(ref writer, part);
				}
				var parents = (data.WorkbenchParents ?? new List<SGuid>()).Where(g => g != null).Select(g => g.Id).ToList();
				var extensions = (data.AttachedWorkbenchExtensions ?? new List<SGuid>()).Where(g => g != null).Select(g => g.Id).ToList();
				writer.WriteValueSafe(parents.Count);
				foreach (string id in parents)
				{
					CoopMessages.WriteString(ref writer, id);
				}
				writer.WriteValueSafe(extensions.Count);
				foreach (string id in extensions)
				{
					CoopMessages.WriteString(ref writer, id);
				}
				var worker = WorkerIdField.Invoke(data);
				// Our own player as the worker is not sent: each game keeps its own.
				bool sitsWorkerHere = worker != null && !worker.IsEmpty && worker.Equals(MainGame.PlayerData.Guid);
				// The receiver reads "" as no worker of its own. For example, the host's own
				// player at a bench goes out as "", and a client then clears any other worker
				// there but keeps its own player.
				CoopMessages.WriteString(ref writer, (worker != null && !worker.IsEmpty && !sitsWorkerHere) ? worker.Id : "");
				var mainPart = data.MainWgoPartData;
				// Dock occupants come only from the main part, one string per index, "" when free.
				int docks = mainPart?.DockPointsCount ?? 0;
				writer.WriteValueSafe(docks);
				for (int i = 0; i < docks; i++)
				{
					var dock = mainPart.GetDockPointByIndex(i);
					CoopMessages.WriteString(ref writer, dock?.OccupiedBy != null && !dock.OccupiedBy.IsEmpty ? dock.OccupiedBy.Id : "");
				}
				CoopMessages.WriteString(ref writer, data.takenDockPointsParentSGuid != null && !data.takenDockPointsParentSGuid.IsEmpty ? data.takenDockPointsParentSGuid.Id : "");
				writer.WriteValueSafe((byte)(data.IsHidden ? 1 : 0));
				writer.WriteValueSafe((byte)(InteractableField.Invoke(data) ? 1 : 0));
				WriteRes(ref writer, data);
				var names = (data.ActivePerks ?? new List<PerkData>()).Where(p => p != null && !string.IsNullOrEmpty(p.id)).Select(p => p.id).ToList();
				writer.WriteValueSafe(names.Count);
				foreach (string id in names)
				{
					CoopMessages.WriteString(ref writer, id);
				}
				CoopMessages.WriteString(ref writer, LinkText(data.LinkedToTownBuildingUniqueId));
				CoopMessages.WriteString(ref writer, LinkText(data.LinkedFromTownBuildingUniqueId));
				if (CoopSession.Role != CoopRole.Host)
				{
					CoopMessages.SendToHost("GK2Coop.World", writer, NetworkDelivery.ReliableSequenced);
				}
				else if (onlyTo.HasValue)
				{
					CoopMessages.SendTo("GK2Coop.World", onlyTo.Value, writer, NetworkDelivery.ReliableSequenced);
				}
				else
				{
					CoopMessages.SendToReadyClients("GK2Coop.World", writer, NetworkDelivery.ReliableSequenced, except);
				}
			}
			StatesSent++;
		}

		/// <summary>
		/// The current worker is reduced to "" when it is empty or this game's own player, then
		/// compared with the incoming id. The own player is kept when the incoming id is empty; an
		/// incoming other id is written over it. A new id is written straight to the field, then
		/// the OnWorkerChanged delegate is invoked, and a throwing listener is only logged.
		/// </summary>
		static void ApplyWorkerAndDocks(WgoData data, string workerId, List<string> docks, string dockParent)
		{
			var current = WorkerIdField.Invoke(data);
			var myId = MainGame.PlayerData.Guid;
			bool currentIsMine = current != null && !current.IsEmpty && current.Equals(myId);
			string currentId = current != null && !current.IsEmpty && !currentIsMine ? current.Id : "";
			// Told the old and new ids before the worker changes.
			GardenerFollowsBed.OnWorker(data, currentId, workerId);
			if (currentId != workerId && !(currentIsMine && string.IsNullOrEmpty(workerId))) // never unseat our own player
			{
				if (string.IsNullOrEmpty(workerId))
				{
					data.ClearWorker();
				}
				else
				{
					WorkerIdField.Invoke(data) = SGuid.Parse(workerId);
					try { (WorkerChangedField?.GetValue(data) as Action)?.Invoke(); }
					catch (Exception e) { CoopLog.Warn($"Worker change listeners on {data.id} failed: {e.Message}"); }
				}
			}
			var mainPart = data.MainWgoPartData;
			if (mainPart != null)
			{
				// Docks are matched by index up to the shorter of the incoming and local counts;
				// extra entries on either side are ignored.
				for (int i = 0; i < docks.Count && i < mainPart.DockPointsCount; i++)
				{
					var dock = mainPart.GetDockPointByIndex(i);
					if (dock == null)
					{
						continue;
					}
					string occupant = dock.OccupiedBy != null && !dock.OccupiedBy.IsEmpty ? dock.OccupiedBy.Id : "";
					if (occupant == docks[i])
					{
						continue;
					}
					if (string.IsNullOrEmpty(docks[i]))
					{
						dock.UnOccupy();
					}
					else
					{
						dock.Occupy(SGuid.Parse(docks[i]));
					}
				}
			}
			// The dock parent is always overwritten; "" stores SGuid.Empty.
			data.takenDockPointsParentSGuid = string.IsNullOrEmpty(dockParent) ? SGuid.Empty : SGuid.Parse(dockParent);
		}

		static void ApplyPart(WgoData data, WgoPartData part, PartState state)
		{
			// An empty variation, as WritePart writes for a null part, leaves the part as it is,
			// and so does an unchanged variation and rotation.
			if (part == null || string.IsNullOrEmpty(state.Variation))
			{
				return;
			}
			if (part.variationId == state.Variation && part.rotationIndex == state.Rotation)
			{
				return;
			}
			part.TryApplyState(data.UniqueId, state.Variation, state.Rotation);
		}

		/// <summary>True for anything the player can build or remove.</summary>
		public static bool IsBuilding(string id)
		{
			// False while no game balance is loaded.
			var balance = GameBalance.Me;
			return !string.IsNullOrEmpty(id) && balance != null
				&& (balance.buildableWgos.ContainsKey(id) || balance.removableWgos.ContainsKey(id));
		}

		/// <summary>A client's change at the host: refused when the host is moving the object,
		/// when the sender is too far away, or when their building is refused; the sender's
		/// copy is then put back as the host has it.</summary>
		static bool Refuse(ulong sender, Change change)
		{
			var data = change.Op == Op.Add ? null : MainGame.WorldData?.GetWgoData(SGuid.Parse(change.UniqueId));
			if (change.Op != Op.Add && data == null)
			{
				return false;
			}
			string name = change.Op == Op.Add ? change.A : data.id;
			var position = change.Op == Op.Add ? change.Position : data.Position;
			bool hostMoving = change.Op != Op.Add && BuildMoveHelper.IsLifted(data.UniqueId);
			if (hostMoving)
			{
				CoopLog.Info($"Refused {PartnerProfiles.NameOf(sender) ?? sender.ToString()}'s {change.Op} of {name}: the host is moving it.");
			}
			bool near = !hostMoving && HostGuard.Near(sender, position, name, change.Op == Op.Kill ? 30f : 100f)
				&& !(change.Op == Op.Change && Moves(data, change.Position) && !HostGuard.Near(sender, change.Position, name, 100f));
			// Build rights are checked only when the object or its new definition is buildable or
			// removable. Remove and Kill ask RefuseBuild with true, the others with false.
			bool refuse = hostMoving || !near || (change.Op switch
			{
				Op.Add => IsBuilding(change.A) && HostGuard.RefuseBuild(sender, false) != null,
				Op.Remove => IsBuilding(data.id) && HostGuard.RefuseBuild(sender, true) != null,
				Op.Kill => IsBuilding(data.id) && HostGuard.RefuseBuild(sender, true) != null,
				Op.Change => (IsBuilding(data.id) || IsBuilding(change.A)) && HostGuard.RefuseBuild(sender, false) != null,
				Op.Replace => (IsBuilding(data.id) || IsBuilding(change.A)) && HostGuard.RefuseBuild(sender, false) != null,
				Op.Move => IsBuilding(data.id) && HostGuard.RefuseBuild(sender, false) != null,
				_ => false
			});
			if (!refuse)
			{
				return false;
			}
			try
			{
				// The sender's copy is undone: an Add becomes a Remove; a Replace removes the
				// replacement id B; a Change or Move removes the object; and every op but Add then
				// re-adds the host's object whole.
				if (change.Op == Op.Add)
				{
					Send(Op.Remove, change.UniqueId, change.A, "", null, null, sender);
				}
				else
				{
					if (change.Op == Op.Replace && !string.IsNullOrEmpty(change.B))
					{
						Send(Op.Remove, change.B, change.A, "", null, null, sender);
					}
					else if (change.Op == Op.Change || change.Op == Op.Move)
					{
						Send(Op.Remove, data.UniqueId.Id, data.id, "", null, null, sender);
					}
					Send(Op.Add, data.UniqueId.Id, data.id, data.WorldId, data, null, sender);
				}
			}
			catch (Exception e)
			{
				CoopLog.Warn($"Undoing {change.Op} of {name} in the sender's game failed: {e.Message}");
			}
			return true;
		}

		/// <summary>What a partner built, took down or rebuilt, for the activity log.</summary>
		static void NoteActivity(ulong sender, Change change, string was)
		{
			// Kill, Move and Relocate are not logged. was is the object's definition id before the
			// change was applied.
			try
			{
				var balance = GameBalance.Me;
				bool Building(string id) => !string.IsNullOrEmpty(id) && balance != null
					&& (balance.buildableWgos.ContainsKey(id) || balance.removableWgos.ContainsKey(id));
				switch (change.Op)
				{
					case Op.Add: if (Building(change.A)) { ActivityLog.Built(sender, change.A); } break;
					case Op.Remove: if (Building(was)) { ActivityLog.TookDown(sender, was); } break;
					case Op.Change:
					case Op.Replace: if (Building(was) || Building(change.A)) { ActivityLog.Rebuilt(sender, was, change.A); } break;
				}
			}
			catch (Exception e)
			{
				CoopLog.Debug($"Noting a partner's {change.Op} for the chat failed: {e.Message}");
			}
		}

		/// <summary>The world channel: what a client changes goes to the host, which changes
		/// the world and sends it on to everyone; the host's changes are applied on the clients.</summary>
		public static void OnWorld(ulong sender, FastBufferReader reader)
		{
			// Ops with their own handlers are checked first; anything else is decoded as a Change.
			reader.ReadValueSafe(out byte op);
			if (op == (byte)Op.State)
			{
				OnStateMessage(sender, ref reader);
				return;
			}
			if (op == OpRes)
			{
				OnResMessage(sender, ref reader);
				return;
			}
			if (op == OpPerkRemove)
			{
				OnPerkRemoveMessage(sender, ref reader);
				return;
			}
			if (op == OpMilitary || op == OpMilitaryLists)
			{
				MilitarySync.OnMessage(sender, op, ref reader);
				return;
			}
			if (op == MoveSync.OpLifted)
			{
				MoveSync.OnLiftedMessage(ref reader);
				return;
			}
			if (op >= OpWsoRemove && op <= OpWsoRepair)
			{
				OnWsoMessage(op, ref reader);
				return;
			}
			var change = new Change
			{
				Op = (Op)op,
				UniqueId = CoopMessages.ReadString(ref reader),
				A = CoopMessages.ReadString(ref reader),
				B = CoopMessages.ReadString(ref reader),
				C = CoopMessages.ReadString(ref reader),
				Position = CoopMessages.ReadVector3(ref reader)
			};
			// The direction's second component is written from MovableDirection.y and read back
			// into the Vector2's y.
			reader.ReadValueSafe(out float dirX);
			reader.ReadValueSafe(out float dirZ);
			change.Direction = new Vector2(dirX, dirZ);
			// Only an Add carries the serialized object and only a Relocate carries a rotation,
			// matching what Send writes.
			if (change.Op == Op.Add)
			{
				change.Full = CoopMessages.ReadBytes(ref reader);
			}
			else if (change.Op == Op.Relocate)
			{
				reader.ReadValueSafe(out change.Rotation);
			}
			if (CoopSession.Role == CoopRole.Host)
			{
				// A host ignores Relocate from clients.
				if (change.Op == Op.Relocate)
				{
					CoopLog.Info($"Ignored a move of {change.UniqueId} from {PartnerProfiles.NameOf(sender) ?? sender.ToString()}.");
					return;
				}
				CoopLog.Info($"Client {sender} sent world {change.Op} for {change.A} {change.UniqueId}.");
				string was = change.Op == Op.Add ? null : MainGame.WorldData?.GetWgoData(SGuid.Parse(change.UniqueId))?.id;
				// A stale death: the client named a definition that no longer matches. For
				// example, a client's Kill of "a" arrives after the host's object with that id
				// already became "b", and it is ignored.
				if (change.Op == Op.Kill && was != null && !string.IsNullOrEmpty(change.A) && change.A != was)
				{
					CoopLog.Info($"{PartnerProfiles.NameOf(sender) ?? sender.ToString()}'s death of {change.A} ({change.UniqueId}) came after it died here and became {was}: ignored.");
					return;
				}
				if (Refuse(sender, change))
				{
					return;
				}
				// The sender is credited for a Kill only during this Apply, and finally clears it
				// even if Apply throws.
				EffectSync.KillFromClient = sender;
				// fromHost is false, so ApplyingRemote stays false, and any OnLocalChange the game
				// fires during the apply is sent on to the clients.
				try { Apply(change, false); } finally { EffectSync.KillFromClient = null; }
				NoteActivity(sender, change, was);
			}
			else if (CoopSession.Role == CoopRole.Client)
			{
				if (!CoopSession.ClientInWorld)
				{
					// A client still loading keeps the change, applied later in arrival order by
					// FlushPending.
					pendingWhileLoading.Add(change); // applied once our scene is up
				}
				else
				{
					Apply(change, true);
				}
			}
		}

		static readonly List<Change> pendingWhileLoading = new List<Change>();

		/// <summary>Once our own scene is up: takes the changes the host made while we were loading.</summary>
		public static void FlushPending()
		{
			if (pendingWhileLoading.Count > 0)
			{
				CoopLog.Info($"Applying {pendingWhileLoading.Count} world changes the host made while we were loading.");
			}
			// Applied in arrival order, then the list is cleared.
			foreach (var change in pendingWhileLoading)
			{
				Apply(change, true);
			}
			pendingWhileLoading.Clear();
		}

		/// <summary>
		/// Clears the per-session queues, flags and counters so a new session starts empty.
		/// </summary>
		public static void Reset()
		{
			pendingWhileLoading.Clear();
			pendingAdds.Clear();
			pendingAddOrder.Clear();
			forcedBuilding = 0;
			recentKills.Clear();
			stateDirty.Clear();
			stateChangedEver.Clear();
			justAdded.Clear();
			lastStateSent.Clear();
			deferredStates.Clear();
			resDirty.Clear();
			stateSceneSentTo.Clear();
			wsoChanges.Clear();
			applyingState = false;
			StatesSent = 0;
			StatesApplied = 0;
			compoundDepth = 0;
			ownChangeDepth = 0;
			ApplyingRemote = false;
			Sent = Applied = Missing = 0;
		}

		/// <summary>
		/// For each object id, the time until which another death of it is swallowed in
		/// ForwardDeath.
		/// </summary>
		static readonly Dictionary<string, float> recentKills = new Dictionary<string, float>();

		/// <summary>How long a repeated death of a reviving object is ignored (3 s for the others).</summary>
		const float RevivingDeathSeconds = 0.2f;

		/// <summary>True on the host while some client is ready for world messages.</summary>
		public static bool ShouldBroadcast => CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients;

		/// <summary>
		/// Unlike ShouldBroadcast, this also holds while clients are still loading, so generic
		/// world changes reach them and wait in their pendingWhileLoading. States and house changes
		/// use ShouldBroadcast only.
		/// </summary>
		static bool ShouldSendChanges => ShouldBroadcast || (CoopSession.Role == CoopRole.Host && CoopSession.HasLoadingClients);

		/// <summary>A client in the world that isn't applying the host's own changes.</summary>
		static bool ClientCanForward => CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && !ApplyingRemote;

		/// <summary>
		/// A forced build counts as building even when the game's build mode is off.
		/// </summary>
		public static bool ClientBuilding => ClientCanForward && (forcedBuilding > 0
			|| (BuildController.Instance != null && BuildController.Instance.IsBuildModeActive));

		public static void BeginForcedBuild() => forcedBuilding++;
		public static void EndForcedBuild() => forcedBuilding = Math.Max(0, forcedBuilding - 1);

		/// <summary>A client's object died here: asks the host to run its death for everyone.
		/// True when the message went out (or just did).</summary>
		public static bool ForwardDeath(WgoData data, bool fromView = false)
		{
			// Returns false when no message is sent and this isn't a repeat death.
			if (!ClientCanForward || !Plugin.HostRunsWorld.Value || data?.UniqueId == null)
			{
				return false;
			}
			string uniqueId = data.UniqueId.Id;
			// Repeat deaths within the window report true without sending. For example, a normal
			// object dying at t = 10 is sent once until 13, and a reviving one again after 10.2.
			if (recentKills.TryGetValue(uniqueId, out float until) && Time.unscaledTime < until)
			{
				return true; // one message per death
			}
			bool revives = data.Definition != null && data.Definition.reviveOnDie;
			recentKills[uniqueId] = Time.unscaledTime + (revives ? RevivingDeathSeconds : 3f);
			// The object's queued values are sent before the Kill, so the host has them first.
			FlushClientRes(now: true); // the object's values go before its death
			Send(Op.Kill, uniqueId, data.id, fromView ? "view" : "", data, null);
			CoopLog.Info($"Destroyed {data.id} ({uniqueId}); asking the host to run its death.");
			return true;
		}

		/// <summary>
		/// A non-Add first sends any queued add of the same id. For an Add with data the object is
		/// serialized whole; if that throws, empty bytes are sent and the receiver builds a fresh
		/// object from the definition and position.
		/// </summary>
		static void Send(Op op, string uniqueId, string a, string b, WgoData data, ulong? except, ulong? onlyTo = null)
		{
			if (op != Op.Add)
			{
				FlushAdd(uniqueId);
			}
			byte[] full = null;
			if (op == Op.Add && data != null)
			{
				try
				{
					full = WorldTransfer.SerializeObject(data);
				}
				catch (Exception e)
				{
					CoopLog.Warn($"Couldn't send {data.id} whole ({e.Message}); sending its type and position only.");
				}
			}
			using (var buffer = CoopMessages.NewWriter())
			{
				var writer = buffer;
				writer.WriteValueSafe((byte)op);
				CoopMessages.WriteString(ref writer, uniqueId);
				CoopMessages.WriteString(ref writer, a);
				CoopMessages.WriteString(ref writer, b);
				// Wire form: op byte, id, a, b, custom tag, position (zero without data),
				// direction x and y, then the Add bytes or the Relocate rotation.
				CoopMessages.WriteString(ref writer, data?.CustomTag ?? "");
				CoopMessages.WriteVector3(ref writer, data != null ? data.Position : Vector3.zero);
				var direction = data != null ? data.MovableDirection : Vector2.zero;
				writer.WriteValueSafe(direction.x);
				writer.WriteValueSafe(direction.y);
				if (op == Op.Add)
				{
					CoopMessages.WriteBytes(ref writer, full ?? new byte[0]);
				}
				else if (op == Op.Relocate)
				{
					writer.WriteValueSafe(data?.MainWgoPartData?.rotationIndex ?? -1);
				}
				// A host sends to onlyTo alone, or else to every world client but except; a client
				// always sends to the host and ignores except and onlyTo.
				if (CoopSession.Role == CoopRole.Host && onlyTo.HasValue)
				{
					CoopMessages.SendTo("GK2Coop.World", onlyTo.Value, writer, NetworkDelivery.ReliableSequenced);
				}
				else if (CoopSession.Role == CoopRole.Host)
				{
					CoopMessages.SendToWorldClients("GK2Coop.World", writer, NetworkDelivery.ReliableSequenced, except);
					// A Change or Replace also has CraftSync send the object's state soon.
					if (op == Op.Change || op == Op.Replace)
					{
						CraftSync.SendStateSoon(data);
					}
				}
				else
				{
					CoopMessages.SendToHost("GK2Coop.World", writer, NetworkDelivery.ReliableSequenced);
				}
			}
			Sent++;
			CoopLog.Debug($"World {op} {data?.id} {uniqueId} {a} {b}".TrimEnd());
		}

		/// <summary>
		/// A zero position means no position and never counts as a move. Otherwise it must differ
		/// by more than 0.02 units (0.0004 = 0.02²); for example, 0.01 gives 0.0001 and is not a
		/// move.
		/// </summary>
		static bool Moves(WgoData data, Vector3 position)
		{
			return data != null && position != Vector3.zero && (position - data.Position).sqrMagnitude > 0.0004f;
		}

		/// <summary>An object moved in this game by another mod: moved in the other games too.</summary>
		public static void AnnounceMove(WgoData data, Vector3 from)
		{
			if (data?.UniqueId == null || !Moves(data, from) || MainGame.WorldData?.GetWgoData(data.UniqueId) == null)
			{
				return;
			}
			var scene = MainGame.WorldData.GetGameSceneDataById(data.WorldId);
			try
			{
				ZonesOutMethod?.Invoke(null, new object[] { scene, data });
				ZonesInMethod?.Invoke(null, new object[] { scene, data });
			}
			catch (Exception e)
			{
				CoopLog.Debug($"Putting {data.id} into the work zones at its new place failed: {e.InnerException?.Message ?? e.Message}");
			}
			// On a client a forced build is opened, so OnLocalChange forwards the Change and
			// MarkStateDirty queues a full state even outside build mode. The Change carries the
			// current position, which the receiver uses in MoveTo.
			bool clientNow = CoopSession.Role == CoopRole.Client;
			if (clientNow)
			{
				BeginForcedBuild();
			}
			try
			{
				OnLocalChange(Op.Change, data.UniqueId.Id, data.id, "", data);
				if (CoopSession.Role == CoopRole.Host)
				{
					SendStateNow(data);
				}
				else
				{
					MarkStateDirty(data);
				}
			}
			finally
			{
				if (clientNow)
				{
					EndForcedBuild();
				}
			}
			CoopLog.Info($"{data.id} was moved from {from} to {data.Position} (another mod): sent.");
		}

		/// <summary>
		/// The game's work-zone methods, found by reflection. When a lookup returns null, the
		/// invoke is skipped through the null-conditional operator.
		/// </summary>
		static readonly System.Reflection.MethodInfo ZonesOutMethod = AccessTools.Method(typeof(SaveFixContext), "RemoveFromWorldZonesLive");
		static readonly System.Reflection.MethodInfo ZonesInMethod = AccessTools.Method(typeof(SaveFixContext), "AssignWorldZoneLive");
		/// <summary>
		/// The object is taken out of its work zones, moved, and put back in. A failure in either
		/// zone step is logged and doesn't stop the move.
		/// </summary>
		static void MoveTo(WgoData data, Vector3 position)
		{
			if (!Moves(data, position))
			{
				return;
			}
			var scene = MainGame.WorldData?.GetGameSceneDataById(data.WorldId);
			var previous = data.Position;
			try { ZonesOutMethod?.Invoke(null, new object[] { scene, data }); } catch (Exception e) { CoopLog.Debug($"Taking {data.id} out of its work zones failed: {e.InnerException?.Message ?? e.Message}"); }
			data.Position = position;
			try { ZonesInMethod?.Invoke(null, new object[] { scene, data }); } catch (Exception e) { CoopLog.Debug($"Putting {data.id} into the work zones at its new place failed: {e.InnerException?.Message ?? e.Message}"); }
			CoopLog.Info($"Moved {data.id} from {previous} to {position}, as in the other game.");
		}

		/// <summary>The object's place and rotation, to one client or to all of them.</summary>
		public static void SendRelocate(WgoData data, ulong? onlyTo = null)
		{
			if (onlyTo.HasValue || ShouldBroadcast)
			{
				// Sends the main part's variation as a, and the rotation comes from the main part
				// in Send.
				Send(Op.Relocate, data.UniqueId.Id, data.MainWgoPartData?.variationId ?? "", "", data, null, onlyTo);
			}
		}

		/// <summary>
		/// Sent without data, so the position is zero and no custom tag goes with it.
		/// </summary>
		public static void SendRemove(string uniqueId, ulong onlyTo)
		{
			Send(Op.Remove, uniqueId, "", "", null, null, onlyTo);
		}

		/// <summary>The host put an object somewhere else or turned it: the same here.</summary>
		static void Relocate(WgoData data, Change change)
		{
			// Zombies aren't moved here; only NpcSync hears about them.
			if (!(data is ZombieWgoData))
			{
				var part = data.MainWgoPartData;
				// An empty variation gives rotation -1, so only the position is considered.
				int rotation = string.IsNullOrEmpty(change.A) ? -1 : change.Rotation;
				// By operator precedence this reads as (rotation valid and part differs) or the
				// position moved. For example, the same place with a new rotation 2 relocates; an
				// empty A at the same place does nothing.
				if (rotation >= 0 && part != null && (part.variationId != change.A || part.rotationIndex != rotation) || Moves(data, change.Position))
				{
					MainGame.WorldData.RelocateWgoData(data, change.Position, change.A, rotation);
					CoopLog.Info($"Moved {data.id} to {change.Position}, as in the host's game.");
				}
			}
			NpcSync.OnRelocated(data, change.Position, change.Direction);
		}

		static void Apply(Change change, bool fromHost)
		{
			// ApplyingRemote also covers the game callbacks this change fires.
			WorldData worldData = MainGame.WorldData;
			bool previouslyApplyingRemote = ApplyingRemote;
			// The earlier value is restored in finally, so nested applies keep the outer flag.
			ApplyingRemote = fromHost;
			try
			{
				if (change.Op == Op.Add)
				{
					// An Add whose id already exists is skipped and not counted.
					if (worldData.GetWgoData(SGuid.Parse(change.UniqueId)) != null)
					{
						return; // already there
					}
					WgoData created = Rebuild(change);
					bool made = created != null;
					if (created == null)
					{
						// Without a usable serialized copy, a fresh conveyor or plain object is
						// built from definition, position, scene and tag, and given the sender's
						// id. Its direction is set only when non-zero.
						created = GameBalance.Me.conveyorWgosCache.TryGetValue(change.A, out var conveyorDef)
							? new ConveyorWgoData(conveyorDef.conveyorType, change.A, change.Position, change.B)
							: new WgoData(change.A, change.Position, change.B, change.C ?? "", false);
						if (!string.IsNullOrEmpty(change.C))
						{
							created.CustomTag = change.C;
						}
						created.UniqueId.Id = change.UniqueId;
						if (change.Direction.sqrMagnitude > 0.0001f)
						{
							created.MovableDirection = change.Direction;
						}
					}
					worldData.AddWgoData(created);
					if (created is ZombieWgoData zombie)
					{
						ZombieBook.OnZombieAdded(zombie);
					}
					// A client's conveyor arriving at the host has any add the host queued for
					// this id sent at once, before it is unlinked.
					if (!fromHost && created is ConveyorWgoData conveyor)
					{
						FlushAdd(change.UniqueId);
						ConveyorLinks.Unlink(conveyor);
					}
					Applied++;
					CoopLog.Debug($"Created {change.A} ({change.UniqueId}) in '{change.B}' at {change.Position}{(made ? $" (whole {created.GetType().Name})" : "")}.");
					return;
				}
				var data = worldData.GetWgoData(SGuid.Parse(change.UniqueId));
				if (data == null)
				{
					Missing++;
					CoopLog.Debug($"World {change.Op}: object {change.UniqueId} isn't in this world (already gone or never existed here).");
					return;
				}
				switch (change.Op)
				{
					case Op.Remove:
						worldData.RemoveWgoDataFromGameScene(data, true);
						if (data is ZombieWgoData removedZombie && CoopSession.Role == CoopRole.Client)
						{
							ZombieBook.OnZombieRemoved(removedZombie);
						}
						break;
					case Op.Replace:
						worldData.RemoveWgoDataFromGameScene(data, true);
						// The replacement takes the old object's place, scene and spawn stages
						// under id B.
						var replacement = new WgoData(change.A, data.Position, data.WorldId);
						replacement.SpawnWGOComponent.SpawnStages = data.SpawnWGOComponent.SpawnStages;
						replacement.UniqueId.Id = change.B;
						worldData.AddWgoData(replacement);
						break;
					case Op.Change:
						// The object is moved to the sent place first, then changed to the new
						// definition.
						MoveTo(data, change.Position);
						worldData.ChangeWgoData(data, change.A);
						break;
					case Op.Move:
						worldData.MoveWgoDataToAnotherGameScene(data, change.A);
						break;
					case Op.Relocate:
						Relocate(data, change);
						break;
					case Op.Kill:
						// Only the host runs a death; on a client a Kill changes nothing but is
						// still counted.
						if (CoopSession.Role == CoopRole.Host)
						{
							HostKill(data, EffectSync.KillFromClient, change.B == "view");
						}
						break;
				}
				Applied++;
				CoopLog.Debug($"Applied world {change.Op} to {data.id} ({change.UniqueId}) {change.A}".TrimEnd());
			}
			catch (Exception e)
			{
				CoopLog.Error($"Applying world {change.Op} to {change.UniqueId} failed", e);
			}
			finally
			{
				ApplyingRemote = previouslyApplyingRemote;
			}
		}

		/// <summary>An added object from its whole serialized copy; null when there is none
		/// or it doesn't match.</summary>
		static WgoData Rebuild(Change change)
		{
			// No serialized bytes means a fresh object is built instead.
			if (change.Full == null || change.Full.Length == 0)
			{
				return null;
			}
			try
			{
				var data = WorldTransfer.DeserializeObject(change.Full) as WgoData;
				// A copy whose id differs from the message's id is not used.
				if (data?.UniqueId == null || data.UniqueId.Id != change.UniqueId)
				{
					CoopLog.Warn($"The whole copy of {change.A} ({change.UniqueId}) didn't match; using a fresh one.");
					return null;
				}
				if (!string.IsNullOrEmpty(change.B))
				{
					data.WorldId = change.B; // usually more current than the serialized one
				}
				if (data is ZombieWgoData zombieData) { zombieData.PrepareForGameBase(); } else { data.PrepareForGame(); }
				return data;
			}
			catch (Exception e)
			{
				CoopLog.Warn($"Couldn't rebuild {change.A} ({change.UniqueId}) whole: {e.Message}");
				return null;
			}
		}

		/// <summary>Set when the game's death handler runs on the host for an object whose
		/// death wasn't triggered yet (see HostKill).</summary>
		static WgoData deathRan;
		/// <summary>
		/// Records the object only on the host, and only when its death wasn't triggered yet at
		/// this point; HostKill checks whether it was recorded.
		/// </summary>
		public static void NoteDeathRun(WgoData data)
		{
			if (data != null && CoopSession.Role == CoopRole.Host && !DeathTriggeredField.Invoke(data))
			{
				deathRan = data;
			}
		}
		/// <summary>
		/// The private customDeathWasTriggered and customDeathCallback fields, cleared before a
		/// death is run by hand.
		/// </summary>
		static readonly AccessTools.FieldRef<WgoData, bool> DeathTriggeredField =
			AccessTools.FieldRefAccess<WgoData, bool>("customDeathWasTriggered");
		static readonly AccessTools.FieldRef<WgoData, Action> DeathCallbackField =
			AccessTools.FieldRefAccess<WgoData, Action>("customDeathCallback");
		/// <summary>
		/// The private RunLogicsAfterDeath method, invoked by reflection when the game's own death
		/// didn't run.
		/// </summary>
		static readonly System.Reflection.MethodInfo RunAfterDeathMethod =
			AccessTools.Method(typeof(WgoData), "RunLogicsAfterDeath");

		// The game's death on the host for a client's request, credited to that client; when
		// the game's own handler didn't run, it is run by hand. Logs what actually ran.
		static void HostKill(WgoData data, ulong? partner, bool fromView)
		{
			string name = data.id;
			string uniqueId = data.UniqueId.Id;
			var view = GameScene.GetWgoViewGlobal(data.UniqueId);
			bool viewMissing = view != null && view.MainWgoPart == null;
			string viewState = view == null ? "not loaded" : viewMissing ? "not set up" : "loaded";
			bool wasTriggered = DeathTriggeredField.Invoke(data);
			bool waiting = DeathCallbackField.Invoke(data) != null;
			// deathRan is cleared first, so only a NoteDeathRun during this ForceDeath counts. The
			// partner is credited for the whole death, and the credit ends in finally.
			deathRan = null;
			bool threw = false;
			if (partner.HasValue)
			{
				CraftSync.BeginCredit(partner.Value);
			}
			try
			{
				// A view that is loaded but has no main part skips ForceDeath and goes straight to
				// the death by hand. fromView uses the view's death when a view exists.
				if (!viewMissing)
				{
					try
					{
						if (fromView && view != null) { view.ForceDeath(); }
						else { data.ForceDeath(); }
					}
					catch (Exception e)
					{
						threw = true;
						CoopLog.Error($"The death of {name} ({uniqueId}) threw (view {viewState})", e);
					}
				}
				if (deathRan == data)
				{
					CoopLog.Debug($"Ran the death of {name} ({uniqueId}) (view {viewState}{(fromView ? ", as the view's" : "")}).");
					RestoreIfReviving(data);
					return;
				}
				CoopLog.Warn($"The death of {name} ({uniqueId}) didn't run here: view {viewState}, " +
					$"already triggered {wasTriggered}, waiting callback {waiting}{(threw ? ", it threw" : "")}. Running it by hand.");
				if (RunAfterDeathMethod == null)
				{
					return;
				}
				// The trigger flag and pending callback are cleared so RunLogicsAfterDeath runs as
				// for a fresh death.
				DeathTriggeredField.Invoke(data) = false;
				DeathCallbackField.Invoke(data) = null;
				try { RunAfterDeathMethod.Invoke(data, null); }
				catch (Exception e) { CoopLog.Error($"Running the death of {name} by hand failed", e.InnerException ?? e); }
				var after = MainGame.WorldData?.GetWgoData(data.UniqueId);
				// Reports the object as still there only when the same non-reviving definition is
				// still found under its id.
				CoopLog.Info(after != null && after.id == name && after.Definition != null && !after.Definition.reviveOnDie
					? $"{name} is still there after its death ran by hand."
					: $"{name}'s death ran by hand.");
				RestoreIfReviving(data);
			}
			finally
			{
				if (partner.HasValue)
				{
					CraftSync.EndCredit();
				}
			}
		}

		/// <summary>A reviving object still here after its death gets its full health back.</summary>
		static void RestoreIfReviving(WgoData data)
		{
			// Applies only to reviving objects still in the world whose death isn't delayed; their
			// health is restored only if it isn't full.
			var after = MainGame.WorldData?.GetWgoData(data.UniqueId);
			if (after == null || after.Definition == null || !after.Definition.reviveOnDie
				|| after.HpComponent == null || after.HpComponent.isDeathDelayed)
			{
				return;
			}
			if (!after.HpComponent.HasFullHp)
			{
				after.HpComponent.RestoreFullHp();
			}
		}

		/// <summary>
		/// Sends the queued adds now instead of waiting for the next Tick.
		/// </summary>
		public static void FlushNewObjects()
		{
			FlushAllAdds();
		}

		/// <summary>
		/// Ids of every object whose state changed since Reset, used to choose what new arrivals
		/// get.
		/// </summary>
		static readonly HashSet<string> stateChangedEver = new HashSet<string>();
		/// <summary>
		/// For each new object, the time until which it counts as fresh; pruned in Tick.
		/// </summary>
		static readonly Dictionary<string, float> justAdded = new Dictionary<string, float>();
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace GK2Coop
{
	/// <summary>
	/// Every player appears on every other player's map.
	///
	/// Positions are placed with the level's calibration (<c>GUIElements.WorldMin</c> / <c>WorldMax</c>),
	/// with the height corrected by the calibration's tilt.  Outside the calibrated rectangle the map
	/// point of the zone the partner is in is used instead.
	///
	/// Each player's zone is sent whenever it changes, and to anyone who becomes ready later.  Map parts
	/// that are found and areas that are visited are shared with everyone as well.
	///
	/// The icons are drawn whenever the map places its own icon (patch on <c>UpdatePlayerPos</c>) and
	/// redrawn every <see cref="RedrawInterval"/> while the map is open.
	/// </summary>
	internal static class MapSync
	{
		/// <summary>
		/// Map messages travel on their own named channel; the first byte of each one selects the
		/// kind of message.
		/// </summary>
		private const string Channel = "GK2Coop.Map";

		private const byte OpZone = 1;

		/// <summary>
		/// In seconds of unscaled time, so the zone is still checked and sent while the game is
		/// paused.
		/// </summary>
		private const float ZoneCheckInterval = 0.5f;

		private static readonly AccessTools.FieldRef<MapPageWidget, RectTransform> PlayerIconField =
			AccessTools.FieldRefAccess<MapPageWidget, RectTransform>("playerIcon");

		private static readonly AccessTools.FieldRef<MapPageWidget, RectTransform> MapRectField =
			AccessTools.FieldRefAccess<MapPageWidget, RectTransform>("mapRect");

		private static readonly FieldInfo ZonePointsField =
			AccessTools.Field(typeof(MapPageWidget), "worldZonePoints");

		/// <summary>
		/// The last zone heard from each other player, keyed by client id; our own id is never
		/// stored here.
		/// </summary>
		private static readonly Dictionary<ulong, string> zones = new Dictionary<ulong, string>();

		/// <summary>
		/// Null until the first send, so even an empty zone counts as a change the first time and
		/// gets sent once.
		/// </summary>
		private static string sentZone;

		private static float nextZoneCheck;

		// ---- mapped areas & visited areas ------------------------------------------------------

		private const byte OpFound = 2;

		private const float FoundCheckInterval = 1f;

		/// <summary>
		/// Map zones that are already known or have already been shared.
		/// </summary>
		private static readonly HashSet<string> sharedMapZones = new HashSet<string>();

		/// <summary>
		/// Visited zones that are already known or have already been shared.
		/// </summary>
		private static readonly HashSet<string> sharedVisited = new HashSet<string>();

		/// <summary>
		/// False until the current state has been recorded once: what was already known when the
		/// adventure started is not a discovery, and must not be sent out as one.
		/// </summary>
		private static bool baselined;

		private static float nextFoundCheck;

		private static float nextRedraw;

		/// <summary>
		/// The drawing broke once; there's no point doing it again every half second.  Reset per adventure.
		/// </summary>
		private static bool drawFailed;

		/// <summary>
		/// Clears everything tied to one adventure, destroying the partner icons too so that none
		/// are left behind on a map that is reused.
		/// </summary>
		public static void Reset()
		{
			zones.Clear();
			sentZone = null;
			sharedMapZones.Clear();
			sharedVisited.Clear();
			baselined = false;
			foreach (var pageMarkers in markers.Values)
			{
				foreach (var marker in pageMarkers.Values)
				{
					if (marker.Icon != null)
					{
						UnityEngine.Object.Destroy(marker.Icon.gameObject);
					}
				}
			}
			markers.Clear();
			zonePoints.Clear();
			drawFailed = false;
		}

		// ---- sending ---------------------------------------------------------------------------

		/// <summary>
		/// Called regularly; sends our zone only when it changes.
		/// </summary>
		public static void Tick()
		{
			if (!CoopSession.IsInGame)
			{
				return;
			}
			// Nothing is sent until someone can receive it: the host waits for a ready client, a
			// client waits until it is in the world.
			if ((CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients) ||
				(CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld))
			{
				TickZone();
				TickFound();
			}

			// Open maps are redrawn regularly, so the other players keep moving on them.
			if (Time.unscaledTime >= nextRedraw)
			{
				nextRedraw = Time.unscaledTime + RedrawInterval;
				// Copied with ToList because destroyed pages are removed from the dictionary while
				// it is being walked.
				foreach (var page in markers.Keys.ToList())
				{
					// A destroyed Unity object compares equal to null, so this drops maps that no
					// longer exist.
					if (page == null)
					{
						markers.Remove(page);
						zonePoints.Remove(page);
					}
					else if (page.gameObject.activeInHierarchy)
					{
						DrawOthers(page);
					}
				}
			}
		}

		/// <summary>
		/// Host only: a client has just become ready — tell it about everyone.
		/// </summary>
		public static void OnClientReady(ulong clientId)
		{
			if (CoopSession.Role != CoopRole.Host)
			{
				return;
			}
			// The host's own zone never goes into the zones dictionary, so it is sent separately
			// here.
			SendZone(CoopNetwork.LocalClientId, LocalZone(), clientId);
			foreach (var pair in zones.ToList())
			{
				// The new client is not sent its own zone back.
				if (pair.Key != clientId)
				{
					SendZone(pair.Key, pair.Value, clientId);
				}
			}
		}

		private static string LocalZone()
		{
			// An empty string stands for no known zone, so a missing player or zone never sends
			// null.
			return MainGame.PlayerData?.CurrentWorldZoneData?.id ?? "";
		}

		private static void TickZone()
		{
			if (Time.unscaledTime < nextZoneCheck)
			{
				return;
			}
			nextZoneCheck = Time.unscaledTime + ZoneCheckInterval;
			var zone = LocalZone();
			if (zone == sentZone)
			{
				return;
			}
			sentZone = zone;
			SendZone(CoopNetwork.LocalClientId, zone, null);
		}

		/// <summary>
		/// When onlyTo is set, only that client gets the message. Otherwise the host sends to every
		/// ready client except the one in except, and a client sends to the host.
		/// </summary>
		private static void SendZone(ulong source, string zone, ulong? onlyTo, ulong? except = null)
		{
			using (var buffer = CoopMessages.NewWriter())
			{
				var writer = buffer;
				writer.WriteValueSafe(OpZone);
				writer.WriteValueSafe(source);
				CoopMessages.WriteString(ref writer, zone ?? "");
				if (onlyTo.HasValue)
				{
					CoopMessages.SendTo(Channel, onlyTo.Value, writer, NetworkDelivery.ReliableSequenced);
				}
				else if (CoopSession.Role == CoopRole.Host)
				{
					CoopMessages.SendToReadyClients(Channel, writer, NetworkDelivery.ReliableSequenced, except);
				}
				else
				{
					CoopMessages.SendToHost(Channel, writer, NetworkDelivery.ReliableSequenced);
				}
			}
		}

		// ---- mapped & visited areas --------------------------------------------------------------

		private static void TickFound()
		{
			if (Time.unscaledTime < nextFoundCheck)
			{
				return;
			}
			nextFoundCheck = Time.unscaledTime + FoundCheckInterval;
			var knowledge = MainGame.Instance?.GameSave?.knowledgeSystem;
			if (knowledge?.knownMapZones == null)
			{
				return;
			}
			// The first successful check only records what is already known; the next check sends
			// whatever is added after it.
			if (!baselined)
			{
				// What we already have when the adventure starts is nobody's discovery.
				baselined = true;
				sharedMapZones.UnionWith(knowledge.knownMapZones.Where(z => z != null));
				sharedVisited.UnionWith((knowledge.visitedWorldZones ?? new List<string>()).Where(z => z != null));
				return;
			}
			var newMap = new List<string>();
			foreach (var zone in knowledge.knownMapZones)
			{
				// HashSet.Add returns false for a zone that is already recorded, so each zone is
				// sent at most once.
				if (zone != null && sharedMapZones.Add(zone))
				{
					newMap.Add(zone);
				}
			}
			var newVisited = new List<string>();
			foreach (var zone in knowledge.visitedWorldZones ?? new List<string>())
			{
				if (zone != null && sharedVisited.Add(zone))
				{
					newVisited.Add(zone);
				}
			}
			if (newMap.Count == 0 && newVisited.Count == 0)
			{
				return;
			}
			CoopLog.Info("Found on the map: " + Describe(newMap, newVisited) + "; sent to " +
				(CoopSession.Role == CoopRole.Host ? "partners" : "the host") + ".");
			SendFound(newMap, newVisited, null);
		}

		private static void SendFound(List<string> mapZones, List<string> visited, ulong? except)
		{
			using (var buffer = CoopMessages.NewWriter())
			{
				var writer = buffer;
				writer.WriteValueSafe(OpFound);
				WriteList(ref writer, mapZones);
				WriteList(ref writer, visited);
				if (CoopSession.Role == CoopRole.Host)
				{
					CoopMessages.SendToReadyClients(Channel, writer, NetworkDelivery.ReliableSequenced, except);
				}
				else
				{
					CoopMessages.SendToHost(Channel, writer, NetworkDelivery.ReliableSequenced);
				}
			}
		}

		private static void WriteList(ref FastBufferWriter writer, List<string> list)
		{
			// The count goes first; ReadList trusts it only up to the number of bytes that are
			// left.
			writer.WriteValueSafe(list.Count);
			foreach (var item in list)
			{
				CoopMessages.WriteString(ref writer, item);
			}
		}

		private static List<string> ReadList(ref FastBufferReader reader)
		{
			reader.ReadValueSafe(out int count);
			// Every entry takes at least one byte, so there can't be more than the bytes that are left.
			count = Math.Min(Math.Max(0, count), Math.Max(0, reader.Length - reader.Position));
			var list = new List<string>(count);
			for (var i = 0; i < count; i++)
			{
				list.Add(CoopMessages.ReadString(ref reader));
			}
			return list;
		}

		private static string Describe(List<string> mapZones, List<string> visited)
		{
			var parts = new List<string>();
			if (mapZones.Count > 0)
			{
				parts.Add("map parts " + string.Join(", ", mapZones));
			}
			if (visited.Count > 0)
			{
				parts.Add("areas " + string.Join(", ", visited));
			}
			return string.Join("; ", parts);
		}

		/// <summary>
		/// Adds these to our own knowledge, returning the ones that were new to us so the host can
		/// pass them on to the rest and the players can be told what was found.
		/// </summary>
		private static void AddFound(List<string> mapZones, List<string> visited, out List<string> newMap, out List<string> newVisited)
		{
			newMap = new List<string>();
			newVisited = new List<string>();
			var knowledge = MainGame.Instance?.GameSave?.knowledgeSystem;
			if (knowledge?.knownMapZones == null)
			{
				return;
			}
			foreach (var zone in mapZones)
			{
				// Zones received from others go into the shared sets too, so TickFound does not
				// send them back out as our own discovery.
				sharedMapZones.Add(zone);
				if (!string.IsNullOrEmpty(zone) && !knowledge.knownMapZones.Contains(zone))
				{
					knowledge.knownMapZones.Add(zone);
					newMap.Add(zone);
				}
			}
			foreach (var zone in visited)
			{
				sharedVisited.Add(zone);
				// A save without a visited list gets no visited zones added; they are still
				// recorded as shared.
				if (!string.IsNullOrEmpty(zone) && knowledge.visitedWorldZones != null &&
					!knowledge.visitedWorldZones.Contains(zone))
				{
					knowledge.visitedWorldZones.Add(zone);
					newVisited.Add(zone);
				}
			}
		}

		// ---- receiving -------------------------------------------------------------------------

		/// <summary>
		/// A map message from another player.  The host passes each one on to the other clients.
		/// </summary>
		public static void OnMap(ulong sender, FastBufferReader reader)
		{
			// The op byte is read before anything else so that the rest of the message lines up.
			reader.ReadValueSafe(out byte op);
			var isHost = CoopSession.Role == CoopRole.Host;
			if (!isHost && !CoopSession.ClientInWorld)
			{
				return;
			}
			switch (op)
			{
				case OpZone:
				{
					reader.ReadValueSafe(out ulong source);
					var zone = CoopMessages.ReadString(ref reader);
					if (isHost)
					{
						// A client only ever speaks for itself.
						source = sender;
						// Passed on to every other ready client, but not back to the one that sent
						// it.
						SendZone(source, zone, null, sender);
					}
					if (source != CoopNetwork.LocalClientId)
					{
						zones[source] = zone;
					}
					break;
				}
				case OpFound:
				{
					var mapZones = ReadList(ref reader);
					var visited = ReadList(ref reader);
					AddFound(mapZones, visited, out var newMap, out var newVisited);
					if (newMap.Count > 0 || newVisited.Count > 0)
					{
						var who = isHost
							? PartnerProfiles.NameOf(sender) ?? $"Player {sender}"
							: "the host";
						CoopLog.Info(who + " found on the map: " + Describe(newMap, newVisited) + ".");
					}
					if (isHost)
					{
						// The whole received list is passed on, not only the new part, because
						// other clients may be missing other entries.
						SendFound(mapZones, visited, sender);
					}
					break;
				}
			}
		}

		/// <summary>
		/// How often the open maps are redrawn.
		/// </summary>
		private const float RedrawInterval = 0.5f;

		private sealed class Marker
		{
			public RectTransform Icon;
			public TextMeshProUGUI Name;
		}

		/// <summary>
		/// The markers of every copy of the map, keyed by the copy, one per other player.
		/// </summary>
		private static readonly Dictionary<MapPageWidget, Dictionary<ulong, Marker>> markers =
			new Dictionary<MapPageWidget, Dictionary<ulong, Marker>>();

		/// <summary>
		/// Each copy's map point per zone — what places a partner who is outside the calibrated area.
		/// </summary>
		private static readonly Dictionary<MapPageWidget, Dictionary<string, Vector2>> zonePoints =
			new Dictionary<MapPageWidget, Dictionary<string, Vector2>>();

		/// <summary>
		/// The size each copy's own icon had when we first saw it.
		/// </summary>
		private static readonly Dictionary<MapPageWidget, Vector3> ownScale =
			new Dictionary<MapPageWidget, Vector3>();

		private static float MarkerScale => Mathf.Clamp(Plugin.MapMarkerScale.Value, 0.3f, 1f);

		/// <summary>
		/// Shrinks our own icon by <see cref="Plugin.MapMarkerScale"/> while in a session, and gives it
		/// back its own size otherwise.
		/// </summary>
		private static void ScaleOwnIcon(MapPageWidget page)
		{
			try
			{
				var ownIcon = PlayerIconField.Invoke(page);
				if (ownIcon == null)
				{
					return;
				}
				// The size is recorded once for each map, so shrinking it while in a session never
				// changes the size it goes back to.
				if (!ownScale.TryGetValue(page, out var normal))
				{
					// Whatever it is the first time we see this copy of the map is its own size.
					normal = ownIcon.localScale;
					ownScale[page] = normal;
				}
				// For example, a normal scale of (1,1,1) with the setting at 0.6 gives
				// (0.6,0.6,0.6); settings outside 0.3–1 are clamped first.
				var target = CoopSession.Role == CoopRole.None ? normal : normal * MarkerScale;
				if (ownIcon.localScale != target)
				{
					ownIcon.localScale = target;
				}
			}
			catch (Exception ex)
			{
				CoopLog.Debug("Sizing our map icon failed: " + ex.Message);
			}
		}

		/// <summary>
		/// Called after the map has placed our own icon on this copy of the map.
		/// </summary>
		public static void AfterPlayerIconPlaced(MapPageWidget page)
		{
			if (page == null)
			{
				return;
			}
			ScaleOwnIcon(page);
			if (CoopSession.Role == CoopRole.None)
			{
				return;
			}
			// Only the maps listed here get redrawn by Tick, so each map is listed the first time
			// our icon is placed on it.
			if (!markers.ContainsKey(page))
			{
				markers[page] = new Dictionary<ulong, Marker>();
			}
			DrawOthers(page);
		}

		private static void DrawOthers(MapPageWidget page)
		{
			if (drawFailed)
			{
				return;
			}
			try
			{
				var ownIcon = PlayerIconField.Invoke(page);
				var map = MapRectField.Invoke(page);
				if (ownIcon == null || map == null)
				{
					return;
				}
				if (!markers.TryGetValue(page, out var icons))
				{
					return;
				}
				var drawn = new HashSet<ulong>();
				foreach (var remote in PlayerSync.Remotes.ToList())
				{
					if (remote == null || !remote.HasState)
					{
						continue;
					}
					zones.TryGetValue(remote.ClientId, out var zone);
					// Their position by the calibration, or else their zone's point on this map.
					if (!TryPlace(page, map, remote.Position, zone, out var at))
					{
						continue;
					}
					// A marker whose icon has been destroyed is made again.
					if (!icons.TryGetValue(remote.ClientId, out var marker) || marker.Icon == null)
					{
						marker = MakeMarker(ownIcon, map);
						icons[remote.ClientId] = marker;
					}
					drawn.Add(remote.ClientId);
					marker.Icon.gameObject.SetActive(true);
					marker.Icon.anchoredPosition = at;
					if (marker.Name != null && marker.Name.text != remote.Label)
					{
						// The label may arrive after the icon was made; it follows then.
						marker.Name.text = remote.Label;
					}
					// Drawn at the same place in the order as our own icon.
					if (marker.Icon.parent == ownIcon.parent)
					{
						marker.Icon.SetSiblingIndex(ownIcon.GetSiblingIndex());
					}
				}
				// Players with no position or zone to show, or who have left, have their icons
				// hidden rather than destroyed, so the icon can be shown again.
				foreach (var pair in icons)
				{
					if (!drawn.Contains(pair.Key) && pair.Value.Icon != null)
					{
						pair.Value.Icon.gameObject.SetActive(false);
					}
				}
			}
			catch (Exception ex)
			{
				// After one failure, no map is drawn again until Reset.
				drawFailed = true;
				CoopLog.Warn("Showing the other players on the map failed: " + ex.Message);
			}
		}

		/// <summary>
		/// Where this position is on this page, in terms of the map's own zones.
		/// </summary>
		private static bool TryPlace(MapPageWidget page, RectTransform map, Vector3 position, string zone, out Vector2 at)
		{
			at = default;
			var gui = GUIElements.Instance;
			var worldMin = gui != null ? gui.WorldMin : null;
			var worldMax = gui != null ? gui.WorldMax : null;
			if (worldMin != null && worldMax != null)
			{
				// The minimum and maximum are sorted first because the two calibration points may
				// be placed in either corner.
				var minX = Mathf.Min(worldMin.position.x, worldMax.position.x);
				var maxX = Mathf.Max(worldMin.position.x, worldMax.position.x);
				var minZ = Mathf.Min(worldMin.position.z, worldMax.position.z);
				var maxZ = Mathf.Max(worldMin.position.z, worldMax.position.z);
				var rad = Mathf.Deg2Rad * worldMin.eulerAngles.x;
				// The height is moved onto the ground plane by the tilt. For example, y = 10 with
				// a 30° tilt adds about 5.77 to z.
				var z = position.z + position.y * Mathf.Tan(rad);
				var calibrated = new Rect(minX, minZ, maxX - minX, maxZ - minZ);
				if (calibrated.Contains(new Vector2(position.x, z)))
				{
					// InverseLerp uses the points in their own order, so a flipped calibration
					// also flips the map.
					var u = Mathf.InverseLerp(worldMin.position.x, worldMax.position.x, position.x);
					var v = Mathf.InverseLerp(worldMin.position.z, worldMax.position.z, z);
					// The map is centred on its anchor: u = 0.5 gives x = 0, and u = 1 on a map
					// 800 wide gives x = 400.
					at = new Vector2((u - 0.5f) * map.sizeDelta.x, (v - 0.5f) * map.sizeDelta.y);
					return true;
				}
			}
			return !string.IsNullOrEmpty(zone) && ZonePoints(page).TryGetValue(zone, out at);
		}

		private static Dictionary<string, Vector2> ZonePoints(MapPageWidget page)
		{
			if (zonePoints.TryGetValue(page, out var points))
			{
				return points;
			}
			points = new Dictionary<string, Vector2>();
			if (ZonePointsField?.GetValue(page) is System.Collections.IList list)
			{
				foreach (var data in list)
				{
					if (data == null)
					{
						continue;
					}
					var traverse = Traverse.Create(data);
					var zone = traverse.Field("worldZoneId").GetValue<string>();
					// When a zone appears more than once, the first point listed is used.
					if (!string.IsNullOrEmpty(zone) && !points.ContainsKey(zone))
					{
						points[zone] = traverse.Field("mapPosition").GetValue<Vector2>();
					}
				}
			}
			// Built once for each map and cached, including when it is empty.
			zonePoints[page] = points;
			return points;
		}

		/// <summary>
		/// Copies the player's own icon and puts the partner's name under it.
		/// </summary>
		private static Marker MakeMarker(RectTransform own, RectTransform map)
		{
			// The description of our icon's parts is logged only once per game run, not once per
			// adventure.
			if (!ownDescribed)
			{
				ownDescribed = true;
				var parts = own.GetComponentsInChildren<Transform>(true).Select(t =>
				{
					var image = t.GetComponent<Image>();
					return t.name + (t.gameObject.activeSelf ? "" : " (off)") + (image != null
						? $" [{(image.enabled ? "" : "off ")}{(image.sprite != null ? image.sprite.name : "no sprite")} a{image.color.a:0.##}]"
						: "");
				});
				CoopLog.Debug("Map: our icon's parts: " + string.Join(", ", parts));
			}
			var icon = UnityEngine.Object.Instantiate(own.gameObject, map, false);
			icon.name = "GK2Coop player icon";
			var rect = (RectTransform)icon.transform;
			// Every part of the copy is switched on, whatever our own icon shows just now.
			foreach (var part in icon.GetComponentsInChildren<Transform>(true))
			{
				part.gameObject.SetActive(true);
			}
			// A copy made while our icon is faded out comes out faded the same way.
			foreach (var fader in icon.GetComponentsInChildren<CanvasGroup>(true))
			{
				fader.alpha = 1f;
			}
			// Nothing on the copy catches the pointer, and every graphic on it is shown.
			foreach (var graphic in icon.GetComponentsInChildren<Graphic>(true))
			{
				graphic.raycastTarget = false;
				graphic.enabled = true;
			}
			// Our own icon's normal size, shrunk by the setting.
			var size = ownScale.TryGetValue(map.GetComponentInParent<MapPageWidget>(), out var normal) ? normal : own.localScale;
			rect.localScale = size * MarkerScale;

			// The player's name under the icon, made from one of the HUD's labels.
			TextMeshProUGUI label = null;
			var red = LazyUI.Get<HUD>()?.GetHudLabel("tech_red");
			if (red != null)
			{
				var tag = UnityEngine.Object.Instantiate(red.gameObject, rect, false);
				tag.name = "GK2Coop player name";
				tag.SetActive(true);
				label = tag.GetComponent<TextMeshProUGUI>();
				Lang.UseLanguageFont(label);
				label.alignment = TextAlignmentOptions.Bottom;
				label.textWrappingMode = TextWrappingModes.NoWrap;
				label.raycastTarget = false;
				var placement = (RectTransform)tag.transform;
				// Centred under the icon, whatever the label it was copied from was set to.
				var anchor = new Vector2(0.5f, 0f);
				placement.anchorMax = anchor;
				placement.anchorMin = anchor;
				placement.pivot = new Vector2(0.5f, 1f);
				placement.sizeDelta = new Vector2(240f, 30f);
				placement.anchoredPosition = new Vector2(0f, -2f);
				// The icon's scale is undone, so the words keep their own size.
				placement.localScale = Vector3.one / MarkerScale;
			}

			CoopLog.Debug("Map: made an icon for another player.");
			return new Marker { Icon = rect, Name = label };
		}

		private static bool ownDescribed;
	}

	/// <summary>
	/// Draws the other players whenever the map places our own icon.
	/// </summary>
	[HarmonyPatch(typeof(MapPageWidget), "UpdatePlayerPos")]
	internal static class OtherPlayersOnTheMap
	{
		private static void Postfix(MapPageWidget __instance)
		{
			MapSync.AfterPlayerIconPlaced(__instance);
		}
	}
}

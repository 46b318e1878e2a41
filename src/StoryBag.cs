using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GK2Coop {
	/// <summary>The host's bag size is changed by quest scripts, too, but the game never tells the client.</summary>
	internal static class StoryBag {
		private const string Key = "gk2coop_story_bag";
		private const float RetryInterval = 5f;
		private static int questScripts;
		/// <summary>
		/// Set by Apply; Tick tries it again after RetryInterval seconds.
		/// </summary>
		private static int? pending; // a total the host sent into a bag that wasn't free
		private static float nextTry;
		/// <summary>
		/// No real total equals int.MinValue, so the next host Tick always sends.
		/// </summary>
		private static int lastSent = int.MinValue;
		public static void Reset() {questScripts = 0; lastSent = int.MinValue; pending = null; nextTry = 0;}
		// A new partner gets the total again on the next tick, even if the count is what it was.
		public static void OnClientReady() { lastSent = int.MinValue; }
		public static void BeginQuestScripts() {questScripts++;}
		/// <summary>
		/// Never drops below 0, so an extra End can't hide the next quest script.
		/// </summary>
		public static void EndQuestScripts() {questScripts = Mathf.Max(0, questScripts - 1);}

		/* Called by both patches below. Host only; a client receives the host's total and never adds its own. */
		public static void OnBagSizeChanged(int change) {
			if (CoopSession.Role != CoopRole.Host) return;
			// Only changes made inside a quest script count; other changes to the bag size are not
			// passed on.
			if (questScripts == 0) return;
			if (change == 0) return;
			PlayerData data = MainGame.PlayerController?.PlayerData;
			if (data == null) return;
			// Kept in the save's values as a running total: after +2 and then −1, partners are
			// sent 1.
			int total = Mathf.RoundToInt(data.GetRes(Key, 0f)) + change;
			data.SetRes(Key, total);
			CoopLog.Info(string.Format("A quest script changed the bag by {0:+0;-0}: the story's bag slots are now {1}, for the partners too.", change, total));
		}

		public static void Tick() {
			if (CoopSession.Role == CoopRole.Host) {
				PlayerData data = MainGame.PlayerController?.PlayerData;
				if (!CoopSession.HasReadyClients || !CoopSession.IsInGame || data == null) return;
				int total = Mathf.RoundToInt(data.GetRes(Key, 0f));
				if (total != lastSent) {
					lastSent = total;
					WorldStateSync.SendStoryBag(total);
				}
				return;
			}
			// Retries only on the client; the host never sets pending.
			if (pending.HasValue && Time.unscaledTime >= nextTry) Apply(pending.Value);
		}

		public static void OnHostTotal(int total) {
			if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld) return;
			Apply(total);
		}

		private static void Apply(int total) {
			// Cleared first: a newer total from the host replaces any that was waiting.
			pending = null;
			PlayerData data = MainGame.PlayerData;
			Item bag = data?.Inventory?.Data;
			if (bag == null) return;
			int current = Mathf.RoundToInt(data.GetRes(Key, 0f));
			int change = total - current;
			if (change == 0) return;
			// A bag too full to shrink yet is tried again later.
			if (change < 0 && (bag.InventorySize <= -change || bag.InventoryFillSize > bag.InventorySize + change)) {
				pending = total;
				nextTry = Time.unscaledTime + RetryInterval;
				return;
			}
			bag.InventorySize += change;
			// The client keeps its own running total, so only the difference from it is applied
			// again.
			data.SetRes(Key, total);
			CoopLog.Info(string.Format("The host's story changed the bag by {0:+0;-0}: ours now has {1} slots.", change, bag.InventorySize));
		}
	}

	[HarmonyPatch]
	internal static class QuestScriptsChangeTheStoryBag {
		private static IEnumerable<MethodBase> TargetMethods() {
			yield return AccessTools.Method(typeof(QuestData), "Start");
			yield return AccessTools.Method(typeof(QuestData), "FailedStart");
			yield return AccessTools.Method(typeof(QuestData), "Complete");
		}
		private static void Prefix() { StoryBag.BeginQuestScripts(); }
		/// <summary>
		/// A Finalizer runs even when the method throws, so the count can't get stuck above zero.
		/// </summary>
		private static void Finalizer() { StoryBag.EndQuestScripts(); }
	}

	[HarmonyPatch(typeof(PlayerData), "IncreaseInventorySize")]
	internal static class StoryBagGrows {
		private static void Prefix(out int __state) {
			// The size before the call; the change is the difference after, whatever argument the
			// game gave.
			__state = MainGame.PlayerData?.Inventory?.Data?.InventorySize ?? 0;
		}
		private static void Postfix(int __state) {
			StoryBag.OnBagSizeChanged((MainGame.PlayerData?.Inventory?.Data?.InventorySize ?? 0) - __state);
		}
	}

	[HarmonyPatch(typeof(PlayerData), "ReduceInventorySize")]
	internal static class StoryBagShrinks {
		/// <summary>
		/// The argument is taken as the change here rather than a measured difference.
		/// </summary>
		private static void Postfix(int reduceValue) { StoryBag.OnBagSizeChanged(-reduceValue); }
	}
}

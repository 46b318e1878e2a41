using System;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;

namespace GK2Coop
{
	/// <summary>
	/// Adds our buttons to the game's menus as copies of one of the game's own buttons.  When the row
	/// above the new button is not a button (a spacer), it is copied too and put after the new one, so
	/// the new button is spaced like the rest.  The copy's click and gamepad navigation are wired up by
	/// hand.
	/// </summary>
	internal static class MenuButtons
	{
		public const string Label = "Co-op";

		private const string ButtonName = "GK2CoopButton";

		public static LazyButton Add(LazyButton template, int index, Action onClick,
			string label = Label, string name = ButtonName)
		{
			var parent = template.transform.parent;
			// A button with this name already under the parent means the menu was set up before,
			// so it is not added twice.
			if (parent == null || parent.Find(name) != null)
			{
				return null;
			}
			var button = UnityEngine.Object.Instantiate(template.gameObject, parent);
			button.name = name;
			// The copy takes the template's place at this index, which pushes the rows from there
			// down by one.
			button.transform.SetSiblingIndex(index);
			if (index > 0)
			{
				// This is the row now directly above the new button.
				var above = parent.GetChild(index - 1);
				if (above.GetComponent<LazyButton>() == null)
				{
					var spacing = UnityEngine.Object.Instantiate(above.gameObject, parent);
					spacing.name = name + "Spacing";
					// The spacer is placed right after the new button, so the new button keeps the
					// same gap to the next row as the others have.
					spacing.transform.SetSiblingIndex(button.transform.GetSiblingIndex() + 1);
				}
			}
			var lazy = button.GetComponent<LazyButton>();
			// No longer tied to the game's element id, so the words shown are ours.
			lazy.LazyUIElementId = "";
			// Whatever the original did on click is replaced by our action, bound again each time the
			// button is enabled.
			button.AddComponent<ClickBinding>().Click = onClick;
			ClickBinding.Bind(lazy, onClick);
			lazy.SetCallbacksIntoGamepadNavigationItem();
			// Our translated words on every localized label of the copy.
			var labels = button.GetComponentsInChildren<LocalizedLabel>(true);
			foreach (var tagged in labels)
			{
				tagged.langToken = Lang.T(label);
				tagged.Localize();
			}
			// A copy without localized labels gets our words on its texts directly.
			if (labels.Length == 0)
			{
				foreach (var text in button.GetComponentsInChildren<TextMeshProUGUI>(true))
				{
					text.text = Lang.T(label);
				}
			}
			button.SetActive(true);
			CoopLog.Info($"Added the {label} button to the {parent.root.name} menu (after {(index > 0 ? parent.GetChild(index - 1).name : "nothing")}).");
			return lazy;
		}
	}

	/// <summary>
	/// Keeps the click of one of our menu copies bound to our action every time it is enabled.
	/// </summary>
	internal sealed class ClickBinding : MonoBehaviour
	{
		public Action Click;

		private void OnEnable()
		{
			var lazy = GetComponent<LazyButton>();
			if (lazy != null && Click != null)
			{
				Bind(lazy, Click);
			}
		}

		public static void Bind(LazyButton button, Action click)
		{
			button.onClick.RemoveAllListeners();
			// Wrapped in a lambda so that the action is looked up when clicked; RemoveAllListeners
			// above also removes anything left from an earlier bind.
			button.onClick.AddListener(() => click());
		}
	}

	[HarmonyPatch(typeof(UIMainMenuWindow), "Init")]
	internal static class CoopButtonInMainMenu
	{
		private static readonly AccessTools.FieldRef<UIMainMenuWindow, LazyButton> CreditsField =
			AccessTools.FieldRefAccess<UIMainMenuWindow, LazyButton>("creditsButton");

		private static readonly AccessTools.FieldRef<UIMainMenuWindow, LazyButton> LoadField =
			AccessTools.FieldRefAccess<UIMainMenuWindow, LazyButton>("loadGameButton");

		private static void Postfix(UIMainMenuWindow __instance)
		{
			try
			{
				var credits = CreditsField.Invoke(__instance);
				var load = LoadField.Invoke(__instance);
				if (credits != null)
				{
					// Placed right after the load button when it is in the same list; otherwise it
					// takes the credits button's place.
					var index = load != null && load.transform.parent == credits.transform.parent
						? load.transform.GetSiblingIndex() + 1
						: credits.transform.GetSiblingIndex();
					MenuButtons.Add(credits, index, CoopRunner.ShowWindow);
				}
			}
			catch (Exception ex)
			{
				CoopLog.Warn("Adding the Co-op button to the main menu failed: " + ex.Message);
			}
		}
	}

	[HarmonyPatch(typeof(UIGamePauseWindow), "Init")]
	internal static class CoopButtonInPauseMenu
	{
		private static readonly AccessTools.FieldRef<UIGamePauseWindow, LazyButton> GoToMenuField =
			AccessTools.FieldRefAccess<UIGamePauseWindow, LazyButton>("goToMenuBtn");

		private static void Postfix(UIGamePauseWindow __instance)
		{
			try
			{
				var goToMenu = GoToMenuField.Invoke(__instance);
				if (goToMenu != null)
				{
					var window = __instance;
					// Both buttons are placed at the current index of the go-to-menu button. The
					// second call runs after the first has pushed it down, so the order is Co-op,
					// Unstuck, then the go-to-menu button.
					MenuButtons.Add(goToMenu, goToMenu.transform.GetSiblingIndex(), () =>
					{
						window.Close();
						CoopRunner.ShowWindow();
					});
					// It needs its own name, or the duplicate check in Add would stop it from
					// being added.
					MenuButtons.Add(goToMenu, goToMenu.transform.GetSiblingIndex(), () =>
					{
						window.Close();
						PlayerTeleports.AskUnstuck();
					}, label: "Unstuck", name: "GK2CoopUnstuckButton");
				}
			}
			catch (Exception ex)
			{
				CoopLog.Warn("Adding the Co-op button to the pause menu failed: " + ex.Message);
			}
		}
	}
}

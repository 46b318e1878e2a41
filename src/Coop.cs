/*
 * Harmony patches on game methods mirror what one machine shows, such as cutscene bars, fades,
 * text screens, camera moves and shakes, lighting, story sounds, music, effects, HUD state,
 * notices, tutorial arrows and path points. Each patch reads the call's arguments or the story
 * node's private input fields and hands them to StandIn.HostEffect as an effect kind, a text,
 * three floats and an int code. Prefixes run before the game's method and postfixes after it, and
 * none of them stops the original from running. Private fields are reached through AccessTools
 * field refs that are built once in static readonly fields. Most node reads sit in try/catch
 * blocks that log to CoopLog.Debug, so a failed read costs only the mirrored effect. Only the
 * game-completion and puff patches check CoopSession.Role themselves; the rest call HostEffect
 * whatever the role.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FlowCanvas;
using GK2.FlowCanvasNodes;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop
{
    // The letterbox bars that frame a cutscene.
    [HarmonyPatch(typeof(UICinematic), "EnableCinematic")]
    internal static class MirrorCinematicBarsOn
    {
        /// <summary>
        /// The int is 1 for bars on, where the DisableCinematic patch below sends 0; instant
        /// travels in the first float, so instant true gives 1f and false gives 0f.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(bool instant) => StandIn.HostEffect(StandIn.CinematicEffect, "", instant ? 1f : 0f, 0f, 0f, 1);
    }

    /// <summary>
    /// Same effect kind and float encoding as the bars-on patch, told apart only by the int 0.
    /// </summary>
    [HarmonyPatch(typeof(UICinematic), "DisableCinematic")]
    internal static class MirrorCinematicBarsOff
    {
        [HarmonyPrefix]
        private static void Prefix(bool instant) => StandIn.HostEffect(StandIn.CinematicEffect, "", instant ? 1f : 0f, 0f, 0f, 0);
    }

    // Screen fades; only the main fade with the story's flag is mirrored.
    [HarmonyPatch(typeof(UIBasicFade), "FadeIn", new[] { typeof(float), typeof(Action), typeof(FadeFlag), typeof(bool) })]
    internal static class MirrorFadeIn
    {
        // FadeEffect int codes across these four patches: 0 for FadeIn, 1 FadeOut, 2
        // FadeInInstant, 3 FadeOutInstant. Fades on other UIBasicFade subtypes, or with a flag
        // other than Default, send nothing.
        [HarmonyPrefix]
        private static void Prefix(UIBasicFade __instance, float fadeTime, FadeFlag fadeFlag)
        {
            // The fade time goes in the first float, so FadeIn(0.5, …) sends 0.5 with code 0.
            if (__instance is UIFade && fadeFlag == FadeFlag.Default) StandIn.HostEffect(StandIn.FadeEffect, "", fadeTime, 0f, 0f, 0);
        }
    }

    [HarmonyPatch(typeof(UIBasicFade), "FadeOut", new[] { typeof(float), typeof(Action), typeof(FadeFlag) })]
    internal static class MirrorFadeOut
    {
        [HarmonyPrefix]
        private static void Prefix(UIBasicFade __instance, float fadeTime, FadeFlag fadeFlag)
        {
            if (__instance is UIFade && fadeFlag == FadeFlag.Default) StandIn.HostEffect(StandIn.FadeEffect, "", fadeTime, 0f, 0f, 1);
        }
    }

    [HarmonyPatch(typeof(UIBasicFade), "FadeInInstant")]
    internal static class MirrorFadeInInstant
    {
        [HarmonyPrefix]
        private static void Prefix(UIBasicFade __instance, FadeFlag fadeFlag)
        {
            // Instant fades have no duration, so all three floats are 0.
            if (__instance is UIFade && fadeFlag == FadeFlag.Default) StandIn.HostEffect(StandIn.FadeEffect, "", 0f, 0f, 0f, 2);
        }
    }

    [HarmonyPatch(typeof(UIBasicFade), "FadeOutInstant")]
    internal static class MirrorFadeOutInstant
    {
        [HarmonyPrefix]
        private static void Prefix(UIBasicFade __instance, FadeFlag fadeFlag)
        {
            if (__instance is UIFade && fadeFlag == FadeFlag.Default) StandIn.HostEffect(StandIn.FadeEffect, "", 0f, 0f, 0f, 3);
        }
    }

    [HarmonyPatch(typeof(Flow_SleepFade), "DoSleepFade")]
    internal static class MirrorSleepFade
    {
        /// <summary>
        /// Reads the node's private "instant" input; the ref is built once when the class is first
        /// used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Flow_SleepFade, ValueInput<bool>> InstantField =
            AccessTools.FieldRefAccess<Flow_SleepFade, ValueInput<bool>>("instant");

        [HarmonyPrefix]
        private static void Prefix(Flow_SleepFade __instance)
        {
            // Starts false so that a throwing read, a null input or a null value all leave the
            // fade counted as not instant.
            bool instant = false;
            try { instant = InstantField(__instance)?.value ?? false; }
            catch { }
            bool fadeIn = __instance.fadeType == Flow_SleepFade.FadeType.FadeIn;
            // The int packs two bits: bit 0 is 0 for a fade-in and 1 otherwise, and bit 1 is set
            // when instant. A fade-out marked instant gives 1 + 2 = 3. The animation type rides as
            // a float in the first slot.
            StandIn.HostEffect(StandIn.SleepFadeEffect, "", (int)__instance.animType, 0f, 0f, (fadeIn ? 0 : 1) + (instant ? 2 : 0));
        }
    }

    // Black screens with a line of text; the hold time travels in milliseconds.
    [HarmonyPatch(typeof(UIFadeWithText), "ScreenTextFade", new[] { typeof(string), typeof(float), typeof(float), typeof(float), typeof(float), typeof(Action), typeof(Action), typeof(TextStyle) })]
    internal static class MirrorTextScreen
    {
        [HarmonyPrefix]
        private static void Prefix(string text, float screenFadeTime, float textFadeTime, float pauseTime, float textHoldTime)
        {
            // Null text is sent as empty. The hold time becomes whole milliseconds by a truncating
            // cast, so 2.5 s gives 2500 and 0.0015 s gives 1.
            StandIn.HostEffect(StandIn.TextFadeEffect, text ?? "", screenFadeTime, textFadeTime, pauseTime, (int)(textHoldTime * 1000f));
        }
    }

    [HarmonyPatch(typeof(UIFadeWithText), "ScreenTextFade", new[] { typeof(List<string>), typeof(float), typeof(float), typeof(float), typeof(float), typeof(Action), typeof(Action), typeof(TextStyle) })]
    internal static class MirrorTextScreenLines
    {
        [HarmonyPrefix]
        private static void Prefix(List<string> ids, float screenFadeTime, float textFadeTime, float pauseTime, float textHoldTime)
        {
            // A null or empty id list sends nothing at all.
            if (ids == null || ids.Count == 0) return;
            // Ids are joined with the unit separator U+001F, so ["a", "b"] travels as "a" + U+001F
            // + "b"; the floats and int match the single-text overload.
            StandIn.HostEffect(StandIn.TextFadeEffect, string.Join("\u001F", ids), screenFadeTime, textFadeTime, pauseTime, (int)(textHoldTime * 1000f));
        }
    }

    [HarmonyPatch(typeof(MainGame), "CompleteGame")]
    internal static class MirrorGameComplete
    {
        [HarmonyPrefix]
        private static void Prefix(bool shouldGoToMenuOnReturn)
        {
            // Only the host sends this; the int is 1 when the game should go to the menu on
            // return.
            if (CoopSession.Role == CoopRole.Host) StandIn.HostEffect(StandIn.EndGameEffect, "", 0f, 0f, 0f, shouldGoToMenuOnReturn ? 1 : 0);
        }
    }

    // The puff of smoke the story plays when it moves someone before or after the jump.
    [HarmonyPatch(typeof(Flow_SetWGOPosition), "Teleport")]
    internal static class MirrorScriptedMovePuffs
    {
        /// <summary>
        /// Looked up by name through reflection; if the lookup finds nothing, Target's ?. yields
        /// null and no puff is sent.
        /// </summary>
        private static readonly MethodInfo GetWgoDataMethod =
            AccessTools.Method(typeof(GKCustomFlowNodeWithWgoData), "GetWgoData");

        /// <summary>
        /// The cast with as also gives null when the call returns something other than WgoData.
        /// </summary>
        private static WgoData Target(Flow_SetWGOPosition node) => GetWgoDataMethod?.Invoke(node, null) as WgoData;

        private static void Puff(Flow_SetWGOPosition node, bool wanted)
        {
            // Non-hosts, and teleports whose before or after effect flag is off, send nothing.
            if (CoopSession.Role != CoopRole.Host || !wanted) return;
            try
            {
                WgoData wgo = Target(node);
                // The puff is always the fixed "puff_npc" effect at the object's position, with x,
                // y and z in the three floats.
                if (wgo != null) StandIn.HostEffect(StandIn.FxEffect, "puff_npc", wgo.Position.x, wgo.Position.y, wgo.Position.z, 0);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Mirroring a puff failed: " + e.Message);
            }
        }

        /// <summary>
        /// Runs before Teleport, so the position read is the one the object is leaving.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Flow_SetWGOPosition __instance) => Puff(__instance, __instance.fxBefore);

        /// <summary>
        /// Runs after Teleport, so Position is read again and reflects wherever Teleport left the
        /// object.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Flow_SetWGOPosition __instance) => Puff(__instance, __instance.fxAfter);
    }

    [HarmonyPatch(typeof(MainCamera), "PlayAnimation")]
    internal static class MirrorCameraAnimation
    {
        [HarmonyPrefix]
        private static void Prefix(string animationName) => StandIn.HostEffect(StandIn.CameraAnimEffect, animationName, 0f, 0f, 0f, 0);
    }

    [HarmonyPatch(typeof(MainCamera), "SetPostProcessProfile")]
    internal static class MirrorPostProcess
    {
        [HarmonyPrefix]
        private static void Prefix(string profileName) => StandIn.HostEffect(StandIn.PostProcessEffect, profileName, 0f, 0f, 0f, 0);
    }

    [HarmonyPatch(typeof(MainCamera), "ResetPostProcessProfile")]
    internal static class MirrorPostProcessReset
    {
        [HarmonyPrefix]
        private static void Prefix() => StandIn.HostEffect(StandIn.PostProcessEffect, "", 0f, 0f, 0f, 0);
    }

    [HarmonyPatch(typeof(EnvironmentEngine), "ApplyOverridePreset", new[] { typeof(string), typeof(float) })]
    internal static class MirrorLightOverride
    {
        [HarmonyPrefix]
        private static void Prefix(string presetName, float intensity) => StandIn.HostEffect(StandIn.LightOverrideEffect, presetName, intensity, 0f, 0f, 0);
    }

    [HarmonyPatch(typeof(EnvironmentEngine), "ApplyOverridePreset", new[] { typeof(LightEnvironmentPreset), typeof(float) })]
    internal static class MirrorLightOverrideReset
    {
        [HarmonyPrefix]
        private static void Prefix(LightEnvironmentPreset preset)
        {
            // Only a null preset is mirrored, as an empty name with intensity 0; calls that pass a
            // preset object send nothing.
            if (preset == null) StandIn.HostEffect(StandIn.LightOverrideEffect, "", 0f, 0f, 0f, 0);
        }
    }

    // Only the main camera's shakes are shared.
    [HarmonyPatch(typeof(CameraController), "ShakeCamera", new[] { typeof(CameraNoiseType), typeof(float), typeof(float), typeof(float), typeof(Action) })]
    internal static class MirrorCameraShake
    {
        [HarmonyPrefix]
        private static void Prefix(CameraController __instance, CameraNoiseType type, float duration, float fadeDuration, float amplitude)
        {
            // The noise type travels as its enum int; shakes on any camera other than the main one
            // are dropped.
            if (__instance.CameraType == CameraType.Main) StandIn.HostEffect(StandIn.ShakeEffect, "", duration, fadeDuration, amplitude, (int)type);
        }
    }

    [HarmonyPatch(typeof(CameraController), "ShakeCamera", new[] { typeof(float), typeof(float), typeof(float) })]
    internal static class MirrorSimpleCameraShake
    {
        [HarmonyPrefix]
        private static void Prefix(CameraController __instance, float duration, float fadeDuration, float amplitude)
        {
            // This overload has no noise type, so -1 fills the int slot.
            if (__instance.CameraType == CameraType.Main) StandIn.HostEffect(StandIn.ShakeEffect, "", duration, fadeDuration, amplitude, -1);
        }
    }

    [HarmonyPatch(typeof(Flow_PlaySound), "PlaySound")]
    internal static class MirrorStorySound
    {
        private static readonly AccessTools.FieldRef<Flow_PlaySound, ValueInput<string>> SoundIdField =
            AccessTools.FieldRefAccess<Flow_PlaySound, ValueInput<string>>("soundId");

        [HarmonyPrefix]
        private static void Prefix(Flow_PlaySound __instance)
        {
            try
            {
                string soundId = SoundIdField(__instance)?.value;
                // A null or empty sound id sends nothing; the int is 1 when the node stops the
                // sound and 0 when it plays it.
                if (!string.IsNullOrEmpty(soundId)) StandIn.HostEffect(StandIn.SoundEffect, soundId, 0f, 0f, 0f, __instance.stop ? 1 : 0);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Couldn't mirror a story sound: " + e.Message);
            }
        }
    }

    // Playlist and track travel together as "playlist|track"; the track only matters when one is picked.
    [HarmonyPatch(typeof(Flow_PlaylistControl), "Control")]
    internal static class MirrorStoryMusic
    {
        private static readonly AccessTools.FieldRef<Flow_PlaylistControl, ValueInput<string>> PlaylistField =
            AccessTools.FieldRefAccess<Flow_PlaylistControl, ValueInput<string>>("playlistId");
        private static readonly AccessTools.FieldRef<Flow_PlaylistControl, ValueInput<string>> TrackField =
            AccessTools.FieldRefAccess<Flow_PlaylistControl, ValueInput<string>>("trackId");
        private static readonly AccessTools.FieldRef<Flow_PlaylistControl, ValueInput<float>> DurationField =
            AccessTools.FieldRefAccess<Flow_PlaylistControl, ValueInput<float>>("duration");

        [HarmonyPrefix]
        private static void Prefix(Flow_PlaylistControl __instance)
        {
            try
            {
                string playlist = PlaylistField(__instance)?.value ?? "";
                // The track is read only for PlayTrack; otherwise it stays empty, so playlist "p"
                // sends "p|".
                string track = __instance.controlType == Flow_PlaylistControl.ControlType.PlayTrack
                    ? TrackField(__instance)?.value ?? ""
                    : "";
                // A missing duration input falls back to 0; the duration goes in the first float
                // and the control type's enum int in the int slot.
                float duration = DurationField(__instance)?.value ?? 0f;
                StandIn.HostEffect(StandIn.PlaylistEffect, playlist + "|" + track, duration, 0f, 0f, (int)__instance.controlType);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Couldn't mirror story music: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Flow_SpawnFX), "SpawnFX")]
    internal static class MirrorStoryFx
    {
        private static readonly AccessTools.FieldRef<Flow_SpawnFX, ValueInput<string>> NameField =
            AccessTools.FieldRefAccess<Flow_SpawnFX, ValueInput<string>>("fxName");
        private static readonly AccessTools.FieldRef<Flow_SpawnFX, ValueInput<Vector3>> PositionField =
            AccessTools.FieldRefAccess<Flow_SpawnFX, ValueInput<Vector3>>("worldPos");

        [HarmonyPrefix]
        private static void Prefix(Flow_SpawnFX __instance)
        {
            try
            {
                string fxName = NameField(__instance)?.value;
                ValueInput<Vector3> position = PositionField(__instance);
                // A null position input falls back to Vector3.zero, the world origin.
                Vector3 at = position != null ? position.value : Vector3.zero;
                // Effects with no name send nothing; the position goes into the three floats.
                if (!string.IsNullOrEmpty(fxName)) StandIn.HostEffect(StandIn.FxEffect, fxName, at.x, at.y, at.z, 0);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Couldn't mirror a story effect: " + e.Message);
            }
        }
    }

    // The story hiding or bringing back the HUD.
    [HarmonyPatch(typeof(Flow_DisableUI), "DoFade")]
    internal static class MirrorStoryHud
    {
        private static readonly AccessTools.FieldRef<Flow_DisableUI, ValueInput<bool>> EnableField =
            AccessTools.FieldRefAccess<Flow_DisableUI, ValueInput<bool>>("enable");

        [HarmonyPrefix]
        private static void Prefix(Flow_DisableUI __instance)
        {
            try
            {
                ValueInput<bool> enable = EnableField(__instance);
                // The int is 0 only when the input exists and is false; a null input sends 1.
                StandIn.HostEffect(StandIn.HudEffect, "", 0f, 0f, 0f, enable != null && !enable.value ? 0 : 1);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Couldn't mirror the HUD state: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Flow_ShowSimpleTextWithIconNotification), "ShowWindow")]
    internal static class MirrorStoryNotice
    {
        private static readonly AccessTools.FieldRef<Flow_ShowSimpleTextWithIconNotification, ValueInput<string>> LocaleField =
            AccessTools.FieldRefAccess<Flow_ShowSimpleTextWithIconNotification, ValueInput<string>>("locale");
        private static readonly AccessTools.FieldRef<Flow_ShowSimpleTextWithIconNotification, ValueInput<string>> IconField =
            AccessTools.FieldRefAccess<Flow_ShowSimpleTextWithIconNotification, ValueInput<string>>("iconId");

        [HarmonyPrefix]
        private static void Prefix(Flow_ShowSimpleTextWithIconNotification __instance)
        {
            try
            {
                // Locale and icon are joined with "|"; a null value concatenates as empty, so both
                // null send just "|". Int 0 separates this notice from the new-body one, which
                // shares NoticeEffect.
                StandIn.HostEffect(StandIn.NoticeEffect, LocaleField(__instance)?.value + "|" + IconField(__instance)?.value, 0f, 0f, 0f, 0);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Couldn't mirror a story notice: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Flow_ShowNewBodyNotification), "ShowWindow")]
    internal static class MirrorNewBodyNotice
    {
        private static readonly AccessTools.FieldRef<Flow_ShowNewBodyNotification, ValueInput<string>> BodyField =
            AccessTools.FieldRefAccess<Flow_ShowNewBodyNotification, ValueInput<string>>("bodyId");

        [HarmonyPrefix]
        private static void Prefix(Flow_ShowNewBodyNotification __instance)
        {
            try
            {
                // Int 1 marks a new-body notice; a null body id is sent as empty.
                StandIn.HostEffect(StandIn.NoticeEffect, BodyField(__instance)?.value ?? "", 0f, 0f, 0f, 1);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Couldn't mirror a new body notice: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(UITutorialArrow), nameof(UITutorialArrow.Attach), new[] { typeof(WgoData) })]
    internal static class MirrorTutorialArrow
    {
        [HarmonyPostfix]
        private static void Postfix(WgoData wgo)
        {
            // Runs after Attach; nothing is sent when the object or its UniqueId is null, and
            // otherwise the id string is the text.
            if (wgo?.UniqueId != null) StandIn.HostEffect(StandIn.ArrowEffect, wgo.UniqueId.Id, 0f, 0f, 0f, 0);
        }
    }

    [HarmonyPatch(typeof(UITutorialArrow), nameof(UITutorialArrow.UnAttach))]
    internal static class MirrorTutorialArrowOff
    {
        [HarmonyPostfix]
        private static void Postfix() => StandIn.HostEffect(StandIn.ArrowEffect, "", 0f, 0f, 0f, 0);
    }

    // A path point opening or closing.
    [HarmonyPatch(typeof(GDPointData), nameof(GDPointData.Enabled), MethodType.Setter)]
    internal static class MirrorPathPoint
    {
        [HarmonyPostfix]
        private static void Postfix(GDPointData __instance, bool value)
        {
            // The setter's value argument is the new Enabled state; points with a null instance or
            // an empty Id are ignored.
            if (string.IsNullOrEmpty(__instance?.Id)) return;
            // The point is recorded through StandIn.NotePathPoint before the effect is sent.
            StandIn.NotePathPoint(__instance, value);
            // The point's Id is the text and the int is 1 for enabled, 0 for disabled.
            StandIn.HostEffect(StandIn.GdPointEffect, __instance.Id, 0f, 0f, 0f, value ? 1 : 0);
        }
    }
}

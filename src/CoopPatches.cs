/*
 * Harmony patches that report story events to StorySync: cinematic start and end, spoken lines,
 * shown answers and the chosen answer. Another patch wraps the build window's press handler in an
 * ItemScripts build scope. The speech and answer patches catch and log their own errors, so the
 * game's dialogue keeps running when mirroring fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace GK2Coop
{
    // The build window's press handler is a local function, so it is found by
    // its compiled name in BuildManager or one of its nested types.
    [HarmonyPatch]
    internal static class PartnerScriptBuild
    {
        /// <summary>
        /// Returns the first method in BuildManager or its nested types whose name starts with the
        /// handler's prefix, or null if none matches.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return new[] { typeof(BuildManager) }
                .Concat(typeof(BuildManager).GetNestedTypes(AccessTools.all))
                .SelectMany(type => type.GetMethods(AccessTools.all))
                .FirstOrDefault(method => method.Name.StartsWith("<OpenBuildingWindow>g__OnBuildPressed", StringComparison.Ordinal));
        }

        private static void Prefix(BuildData __0)
        {
            // The first argument is taken by position. A null build data or definition yields the
            // label "Building " and a null expression.
            ItemScripts.BeginBuild("Building " + __0?.Definition?.wgoId, __0?.Definition?.expressionAfterBuilding);
        }

        /// <summary>
        /// Ends the scope even when the handler throws.
        /// </summary>
        private static void Finalizer() { ItemScripts.End(); }
    }

    [HarmonyPatch(typeof(CinematicsSceneDisplayManager), "DisplayCinematicsScene")]
    internal static class MirrorCinematicStart
    {
        private static void Prefix(string id) { StorySync.HostCinematicStarted(id); }
    }

    [HarmonyPatch(typeof(CinematicsSceneDisplayManager), "OnDirectorStopped")]
    internal static class MirrorCinematicEnd
    {
        private static void Postfix() { StorySync.HostCinematicEnded(); }
    }

    [HarmonyPatch(typeof(Bubble), "Talk")]
    internal static class MirrorSpeechLines
    {
        private static void Postfix(PhraseData data, bool __runOriginal)
        {
            // __runOriginal is false when a prefix skipped Talk, so lines Talk never ran for are
            // not mirrored. If OwnStoryLine throws, HostPhrase is skipped.
            if (!__runOriginal) return;
            try { CoopChat.OwnStoryLine(data); StorySync.HostPhrase(data); }
            catch (Exception ex) { CoopLog.Error("Mirroring a speech line failed", ex); }
        }
    }

    [HarmonyPatch(typeof(UIMultiAnswer), "OnAnswerSelect")]
    internal static class MirrorAnswerChosen
    {
        private static void Postfix(string answerId)
        {
            try { StorySync.HostAnswerChosen(answerId); }
            catch (Exception ex) { CoopLog.Error("Mirroring the chosen answer failed", ex); }
        }
    }

    [HarmonyPatch]
    internal static class MirrorAnswers
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Patches every public static ShowAnswers overload whose first parameter is a
            // List<AnswerVisualData> named answers. __args hands each overload's remaining
            // arguments to HostAnswers.
            foreach (MethodInfo method in typeof(UIMultiAnswer).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (method.Name == "ShowAnswers" && parameters.Length > 0 &&
                    parameters[0].ParameterType == typeof(List<AnswerVisualData>) &&
                    parameters[0].Name == "answers") yield return method;
            }
        }

        private static void Prefix(List<AnswerVisualData> answers, object[] __args)
        {
            try { StorySync.HostAnswers(answers, __args); }
            catch (Exception ex) { CoopLog.Error("Mirroring answer choices failed", ex); }
        }
    }
}

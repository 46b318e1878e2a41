/*
 * Harmony patches that let network copies of other players' characters run beside the local player
 * without taking over its controls, sound, animations or view logic. A separate patch replaces the
 * connection state switch. Most prefixes let the game's method run when CoopSession.Role is None,
 * or when the instance belongs to MainGame.PlayerController, and skip it otherwise. Copies are
 * recognised through PlayerSync.IsAvatarTransform, and views and interaction components by
 * comparing them with the local controller's own.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace GK2Coop
{
    // Multiplayer adaptations. The patches let a network copy of the other
    // player's character run without hijacking the local player.

    [HarmonyPatch(typeof(ConnectionManager), "ChangeState")]
    internal static class SafeConnectionStateChange
    {
        /// <summary>
        /// Replaces ChangeState outright: the old state is exited, the field is swapped and the new
        /// state is entered. Each call's exception is logged rather than thrown, so a failing Exit
        /// still lets the switch happen.
        /// </summary>
        private static bool Prefix(ConnectionState nextState, ref ConnectionState ___currentState)
        {
            CoopLog.Info("Connection state " + ___currentState?.GetType().Name + " -> " + nextState.GetType().Name);
            try { ___currentState?.Exit(); }
            catch (Exception ex) { CoopLog.Warn("Leaving " + ___currentState?.GetType().Name + " threw: " + ex.Message); }
            // The field is set before Enter, so the new state stays current even when Enter
            // throws.
            ___currentState = nextState;
            try { nextState.Enter(); }
            catch (Exception ex) { CoopLog.Error("Entering " + nextState.GetType().Name + " threw", ex); }
            // False keeps the game's own ChangeState from running after this one has already
            // switched states.
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerPhysicalBody), "InitNetworkPlayer")]
    internal static class RemoteBodyKinematic
    {
        private static void Postfix(PlayerPhysicalBody __instance)
        {
            // A kinematic rigidbody is not moved by forces or collisions, so the copy's body stays
            // where code places it.
            if (__instance.Rb != null) __instance.Rb.isKinematic = true;
        }
    }

    /// <summary>
    /// The prefix returns true only outside a session, so while hosting or joined every
    /// CharMoveCommand is skipped, whichever character it targets.
    /// </summary>
    [HarmonyPatch(typeof(CharMoveCommand), "Execute")]
    internal static class IgnoreGameMoveCommand
    {
        /// <summary>
        /// Movement for the copied characters comes from the network, so the game's move command is
        /// ignored while a session is shared.
        /// </summary>
        private static bool Prefix() => CoopSession.Role == CoopRole.None;
    }

    [HarmonyPatch(typeof(Microphone), "SetTarget")]
    internal static class KeepAudioOnLocalPlayer
    {
        /// <summary>
        /// SetTarget is skipped when the new target is a copied avatar's transform, which leaves
        /// the previous target in place.
        /// </summary>
        private static bool Prefix(Transform target) => !PlayerSync.IsAvatarTransform(target);
    }

    [HarmonyPatch(typeof(PlayerView), "SendWorkActionAnimationEvent")]
    internal static class OthersStrokesAreTheirs
    {
        /// <summary>
        /// Animation states 20 to 23 map onto item types 1 to 4; for example state 22 gives 22 - 20
        /// + 1 = 3.
        /// </summary>
        private const int FirstToolUseState = 20;
        private const int LastToolUseState = 23;

        /// <summary>
        /// For another player's view during a session, the game's handler is always skipped and
        /// only the tool sound is replayed here.
        /// </summary>
        private static bool Prefix(PlayerView __instance)
        {
            PlayerController local = MainGame.PlayerController;
            if (CoopSession.Role == CoopRole.None || local == null || __instance == local.View) return true;
            try
            {
                PlayerAnimation animation = __instance.PlayerAnimation;
                // A missing animation yields state 0, which is outside the range, so no sound
                // plays.
                int state = animation != null ? (int)animation.GetState() : 0;
                if (state >= FirstToolUseState && state <= LastToolUseState)
                {
                    // The finally block pairs BeginFromOthers with EndFromOthers, so a play that
                    // throws still reaches the end call.
                    CoopSounds.BeginFromOthers();
                    try { animation.PlayToolUseSound((ItemType)(state - FirstToolUseState + 1)); }
                    finally { CoopSounds.EndFromOthers(); }
                }
            }
            catch (Exception ex)
            {
                CoopLog.Debug("Another player's tool sound failed: " + ex.Message);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerInteractionComponent), "OnPlayerControlStateChanged")]
    internal static class CopiesIgnoreOurControls
    {
        /// <summary>
        /// During a session only the local player's interaction component reacts to control state
        /// changes, and the copies' components skip them. Without a local controller every call
        /// runs.
        /// </summary>
        private static bool Prefix(PlayerInteractionComponent __instance)
            => CoopSession.Role == CoopRole.None || MainGame.PlayerController == null
               || __instance == MainGame.PlayerController.PlayerInteractionComponent;
    }

    [HarmonyPatch(typeof(CharacterSelfStateMachineBehaviour), "OnStateEnter")]
    internal static class CopiesPlantWithoutOurControls
    {
        /// <summary>
        /// Skips the state entry for animators on copied avatars.
        /// </summary>
        private static bool Prefix(Animator animator)
            => CoopSession.Role == CoopRole.None || animator == null || !PlayerSync.IsAvatarTransform(animator.transform);
    }

    [HarmonyPatch(typeof(CharacterSelfStateMachineBehaviour), "OnStateExit")]
    internal static class CopiesEndPlantingWithoutOurControls
    {
        /// <summary>
        /// Unlike the entry patch, this one also needs the injected animationComponent: when that
        /// field is null, the exit is skipped even outside a session.
        /// </summary>
        private static bool Prefix(Animator animator, AnimationComponentBase ___animationComponent)
            => (CoopSession.Role == CoopRole.None || animator == null || !PlayerSync.IsAvatarTransform(animator.transform))
               && ___animationComponent != null;
    }

    [HarmonyPatch(typeof(PlayerAnimation), "OnDeathAnimationFinished")]
    internal static class OthersDeathIsNotOurs
    {
        /// <summary>
        /// When a copied avatar finishes its death animation, the handler does not run.
        /// </summary>
        private static bool Prefix(PlayerAnimation __instance)
            => CoopSession.Role == CoopRole.None || !PlayerSync.IsAvatarTransform(__instance.transform);
    }

    [HarmonyPatch(typeof(PlayerView), "SetSermonContainerActive")]
    internal static class CopiesShowNoSermonIcon
    {
        /// <summary>
        /// During a session, only the local player's view shows or hides the sermon container.
        /// </summary>
        private static bool Prefix(PlayerView __instance)
            => CoopSession.Role == CoopRole.None || MainGame.PlayerController == null
               || __instance == MainGame.PlayerController.View;
    }

    [HarmonyPatch(typeof(PlayerView), "Update")]
    internal static class CopiesFadeNoTrees
    {
        /// <summary>
        /// During a session the whole Update is skipped for the copies' views, not only one part of
        /// it.
        /// </summary>
        private static bool Prefix(PlayerView __instance)
            => CoopSession.Role == CoopRole.None || MainGame.PlayerController == null
               || __instance == MainGame.PlayerController.View;
    }
}

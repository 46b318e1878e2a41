/*
 * Holds everything kept about one other player. That covers identity and scene, the last state
 * received, the spawned body and controller, and flags and counters for carrying, combat pose and
 * visual repairs. CombatPose is a small value type compared field by field.
 */
using System;
using UnityEngine;

namespace GK2Coop
{
    internal sealed class RemotePlayer
    {
        public ulong ClientId;
        public string Name = "";
        /// <summary>
        /// An empty Name with ClientId 3 gives "Player 3"; an empty Name with the server's id gives
        /// "Host".
        /// </summary>
        public string Label => !string.IsNullOrEmpty(Name) ? Name : ClientId != Unity.Netcode.NetworkManager.ServerClientId ? $"Player {ClientId}" : "Host";
        public string Scene = "";
        public byte[] Customization;

        public bool HasState;
        public Vector3 Target;
        public Vector2 Direction;
        public int Anim;
        public float LastStateTime;
        public uint LastSeq;

        public float NextSpawnAttempt;

        public PlayerPhysicalBody Body;
        public PlayerController Controller;
        public GameObject Wisp;

        public byte[] CarryBytes;
        public int CarryCount;
        public bool Transitioning;
        public bool StandingIn;
        public bool ActsAsHost;

        public bool ControlsFree;
        public bool WatchReady;
        public bool MovementLocked;
        public byte Gear;

        public CombatPose Combat;
        public CombatPose AppliedCombat;
        public bool CombatApplied;

        public float NextLayerCheck;
        public int LayerFixes;

        public int PartFixes;
        public float PartsGoneSince = -1f;
        public bool PartsMissingLogged;
        public bool PartsDescribed;
        public float ReapplyAt = -1f;
        /// <summary>
        /// Starts at -1, so it differs from Anim's default of 0.
        /// </summary>
        public int AppliedAnim = -1;
        public Vector2 AppliedDirection;
        public bool Visible;

        public bool IsSpawned => Body != null;

        /// <summary>
        /// Before a body is spawned, the position is the last Target.
        /// </summary>
        public Vector3 Position => Body != null ? Body.transform.position : Target;
    }

    internal struct CombatPose : IEquatable<CombatPose>
    {
        public byte Layers;
        public byte Bools;
        public short WalkSpeed, MoveDirection;

        public bool Equals(CombatPose other) =>
            Layers == other.Layers && Bools == other.Bools && WalkSpeed == other.WalkSpeed && MoveDirection == other.MoveDirection;
        public override bool Equals(object obj) => obj is CombatPose o && Equals(o);
        /// <summary>
        /// Shifts bind tighter than ^, and ^ binds tighter than |, so MoveDirection is XORed with
        /// the shifted WalkSpeed before the ORs. Equal poses always hash alike.
        /// </summary>
        public override int GetHashCode() => Layers | (Bools << 8) | (WalkSpeed << 16) ^ MoveDirection;
    }
}

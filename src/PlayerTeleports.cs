using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
  /// <summary>
  /// Teleports players to each other.
  ///
  /// 	OpBring      (8)  The host sends a player to a place (scene, position, light).
  /// 	 The host asking             9 → 10  a player where they are, and their answer;
  /// 	                                     11 = they can't be reached or moved now.
  /// 	                             12      a player asks the host to take them to another: host gives them to it.
  ///
  /// The host also rescues itself when it falls out of the world:
  ///   - Right after a teleport, a fall through the map sends it back where it came from.
  ///   - Otherwise a rescue only happens while the host is in control of its body, not
  ///     held in place, not in a story scene, and well below the last floor it stood on
  ///     in the same scene, at most once every 5s.
  ///   - In the intro it goes back where it last stood; after that it goes home to the
  ///     bed in its house, or where it last stood if there is no way home.
  /// </summary>
  internal static partial class PlayerTeleports
  {
    public const byte OpBring = 8;
    public const byte OpWhere = 9;
    public const byte OpHere = 10;
    public const byte OpCantCome = 11;
    public const byte OpGoRequest = 12;

    const string HomeSpot = "RT_home_player";
    const string HomeLight = "indoor";

    // After teleporting somewhere, watch for a few seconds whether we fell through
    // the map there.
    const float GuardSeconds = 6f;
    const float GuardFrom = 1.0f;    // give it a beat after arriving
    const float GuardDrop = 3f;

    static string guardScene;
    static Vector3 guardSpot;

    // Where we were before going somewhere, to go back to if we fell through the
    // map there.
    static string fromScene;
    static Vector3 fromSpot;
    static string fromLight;

    static readonly List<(ulong target, ulong asker, float at)> going = [];

    const float FallDrop = 25f;
    static float nextFallCheck;

    static float guardSince = -1f;
    static float lastRescue = -100f;

    // The last place we stood on a floor.
    static string safeScene;
    static Vector3 safeSpot;
    static string safeLight;

    public const string UnstuckLabel = "Unstuck";

    // ------------------------------------------------------------------ from us

    public static void Bring(ulong clientId)
    {
      var busy = HostBusy();
      var who = NameOf(clientId);
      if (busy != null) { CoopRunner.Notify($"Can't bring {who} now: {busy}."); return; }

      var body = MainGame.PlayerController.PhysicalBody;
      using (var buffer = CoopMessages.NewWriter())
      {
        var writer = buffer;
        writer.WriteValueSafe(OpBring);
        CoopMessages.WriteString(ref writer, MainGame.PlayerData.currentGameSceneId ?? "");
        CoopMessages.WriteVector3(ref writer, body.transform.position);
        CoopMessages.WriteString(ref writer, Light());
        // beside 0 and ordered 0 mark this as the host's own bring. The receiver answers
        // OpCantCome if it can't come.
        writer.WriteValueSafe((ulong)0);   // beside nobody: "Bring here"
        writer.WriteValueSafe((byte)0);    // they are coming: do as we say
        CoopMessages.SendTo("GK2Coop.Session", clientId, writer, NetworkDelivery.ReliableSequenced);
      }
      CoopLog.Info($"Bringing {who} to us.");
      CoopRunner.Notify($"Bringing {who} here.");
    }

    public static void BringEveryone()
    {
      var busy = HostBusy();
      if (busy != null) { CoopRunner.Notify($"Can't bring anyone now: {busy}."); return; }
      // The list is copied because Bring may notify or send while ReadyClients changes. HostBusy
      // is checked once here so there is only one notice, and Bring checks it again for each
      // player.
      foreach (var clientId in CoopSession.ReadyClients.ToList()) Bring(clientId);
    }

    public static void GoTo(ulong clientId)
    {
      var busy = HostBusy();
      var who = NameOf(clientId);
      if (busy != null) { CoopRunner.Notify($"Can't go to {who} now: {busy}."); return; }
      AskWhere(clientId, 0);
      CoopLog.Info($"Going to {who}: asking where they are.");
    }

    static void AskWhere(ulong target, ulong asker)
    {
      // One pending request per asker: asking again drops that asker's earlier request, so a late
      // answer from the old target is ignored. The host asks as asker 0.
      going.RemoveAll(g => g.asker == asker);
      going.Add((target, asker, Time.unscaledTime + 5f));
      using var writer = CoopMessages.NewWriter();
      writer.WriteValueSafe(OpWhere);
      CoopMessages.SendTo("GK2Coop.Session", target, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>A player goes to another player, by telling the host to take them.</summary>
    public static void AskToGo(ulong target)
    {
      if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld) return;
      if (StandIn.Engaged || StorySync.Watching)
      { CoopRunner.Notify("Not during a scene."); return; }
      using (var writer = CoopMessages.NewWriter())
      {
        writer.WriteValueSafe(OpGoRequest);
        writer.WriteValueSafe(target);
        CoopMessages.SendToHost("GK2Coop.Session", writer, NetworkDelivery.ReliableSequenced);
      }
      CoopLog.Info($"Asking the host to take us to {PlayerSync.Get(target)?.Label ?? target.ToString()}.");
    }

    /// <summary>Whether this world's host lets players use "This player, go to..."/"Bring", and to whom.</summary>
    public static bool MayTeleport(ulong clientId)
    {
      switch (Plugin.PlayersMayTeleport.Value)
      {
        case TeleportRule.FriendsOnly:
          return !HostGuard.IsGuest(clientId);
        case TeleportRule.Nobody:
          return false;
        default:
          return true;  // Anyone
      }
    }

    static void OnGoRequest(ulong asker, ulong target)
    {
      var askerName = NameOf(asker);

      if (!MayTeleport(asker))
      {
        SessionTools.NoticeTo(asker,
          Plugin.PlayersMayTeleport.Value == TeleportRule.Nobody
            ? "The host doesn't let players teleport in this world."
            : "The host only lets their friends teleport in this world.");
        CoopLog.Info($"{askerName} asked to go to {NameOf(target)}: not allowed (Players may teleport: {Plugin.PlayersMayTeleport.Value}).");
        return;
      }

      // "Go to me": there is nothing to do.
      if (target == asker) return;

      // Going to the host.
      if (target == 0)
      {
        var pc = MainGame.PlayerController;
        // Only somewhere there's a body and they can move in.
        if (pc?.PhysicalBody == null
            || !pc.IsControlEnabledByType(TakenControlType.Physical)
            || !pc.IsControlEnabledByType(TakenControlType.PerformScripts))
        { SessionTools.NoticeTo(asker, $"{Plugin.PlayerName.Value} is on their way somewhere: try again in a moment."); return; }

        // The position sent is the host's body position, so it is checked for a body and control
        // first.
        SendTo(asker, MainGame.PlayerData.currentGameSceneId ?? "",
          pc.PhysicalBody.transform.position, Light(), beside: target);
        CoopRunner.Notify($"{askerName} came to you.");
        return;
      }

      if (!CoopSession.ReadyClients.Contains(target))
      { SessionTools.NoticeTo(asker, "That player isn't in the world now."); return; }

      AskWhere(target, asker);
      CoopLog.Info($"{askerName} asked to go to {NameOf(target)}: asking where they are.");
    }

    static void SendTo(ulong asker, string scene, Vector3 position, string light, ulong beside)
    {
      using (var buffer = CoopMessages.NewWriter())
      {
        var writer = buffer;
        writer.WriteValueSafe(OpBring);
        CoopMessages.WriteString(ref writer, scene);
        CoopMessages.WriteVector3(ref writer, position);
        CoopMessages.WriteString(ref writer, light);
        writer.WriteValueSafe(beside);     // who they did this for, so they can come back
        // Because this is a trip the player asked for, the receiver won't reply OpCantCome.
        writer.WriteValueSafe((byte)1);    // asked for, not ordered
        CoopMessages.SendTo("GK2Coop.Session", asker, writer, NetworkDelivery.ReliableSequenced);
      }
      CoopLog.Info($"Sending {NameOf(asker)} to {NameOf(beside)} in '{scene}' at {position}.");
    }

    // ------------------------------------------------------------------ to us

    static void ArriveAt(ulong target, string scene, Vector3 position, string light, string name)
    {
      var pc = MainGame.PlayerController;
      var busy = HostBusy();
      if (busy != null) { CoopRunner.Notify($"Can't go to {name} now: {busy}."); return; }

      var remote = PlayerSync.Remotes.FirstOrDefault(r => r.ClientId == target);
      // The landing spot is taken near the target, using their facing direction when they are
      // known (otherwise none).
      var spot = StandIn.SpotNear(position, remote != null ? remote.Direction : Vector2.zero);

      // Where we came from is recorded before teleporting, so the guard in Tick can send us back
      // there.
      fromScene = MainGame.PlayerData.currentGameSceneId;
      fromSpot = pc.PhysicalBody.transform.position;
      fromLight = Light();
      guardScene = scene;
      guardSpot = spot;
      guardSince = Time.unscaledTime;

      CoopRunner.CloseMenus();
      CoopLog.Info($"Going to {name} in '{scene}' at {spot} (light '{light}'), from '{fromScene}' at {fromSpot}.");
      if (!PlayerController.Teleport(new CoopTeleportData(scene, spot,
            string.IsNullOrEmpty(light) ? "outdoor" : light)))
      { guardSince = -1; CoopRunner.Notify($"The game wouldn't take you to {name}."); }
    }

    // ------------------------------------------------------------------ rescue

    public static void Tick()
    {
      if (CoopSession.Role != CoopRole.Host || !CoopSession.IsInGame) return;

      // Each pending request expires 5s after it was asked. The list is copied first because
      // entries are removed while iterating, and each timeout is told only to whoever asked: the
      // host itself when asker is 0, otherwise that player.
      foreach (var g in going.Where(g => Time.unscaledTime > g.at).ToList())
      {
        going.Remove(g);
        var notice = NameOf(g.target) + " didn't say where they are: not going.";
        if (g.asker == 0) CoopRunner.Notify(notice);
        else SessionTools.NoticeTo(g.asker, notice);
      }

      var pc = MainGame.PlayerController;
      var body = pc != null ? pc.PhysicalBody : null;
      // The fall checks run at most every 0.5s, but expired requests above are handled on every
      // tick.
      if (body?.Rb == null || MainGame.PlayerData == null || Time.unscaledTime < nextFallCheck) return;
      nextFallCheck = Time.unscaledTime + 0.5f;

      // Only while the host is in control of its body and not held in place.
      if (!pc.IsControlEnabledByType(TakenControlType.Physical)
          || !pc.IsControlEnabledByType(TakenControlType.PerformScripts)
          || body.Rb.isKinematic)
        return;

      var scene = MainGame.PlayerData.currentGameSceneId;
      var pos = body.transform.position;

      // Just teleported here: did we fall through the map?
      if (guardSince > 0)
      {
        var elapsed = Time.unscaledTime - guardSince;
        // Arriving in the scene can take several frames. Until the scene matches, the guard window
        // keeps restarting, so the 6s count starts only once we are in guardScene.
        if (scene != guardScene) guardSince = Time.unscaledTime;
        else if (elapsed > GuardSeconds) guardSince = -1;
        else if (elapsed >= GuardFrom && pos.y < guardSpot.y - GuardDrop && !StandIn.FloorAt(pos, pos.y))
        {
          guardSince = -1;
          CoopLog.Warn($"Fell out of the world after going to {guardSpot} in '{guardScene}': back to '{fromScene}' at {fromSpot}.");
          CoopRunner.Notify("You fell through the map there: back where you were.");
          Rescue(fromScene, fromSpot, fromLight);
          return;
        }
      }

      // Standing on a floor: remember it as the safe spot.
      if (StandIn.FloorAt(pos, pos.y))
      {
        safeScene = scene; safeSpot = pos; safeLight = Light();
        return;
      }

      // Only once we dropped well below the last safe spot in the same scene, at most
      // once every 5s, and not while the host's story is running.
      if (scene != safeScene || pos.y > safeSpot.y - FallDrop) return;
      if (Time.unscaledTime - lastRescue < 5f || StorySync.HostStoryActive) return;
      lastRescue = Time.unscaledTime;

      // In the intro: back where we last stood.
      if (TutorialSync.GuidedIntro)
      {
        CoopLog.Warn($"Fell out of the world at {pos} in '{scene}' (the intro): back where we last stood, {safeSpot}.");
        CoopRunner.Notify("You fell through the map: back where you last stood.");
        Rescue(safeScene, safeSpot, safeLight);
        return;
      }

      CoopLog.Warn($"Fell out of the world at {pos} in '{scene}': home to the house.");
      CoopRunner.Notify("You fell through the map: back home to your house.");

      if (GoHome()) return;
      // No way home here (no house in this world, or the teleport was refused): the
      // spot we last stood on is still somewhere to stand.
      CoopLog.Warn("No way home here: back where we last stood instead.");
      Rescue(safeScene, safeSpot, safeLight);
    }

    static void Rescue(string scene, Vector3 spot, string light)
    {
      var body = MainGame.PlayerController?.PhysicalBody;
      // The fall speed is cleared first, so the body doesn't keep falling after it lands at the
      // new spot.
      if (body?.Rb != null) body.Rb.linearVelocity = Vector3.zero;

      // If the game refuses the teleport, the body is moved directly within the current scene. The
      // rigidbody and the saved position are set too, so physics and saves agree with the new
      // spot.
      if (!PlayerController.Teleport(new CoopTeleportData(scene, spot,
            string.IsNullOrEmpty(light) ? "outdoor" : light)) && body != null)
      {
        body.transform.position = spot;
        if (body.Rb != null) body.Rb.position = spot;
        MainGame.PlayerData.position.Value = spot;
      }
    }

    /// <summary>
    /// The "get unstuck" action: asks for confirmation first when the dialog is there.
    /// </summary>
    public static void AskUnstuck()
    {
      var dialog = LazyUI.GetWindow<UIDialogWindow>();
      var what = TutorialSync.GuidedIntro
        ? CoopSession.Role == CoopRole.Client
            ? "Go to the host? Use it if you're stuck or fell through the map."
            : "Go back where you last stood? Use it if you're stuck or fell through the map."
        : "Go home to the bed in your house? Use it if you're stuck or fell through the map.";
      if (dialog == null) { Unstuck(); return; }

      dialog.Open(new UIDialogWindowData(
        Lang.T(UnstuckLabel),
        Lang.T(what),
        () => { dialog.Close(); Unstuck(); },
        () => { dialog.Close(); },
        false));
    }

    /// <summary>
    /// Gets us unstuck: in the intro a partner goes to the host and the host back where it last
    /// stood; after it, home to the bed in the house, or where we last stood if there is no way home.
    /// </summary>
    static void Unstuck()
    {
      if (TutorialSync.GuidedIntro && CoopSession.Role == CoopRole.Client) { AskToGo(0); return; }
      CoopRunner.CloseMenus();
      if (!TutorialSync.GuidedIntro && GoHome()) return;
      if (safeScene != null) Rescue(safeScene, safeSpot, safeLight);
      else CoopRunner.Notify("There's nowhere to take you back to yet.");
    }

    /// <summary>Why we can't take anyone anywhere now, or null when we can.</summary>
    static string HostBusy()
    {
      var pc = MainGame.PlayerController;
      if (!CoopSession.IsInGame || pc?.PhysicalBody == null) return "you're not in the world";
      if (StandIn.Engaged || StorySync.HostStoryActive) return "a scene is running";
      if (!pc.IsControlEnabledByType(TakenControlType.Physical) || !pc.IsControlEnabledByType(TakenControlType.PerformScripts))
        return "you're on your way somewhere";
      return null;
    }

    static bool GoHome()
    {
      try
      {
        // The teleport is only tried when this world has the home point. An exception counts as no
        // way home, so Tick falls back to the last floor.
        if (MainGame.WorldData?.gdPointsData?.GetGDPointDataById(HomeSpot) != null)
        {
          CoopRunner.CloseMenus();
          return PlayerController.Teleport(new GDPointTeleportData(
            HomeSpot, false, HomeLight, "", null, false, 0.3f));
        }
      }
      catch (System.Exception ex) { CoopLog.Warn("Going home failed: " + ex.Message); }
      return false;
    }

    // ------------------------------------------------------------------ messages

    public static void OnMessage(byte op, ulong sender, ref FastBufferReader reader)
    {
      var isHost = CoopSession.Role == CoopRole.Host;

      switch (op)
      {
        case OpBring:
          // Only the host (client id 0) may move us. The fields must be read in the same order
          // they were written in Bring and SendTo: scene, position, light, beside, ordered.
          if (!isHost && sender == 0)
          {
            var scene = CoopMessages.ReadString(ref reader);
            var pos = CoopMessages.ReadVector3(ref reader);
            var light = CoopMessages.ReadString(ref reader);
            reader.ReadValueSafe(out ulong beside);
            reader.ReadValueSafe(out byte ordered);
            var friend = PlayerSync.Get(beside);
            if (!CoopSession.ClientInWorld || !StandIn.ComeTo(scene, pos, light,
                  friend != null ? friend.Direction : Vector2.zero, ordered != 0))
            {
              CoopLog.Info("Asked to teleport, but we can't now.");
              // The host's own bring gets an answer; a trip we asked for is only
              // told here.
              if (ordered == 0) Reply(OpCantCome); else CoopRunner.Notify("Can't teleport now.");
              return;
            }
            CoopRunner.Notify(ordered != 0
              ? $"You went to {friend?.Label ?? "them"}."
              : $"{PlayerSync.Host?.Label ?? "The host"} brought you to them.");
          }
          break;

        case OpWhere:
          if (!isHost && sender == 0)
          {
            var pc = MainGame.PlayerController;
            if (!CoopSession.ClientInWorld || pc?.PhysicalBody == null || StandIn.Engaged)
            { Reply(OpCantCome); return; }
            using (var buffer = CoopMessages.NewWriter())
            {
              var writer = buffer;
              writer.WriteValueSafe(OpHere);
              CoopMessages.WriteString(ref writer, MainGame.PlayerData.currentGameSceneId ?? "");
              CoopMessages.WriteVector3(ref writer, pc.PhysicalBody.transform.position);
              CoopMessages.WriteString(ref writer, Light());
              CoopMessages.SendToHost("GK2Coop.Session", writer, NetworkDelivery.ReliableSequenced);
            }
          }
          break;

        case OpHere:
          if (isHost)
          {
            var scene = CoopMessages.ReadString(ref reader);
            var pos = CoopMessages.ReadVector3(ref reader);
            var light = CoopMessages.ReadString(ref reader);
            // Every pending request for this sender is answered at once, so several askers going
            // to the same player are all served by one reply.
            foreach (var g in going.Where(g => g.target == sender).ToList())
            {
              going.Remove(g);
              // A scene name the host's world doesn't know can't be teleported to. That request is
              // dropped without any notice to the asker.
              if (MainGame.WorldData?.GetGameSceneDataById(scene) == null)
              { CoopLog.Warn($"{NameOf(sender)} is in '{scene}', which our world doesn't have."); continue; }
              if (g.asker == 0) ArriveAt(sender, scene, pos, light, NameOf(sender));
              else
              {
                SendTo(g.asker, scene, pos, light, beside: sender);
                SessionTools.NoticeTo(sender, $"{NameOf(g.asker)} came to you.");
              }
            }
          }
          break;

        case OpCantCome:
          // Reads the same wherever it lands, so a player who asked the host to take
          // them somewhere is told the same as the host.
          if (isHost)
          {
            var say = $"{NameOf(sender)} can't be reached or moved now: they're watching a scene or on their way somewhere.";
            var askers = going.Where(g => g.target == sender).ToList();
            going.RemoveAll(g => g.target == sender);
            // The host is told when it asked itself, or when nobody was waiting, as with a refused
            // Bring whose answer matches no request.
            if (askers.Count == 0 || askers.Any(a => a.asker == 0)) CoopRunner.Notify(say);
            foreach (var a in askers.Where(a => a.asker != 0)) SessionTools.NoticeTo(a.asker, say);
          }
          break;

        case OpGoRequest:
          if (isHost)
          {
            reader.ReadValueSafe(out ulong target);
            OnGoRequest(sender, target);
          }
          break;
      }
    }

    static void Reply(byte op)
    {
      using var writer = CoopMessages.NewWriter();
      writer.WriteValueSafe(op);
      CoopMessages.SendToHost("GK2Coop.Session", writer, NetworkDelivery.ReliableSequenced);
    }

    static string Light()
    {
      // If the environment is missing or throws, "outdoor" is used, the same default the teleports
      // use for an empty light.
      try { return EnvironmentEngine.Instance?.TimesOfDay?.name ?? "outdoor"; }
      catch { return "outdoor"; }
    }

    static string NameOf(ulong clientId) => PartnerProfiles.NameOf(clientId) ?? PlayerSync.Get(clientId)?.Label ?? $"Player {clientId}";

    public static void Reset()
    {
      going.Clear();
      guardSince = -1;
      // With safeScene cleared, no fall rescue can happen until a floor is found again. lastRescue
      // is reset so the first rescue isn't held back by the 5s limit.
      safeScene = null; lastRescue = -100f;
    }
  }
}

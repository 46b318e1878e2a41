/*
 * Builds each page of the co-op menu as a column of rows, from session, lobby, mod and setting
 * state. Rebuild records a fingerprint string from Signature in builtSignature, destroys the old
 * rows and scroll box, and clears every reference into them. It then calls one Build method for
 * the current page, which appends sections, texts, switches, fields, button rows and list rows;
 * each helper inserts at firstRow + rows.Count, so rows appear in call order. After that it draws
 * the bottom buttons, fills the live values, fits the rows to the screen and re-registers gamepad
 * navigation. Between rebuilds, UpdateLive rewrites only the status label, the player detail
 * labels and the player's own line that the last build kept.
 */
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GK2Coop;

internal partial class UICoopWindow
{
    // ---- Building ---------------------------------------------------------

    /// <summary>Fingerprint of everything the page shows; a change draws the page again.</summary>
    private string Signature()
    {
        // Fields whose text UpdateLive rewrites in place (status, transfer percentages, distances,
        // pings) are left out; only what changes the set of rows is in. For uploads, only the
        // receivers' ids go in, so progress values never alter the string. Remote players add id
        // plus label, so a rename changes the fingerprint as much as a join does.
        var parts = new List<string>
        {
            page.ToString(), CoopSession.Role.ToString(), CoopSession.IsInGame.ToString(),
            CoopSession.IsInMainMenu.ToString(), Plugin.Connection.Value.ToString(),
            SteamLobby.Available.ToString(), SteamLobby.Joining.ToString(),
            SteamLobby.IsOpen.ToString(), SteamLobby.InviteLobby.ToString(),
            StorySync.GatherActive.ToString(), Lobby.Holding.ToString(), CoopSession.BlockSaves.ToString(),
            string.Join(",", PlayerSync.Remotes.Select(r => r.ClientId + r.Label)),
            string.Join(",", PartnerProfiles.LobbyClients),
            string.Join(",", WorldTransfer.SendProgress.Keys),
            SteamLobby.PasswordLobby.ToString(), SteamLobby.PasswordWasWrong.ToString(),
            Plugin.Visibility.Value.ToString(),
            string.Join(",", HostRules.Asking.Select(a => a.ClientId)),
            Plugin.Banned.Value ?? "",
            string.Join(",", HostRules.Recent.Select(r => r.Name + r.ClientId)),
            Plugin.OtherMods.Value.ToString(), Plugin.ApprovedMods.Value ?? "", ModCheck.Seen.Count.ToString(),
            Plugin.GuestsMay.Value.ToString(),
            string.Join(",", PlayerSync.Remotes.Where(r => HostGuard.IsTrusted(r.ClientId)).Select(r => r.ClientId))
        };
        // The browse and friends lists are added only in the one state where BuildSteamOffline or
        // BuildBrowse can draw them: no role, main menu and Steam available. Outside that state
        // their changes leave the signature alone.
        if (CoopSession.Role == CoopRole.None && CoopSession.IsInMainMenu && SteamLobby.Available)
        {
            if (page == Page.Browse)
            {
                parts.Add(SteamLobby.BrowseStatus);
                // Reads the list with the same false argument BuildBrowse draws with, so the
                // signature follows the entries shown; each contributes lobby, players, details
                // and title.
                parts.Add(string.Join(",", SteamLobby.PublicGames(false)
                    .Select(w => w.Lobby + ":" + w.Players + w.Details + w.Title)));
            }
            else
            {
                // Every page other than Browse gets the friends-hosting list, each entry as host,
                // version and lock flag.
                parts.Add(string.Join(",", SteamLobby.FriendsHosting()
                    .Select(w => w.Host + w.Version + w.Locked)));
            }
        }
        // The parts joined by '|', e.g. "Main|None|False|True|Steam|…", so two states differ
        // whenever any part differs.
        return string.Join("|", parts);
    }

    /// <summary>Clears the body and draws the current page into it.</summary>
    private void Rebuild()
    {
        // Taken before drawing, so it describes the state this build started from; anything that
        // changes while the rows are drawn yields a different signature later.
        builtSignature = Signature();
        foreach (var row in rows)
        {
            // A row already destroyed compares equal to null under Unity's overloaded equality and
            // is skipped.
            if (row == null) continue;
            // Hidden at once: Destroy only takes effect at the end of the frame.
            row.SetActive(false);
            UnityEngine.Object.Destroy(row);
        }
        // Emptied so the new page's first row lands at firstRow again, since every helper places
        // rows at firstRow + rows.Count.
        rows.Clear();
        // The scroll box holds the rows: destroyed with them and recreated if they overflow.
        if (rowsScroll != null)
        {
            rowsScroll.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(rowsScroll.gameObject);
            // With both null, FitToScreen starts from rows placed directly in the body, and
            // KeepFocusInView does nothing until a new box exists.
            rowsScroll = null;
            rowsContent = null;
        }
        // Forgetting the last focus makes KeepFocusInView treat whatever is focused next as new
        // and scroll to it.
        focusedRow = null;
        // These hold labels and fields inside the destroyed rows; cleared so UpdateLive only
        // writes into what the new page creates. Pages that make no status label leave statusLabel
        // null, and UpdateLive then skips the status.
        fields.Clear();
        playerLines.Clear();
        ownLine = null;
        statusLabel = null;

        // Main and any unlisted page value both get the plain "Co-op" header.
        SetText(header, page == Page.Settings ? "Co-op settings"
            : page == Page.Browse ? "Browse games"
            : page == Page.Bans ? "Banned players"
            : page == Page.Mods ? "Mods"
            : "Co-op");
        // A throw partway through keeps the rows drawn so far, adds one error line, and still
        // reaches the bottom buttons below, so the window can still be left or closed.
        try
        {
            if (page == Page.Settings)
                BuildSettings();
            else if (page == Page.Browse)
                BuildBrowse();
            else if (page == Page.Bans)
                BuildBans();
            else if (page == Page.Mods)
                BuildMods();
            else
                BuildMain();
        }
        catch (System.Exception e)
        {
            CoopLog.Error("Drawing the co-op menu failed", e);
            AddText("Something went wrong drawing this menu: " + e.Message);
        }
        // Drawn after the page, since the left button's label and target depend on which page is
        // showing.
        DrawBottomButtons();
        // Filled at once, so status and player details show their values from the first frame
        // instead of the empty strings the rows were made with.
        UpdateLive();
        // Runs after UpdateLive because the status text's height counts towards the rows' total. A
        // failure is only logged; the rows then stay directly in the body.
        try { FitToScreen(); } catch (System.Exception e) { CoopLog.Debug("Fitting the co-op menu on the screen failed: " + e.Message); }
        // Forces layout so the window's sizes are current before the content fitter, the structure
        // dump and the navigation refresh read them.
        Canvas.ForceUpdateCanvases();
        UIExtensions.RefreshContentFitter((RectTransform)transform);
        // Logs the window's structure only on the first rebuild, guarded by the dumped flag.
        DumpOnce();
        // The game's gamepad controller lists its navigation items when a window opens, so
        // the new rows need it told they're there (and the row that had focus, gone).
        try { GamepadNavigationController.ReinitItems(); }
        catch (System.Exception e) { CoopLog.Debug("Refreshing the co-op menu's gamepad navigation failed: " + e.Message); }
    }

    /// <summary>
    /// The Co-op page: status row first, then the role's block, then, in a session, the players
    /// list and the buttons that end or change the session.
    /// </summary>
    private void BuildMain()
    {
        // Starts empty; UpdateLive writes the session status, transfer progress and last error
        // into it.
        statusLabel = AddStatus("");

        // No default branch: an unlisted role draws only the status row.
        switch (CoopSession.Role)
        {
            case CoopRole.None:
                BuildOffline();
                break;
            case CoopRole.Host:
                BuildHost();
                break;
            case CoopRole.Client:
                BuildClient();
                break;
        }

        // Offline there are no players to list and nothing to leave, so this part is skipped.
        if (CoopSession.Role != CoopRole.None)
        {
            BuildPlayers();
            // Collected first and drawn in one AddButtons call, which wraps them across rows by
            // width in this order: look, talk request, then stop or leave.
            var closing = new List<(string, System.Action)>();
            if (CoopSession.IsInGame)
                closing.Add(("Change my look", () =>
                {
                    // The co-op window is closed first; if opening the customization then throws,
                    // the player gets a notice instead of the menu.
                    Close();
                    try { PlayerSync.OpenCustomization(); }
                    catch (System.Exception e)
                    {
                        CoopLog.Error("Opening the customization window failed", e);
                        CoopRunner.Notify("Couldn't open the customization window here.");
                    }
                }));
            if (StorySync.GatherActive)
                closing.Add(("Cancel the talk request", StorySync.CancelGather));
            if (CoopSession.Role == CoopRole.Host)
                closing.Add(("Stop hosting", ConfirmStopHosting));
            else
                closing.Add(("Leave", () => CoopSession.Leave(true)));
            AddButtons(closing);
        }
    }

    /// <summary>Joining or hosting, with nothing to stop.</summary>
    private void BuildOffline()
    {
        AddSection("Your name");
        // The stored name is trimmed on every keystroke, so leading and trailing spaces never
        // reach the setting; the box holds up to 24 characters.
        AddField(Plugin.PlayerName.Value ?? "", "Your name", 24, false, text =>
        {
            Plugin.PlayerName.Value = text.Trim();
        });
        AddText("Shown over your character. The host keeps your character (inventory, energy...) " +
                "under this name, so use the same one each time.");

        // Index 0 is Steam and 1 is IP; any Connection value other than IP shows as Steam.
        // Connection is part of Signature, so a change gives a different fingerprint and the other
        // branch below.
        AddSwitch("Connect through", ConnectTip,
            new[] { "Steam friends", "IP address" },
            Plugin.Connection.Value == ConnectVia.IP ? 1 : 0,
            i => Plugin.Connection.Value = i == 0 ? ConnectVia.Steam : ConnectVia.IP);

        if (Plugin.Connection.Value == ConnectVia.Steam)
            BuildSteamOffline();
        else
            BuildIpOffline();
    }

    /// <summary>Hosting and joining over Steam.</summary>
    private void BuildSteamOffline()
    {
        // Without Steam the page stops here; the Connect through switch above still offers IP.
        if (!SteamLobby.Available)
        {
            AddText("Steam isn't running here, or the game wasn't started through it, " +
                    "so Steam hosting is off. Start the game with Steam running, or connect " +
                    "by IP address.");
            return;
        }

        // Narrowed to ushort with no range check of its own; TryGetPort only ever stores values
        // from 1 to 65535.
        var port = (ushort)Plugin.Port.Value;

        // Checked before the main-menu case: inside a loaded world the only Steam choice is
        // hosting it, never joining.
        if (CoopSession.IsInGame)
        {
            // In your own world: it is hosted from right here.
            AddButtons(("Host this world on Steam", () => CoopSession.Host(port, false, steam: true)),
                ("Hosting options", () => ShowPage(Page.Settings)));
            AddText(HostingSummary() + " " + HostingHow());
            return;
        }

        // Neither in a world nor in the main menu, such as while loading: nothing to host or join
        // from here.
        if (!CoopSession.IsInMainMenu)
        {
            AddText("Load into your world to host, or go to the main menu to join.");
            return;
        }
        // Only a warning; the join options below are still drawn.
        if (CoopSession.BlockSaves)
            AddText("Return to the main menu fully before joining again.");

        // Draws nothing unless a locked world's password is being asked for.
        BuildPasswordPrompt();

        AddSection("Friends hosting");
        // A nonzero InviteLobby is a pending Steam invite, offered first as its own join button.
        if (SteamLobby.InviteLobby != 0)
            AddButtons(($"Join {SteamLobby.InviteFrom}'s world (their invite)", () =>
                SteamLobby.Join(SteamLobby.InviteLobby, SteamLobby.InviteFrom)));
        var worlds = SteamLobby.FriendsHosting();
        if (worlds.Count == 0)
            AddText("No one right now. Steam friends show up here once they host.");
        foreach (var world in worlds)
        {
            // A host on another release gets a text line instead of a join button.
            if (!world.SameVersion)
            {
                AddText($"{world.Host}: GK2 Co-op {world.Version} (you have {Plugin.Release}). " +
                        "You both need the same version.");
                continue;
            }
            var details = world.Details;
            // With details the label reads like "Join Host's world (details)"; empty details give
            // just "Join Host's world".
            AddButtons(($"Join {world.Host}'s world" + (details.Length > 0 ? $" ({details})" : ""),
                () => JoinWorld(world)));
        }
        AddButtons(("Browse public games", () => ShowPage(Page.Browse)));
        AddSection("Host");
        AddButtons(("Host from here", () => CoopSession.Host(port, fromMenu: true, steam: true)),
                ("Hosting options", () => ShowPage(Page.Settings)));
        AddText(HostingSummary() + " Host from the menu and let others join, then start a new game or " +
                "load a save: they come in with you. Or load your save first and host from inside it.");
    }

    /// <summary>Joins a world on the list, asking for the password first when it needs one.</summary>
    private void JoinWorld(SteamLobby.HostedWorld world)
    {
        // A locked world opens the password prompt instead of joining; the old typed text is
        // cleared so it never carries over to another world. PasswordLobby is part of Signature,
        // so the prompt appears on the next rebuild.
        if (world.Locked)
        {
            passwordText = "";
            SteamLobby.AskPassword(world.Lobby, world.Host);
        }
        else
            SteamLobby.Join(world.Lobby, world.Host);
    }

    /// <summary>The password row, while a locked world's password is being asked for.</summary>
    private void BuildPasswordPrompt()
    {
        // Zero means no password is being asked for.
        if (SteamLobby.PasswordLobby == 0)
            return;
        AddSection(SteamLobby.PasswordFor + "'s world has a password");
        if (SteamLobby.PasswordWasWrong)
            AddText("That wasn't it. Try again.");
        // Up to 32 characters, shown as stars; pressing submit in the box calls SubmitPassword
        // just like the Join button.
        AddField(passwordText, "Password", 32, false, text => passwordText = text,
            _ => SubmitPassword(), true);
        // Cancel drops both the typed text and the pending lobby, which ends the prompt.
        AddButtons(("Join", SubmitPassword), ("Cancel", () =>
        {
            passwordText = "";
            SteamLobby.CancelPassword();
        }));
    }

    private void SubmitPassword()
    {
        // Lobby, host and typed text are read before CancelPassword ends the prompt, and the join
        // uses these copies.
        var lobby = SteamLobby.PasswordLobby;
        var host = SteamLobby.PasswordFor;
        var typed = passwordText;
        // The typed password isn't kept in the window after an attempt.
        passwordText = "";
        SteamLobby.CancelPassword();
        // An empty password, or a prompt already closed, just closes the prompt without joining.
        if (lobby != 0 && !string.IsNullOrEmpty(typed))
            SteamLobby.Join(lobby, host, typed);
    }

    /// <summary>Public hosted games, shown until someone joins one of them.</summary>
    private void BuildBrowse()
    {
        if (!SteamLobby.Available)
        {
            AddText("Steam isn't running here, or the game wasn't started through it. " +
                    "The game browser needs Steam.");
            return;
        }
        // Joining is only offered from the main menu with no session running.
        if (CoopSession.Role != CoopRole.None || !CoopSession.IsInMainMenu)
        {
            AddText("Go to the main menu (and leave any game you're in) to join a public game.");
            return;
        }

        // Shows join progress and errors from a public game's join on this page.
        statusLabel = AddStatus("");
        BuildPasswordPrompt();
        AddSection("Public games");
        AddText(SteamLobby.BrowseStatus);
        // Refresh asks with true; the listing below and Signature read with false.
        AddButtons(("Refresh", () => SteamLobby.PublicGames(true)));
        foreach (var world in SteamLobby.PublicGames(false))
        {
            // ?? binds looser than +, so this is Title ?? (Host + "'s world"): a null title
            // becomes "Host's world".
            var name = world.Title ?? world.Host + "'s world";
            var details = world.Details;
            AddText(details.Length > 0
                ? name + $", hosted by {world.Host}: {details}."
                : name + $", hosted by {world.Host}.");
            // Checked in order: another release gets a text line, a full game gets "Full right
            // now", and only the rest get a join button. An empty version reads "another version".
            if (!world.SameVersion)
                AddText($"Needs GK2 Co-op {(string.IsNullOrEmpty(world.Version) ? "another version" : world.Version)}" +
                        $" (you have {Plugin.Release}).");
            else if (world.Full)
                AddText("Full right now.");
            else
                AddButtons(($"Join {name}", () => JoinWorld(world)));
        }
        AddText("Public games are hosted by players you may not know: you play in their save. " +
                "Friends' games are on the first page.");
    }

    /// <summary>Every mod seen this session, with whether the host approved it, the client-side and
    /// host-only ones, and what the Other mods rule means.</summary>
    private void BuildMods()
    {
        AddSection("Other mods in your world");
        // Describes the host's current Other mods rule; Any, and any unlisted value, falls to the
        // default text.
        switch (Plugin.OtherMods.Value)
        {
            case OtherModsRule.SameAsMine:
                AddText("Players need the same mods as you, the same versions: the ones under Your mods.");
                break;
            case OtherModsRule.Approved:
                AddText("Players may only run the mods you approved below.");
                break;
            case OtherModsRule.None:
                AddText("Players may run no other mods.");
                break;
            default:
                AddText("Players may run any mods (Other mods in Hosting options). Approving here " +
                        "only matters with Other mods: Approved.");
                break;
        }

        // The mods this game runs now; ours is what Counted keeps from them and is what the rules
        // compare against.
        var seenNow = ModCheck.Ours();
        var ours = ModCheck.Counted(seenNow);
        var approved = ModCheck.Approved();
        // Every mod seen on others this session whose guid isn't one of ours, counted the same way
        // and sorted by name without regard to case.
        var others = ModCheck.Counted(ModCheck.Seen.Values
            .Where(m => !ours.Any(o => o.Guid == m.Guid)))
            .OrderBy(m => m.Name, System.StringComparer.OrdinalIgnoreCase).ToList();

        AddSection($"Your mods ({ours.Count})");
        if (ours.Count == 0)
            AddText("None besides GK2 Co-op and client-side mods.");
        foreach (var mod in ours)
            AddModRow(mod, FrameworkMods.IsOne(mod.Guid) ? "yours, through GK2 Mod Framework"
                : OutsideMods.IsOne(mod.Guid) ? "yours, outside BepInEx" : "yours", approved.ContainsKey(mod.Guid));

        AddSection("Seen on other players");
        if (others.Count == 0)
            AddText("None yet: mods of players who join, or try to, show here.");
        foreach (var mod in others)
        {
            // Names of players in the world now who run it; none gives "seen this session", since
            // the mod came from someone who has left or was turned away.
            var players = PlayersWith(mod.Guid);
            AddModRow(mod, (players.Count > 0 ? string.Join(", ", players) : "seen this session") +
                (FrameworkMods.IsOne(mod.Guid) ? ", through GK2 Mod Framework"
                    : OutsideMods.IsOne(mod.Guid) ? ", outside BepInEx" : ""), approved.ContainsKey(mod.Guid));
        }

        AddSection("Client-side mods (always allowed)");
        AddText("They only change their own player's game (what it draws, its frame rate, " +
                "its own screens), so no rule counts them.");
        // ClientSide maps a guid to its display name; sorted by name. Details come from our own
        // copy if we run it, else from the seen list.
        foreach (var entry in ModCheck.ClientSide.OrderBy(e => e.Value, System.StringComparer.OrdinalIgnoreCase))
        {
            var own = seenNow.FirstOrDefault(m => m.Guid == entry.Key);
            // Mod is a value type: FirstOrDefault gives a default with a null Guid when we don't
            // run it, which is how "yours" is told apart here. With neither source, mod stays
            // default and no version is listed.
            var mod = own.Guid != null ? own
                : ModCheck.Seen.TryGetValue(entry.Key, out var seen) ? seen : default;
            var players = PlayersWith(entry.Key);
            var details = new List<string>();
            if (!string.IsNullOrEmpty(mod.Version))
                details.Add(mod.Version);
            if (own.Guid != null)
                details.Add("yours");
            details.AddRange(players);
            // Details join version, "yours" and player names, e.g. "1.2, yours, Guest"; with none
            // of them the line says "not seen this session".
            AddListRow(entry.Value, details.Count > 0 ? string.Join(", ", details) : "not seen this session");
        }

        AddSection("Host only");
        // The host-only mods' names, joined into one sentence.
        AddText("Their work is the host's game's to run for everyone, so a player can't join with them: " +
                string.Join(", ", ModCheck.HostOnly.Values) + ".");

        var made = ModCompat.Describe();
        if (made.Count > 0)
        {
            AddSection("Made to work with");
            foreach (var (name, what) in made)
                AddText($"{name}: {what}.");
        }

        // Approved guids that are neither ours nor seen this session, listed so they can still be
        // unapproved.
        var approvedOnly = approved.Where(a => !ours.Any(o => o.Guid == a.Key)
            && !others.Any(o => o.Guid == a.Key)).ToList();
        if (approvedOnly.Count > 0)
        {
            AddSection("Approved before");
            foreach (var entry in approvedOnly)
                AddModRow(new ModCheck.Mod { Guid = entry.Key, Name = entry.Value, Version = "" }, "", true);
        }
    }

    /// <summary>Names of the current players using the mod with that guid.</summary>
    private static List<string> PlayersWith(string guid) =>
        PlayerSync.Remotes.Where(r =>
        {
            // A client whose mod list isn't known gives null and isn't counted as using the mod.
            var theirs = ModCheck.ModsOf(r.ClientId);
            return theirs != null && theirs.Any(m => m.Guid == guid);
        }).Select(r => r.Label).ToList();

    private void AddModRow(ModCheck.Mod mod, string details, bool approved)
    {
        // Version first, then details: "1.0" and "yours" give "1.0, yours"; an empty version gives
        // just the details.
        var text = string.IsNullOrEmpty(mod.Version) ? details :
            details.Length > 0 ? mod.Version + ", " + details : mod.Version;
        // Approved mods end in ", approved", or just "approved" when nothing else is shown. The
        // button passes the opposite of the state captured at draw time.
        AddListRow(mod.Name, approved
                ? (text.Length > 0 ? text + ", approved" : "approved")
                : text,
            (approved ? "Unapprove" : "Approve", () => ModCheck.SetApproved(mod, !approved)));
    }

    private void BuildBans()
    {
        // Pairs of account id and name; the id is captured by each Unban button.
        var bans = HostRules.Bans();
        AddSection($"Banned ({bans.Count})");
        if (bans.Count == 0)
            AddText("No one. Ban a player from the Players list while they play, or from " +
                    "the list below once they've played with you.");
        foreach (var (id, name) in bans)
        {
            AddListRow(name, "", ("Unban", () => HostRules.Unban(id)));
        }

        // Recent players not banned; banning one removes them from this list, and HostRules.Recent
        // is part of Signature.
        var seen = HostRules.Recent.Where(r => !HostRules.IsBanned(r.SteamId)).ToList();
        AddSection("Played with you since the game started");
        if (seen.Count == 0)
            AddText("No one over Steam yet.");
        foreach (var target in seen)
        {
            // Decided at draw time: a player is here when they have a client id and PlayerSync
            // still knows it.
            var here = target.ClientId != null &&
                       PlayerSync.Get(target.ClientId.Value) != null;
            AddListRow(target.Name, here ? "in your world" : "left", ("Ban", () =>
            {
                if (here)
                {
                    ConfirmBan(target.ClientId.Value, target.Name);   // kicks them off too
                    return;
                }
                // Someone who has left is only banned by account after the dialog; there is no
                // session to remove them from.
                Confirm($"Ban {target.Name}?",
                    $"{target.Name} can't join your games again, and your games don't show " +
                    "up for them. You can unban them here.",
                    () => HostRules.Ban(target.SteamId, target.Name));
            }));
        }
        AddText("Bans go by Steam account, so a new name doesn't get anyone back in, " +
                "and your games don't show up for banned players. Over an IP address there " +
                "are no bans: keep your address to people you trust.");
    }

    /// <summary>First body child past the window's own (title and fixed part templates).</summary>
    private int firstRow;

    /// <summary>The player's own line in the players list; nulled with the rows.</summary>
    private TMP_Text ownLine;

    /// <summary>Appends a row holding a name, details and one-word buttons; returns the details label.</summary>
    private TMP_Text AddListRow(string name, string details, params (string, System.Action)[] buttons)
    {
        // Width in order: the text template's own width if at least 120, else the body's width
        // less its padding, else 330. E.g. an unlaid template at 0 and a 400-wide body with 20
        // padding give 380.
        var parent = (RectTransform)body;
        var vertical = body.GetComponent<VerticalLayoutGroup>();
        var width = ((RectTransform)textTemplate.transform).rect.width;
        if (width < 120)
            width = parent.rect.width - (vertical != null ? vertical.padding.horizontal : 0);
        if (width < 120)
            width = 330;
        // Rows with buttons are as tall as the button template, at least MinTextHeight; text-only
        // rows are 20.
        var height = buttons.Length > 0
            ? Mathf.Max(MinTextHeight, ((RectTransform)buttonTemplate.transform).sizeDelta.y) : 20f;

        var row = new GameObject("GK2Coop list row", typeof(RectTransform),
            typeof(HorizontalLayoutGroup), typeof(LayoutElement));
        row.layer = body.gameObject.layer;
        var rowRect = (RectTransform)row.transform;
        rowRect.SetParent(body, false);
        // Placed right after the rows drawn so far, like every other helper, so rows keep their
        // call order.
        rowRect.SetSiblingIndex(firstRow + rows.Count);
        rowRect.sizeDelta = new Vector2(width, height);
        rows.Add(row);

        var group = row.GetComponent<HorizontalLayoutGroup>();
        group.spacing = 4;
        group.childAlignment = TextAnchor.MiddleLeft;
        // The group positions children but doesn't size them; each cell's size is set by hand
        // below.
        group.childControlWidth = false;
        group.childControlHeight = false;
        group.childForceExpandWidth = false;
        group.childForceExpandHeight = false;

        var element = row.GetComponent<LayoutElement>();
        element.preferredWidth = width;
        element.minHeight = height;
        element.preferredHeight = height;

        // Name in the section color, details in the template's own style.
        var nameLabel = AddRowText(rowRect, name, sectionColor, height);
        var detailsLabel = AddRowText(rowRect, details, null, height);

        var right = 0f;
        // Each button is copied from the game's template and widened to its label; right sums
        // their widths plus one spacing each.
        foreach (var (text, action) in buttons)
        {
            var button = UnityEngine.Object.Instantiate(buttonTemplate.gameObject, rowRect, false);
            button.name = "GK2Coop button";
            button.SetActive(true);
            IgnoreLocalization(button);
            var lazyButton = button.GetComponent<UIDialogWindowButton>();
            lazyButton.Draw(new UIDialogWindowData.ButtonData(
                () => action(), text, null, false, GameKey.Select, ""));
            right += FitButtonWidth(button, text) + group.spacing;
        }

        // The name takes its text width plus 8, at most half the row; the details take what's left
        // after the buttons and one spacing, at least 10. E.g. width 380, a 92-wide name gives
        // 100; two buttons of 80 and 90 give right 178; details get 380 − 100 − 178 − 4 = 98.
        var nameWidth = Mathf.Min(nameLabel.GetPreferredValues(name).x + 8, width * 0.5f);
        nameLabel.rectTransform.sizeDelta = new Vector2(nameWidth, height);
        detailsLabel.rectTransform.sizeDelta = new Vector2(Mathf.Max(10, width - nameWidth - right - group.spacing), height);
        // Returned so callers can rewrite the details later, as UpdateLive does for player lines.
        return detailsLabel;
    }

    /// <summary>A text cell in a hand-built row.</summary>
    private TMP_Text AddRowText(RectTransform row, string text, Color? color, float height)
    {
        // A copy of the text template, with the game's localization turned off so it keeps the
        // text it is given.
        var label = UnityEngine.Object.Instantiate(textTemplate.gameObject, row, false);
        label.name = "GK2Coop list text";
        label.SetActive(true);
        IgnoreLocalization(label);
        var textLabel = label.GetComponent<TMP_Text>();
        if (color.HasValue)
        {
            // The style component is turned off so it doesn't restyle the color set just below, as
            // in AddSection.
            var style = label.GetComponent<TextStyleComponent>();
            if (style != null)
                style.enabled = false;
            textLabel.color = color.Value;
        }
        textLabel.alignment = TextAlignmentOptions.MidlineLeft;
        // No wrapping and an ellipsis: a long name or detail is cut to the width set by AddListRow
        // and stays on one line.
        textLabel.textWrappingMode = TextWrappingModes.NoWrap;
        textLabel.overflowMode = TextOverflowModes.Ellipsis;
        textLabel.rectTransform.sizeDelta = new Vector2(textLabel.rectTransform.sizeDelta.x, height);
        SetText(textLabel, text ?? "");
        return textLabel;
    }

    private static string HostingSummary()
    {
        // E.g. Friends visibility and a stored MaxPlayers of 12 give "Friends only, up to 8
        // players"; the options below extend it, and a trailing period closes it.
        var parts = new List<string>
        {
            Plugin.Visibility.Value == GameVisibility.Public ? "Public"
                : Plugin.Visibility.Value == GameVisibility.InviteOnly ? "Invite only" : "Friends only",
            $"up to {Mathf.Clamp(Plugin.MaxPlayers.Value, 2, 8)} players"
        };
        if (HostRules.HasPassword)
            parts.Add("a password");
        // Only Everyone and NotFriends add a clause; any other value says nothing about asking.
        if (Plugin.AskBeforeJoining.Value == AskFirst.Everyone)
            parts.Add("you're asked about everyone");
        else if (Plugin.AskBeforeJoining.Value == AskFirst.NotFriends)
            parts.Add("you're asked about non-friends");
        if (Plugin.GuestsMay.Value == GuestRights.BuildNotTake)
            parts.Add("non-friends build but don't take");
        else if (Plugin.GuestsMay.Value == GuestRights.LookOnly)
            parts.Add("non-friends only look");
        // The mod rule's wording for the lobby value, added only when not empty.
        var mods = ModCheck.Describe(ModCheck.LobbyValue(), out _);
        if (mods.Length > 0)
            parts.Add(mods);
        return string.Join(", ", parts) + ".";
    }

    private static string HostingHow()
    {
        // Public and InviteOnly have their own sentence; Friends and any other value get the
        // friends one.
        return Plugin.Visibility.Value switch
        {
            GameVisibility.Public =>
                "Anyone with the mod can then find it under Browse games; your friends see it in their Co-op menu too.",
            GameVisibility.InviteOnly =>
                "Then invite people through Steam (Invite Steam friends).",
            _ => "Your Steam friends then join from their Co-op menu, with Join Game on your " +
                 "Steam profile, or with an invite."
        };
    }

    /// <summary>
    /// Everything that decides who joins and what they may do: who can find the world, how many,
    /// whether the host is asked, the name, the password, other mods, guests' rights, sanity
    /// limits, backups and teleports.
    /// </summary>
    private void BuildHostingOptions()
    {
        // Index i is stored as (GameVisibility)i, so the labels must stay in the enum's numeric
        // order; the same holds for every cast switch below.
        AddSwitch("Who can join", VisibilityTip,
            new[] { "Friends", "Public", "Invite only" },
            (int)Plugin.Visibility.Value,
            i => Plugin.Visibility.Value = (GameVisibility)i);

        // The stored count is clamped to 2–8 and shown as the nearest entry of PlayerChoices; on a
        // tie the earlier entry wins because OrderBy is stable.
        var max = Mathf.Clamp(Plugin.MaxPlayers.Value, 2, 8);
        var closest = System.Linq.Enumerable.Range(0, PlayerChoices.Length)
            .OrderBy(i => System.Math.Abs(PlayerChoices[i] - max)).First();
        AddSwitch("Players", "How many can be in your world at once, you included.",
            PlayerChoices.Select(n => n.ToString()).ToArray(), closest,
            i => Plugin.MaxPlayers.Value = PlayerChoices[i]);

        AddSwitch("Ask me first", AskTip,
            new[] { "Non-friends", "Everyone", "Off" },
            (int)Plugin.AskBeforeJoining.Value,
            i => Plugin.AskBeforeJoining.Value = (AskFirst)i);

        var ownName = (Plugin.PlayerName.Value ?? "").Trim();
        // The placeholder suggests a name built from the player's own, e.g. "Name's world".
        var defaultName = ownName.Length > 0 ? ownName + "'s world" : "Your world's name";
        AddFieldSetting("Game name", GameNameTip, Plugin.GameName.Value ?? "", defaultName, 40, text =>
        {
            Plugin.GameName.Value = text.Trim();
        });
        // Stored untrimmed: spaces belong to the password.
        AddFieldSetting("Password", PasswordTip, Plugin.GamePassword.Value ?? "", "No password", 32, text =>
        {
            Plugin.GamePassword.Value = text;
        }, true);

        AddSwitch("Other mods", OtherModsTip,
            new[] { "Any", "Same as mine", "Approved", "None" },
            (int)Plugin.OtherMods.Value,
            i => Plugin.OtherMods.Value = (OtherModsRule)i);
        AddSwitch("Non-friends may", GuestsTip,
            new[] { "Do anything", "Build, not take", "Only look" },
            (int)Plugin.GuestsMay.Value,
            i => Plugin.GuestsMay.Value = (GuestRights)i);
        AddSwitch("Sanity limits", SanityTip,
            new[] { LLBase.L("ui_off"), LLBase.L("ui_on") },
            Plugin.SanityLimits.Value ? 1 : 0,
            i => Plugin.SanityLimits.Value = i == 1);
        AddSwitch("Back up my save", "A copy of your save before other players come into it, in \"GK2Coop backups\" " +
                "in the game's save folder (the newest 10 kept, at most one every 10 minutes). Before non-friends: " +
                "players who aren't your Steam friends (over an IP address, anyone).",
            new[] { "Never", "Before non-friends", "Before anyone" },
            (int)Plugin.BackUpSave.Value,
            i => Plugin.BackUpSave.Value = (BackupRule)i);
        AddSwitch("Players may teleport", "Whether other players may go to each other and to you (Go to, in their " +
                "Co-op menu). Friends only: not players who aren't your Steam friends (over an IP address everyone " +
                "counts as one). Nobody: only your own Bring and Go to.",
            new[] { "Everyone", "Friends only", "Nobody" },
            (int)Plugin.PlayersMayTeleport.Value,
            i => Plugin.PlayersMayTeleport.Value = (TeleportRule)i);
        // Both counts are read when the page is drawn.
        AddButtons(($"Mods ({ModCheck.Counted(ModCheck.Ours()).Count} yours, {ModCheck.Approved().Count} approved)", () => ShowPage(Page.Mods)));
        if (Plugin.Visibility.Value == GameVisibility.Public)
            AddText("Public games let people you don't know into your save. Back it up first.");
    }

    /// <summary>
    /// Players waiting for the host's yes or no. Draws nothing when there's no one waiting.
    /// </summary>
    private void BuildAsking()
    {
        // Copied first so the rows are drawn from one fixed list.
        var asking = HostRules.Asking.ToList();
        if (asking.Count == 0)
            return;
        AddSection("Asking to join");
        foreach (var asker in asking)
        {
            var clientId = asker.ClientId;
            // The detail reads friend first, then any nonzero Steam id as a non-friend, else a
            // connection by IP. clientId is copied into a local for the two buttons to capture.
            AddListRow(asker.Name, asker.Friend ? "your Steam friend"
                    : asker.SteamId != 0 ? "not your Steam friend" : "by IP address",
                ("Let in", () => HostRules.LetIn(clientId)),
                ("Turn away", () => HostRules.TurnAway(clientId, "the host said no")));
        }
    }

    private void BuildIpOffline()
    {
        AddSection("Port (UDP)");
        // Digits only, at most five; TryGetPort checks the value when a button is pressed, not
        // while typing.
        AddField(portText ?? "", "Port", 5, true, text => portText = text);

        if (CoopSession.IsInGame)
        {
            // In a loaded world the only IP choice is hosting it; a bad port sets the status
            // message instead.
            AddButtons(("Host this world", () =>
            {
                if (TryGetPort(out var p))
                    CoopSession.Host(p, fromMenu: false);
            }));
            // Lists localAddresses in full, while BuildHost shows only each entry's part before
            // its first space.
            AddText($"Your friend joins with one of these addresses: {string.Join(", ", localAddresses)}. " +
                    "Windows Firewall may ask to allow the game the first time you host.");
            return;
        }
        if (!CoopSession.IsInMainMenu)
        {
            AddText("Load into your world to host, or go to the main menu to join.");
            return;
        }
        if (CoopSession.BlockSaves)
            AddText("Return to the main menu fully before joining again.");

        AddSection("Join: the host's address");
        AddField(address ?? "", "Host's address", 64, false, text => address = text);
        // The password is passed to SteamLobby before Join, so it is in place when the join
        // starts.
        AddField(ipPassword ?? "", "Password (only if the host has one)", 32, false, text => ipPassword = text, null, true);
        AddButtons(("Join", () =>
        {
            if (TryGetPort(out var p))
            {
                // The address is remembered trimmed for the next time this field is drawn.
                Plugin.LastHostAddress.Value = (address ?? "").Trim();
                SteamLobby.UseIpPassword(ipPassword);
                CoopSession.Join(address, p);
            }
        }));

        AddSection("Host");
        AddButtons(("Host from here", () =>
        {
            if (TryGetPort(out var p))
                CoopSession.Host(p, fromMenu: true);
        }));
        AddText("Host from the menu and let your partners join, then start a new game or " +
                "load a save: they come in with you. Or load your save first and host from inside it.");
    }

    /// <summary>Where the host is reachable, players asking to join, and the lobby.</summary>
    private void BuildHost()
    {
        // Over Steam the host sees the lobby status with the hosting summary; over IP, the
        // addresses players connect to.
        if (CoopNetwork.UsingSteam)
        {
            AddText("On Steam. " + SteamLobby.HostStatus + " " + HostingSummary());
            // Inviting works once the lobby is open.
            var offer = new List<(string, System.Action)>();
            // The invite button appears only once the lobby is open; IsOpen is part of Signature.
            if (SteamLobby.IsOpen)
                offer.Add(("Invite Steam friends", SteamLobby.InviteFriends));
            offer.Add(("Hosting options", () => ShowPage(Page.Settings)));
            offer.Add(("Banned players", () => ShowPage(Page.Bans)));
            AddButtons(offer);
        }
        else
        {
            // Keeps each entry's text before its first space, so "address (label)" becomes
            // "address".
            var listening = string.Join(", ", localAddresses.Select(a => a.Split(' ')[0]));
            AddText(HostRules.HasPassword
                ? "Your addresses: " + listening + ". With a password."
                : "Your addresses: " + listening);
            AddButtons(("Hosting options", () => ShowPage(Page.Settings)));
        }

        BuildAsking();
        // The lobby note only matters before a world is loaded.
        if (PartnerProfiles.LobbyWaiting && !CoopSession.IsInGame)
            AddText("Players in your lobby come in with you when you start a new game or load a save.");

        if (Lobby.Holding)
            AddText("Your intro starts once everyone has loaded.");
    }

    /// <summary>Connected client: the host's story scene being watched.</summary>
    private void BuildClient()
    {
        // A client's block is only this note, and only while watching the host's scene.
        if (StorySync.Watching)
            AddText("Watching the host's story scene. Your controls come back when it ends.");
    }

    /// <summary>The players list, teleports, and the players still in the host's lobby.</summary>
    private void BuildPlayers()
    {
        bool asHost = CoopSession.Role == CoopRole.Host;
        var remotes = PlayerSync.Remotes.ToList();
        // People still in the host's lobby who aren't in the world yet.
        var lobby = asHost
            ? PartnerProfiles.LobbyClients.Where(c => remotes.All(r => r.ClientId != c)).ToList()
            : new List<ulong>();
        // Counts the player too: two remotes and one lobby partner give "Players (4)".
        AddSection($"Players ({1 + remotes.Count + lobby.Count})");
        // The player's own line, so everyone finds themselves in the list.
        var ownName = (Plugin.PlayerName.Value ?? "").Trim();
        // The host's own line says "hosting"; a client's starts empty and UpdateLive writes its
        // ping into it.
        ownLine = AddListRow((ownName.Length > 0 ? ownName : "You") + " (you" + (asHost ? ", host" : "") + ")", asHost ? "hosting" : "");
        // False sorts before true, so the host (client id 0) comes first and the rest keep their
        // order.
        foreach (var remote in remotes.OrderBy(r => r.ClientId != 0))
        {
            var buttons = new List<(string, System.Action)>();
            if (asHost)
            {
                // Trusting only matters for non-friends while their rights are limited.
                if (Plugin.GuestsMay.Value != GuestRights.Everything && !HostGuard.IsFriend(remote.ClientId))
                {
                    // Read at draw time; the button sets the opposite, and trusted ids are part of
                    // Signature.
                    var trustedNow = HostGuard.IsTrusted(remote.ClientId);
                    buttons.Add((trustedNow ? "Untrust" : "Trust",
                        () => HostGuard.SetTrusted(remote.ClientId, !trustedNow)));
                }
                buttons.Add(("Remove", () => ConfirmRemove(remote.ClientId, remote.Label)));
                // Banning needs a Steam account, so it is offered only over Steam.
                if (CoopNetwork.UsingSteam)
                    buttons.Add(("Ban", () => ConfirmBan(remote.ClientId, remote.Label)));
            }
            var isHost = remote.ClientId == 0;
            // The details label is kept under the client id for UpdateLive to fill with distance
            // and ping.
            playerLines[remote.ClientId] = AddListRow(remote.Label + (isHost ? " (host)" : ""), "", buttons.ToArray());
        }

        // The host can bring or go to anyone; a client in the world can only ask to go.
        if (asHost && CoopSession.IsInGame && remotes.Count > 0)
        {
            AddSection("Teleport");
            AddButtons(("Bring everyone here", PlayerTeleports.BringEveryone));
            foreach (var remote in remotes)
            {
                // Copied into a local so each row's buttons capture their own player.
                var target = remote.ClientId;
                AddListRow(remote.Label, "",
                    ("Bring here", () => PlayerTeleports.Bring(target)),
                    ("Go to", () => PlayerTeleports.GoTo(target)));
            }
        }
        else if (!asHost && CoopSession.ClientInWorld && remotes.Count > 0)
        {
            AddSection("Teleport");
            foreach (var remote in remotes.OrderBy(r => r.ClientId != 0))
            {
                var target = remote.ClientId;
                var isHost = target == 0;
                AddListRow(remote.Label + (isHost ? " (host)" : ""), "",
                    ("Go to", () => PlayerTeleports.AskToGo(target)));
            }
        }

        foreach (var partner in lobby)
        {
            // A partner without a known name shows as "Player" and their id.
            var name = PartnerProfiles.NameOf(partner) ?? $"Player {partner}";
            var buttons = new List<(string, System.Action)>
            {
                ("Remove", () => ConfirmRemove(partner, name))
            };
            if (CoopNetwork.UsingSteam)
                buttons.Add(("Ban", () => ConfirmBan(partner, name)));
            AddListRow(name, "in your lobby", buttons.ToArray());
        }

        // Alone, the host is told no one has joined, and a client that they're waiting for the
        // host's world.
        if (remotes.Count == 0 && lobby.Count == 0)
            AddText(asHost ? "No one else is here yet." : "Waiting for the host's world.");
        if (CoopSession.IsInGame && remotes.Count > 0)
            AddText(Plugin.ChatEnabled.Value
                ? "To talk to everyone, press " + KeyName(Plugin.ChatKey.Value) + " in the world: the chat is in the bottom left."
                : "The chat is off (Settings).");
    }

    /// <summary>Rewrites the values that change without a rebuild: status, distances, pings. Cheap to call.</summary>
    private void UpdateLive()
    {
        if (statusLabel != null)
        {
            // Built as: session status, one sentence per upload, download progress, last error,
            // then trimmed. P0 writes a fraction as a whole percentage, so 0.5 shows as 50.
            var status = CoopSession.Status ?? "";
            foreach (var upload in WorldTransfer.SendProgress)
                status += string.Format(" Sending the world to {0}: {1:P0}.",
                    PartnerProfiles.NameOf(upload.Key) ?? ("player " + upload.Key), upload.Value);
            if (WorldTransfer.IsReceiving)
                status += string.Format(" Download: {0:P0}.", WorldTransfer.ReceiveProgress);
            if (!string.IsNullOrEmpty(CoopSession.LastError))
                status += " Last error: " + CoopSession.LastError;
            status = status.Trim();
            // Only a changed text is set and refitted; a longer status can wrap to more lines, so
            // the window's fitter is refreshed too.
            if (statusLabel.text != status)
            {
                SetText(statusLabel, status);
                FitTextHeight(statusLabel, MinTextHeight);
                UIExtensions.RefreshContentFitter((RectTransform)transform);
            }
        }

        foreach (var line in playerLines)
        {
            var remote = PlayerSync.Get(line.Key);
            // Skips players who have left and labels destroyed since the last build.
            if (remote == null || line.Value == null) continue;
            string where;
            // No state yet, then another area, then the distance. Without the local body the
            // remote's own position stands in, so the distance is 0: "0 m away".
            if (!remote.HasState)
                where = "no position yet";
            else if (!remote.Visible)
                where = "in another area";
            else
                where = string.Format("{0:0} m away", Vector3.Distance(remote.Position,
                    MainGame.PlayerController?.PhysicalBody?.transform.position ?? remote.Position));
            // The host's line (id 0) shows this client's own ping; every other line shows that
            // player's ping.
            var pingText = remote.ClientId == 0 ? SessionTools.OurPing() : SessionTools.PingOf(remote.ClientId);
            // ", guest" shows only to a host whose guest rights are limited.
            var guest = CoopSession.Role == CoopRole.Host && Plugin.GuestsMay.Value != GuestRights.Everything
                        && HostGuard.IsGuest(remote.ClientId) ? ", guest" : "";
            SetText(line.Value, where + (pingText.Length > 0 ? ", " + pingText : "") + guest);
        }

        // As a client the own line shows "ping" and the value; the host's own line keeps
        // "hosting".
        if (ownLine != null && CoopSession.Role == CoopRole.Client)
        {
            var ping = SessionTools.OurPing();
            SetText(ownLine, ping.Length > 0 ? "ping " + ping : "");
        }
    }

    /// <summary>The settings page: connecting, hosting, story scenes, chat and logs.</summary>
    private void BuildSettings()
    {
        // True offline as well as when hosting, so hosting options can be set before hosting.
        var asHost = CoopSession.Role != CoopRole.Client;
        var onOff = new[] { LLBase.L("ui_off"), LLBase.L("ui_on") };

        BuildAsking();
        AddSection("Connecting");
        AddSwitch("Connect through", ConnectTip,
            new[] { "Steam friends", "IP address" },
            Plugin.Connection.Value == ConnectVia.IP ? 1 : 0,
            i => Plugin.Connection.Value = i == 0 ? ConnectVia.Steam : ConnectVia.IP);
        AddSwitch("Rejoin where I left", "When you join a world again, you start where your character was when you left. " +
                "Off: you always start next to the host.",
            onOff, Plugin.ReturnToSavedSpot.Value ? 1 : 0,
            i => Plugin.ReturnToSavedSpot.Value = i == 1);

        if (asHost)
        {
            AddSection("Hosting: who comes in");
            BuildHostingOptions();
            AddButtons(($"Banned players ({HostRules.Bans().Count})", () => ShowPage(Page.Bans)));

            AddSection("Hosting");
            AddSwitch("Activity in chat", ActivityTip,
                new[] { "Everyone", "Only me", "Off" },
                (int)Plugin.ActivityInChat.Value,
                i => Plugin.ActivityInChat.Value = (ActivityShown)i);
            AddSwitch("New partners start with", "What a player joining your world for the first time carries. " +
                    "Players who joined before keep their own things.",
                new[] { "Nothing", "The starter kit" }, Plugin.NewPartnerStart.Value == NewPartnerItems.StarterKit ? 1 : 0,
                i => Plugin.NewPartnerStart.Value = i == 1 ? NewPartnerItems.StarterKit : NewPartnerItems.Empty);
            // Day length is clamped to 1–4 and shown as the nearest entry of DayLengths, ties to
            // the earlier one.
            var hostedDayLength = Mathf.Clamp(Plugin.CoopDayLength.Value, 1f, 4f);
            var hostedDay = System.Linq.Enumerable.Range(0, DayLengths.Length)
                .OrderBy(i => System.Math.Abs(DayLengths[i] - hostedDayLength)).First();
            AddSwitch("Day length", DayLengthTip, DayLengthNames, hostedDay,
                i => Plugin.CoopDayLength.Value = DayLengths[i]);
            AddSwitch("Story talks need everyone", "On: you can only start story talks with NPCs (quests, turn-ins) " +
                    "when every partner is close by, so no one misses the story. Off: talk whenever you like.",
                onOff, Plugin.RequireBothPlayers.Value ? 1 : 0,
                i => Plugin.RequireBothPlayers.Value = i == 1);
            AddSwitch("Share my speech bubbles", "Your dialogue bubbles also show in your partners' games.",
                onOff, Plugin.MirrorSpeech.Value ? 1 : 0,
                i => Plugin.MirrorSpeech.Value = i == 1);
        }

        AddSection("Story scenes (as a partner)");
        AddSwitch("Watch the host's scenes", "During the host's cutscenes and story scenes, your controls pause " +
                "and you watch the scene. Off: you keep playing and miss them; the story still moves on " +
                "in the host's world.",
            onOff, Plugin.WatchHostScenes.Value ? 1 : 0,
            i => Plugin.WatchHostScenes.Value = i == 1);
        // Index 0 means true here: "Watch from here" is WatchNearbyInPlace on.
        AddSwitch("When near the host", "If you're near the host when one of their scenes starts. Watch from here: " +
                "you stay where you are and your camera shows the scene. Take their place: your character " +
                "goes into the scene in the host's look. From another area or far away you always take " +
                "their place, and go back afterwards unless the scene leads into a fight or takes the host " +
                "elsewhere.",
            new[] { "Watch from here", "Take their place" }, Plugin.WatchNearbyInPlace.Value ? 0 : 1,
            i => Plugin.WatchNearbyInPlace.Value = i == 0);

        AddSection("Chat");
        AddSwitch("Chat", "A chat box in the bottom left during co-op. Press " + KeyName(Plugin.ChatKey.Value)
                + " to type and again to send, Esc to close. Hover over it to read back, with the mouse wheel.",
            onOff, Plugin.ChatEnabled.Value ? 1 : 0,
            i => Plugin.ChatEnabled.Value = i == 1);
        AddSwitch("Messages over heads", "What someone says also shows over their head, in the game's speech " +
                "bubble, and a thought bubble shows while they type. Never during a story scene.",
            onOff, Plugin.ChatOverHeads.Value ? 1 : 0,
            i => Plugin.ChatOverHeads.Value = i == 1);
        AddSwitch("Chat fades after", "How long new lines stay before the chat box fades. Hover over it, or press the " +
                "chat key, to bring it back.",
            FadeNames, FadeIndex(Plugin.ChatFadeAfter.Value),
            i => Plugin.ChatFadeAfter.Value = FadeSeconds[i]);
        AddSwitch("When faded", "Hidden: the chat box disappears. Faint: its newest lines stay on screen, dimmed.",
            new[] { "Hidden", "Faint" }, Plugin.ChatWhenFaded.Value == ChatFaded.Faint ? 1 : 0,
            i => Plugin.ChatWhenFaded.Value = i == 1 ? ChatFaded.Faint : ChatFaded.Hidden);
        AddSwitch("Story in chat", "Off: none of the story. Choices: the answers picked in conversations. " +
                "When away: those, and the host's lines while you aren't watching their scene (in another area, " +
                "or with watching off). Always: every line of every scene and conversation, your own too.",
            new[] { "Off", "Choices", "When away", "Always" },
            (int)Plugin.ChatStory.Value,
            i => Plugin.ChatStory.Value = (ChatStoryLines)i);

        AddSection("Other");
        AddSwitch("Detailed logs", "Writes what happens in co-op to BepInEx\\GK2Coop-logs. Keep it on: the logs " +
                "are how bugs get found and fixed.",
            onOff, Plugin.VerboseLogging.Value ? 1 : 0,
            i => Plugin.VerboseLogging.Value = i == 1);

        AddText($"GK2 Co-op {Plugin.Release} (beta, build {Plugin.BuildId}). Logs: BepInEx\\GK2Coop-logs. " +
                "More settings are in BepInEx\\config\\com.gk2coop.prototype.cfg.");
    }

    /// <summary>The seconds in FadeSeconds closest to a stored value (a hand-edited one can be anything).</summary>
    private static int FadeIndex(float seconds)
    {
        // Zero or less maps straight to index 3. The loop compares indices 1 to Length − 2 against
        // index 0 and keeps the first nearest, so the last entry is never picked by distance.
        if (seconds <= 0)
            return 3;
        var best = 0;
        for (var i = 1; i < FadeSeconds.Length - 1; i++)
            if (Mathf.Abs(FadeSeconds[i] - seconds) < Mathf.Abs(FadeSeconds[best] - seconds))
                best = i;
        return best;
    }

    /// <summary>The menu's name for a chat key: Enter for Return, the KeyCode's name for anything else.</summary>
    private static string KeyName(KeyCode key) => key == KeyCode.Return ? "Enter" : key.ToString();

}

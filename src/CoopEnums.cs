/*
 * Defines the choice sets for the co-op settings, plus the internal session role; each enum's
 * underlying integer values follow its declaration order, starting at zero.
 */
namespace GK2Coop
{
    public enum OtherModsRule
    {
        Any,
        SameAsMine,
        Approved,
        None,
    }

    public enum ActivityShown { Everyone, HostOnly, Off }
    public enum StoryScope { NpcsOnly, AllScriptedObjects }
    public enum TeleportRule { Everyone, FriendsOnly, Nobody }

    public enum GuestRights { Everything, BuildNotTake, LookOnly }

    public enum GameVisibility { FriendsOnly, Public, InviteOnly }
    public enum AskFirst { NotFriends, Everyone, Nobody }
    public enum NewPartnerItems { Empty, StarterKit }
    public enum BackupRule { Never, NonFriendsJoin, AnyoneJoins }
    public enum ChatStoryLines { Off, Choices, WhenNotWatching, Always }
    public enum ChatFaded { Hidden, Faint }
    public enum ConnectVia { Steam, IP }
    /// <summary>
    /// Unlike the public settings enums above, this one is internal, and other code compares
    /// CoopSession.Role against Host.
    /// </summary>
    internal enum CoopRole { None, Host, Client }
}

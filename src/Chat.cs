/*
 * Holds one chat entry: its kind, sender id, speaker name, text and time.
 */
namespace GK2Coop
{
    internal enum ChatKind { Player, System, Story, Choice }

    internal struct ChatLine
    {
        public ChatKind Kind;
        public ulong From;
        public string Speaker;
        public string Text;
        public float At;
    }
}

// Stand-in of Unity.Collections (not Unity's package): the allocator labels Netcode's buffers take.
namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
}

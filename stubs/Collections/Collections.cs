// Stand-in for Unity.Collections, written for this project: the namespace the files import.
namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
}

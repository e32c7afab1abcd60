using System.Runtime.InteropServices;
using System.Threading;

namespace StreamMixDisplay.Utilities;

/// <summary>
/// Caches a delegate built from a COM vtable slot, keyed by the slot's function pointer.
/// A WinRT/C++ implementation's method address is stable for its lifetime (a pinned vtable slot),
/// so the address is a sound witness that the delegate's generated thunk still matches it.
/// Construction is lock-free, so a concurrent duplicate build only wastes work, never correctness.
/// </summary>
internal static class VtableDelegateCache<T> where T : Delegate
{
    private sealed class Entry
    {
        public readonly nint Function;
        public readonly T Callable;
        public Entry(nint function, T callable) { Function = function; Callable = callable; }
    }

    /// <summary>
    /// Holds only the most recent pointer; alternating two pointers rebuilds the delegate each
    /// time.
    /// </summary>
    private static Entry? _entry;

    public static T For(nint function)
    {
        // Volatile.Read pairs with the Volatile.Write below so a reader sees a fully built Entry,
        // never one with a torn Function/Callable pair.
        Entry? cached = Volatile.Read(in _entry);
        if (cached is not null && cached.Function == function) return cached.Callable;
        T built = Marshal.GetDelegateForFunctionPointer<T>(function);
        // Last writer wins; a racing thread may overwrite with an equivalent delegate, which is
        // harmless.
        Volatile.Write(ref _entry, new Entry(function, built));
        return built;
    }
}

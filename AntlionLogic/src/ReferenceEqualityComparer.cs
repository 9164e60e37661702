/*
 * Matches objects by reference alone, ignoring any overridden Equals or GetHashCode, for sets and
 * dictionaries keyed on identity.
 */
using System.Runtime.CompilerServices;

// net48 lacks System.Collections.Generic.ReferenceEqualityComparer (.NET 5+); the files use its Instance.
namespace System.Collections.Generic
{
    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public static ReferenceEqualityComparer Instance { get; } = new ReferenceEqualityComparer();
        public new bool Equals(object x, object y) => ReferenceEquals(x, y);
        /// <summary>
        /// Identity hash, consistent with ReferenceEquals.
        /// </summary>
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }
}

/*
 * Holds one reference that several threads may read and replace. Every access goes through
 * Interlocked, and Set returns the replaced value in the same atomic step.
 */
using System.Threading;

namespace PortableLumberGrader.Model
{
    internal class ThreadSafeRef<T> where T : class
    {
        private T _value;

        internal ThreadSafeRef(T value = null)
        {
            Value = value;
        }

        internal T Value
        {
            // Comparing null with null never alters the field, so this only performs an atomic
            // read.
            get => Interlocked.CompareExchange(ref _value, (T)null, (T)null);
            set => Set(value, out _);
        }

        internal void Set(T newValue, out T oldValue)
        {
            oldValue = Interlocked.Exchange(ref _value, newValue);
        }
    }
}

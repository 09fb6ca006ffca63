// Stand-in for the CircularBuffer package (not served here): own code written from its callers.
using System;

namespace CircularBuffer
{
    /// <summary>Fixed-capacity ring buffer; PushBack on a full buffer overwrites the oldest item.</summary>
    public class CircularBuffer<T>
    {
        readonly T[] items;
        int start; // index of the oldest item (front)
        int size;

        public CircularBuffer(int capacity)
        {
            // The stub throws ArgumentOutOfRangeException for a capacity below 1, unlike the
            // package, which throws a plain ArgumentException; a catch of ArgumentException still
            // takes both.
            if (capacity < 1)
                throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be at least 1.");
            this.items = new T[capacity];
        }

        public int Capacity => this.items.Length;

        public int Size => this.size;

        public bool IsFull => this.size == this.items.Length;

        public bool IsEmpty => this.size == 0;

        /// <summary>Index 0 is the oldest item.</summary>
        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return this.items[Wrap(this.start + index)];
            }
            set
            {
                CheckIndex(index);
                this.items[Wrap(this.start + index)] = value;
            }
        }

        public T Front()
        {
            ThrowIfEmpty();
            return this.items[this.start];
        }

        public T Back()
        {
            ThrowIfEmpty();
            return this.items[Wrap(this.start + this.size - 1)];
        }

        public void PushBack(T item)
        {
            if (IsFull)
            {
                this.items[this.start] = item;
                this.start = Wrap(this.start + 1);
            }
            else
            {
                this.items[Wrap(this.start + this.size)] = item;
                this.size++;
            }
        }

        public void PopBack()
        {
            ThrowIfEmpty();
            this.items[Wrap(this.start + this.size - 1)] = default;
            this.size--;
        }

        public void PopFront()
        {
            ThrowIfEmpty();
            this.items[this.start] = default;
            this.start = Wrap(this.start + 1);
            this.size--;
        }

        /// <summary>The items, oldest first.</summary>
        public T[] ToArray()
        {
            var result = new T[this.size];
            for (int i = 0; i < this.size; i++)
                result[i] = this.items[Wrap(this.start + i)];
            return result;
        }

        int Wrap(int index) => index % this.items.Length;

        void CheckIndex(int index)
        {
            if (index < 0 || index >= this.size)
                throw new IndexOutOfRangeException($"Index {index} is outside the buffer of size {this.size}.");
        }

        void ThrowIfEmpty()
        {
            if (this.size == 0)
                throw new InvalidOperationException("The buffer is empty.");
        }
    }
}

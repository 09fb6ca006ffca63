using CircularBuffer;

namespace PortableLumberGrader.Model.Audio
{
    /// <summary>
    /// Tracks the last capacity values along with their running minimum and maximum; each Add costs
    /// amortised constant time.
    /// </summary>
    public class RollingMinMax
    {
        readonly RollingMinimum rollingMin;
        readonly RollingMaximum rollingMax;
        readonly CircularBuffer<double> buffer;
        
        public RollingMinMax(int capacity)
        {
            rollingMin = new RollingMinimum(capacity);
            rollingMax = new RollingMaximum(capacity);
            buffer = new CircularBuffer<double>(capacity);
        }

        public bool IsFull => buffer.IsFull;

        /// <summary>
        /// All three structures must see every value in the same order so they stay on the same
        /// window.
        /// </summary>
        public void Add(double v)
        {
            buffer.PushBack(v);
            rollingMin.Push(v);
            rollingMax.Push(v);
        }

        public double Min => rollingMin.Minimum;

        public double Max => rollingMax.Maximum;

        public double[] ToArray() => buffer.ToArray();

        public int Count => buffer.Size;
        class RollingMinimum
        {
            readonly CircularBuffer<(double, long)> window; // Each element contains a value and its index
            long nextIndex;

            internal RollingMinimum(int capacity)
            {
                window = new CircularBuffer<(double, long)>(capacity);
            }

            /// <summary>
            /// Keeps a monotonic deque: values rise from front to back, so the front is always the
            /// window minimum.
            /// </summary>
            internal void Push(double newItem)
            {
                var myIndex = nextIndex ++;

                // Using the "back" of the circular buffer to prune larger elements
                while (!window.IsEmpty &&
                    window.Back().Item1 >= newItem)
                {
                    window.PopBack();
                }

                window.PushBack((newItem, myIndex));

                // pruning the buffer contents of all elements that are outdated - those that are outside the window
                while (window.Front().Item2 <= myIndex - window.Capacity)
                {
                    window.PopFront();
                }
            }

            /// <summary>
            /// Throws on an empty buffer if read before any Push.
            /// </summary>
            internal double Minimum => window.Front().Item1;
        }

        class RollingMaximum
        {
            readonly CircularBuffer<(double, long)> window; // Each element contains a value and its index
            long nextIndex;

            internal RollingMaximum(int capacity)
            {
                window = new CircularBuffer<(double, long)>(capacity);
            }

            // Will slide the current window by one element, so that the new item is the last, and the first one is removed
            internal void Push(double newItem)
            {
                var myIndex = nextIndex ++;

                // Using the "back" of the circular buffer to prune smaller elements
                while (!window.IsEmpty &&
                    window.Back().Item1 <= newItem)
                {
                    window.PopBack();
                }

                window.PushBack((newItem, myIndex));

                // pruning the buffer contents of all elements that are outdated - those that are outside the window
                while (window.Front().Item2 <= myIndex - window.Capacity)
                {
                    window.PopFront();
                }
            }

            // Returns the maximum across the current window
            internal double Maximum => window.Front().Item1;
        }
    }
}

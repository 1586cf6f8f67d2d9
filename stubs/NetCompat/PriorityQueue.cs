// Stand-in: System.Collections.Generic.PriorityQueue<TElement, TPriority> of newer .NET (a binary min-heap),
// with the members the program calls.
namespace System.Collections.Generic
{
    public class PriorityQueue<TElement, TPriority>
    {
        readonly List<(TElement Element, TPriority Priority)> heap = new List<(TElement, TPriority)>();
        readonly IComparer<TPriority> comparer;

        public PriorityQueue() : this(null) { }
        public PriorityQueue(IComparer<TPriority> comparer) { this.comparer = comparer ?? Comparer<TPriority>.Default; }

        public int Count => heap.Count;

        public void Enqueue(TElement element, TPriority priority)
        {
            heap.Add((element, priority));
            int i = heap.Count - 1;
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                if (comparer.Compare(heap[i].Priority, heap[parent].Priority) >= 0) break;
                (heap[i], heap[parent]) = (heap[parent], heap[i]);
                i = parent;
            }
        }

        public TElement Peek()
        {
            if (heap.Count == 0) throw new InvalidOperationException("Queue empty.");
            return heap[0].Element;
        }

        public TElement Dequeue()
        {
            var top = Peek();
            int last = heap.Count - 1;
            heap[0] = heap[last];
            heap.RemoveAt(last);
            int i = 0;
            while (true)
            {
                int left = 2 * i + 1, right = left + 1, smallest = i;
                if (left < heap.Count && comparer.Compare(heap[left].Priority, heap[smallest].Priority) < 0) smallest = left;
                if (right < heap.Count && comparer.Compare(heap[right].Priority, heap[smallest].Priority) < 0) smallest = right;
                if (smallest == i) break;
                (heap[i], heap[smallest]) = (heap[smallest], heap[i]);
                i = smallest;
            }
            return top;
        }
    }
}

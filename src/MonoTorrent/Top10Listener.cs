using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace MonoTorrent
{
    /// <summary>
    /// Debugging class to dump all of the last N entries to a TextWriter
    /// </summary>
    public class Top10Listener : TraceListener
    {
        /// <summary>
        /// Keeps at most capacity lines. Once full, each new line drops the oldest.
        /// </summary>
        private int capacity;
        private LinkedList<string> traces;

        /// <summary>
        /// Constructs the listener using the specified capacity
        /// </summary>
        /// <param name="capacity"></param>
        public Top10Listener(int capacity)
        {
            this.capacity = capacity;
            traces = new LinkedList<string>();
        }

        /// <summary>
        /// Writes the message to the current node
        /// </summary>
        /// <param name="message"></param>
        public override void Write(string message)
        {
            // Needs at least one WriteLine before it: on an empty list Last is null and this
            // throws.
            lock (traces)
                traces.Last.Value += message;
        }

        /// <summary>
        /// Removes the head node if we go over the capacity, then adds the message to a new node
        /// at the tail
        /// </summary>
        /// <param name="message"></param>
        public override void WriteLine(string message)
        {
            lock (traces)
            {
                // With capacity 25, the 26th line removes the first, so the count stays at 25. A
                // capacity below 1 makes RemoveFirst throw on the empty list.
                if (traces.Count >= capacity)
                    traces.RemoveFirst();
                traces.AddLast(message);
            }
        }

        /// <summary>
        /// Exports all stored traces to the specified stream
        /// </summary>
        /// <param name="output"></param>
        public void ExportTo(TextWriter output)
        {
            // The lock is held while output is written, so WriteLine calls from other threads wait
            // for the export to finish.
            lock (traces)
                foreach (string s in traces)
                    output.WriteLine(s);
        }
    }
}

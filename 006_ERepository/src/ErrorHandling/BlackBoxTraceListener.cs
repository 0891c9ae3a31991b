using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace ERepository.ErrorHandling
{
    /// <summary>
    /// A "flight recorder": keeps the last trace lines in memory, so that an error report can show
    /// what the module did just before the error. Listeners of the same name are equal, so the
    /// listener is registered only once however many ComStarter objects are made.
    /// </summary>
    internal class BlackBoxTraceListener : TraceListener
    {
        private const int CAPACITY = 500;

        private readonly Queue<string> _lines = new Queue<string>(CAPACITY);
        private readonly StringBuilder _current = new StringBuilder();

        public BlackBoxTraceListener(string name)
            : base(name)
        {
        }

        public override bool IsThreadSafe
        {
            get { return true; }
        }

        public override void Write(string message)
        {
            lock (_lines)
            {
                _current.Append(message);
            }
        }

        public override void WriteLine(string message)
        {
            lock (_lines)
            {
                _current.Append(message);
                if (_lines.Count == CAPACITY)
                    _lines.Dequeue();
                _lines.Enqueue(string.Format("{0:HH:mm:ss.fff} {1}", DateTime.Now, _current));
                _current.Clear();
            }
        }

        /// <summary>
        /// The recorded lines, oldest first.
        /// </summary>
        public string[] GetLines()
        {
            lock (_lines)
            {
                return _lines.ToArray();
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as BlackBoxTraceListener;
            return other != null && string.Equals(Name, other.Name, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return (Name ?? string.Empty).GetHashCode();
        }
    }
}

// Part of the stand-ins: the calls that the project makes on an outside part, kept in order for
// the host's side (examples and tests) to read, and written as one console line each when echoed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stubs
{
    public class CallLog
    {
        private readonly List<KeyValuePair<string, object[]>> calls = new List<KeyValuePair<string, object[]>>();
        private readonly bool echo;

        public CallLog(bool echo)
        {
            this.echo = echo;
        }

        public void Record(string name, params object[] args)
        {
            lock (calls) calls.Add(new KeyValuePair<string, object[]>(name, args));
            if (echo) Console.WriteLine(name + " " + string.Join(" ", args.Select(Format)));
        }

        /// <summary>
        /// The arguments of every call of that name, oldest first.
        /// </summary>
        public List<object[]> Find(string name)
        {
            lock (calls) return calls.Where(c => c.Key == name).Select(c => c.Value).ToList();
        }

        public void Clear()
        {
            lock (calls) calls.Clear();
        }

        private static string Format(object arg)
        {
            Array array = arg as Array;
            if (array != null) return string.Format("{0}[{1}]", array.GetType().GetElementType().Name, array.Length);
            return (arg == null) ? "null" : arg.ToString();
        }
    }
}

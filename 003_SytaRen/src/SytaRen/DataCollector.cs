/*
 * Collects string key-value details, tags, a message and an exception to send along with an error
 * report. Values written through the indexer are stored under a key built from a stack of
 * prefixes. Prefix pushes onto that stack, and the PrefixTracker it returns pops it again when
 * disposed, so nested using blocks produce underscore-joined keys. AddThreadData and AddException
 * fill the store through that same path. Duplicate makes a copy whose data and tags can change
 * independently.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using SytaRen.Utilities.Extensions;
using UnityEngine;

namespace SytaRen
{
    /// <summary>
    /// Represents additional data that is being sent with Rollbar Reporting
    /// </summary>
    public class DataCollector : IEnumerable
    {
        /// <summary>
        /// Key-value store written by the indexer: either the sorted default or whatever store the
        /// caller passed in, used as-is.
        /// </summary>
        private IDictionary data;
        private IList<string> tags;
        /// <summary>
        /// Created once per instance, so each Prefix call hands the same delegate to its tracker
        /// instead of creating a new one.
        /// </summary>
        private Action popPrefixAction;
        private Exception exception;

        /// <summary>
        /// Each entry is a full, already joined prefix ending in an underscore, so only the top
        /// entry is ever read.
        /// </summary>
        private Stack<string> prefixes = new Stack<string>(10);
        private StringBuilder message;

        public StringBuilder MessageBuilder
        {
            // Created on first use; until then Message reads as null.
            get { return message ?? (message = new StringBuilder()); }
        }

        public IList<string> Tags { get { return tags; } }

        public IDictionary CustomData { get { return data; } }

        public string GroupingKey { get; set; }

        public string Message
        {
            get { return message?.ToString(); }
            set
            {
                // Clearing first makes assignment a replace; assigning null leaves an empty string
                // rather than null.
                MessageBuilder.Clear();
                MessageBuilder.Append(value);
            }
        }

        public Exception Exception
        {
            get { return exception; }
            set
            {
                // Setting the exception also writes its details, and those of every inner
                // exception, into the store.
                exception = value;
                AddException(value);
            }
        }

        public bool DontLogNextError { get; set; }

        public string StackTrace { get; set; }

        public void SetMessage(string formatKey, params object[] args)
        {
            // string.Format throws if args does not cover every placeholder in formatKey.
            Message = string.Format(formatKey, args);
        }

        public DataCollector()
        {
            // The default store is sorted by key, which gives a stable key order. Duplicate copies
            // any IDictionary store into a sorted string dictionary.
            data = new SortedDictionary<string, string>();
            tags = new List<string>();
            popPrefixAction = PopPrefix;
        }

        /// <summary>
        /// Both collections are kept by reference, so later writes also show up in the caller's
        /// objects.
        /// </summary>
        public DataCollector(IDictionary data, IList<string> tags)
        {
            this.data = data;
            this.tags = tags;
            popPrefixAction = PopPrefix;
        }

        public object this[object key]
        {
            set
            {
                // Null, empty and whitespace-only values are dropped, so optional fields can be
                // assigned without checks and leave no key behind.
                if (value == null)
                    return;

                var strVal = value.ToString();
                if (string.IsNullOrWhiteSpace(strVal))
                    return;

                // Example: inside Prefix("Thread"), this["Name"] = "main" stores "Thread_Name" =
                // "main"; an existing key is overwritten.
                data[BuildPrefix(key.ToString())] = strVal;
            }
        }

        /// <summary>
        /// Lets a collection initializer fill the collector; each pair goes through the indexer.
        /// </summary>
        public void Add(object key, object value)
        {
            this[key] = value;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return data.GetEnumerator();
        }

        public void AddThreadData()
        {
            using (Prefix("Thread"))
            {
                var thread = System.Threading.Thread.CurrentThread;
                // A thread with no name gives null here, which the indexer skips.
                this["Name"] = thread.Name;
                this["Id"] = thread.ManagedThreadId;
                SetIfTrue("BackgroundThread", thread.IsBackground);
                SetIfTrue("PoolThread", thread.IsThreadPoolThread);
            }
        }

        private void SetIfTrue(string key, bool value)
        {
            // False flags are left out entirely; true ones are stored as the text True.
            if (value)
            {
                this[key] = value;
            }
        }

        public PrefixTracker Prefix(object prefix)
        {
            // The new prefix extends the current one, so Prefix("A") followed by Prefix("B")
            // pushes "A_" and then "A_B_".
            prefixes.Push(BuildPrefix(prefix.ToString()) + "_");
            return new PrefixTracker(popPrefixAction);
        }

        public PrefixTracker Prefix(object prefix1, object prefix2)
        {
            // The two parts are joined with an underscore, the same as calling Prefix with
            // "p1_p2".
            prefixes.Push(BuildPrefix(prefix1.ToString() + "_" + prefix2.ToString()) + "_");
            return new PrefixTracker(popPrefixAction);
        }

        public void AddTag(string tag)
        {
            tags.Add(tag);
        }

        public void AddTag(string key, object value)
        {
            // A null value adds no tag; any other value is added as key=value.
            if (value != null)
                tags.Add(key + "=" + value.ToString());
        }

        private string BuildPrefix(string key)
        {
            if (prefixes.Count > 0)
                return prefixes.Peek() + key;
            return key;
        }

        private void PopPrefix()
        {
            prefixes.Pop();
        }

        /// <summary>
        /// Disposing pops whatever prefix is on top, so trackers must be disposed in the reverse
        /// order of their creation, which nested using blocks guarantee.
        /// </summary>
        public struct PrefixTracker : IDisposable
        {
            private Action popAction;

            public PrefixTracker(Action popAction)
            {
                this.popAction = popAction;
            }

            public void Dispose()
            {
                popAction();
            }
        }

        public void AddException(Exception e)
        {
            // Null ends the recursion through InnerException.
            if (e == null)
                return;

            using (Prefix("Exception"))
            {
                // The tag is the bare type name with no prefix, because tags bypass the prefix
                // stack.
                AddTag(e.GetType().Name);
                this["Message"] = e.Message;
                this["Type"] = e.GetType().Name;
                this["StackTrace"] = e.StackTrace;
                this["Source"] = e.Source;
                this["Message"] = e.Message;

                // Prefixes pile up with depth: the first inner exception's message lands under
                // Exception_Inner_Exception_Message, and the next level under
                // Exception_Inner_Exception_Inner_Exception_Message.
                using (Prefix("Inner"))
                {
                    AddException(e.InnerException);
                }
            }
        }

        public DataCollector Duplicate()
        {
            // The data and tags are copied, so the copy can change without affecting this
            // instance. Keys and values are copied as strings, whatever the store's type.
            var copy = new SortedDictionary<string, string>();
            foreach (DictionaryEntry entry in CustomData)
                copy[entry.Key.ToString()] = entry.Value?.ToString();
            var res = new DataCollector(copy, new List<string>(Tags));

            res.DontLogNextError = DontLogNextError;
            // The field is set directly rather than through the property, so the exception details
            // already in the copied store are not written again and its type-name tag is not added
            // a second time.
            res.exception = exception;
            res.GroupingKey = GroupingKey;
            res.Message = Message;
            res.StackTrace = StackTrace;
            
            return res;
        }
    }
}

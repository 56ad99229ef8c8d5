// Stand-in for CefSharp's JavascriptObjectRepository (no browser engine): it keeps the objects registered
// for the page by name, and hands them out so that a test acting as the page can call them.
using System;
using System.Collections.Generic;

namespace CefSharp
{
    public class JavascriptObjectRepository
    {
        private readonly Dictionary<string, object> objects = new Dictionary<string, object>();

        /// <summary>
        /// Registers an object for the page under a name. As in CefSharp, a name can be bound only once.
        /// </summary>
        public void Register(string name, object objectToBind, bool isAsync = false)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }
            if (objectToBind == null)
            {
                throw new ArgumentNullException(nameof(objectToBind));
            }
            lock (objects)
            {
                if (objects.ContainsKey(name))
                {
                    throw new ArgumentException("Object already bound with name:" + name, nameof(name));
                }
                objects.Add(name, objectToBind);
            }
        }

        /// <summary>Whether an object is registered under the name.</summary>
        public bool IsBound(string name)
        {
            lock (objects)
            {
                return name != null && objects.ContainsKey(name);
            }
        }

        /// <summary>
        /// Stand-in only (CefSharp has no such member): the object registered under the name, or null,
        /// for tests that make the page's calls.
        /// </summary>
        public object GetBoundObject(string name)
        {
            lock (objects)
            {
                object o;
                return name != null && objects.TryGetValue(name, out o) ? o : null;
            }
        }
    }
}

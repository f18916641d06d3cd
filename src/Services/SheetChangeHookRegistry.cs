/*
 * Keeps at most one hook per sheet name, ignoring case, with the sheet and its handler held as
 * untyped objects. Register replaces any existing entry and returns the displaced hook. Remove and
 * RemoveAll return what they took out, so the caller can detach those handlers; the registry
 * itself never calls them. It has no locking.
 */
using System;
using System.Collections.Generic;

namespace ElroRia.Services
{
    internal sealed class SheetChangeHookRegistry
    {
        /// <summary>
        /// Case-insensitive keys mean Sheet1 and SHEET1 share one entry.
        /// </summary>
        private readonly Dictionary<string, Hook> _hooks =
            new Dictionary<string, Hook>(StringComparer.OrdinalIgnoreCase);

        public int Count { get { return _hooks.Count; } }

        public bool TryGet(string sheetName, out Hook hook)
        {
            hook = null;
            // A null name returns false instead of reaching Dictionary, which would throw.
            return sheetName != null && _hooks.TryGetValue(sheetName, out hook);
        }

        /// <summary>
        /// An empty name also raises ArgumentNullException. Returns the replaced hook, or null when
        /// the name was new.
        /// </summary>
        public Hook Register(string sheetName, object sheet, object handler)
        {
            if (string.IsNullOrEmpty(sheetName))
                throw new ArgumentNullException(nameof(sheetName));
            if (sheet == null)
                throw new ArgumentNullException(nameof(sheet));
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            Hook previous;
            _hooks.TryGetValue(sheetName, out previous);
            _hooks[sheetName] = new Hook(sheetName, sheet, handler);
            return previous;
        }

        public Hook Remove(string sheetName)
        {
            Hook removed;
            if (sheetName == null || !_hooks.TryGetValue(sheetName, out removed))
                return null;

            _hooks.Remove(sheetName);
            return removed;
        }

        public List<Hook> RemoveAll()
        {
            // Copies the values before clearing so the returned list stays filled.
            var removed = new List<Hook>(_hooks.Values);
            _hooks.Clear();
            return removed;
        }

        internal sealed class Hook
        {
            public Hook(string sheetName, object sheet, object handler)
            {
                SheetName = sheetName;
                Sheet = sheet;
                Handler = handler;
            }

            public string SheetName { get; }
            public object Sheet { get; }
            public object Handler { get; }
        }
    }
}

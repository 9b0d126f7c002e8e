/*
 * Collects event detail pairs with string values. Dictionary.Add throws on a duplicate key, and
 * the int? overload skips null, leaving that key absent.
 */
using System.Collections.Generic;

namespace LANBENEX.Managed.Common.Ats {
    internal class EventDetails : AtsBase {
        public Dictionary<string, string> Items = new Dictionary<string, string>();

        public EventDetails() : base() {
        }

        internal void AddItem(string key, string value) {
            Items.Add(key, value);
        }

        internal void AddItem(string key, int value) {
            Items.Add(key, value.ToString());
        }

        internal void AddItem(string key, int? value) {
            if (value != null) {
                Items.Add(key, value.ToString());
            }
        }
    }
}

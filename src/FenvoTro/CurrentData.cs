/*
 * Keeps one in-memory whitelist of ProcessItem values in a static list shared by the whole
 * process. Callers can replace the whole list, add a single item that is skipped if Equals matches
 * one already stored, or read the list through a read-only wrapper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace FenvoTro {
    internal sealed class CurrentData {
        private static List<ProcessItem> WhiteListItems = new List<ProcessItem>();

        public static ReadOnlyCollection<ProcessItem> WhiteListedItems {
            get { return WhiteListItems.AsReadOnly(); }
        }

        public static void ResetWhiteListItems(IList<ProcessItem> newItems) {
            WhiteListItems.Clear();
            WhiteListItems.AddRange(newItems);
        }

        public static void AddToWhiteListItems(ProcessItem newItem) {
            // This is a linear scan, so each add costs time in proportion to the list length.
            foreach (var item in WhiteListItems) {
                if (item.Equals(newItem)) {
                    return;
                }
            }

            WhiteListItems.Add(newItem);
        }
    }
}

namespace DalroLia.Core.Teams
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class TeamsListSync
    {
        // Align `target` with `fresh` by reusing its existing elements where a key matches.
        //
        // Why not just Clear() + Add(): on an ObservableCollection that resets the whole set, so a
        // ListView rebuilds every row on every poll, which shows as flicker. Keeping the objects
        // lets the binding layer leave unchanged rows alone.
        //
        // Keyed rather than positional on purpose. Positional alignment pairs row 0 with whatever
        // now sits first — which shifts when the newest chat changes — so it would replace nearly
        // every row anyway.
        public static bool Sync<T, TKey>(IList<T> target, IReadOnlyList<T> fresh,
            Func<T, TKey> key, Func<T, T, bool> sameContent)
        {
            bool changed = false;
            var freshKeys = new HashSet<TKey>(fresh.Select(key));

            // Stale keys are removed first, walking backwards so the remaining indexes stay valid.
            for (int i = target.Count - 1; i >= 0; i--)
            {
                if (!freshKeys.Contains(key(target[i])))
                {
                    target.RemoveAt(i);
                    changed = true;
                }
            }

            for (int i = 0; i < fresh.Count; i++)
            {
                var incoming = fresh[i];
                var k = key(incoming);

                // Fast path: the same key sits at the same index. The row is replaced only when
                // its content differs, otherwise the object is kept.
                if (i < target.Count && EqualityComparer<TKey>.Default.Equals(key(target[i]), k))
                {
                    if (!sameContent(target[i], incoming))
                    {
                        target[i] = incoming;
                        changed = true;
                    }
                    continue;
                }

                int existing = -1;
                // The search starts after i, because positions before i are already final.
                for (int j = i + 1; j < target.Count; j++)
                {
                    if (EqualityComparer<TKey>.Default.Equals(key(target[j]), k)) { existing = j; break; }
                }

                if (existing >= 0)
                {
                    var element = target[existing];
                    target.RemoveAt(existing);
                    // The existing element is moved. The old object is kept when its content is
                    // unchanged, so its row survives.
                    target.Insert(i, sameContent(element, incoming) ? element : incoming);
                }
                else
                {
                    // Math.Min keeps the insert index within the list's bounds.
                    target.Insert(Math.Min(i, target.Count), incoming);
                }
                // A move counts as a change even when the object itself is kept.
                changed = true;
            }

            // This drops leftovers past fresh's length, such as duplicate keys in target.
            while (target.Count > fresh.Count)
            {
                target.RemoveAt(target.Count - 1);
                changed = true;
            }

            return changed;
        }

        public static bool SyncChats(IList<TeamsChatListItem> target, IReadOnlyList<TeamsChatListItem> fresh)
            => Sync(target, fresh, c => c.Id, (a, b) => a.SameContentAs(b));
    }
}

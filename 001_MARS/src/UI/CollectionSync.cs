/*
 * Reconciles a view-model collection with a fresh source sequence, matching items through the two
 * key functions. It first deduplicates the source, then removes target items whose key has
 * disappeared. It then walks the source in order, updating and moving existing items or creating
 * and inserting new ones, so the target ends in source order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MARS.UI
{
    /// <summary>
    /// Стабильная синхронизация ObservableCollection: обновляет элементы на месте
    /// (без пересоздания — привязки не теряются), добавляет новые и удаляет уехавшие.
    /// Порядок места подгоняется через Move, что безопасно для привязок WPF.
    /// </summary>
    public static class CollectionSync
    {
        public static void Apply<TSrc, TVm, TKey>(
            ObservableCollection<TVm> target,
            IEnumerable<TSrc> source,
            Func<TSrc, TKey> sourceKey,
            Func<TVm, TKey> vmKey,
            Func<TSrc, TVm> createNew,
            Action<TVm, TSrc> updateInPlace)
            where TVm : class
        {
            var list = new List<TSrc>();
            var seen = new HashSet<TKey>();
            // For example, source keys A, B, A keep the first A and B; the second A is dropped.
            foreach (var item in source)
                if (seen.Add(sourceKey(item))) list.Add(item); // дубликаты ключа — первый побеждает

            // Target keys must be unique; ToDictionary throws ArgumentException on a duplicate.
            var byKey = target.ToDictionary(vmKey);
            var keepKeys = new HashSet<TKey>(list.Select(sourceKey));

            // 1) удаляем исчезнувшие
            for (int i = target.Count - 1; i >= 0; i--)
            {
                // The loop runs from the end, so RemoveAt never shifts indices that are still to
                // be visited.
                if (!keepKeys.Contains(vmKey(target[i])))
                {
                    byKey.Remove(vmKey(target[i]));
                    target.RemoveAt(i);
                }
            }

            // 2) обновляем на месте / добавляем в нужный порядок
            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                var key = sourceKey(item);
                if (byKey.TryGetValue(key, out var vm))
                {
                    updateInPlace(vm, item);
                    // Before step i, target[0..i-1] already matches list[0..i-1], so an
                    // out-of-place vm sits further right. For example, target B, A with source A,
                    // B moves A from index 1 to index 0.
                    if (i >= target.Count || !ReferenceEquals(target[i], vm))
                    {
                        // The search starts after i because target[i] is known not to be vm.
                        var from = IndexFrom(target, vm, i + 1);
                        target.Move(from, i);
                    }
                }
                else
                {
                    var created = createNew(item);
                    // Inserting at i shifts the unprocessed tail right and keeps the matched
                    // prefix intact.
                    target.Insert(i, created);
                    byKey[key] = created;
                }
            }
        }

        private static int IndexFrom<TVm>(ObservableCollection<TVm> list, TVm item, int start) where TVm : class
        {
            // Linear scan by reference from start; IndexOf below is the fallback if nothing is
            // found.
            for (int i = start; i < list.Count; i++)
                if (ReferenceEquals(list[i], item)) return i;
            return list.IndexOf(item);
        }
    }
}

/*
 * Two-level dictionary keyed first by T1, then by T2. Its indexer adds an empty inner dictionary
 * for an unknown outer key, so reading never throws. ContainsKey(key1, key2) checks both levels
 * without adding anything.
 */
using System.Collections.Generic;

public class MultiKeyDictionary<T1, T2, T3> : Dictionary<T1, Dictionary<T2, T3>>
{
    public new Dictionary<T2, T3> this[T1 key]
    {
        get
        {
            if (!this.ContainsKey(key))
            {
                this.Add(key, new Dictionary<T2, T3>());
            }
            Dictionary<T2, T3> item = new Dictionary<T2, T3>();
            base.TryGetValue(key, out item);
            return item;
        }
    }

    public bool ContainsKey(T1 key1, T2 key2)
    {
        Dictionary<T2, T3> item;
        base.TryGetValue(key1, out item);
        if (item == null) return false;
        return item.ContainsKey(key2);
    }
}

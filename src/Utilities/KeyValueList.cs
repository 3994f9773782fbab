using System.Collections.Generic;

namespace SADEL.Utilities
{
    /// <summary>
    /// An ordered list of key/value pairs, such as a description per language.
    /// </summary>
    public class KeyValueList<TKey, TValue> : List<KeyValuePair<TKey, TValue>>
    {
        public void Add(TKey key, TValue value)
        {
            Add(new KeyValuePair<TKey, TValue>(key, value));
        }
    }
}

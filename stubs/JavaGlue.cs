// A stand-in for the agent's API: the Java collection glue that the agent's .NET side uses.
using System;
using System.Collections.Generic;

namespace com.wily.dotnetglue.java.lang
{
    public sealed class SystemGlue
    {
        private static readonly DateTime kEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long currentTimeMillis()
        {
            return (long)(DateTime.UtcNow - kEpoch).TotalMilliseconds;
        }
    }
}

namespace com.wily.dotnetglue.java.util
{
    public interface MapGlue
    {
        Object put(Object key, Object value);
    }

    public interface MapEntryGlue
    {
        Object getKey();
        Object getValue();
    }

    public interface IteratorGlue
    {
        bool hasNext();
        Object next();
    }

    public interface CollectionGlue
    {
        IteratorGlue iterator();
    }

    public interface ListGlue
    {
        bool add(Object o);
        Object[] toArray(Object[] a);
    }

    public interface EnumerationGlue
    {
        bool hasMoreElements();
        Object nextElement();
    }

    /// <summary>
    /// Walks a list that is copied when the walk starts.
    /// </summary>
    internal sealed class ListIteratorGlue : IteratorGlue, EnumerationGlue
    {
        private readonly List<Object> fItems;
        private int fNext;

        public ListIteratorGlue(IEnumerable<Object> items)
        {
            fItems = new List<Object>(items);
        }

        public bool hasNext()
        {
            return fNext < fItems.Count;
        }

        public Object next()
        {
            return fItems[fNext++];
        }

        public bool hasMoreElements()
        {
            return hasNext();
        }

        public Object nextElement()
        {
            return next();
        }
    }

    /// <summary>
    /// A map that keeps its entries in the order they were first put, and takes null values.
    /// </summary>
    public abstract class AbstractMapGlue : MapGlue
    {
        private readonly List<Entry> fEntries = new List<Entry>();

        private sealed class Entry : MapEntryGlue
        {
            public readonly Object fKey;
            public Object fValue;

            public Entry(Object key, Object value)
            {
                fKey = key;
                fValue = value;
            }

            public Object getKey()
            {
                return fKey;
            }

            public Object getValue()
            {
                return fValue;
            }
        }

        private sealed class EntrySet : CollectionGlue
        {
            private readonly AbstractMapGlue fMap;

            public EntrySet(AbstractMapGlue map)
            {
                fMap = map;
            }

            public IteratorGlue iterator()
            {
                return new ListIteratorGlue(fMap.fEntries);
            }
        }

        private Entry find(Object key)
        {
            return fEntries.Find(e => Object.Equals(e.fKey, key));
        }

        /// <summary>Returns the value it replaces, or null.</summary>
        public Object put(Object key, Object value)
        {
            Entry entry = find(key);
            if (entry == null)
            {
                fEntries.Add(new Entry(key, value));
                return null;
            }
            Object old = entry.fValue;
            entry.fValue = value;
            return old;
        }

        public Object getValue(Object key)
        {
            Entry entry = find(key);
            return entry == null ? null : entry.fValue;
        }

        public CollectionGlue entrySet()
        {
            return new EntrySet(this);
        }
    }

    /// <summary>
    /// In this stub it walks entries in first-put order; java.util.HashMap gives no order
    /// guarantee.
    /// </summary>
    public class HashMapGlue : AbstractMapGlue
    {
    }

    public class LinkedListGlue : ListGlue
    {
        private readonly List<Object> fItems = new List<Object>();

        public bool add(Object o)
        {
            fItems.Add(o);
            return true;
        }

        /// <summary>Returns a new array of a's element type that holds the list's items.</summary>
        public Object[] toArray(Object[] a)
        {
            Object[] result = (Object[])Array.CreateInstance(a.GetType().GetElementType(), fItems.Count);
            fItems.CopyTo(result);
            return result;
        }
    }

    /// <summary>
    /// String keys and values, as java.util.Properties holds them.
    /// </summary>
    public class PropertiesGlue
    {
        private readonly Dictionary<String, String> fValues = new Dictionary<String, String>();
        private readonly List<Object> fNames = new List<Object>();

        public String getProperty(String key)
        {
            String value;
            return fValues.TryGetValue(key, out value) ? value : null;
        }

        public Object setProperty(String key, String value)
        {
            String old = getProperty(key);
            if (old == null)
            {
                fNames.Add(key);
            }
            fValues[key] = value;
            return old;
        }

        public EnumerationGlue propertyNames()
        {
            return new ListIteratorGlue(fNames);
        }
    }
}

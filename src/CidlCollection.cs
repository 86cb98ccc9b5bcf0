/*
 * Keeps values in an ArrayList in insertion order, for enumeration and lookup by index. Values
 * added with a key also go into a Hashtable for lookup by key. Both stores are public fields, so
 * code that changes one directly must keep the other in step.
 */
using System;
using System.Collections;

namespace ZALBEVIA.CIDL
{
    //
    // CidlCollection class - this is a basic container class to hold objects and allow
    // lookup based on object keysource.
    //
    public class CidlCollection : IEnumerable
    {
        public Hashtable Hashtable;
        public ArrayList ArrayList;

        public CidlCollection()
        {
            Hashtable = new Hashtable();
            ArrayList = new ArrayList();
        }

        /// <summary>
        /// A value added without a key is enumerable and countable, but it cannot be found by key.
        /// </summary>
        public void Add(Object value)
        {
            Add(null, value);
        }

        public void Add(String key, Object value)
        {
            // The list append happens first. If the key is a duplicate, Hashtable.Add throws after
            // the value is already in the list.
            ArrayList.Add(value);

            if (key != null)
                Hashtable.Add(key, value);
        }

        public Object this [ int i ]
        {
          get
          {
            return ArrayList[i];
          }
        }

        public Object this [ String key ]
        {
          get
          {
            return Hashtable[key];
          }
        }

        /// <summary>
        /// Covers keyed entries only, while Count and Values include keyless entries as well.
        /// </summary>
        public ICollection Keys
        {
            get
            {
                return Hashtable.Keys;
            }
        }

        public Int32 Count
        {
          get
          {
            return ArrayList.Count;
          }
        }

        public ICollection Values
        {
            get
            {
                return ArrayList;
            }
        }



        public Boolean ContainsKey(Object key)
        {
          return Hashtable.ContainsKey(key);
        }

        /// <summary>
        /// Compares by reference and returns the first list position holding the same object. If
        /// that object was added more than once, the earliest copy wins.
        /// </summary>
        public int KeyIndex(Object key)
        {
          if (!Hashtable.ContainsKey(key))
            return -1;

          int i;
          Object value = Hashtable[key];

          for (i = 0; i < Count; i++) {
              if (ArrayList[i] == value)
                  return i;
          }

          return -1;
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return ArrayList.GetEnumerator();
        }

        /// <summary>
        /// Makes a shallow copy: the new tables are independent, but the stored objects are shared.
        /// </summary>
        public CidlCollection Clone()
        {
            CidlCollection target = new CidlCollection();
            target.Hashtable = (Hashtable)this.Hashtable.Clone();
            target.ArrayList = (ArrayList)this.ArrayList.Clone();

            return target;
        }
    }


}

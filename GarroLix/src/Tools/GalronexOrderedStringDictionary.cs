/*
 * Keeps strings under (i, j) pairs packed into one int key, i times maxIntegerNumber plus j, on
 * top of a Dictionary. Every pair-based method packs through keyGenerator, so maxIntegerNumber has
 * to be set before use and left unchanged while entries exist.
 */
using g3;
using TorviLio.Math;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace GarroLix.Tools
{
    public class GalronexOrderedStringDictionary : Dictionary<int, string>
    {
        public int maxIntegerNumber { get; set; }

        /// <summary>
        /// Both slots filled: names trade places. Target free: name is stored there and the old
        /// slot dropped. Target filled but old slot empty: nothing changes.
        /// </summary>
        public void add(int i, int j, int old_i, int old_j,String name)
        {
            if (contain_key(i, j) && contain_key(old_i, old_j))
            {
                swap(i, j, old_i, old_j);
            }
            else if (!contain_key(i, j))
            {
                add(i, j, name);
                remove(old_i, old_j);
            }
        }

        public void add(int i,int j, String name)
        {
            int key_value = keyGenerator(i, j);
            Add(key_value, name);
        }

        public void remove(int i, int j)
        {
            int key_value = keyGenerator(i, j);
            Remove(key_value);
        }

        public void remove(string value)
        {
            if (!ContainsValue(value)) return;
            int key_value = this.FirstOrDefault(x => x.Value == value).Key;
            Remove(key_value);
        }

        public void swap(int i, int j, int old_i, int old_j)
        {
            int new_value = keyGenerator(i, j);
            int old_value = keyGenerator(old_i, old_j);
            if (ContainsKey(new_value))
            {
                var new_key = new_value;
                var old_key = old_value;
                string new_name = this[new_value];
                string old_name = this[old_value];
                this[old_key] = new_name;
                this[new_key] = old_name;
            }
            else
            {
                add(i, j, this[old_value]);
                remove(old_i, old_j);
            }
        }

        public bool contain_key(int a, int b)
        {
            int key = keyGenerator(a, b);
            return ContainsKey(key);
        }

        /// <summary>
        /// With maxIntegerNumber 10, (2, 3) packs to 23 and degenerateKey(23) gives back (2, 3);
        /// pairs stay distinct only while 0 ≤ j &lt; maxIntegerNumber.
        /// </summary>
        public int keyGenerator(int a, int b)
        {
            return a * maxIntegerNumber + b;
        }

        public (int, int) degenerateKey(int key)
        {
            int i = key / maxIntegerNumber;
            int j = key % maxIntegerNumber;
            return (i, j);
        }

        /// <summary>
        /// Scans keys upward from 0 for the first unused one; with maxIntegerNumber 10 the limit is
        /// 109, and (-1, -1) means keys 0 to 108 are all taken.
        /// </summary>
        public (int, int) getFreeSpace()
        {
            int free_position = keyGenerator(maxIntegerNumber, maxIntegerNumber - 1);

            int i = 0;
            while (i < free_position && ContainsKey(i))
            {
                i++;
            }
            if (i == free_position) return (-1, -1);
            return degenerateKey(i);
        }
    }

    
}

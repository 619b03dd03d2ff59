/*
 * Holds child Model entries; the list starts empty, never null, after construction.
 */
using System.Collections.Generic;

namespace GarroLix.Tools
{
    public class ModelList
    {
        public List<Model> Childrens { get; set; }

        public ModelList()
        {
            Childrens = new List<Model>();
        }

    }
}

/*
 * Holds a list of models and finds one by name, ignoring case, returning the first match or null.
 */
using System.Collections.Generic;
using System.Linq;
using GarroLix.Revision;

namespace GarroLix.Tools
{
    class FileList
    {
        public List<TheModel> Models { get; set; }

        public TheModel this[string name] => Models.FirstOrDefault(p => p.Name.ToLower() == name.ToLower());

        public FileList()
        {
            Models = new List<TheModel>();
        }
    }
}

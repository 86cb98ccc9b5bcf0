using System;

namespace ZALBEVIA.CIDL
{
    //
    // CidlMember class - stores a basic element used to build the structural representation
    // of a class. Each element stores a type and name.
    //
    public class CidlMember

    {
        public String Name;
        public String Type;
        public String Vector;

        /// <summary>
        /// Vector starts null; a non-null value is set separately.
        /// </summary>
        public CidlMember( String name, String type )
        {
            Name = name;
            Type = type;
            Vector = null;
        }
    }
}

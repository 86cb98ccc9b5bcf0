/*
 * Describes one interface method: its name, type, parameters and owning interface.
 */
using System;


namespace ZALBEVIA.CIDL
{
    public class CidlMethod
    {
        public String Name;
        public String Type;
        public CidlCollection Parameters;
        public String Comment;
        public CidlInterface Interface;

        public CidlMethod()
        {
            Parameters = new CidlCollection();
        }
        /// <summary>
        /// Qualifies the name with the interface name, or with "NULL" when there is no interface,
        /// for example "NULL.Init".
        /// </summary>
        public String FullName
        {
            get
            {
                return (Interface != null ? Interface.Name : "NULL") + "." + Name;
            }

        }
    }
}

/*
 * Holds the structural data for one class: its members, functions and interfaces, its category,
 * its base class, a global flag and a modifier. FindFunction resolves a method to its stored
 * function by the method's interface-qualified name.
 */
using System;


namespace ZALBEVIA.CIDL
{
    //
    // CidlClass class - stores information relating to all the methods and
    // related data for a specific class within a CidlCategory.
    //
    public class CidlClass
    {
        public String Name;
        public CidlCollection Members;
        public CidlCollection Functions;
        public CidlCollection Interfaces;
        public String Comment;
        public String Struct;
        public CidlCategory Category;
        public CidlClass Inherits;
        public Boolean Global;

        public String Modifier;

        public CidlClass()
        {
            Members = new CidlCollection();
            Functions = new CidlCollection();
            Interfaces = new CidlCollection();

            Global = false;
            Modifier = null;
        }

        public Int32 ClassId = -1;

        /// <summary>
        /// Looks up method.FullName, such as "Gfx.Draw", in Functions. It returns null if the key
        /// is absent or if the stored value is not a ClonFunction.
        /// </summary>
        public ClonFunction FindFunction(CidlMethod method)
        {
            String key = method.FullName;

            if (Functions.ContainsKey(key))
                return Functions[key] as ClonFunction;

            return null;
        }
    }
}

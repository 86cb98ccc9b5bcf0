/*
 * Describes an interface as a set of named methods plus a list of base interfaces. Method lookup
 * and slot offsets both walk the bases depth-first in list order. Null base entries are skipped.
 */
using System;


namespace ZALBEVIA.CIDL
{
    //
    // CidlInterface class - stores information about the ITBL interfaces that
    // are defined for specific classes. A interface defines a namespace for specific
    // subset of the api for the act application.
    //
    public class CidlInterface
    {

        public String Name;
        public CidlCollection Methods;
        public CidlCollection Inherits;
        public String Comment;
        public CidlCategory Category;
        public Boolean Busy;


        public CidlInterface()
        {
          Methods = new CidlCollection();
          Inherits = new CidlCollection();
          Busy = false;
        }


        /// <summary>
        /// Returns the start slot of Interface within this one's layout, or -1 if it is not among
        /// the bases. Offset grows by the method count of each base fully passed. Example: bases A
        /// (3 methods, no bases) then B, starting Offset 0: A adds 3 and returns -1, then B matches
        /// and 3 is returned.
        /// </summary>
        public int OffsetInterface(CidlInterface Interface, ref int Offset)
        {
            int Slot;

            foreach (CidlInterface ibase in Inherits) {
                if (ibase == null)
                    continue;

                if (ibase == Interface)
                    return Offset;

                if ((Slot = ibase.OffsetInterface(Interface, ref Offset)) >= 0)
                    return Slot;
            }

            // This is reached only when no base matched. It advances the offset past this
            // interface's own methods, so callers that recurse see the right running total.
            Offset += Methods.Count;

            return -1;
        }


        /// <summary>
        /// Checks this interface's own methods first, then each base recursively in order. The
        /// first match wins, so a local method hides one of the same name in a base.
        /// </summary>
        public CidlMethod FindMethod(String MethodName)
        {
            CidlMethod Method;

            if (Methods.ContainsKey(MethodName)) {
                return (CidlMethod)Methods[MethodName];
            }

            foreach (CidlInterface ibase in Inherits) {
                if (ibase == null)
                    continue;

                if ((Method = ibase.FindMethod(MethodName)) != null)
                    return Method;
            }

            return null;
        }

    }
}

using System;


namespace ZALBEVIA.CIDL
{
    public class CidlCategory
    {
        public String Name;
        public String Type = null;
        public String Itbl = null;
        public CidlCollection Interfaces;
        public CidlCollection Classes;
        public String Comment;
        /// <summary>
        /// Categories are native unless cleared.
        /// </summary>
        public Boolean Native = true;

        public CidlCategory()
        {
            Classes = new CidlCollection();
            Interfaces = new CidlCollection();
        }

        public String GetThisType()
        {
            return GetThisType(false);
        }

        /// <summary>
        /// An explicit Type overrides the generated name unless direct is true; a null or empty
        /// Type also falls back, e.g. Name "Gfx" gives "_root_Gfx __ZALBEVIA_PTR".
        /// </summary>
        public String GetThisType(Boolean direct)
        {
            if (!direct && Type != null && Type.Length > 0)
                return Type;

            return String.Format("_root_{0} __ZALBEVIA_PTR", Name);
        }

        /// <summary>
        /// Same rule as GetThisType for Itbl, producing a const pointer to "_itbl_" plus Name.
        /// </summary>
        public String GetThisItbl(Boolean direct)
        {
            if (!direct && Itbl != null && Itbl.Length > 0)
                return Itbl;

            return String.Format("const _itbl_{0} __ZALBEVIA_PTR", Name);
        }
    }
}

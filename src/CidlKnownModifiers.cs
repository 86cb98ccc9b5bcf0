/*
 * Classifies modifier strings by exact, case-sensitive comparison. It also merges two modifiers.
 */
using System;

namespace ZALBEVIA.CIDL
{
    public class CidlKnownModifiers
    {
        private CidlKnownModifiers()
        {
        }

        /// <summary>
        /// "shared" counts as public, so IsPublic is true for both "public" and "shared".
        /// </summary>
        public static Boolean IsPublic(String value)
        {
            return (value == "public" || value == "shared");
        }

        public static Boolean IsImport(String value)
        {
            return (value == "import");
        }

        public static Boolean IsShared(String value)
        {
            return value == "shared";
        }

        /// <summary>
        /// value1 is kept unless it is null or "import". For example, Combine("import", "public")
        /// gives "public".
        /// </summary>
        public static String Combine(String value1, String value2)
        {
            if (value1 == null || IsImport(value1))
                return value2;

            return value1;
        }
    }
}

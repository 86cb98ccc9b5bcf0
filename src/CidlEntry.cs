/*
 * Wraps a single text string as an entry.
 */
using System;

namespace ZALBEVIA.CIDL
{
    public class CidlEntry
    {
        public String Text;

        public CidlEntry( String text )
        {
            Text = text;
        }
    }
}

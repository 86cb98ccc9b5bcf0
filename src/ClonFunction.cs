/*
 * Pairs a function with a method and a modifier string.
 */
using System;


namespace ZALBEVIA.CIDL
{
    public class ClonFunction
    {
        public CidlFunction Function;
        public CidlMethod Method;
        public String Modifier;
    }
}

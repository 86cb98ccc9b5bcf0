/*
 * Holds a function's name, comment, method and class, with its locals and entries kept in two
 * collections that start out empty.
 */
using System;

namespace ZALBEVIA.CIDL
{
    public class CidlFunction
    {
        public String Name;
        public String Comment;
        public CidlMethod Method;
        public CidlClass Class;


        public CidlCollection Locals;
        public CidlCollection Entries;

        public CidlFunction()
        {
            Locals = new CidlCollection();
            Entries = new CidlCollection();
        }
    }
}

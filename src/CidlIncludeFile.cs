/*
 * Records an include file's name, include level and target name.
 */
using System;



namespace ZALBEVIA.CIDL
{
    public class CidlIncludeFile
    {
        public String FileName;
        public int IncludeLevel;
        public String TargetName;
    }
}

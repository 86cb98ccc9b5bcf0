/*
 * Pairs a master interface with a target interface.
 */
using System;



namespace ZALBEVIA.CIDL
{
    public class ClonInterface
    {
        public CidlInterface Master;
        public CidlInterface Target;
    }
}

/*
 * Describes one method parameter: name, type, vector and comment.
 */
using System;


namespace ZALBEVIA.CIDL
{
    public class CidlParameter
    {
    public String Name;
    public String Type;
    public String Vector;
    public String Comment;
    }
}

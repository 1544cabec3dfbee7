/*
 * Lets a LinkedList<REQ> act as a queue. TryDequeue removes and returns the first value, or
 * returns false with req left null when the list is empty.
 */
using NORNEZO.Class;
using NORNEZO.Class.Ver5x;
using System.Collections.Generic;

namespace NORNEZO.Class.Extension
{
    public static class FrameListExtension
    {
        public static bool TryDequeue(this LinkedList<REQ> list, out REQ req)
        {
            req = null!;
            if (list.First != null)
            {
                req = list.First.Value;
                list.RemoveFirst();
                return true;
            }
            return false;
        }
    }
}

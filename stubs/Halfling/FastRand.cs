/*
 * Stand-in for the Halfling engine library's random number generator: only the 16-bit draw that
 * VirtualLanServer uses for routing IDs.
 */
using System;

namespace Halfling.Random
{
    public class FastRand
    {
        readonly System.Random _random = new System.Random();

        public ushort UInt16()
        {
            return (ushort)_random.Next(ushort.MaxValue + 1);
        }
    }
}

/*
 * Stand-in for the Halfling engine library's collection helpers: only Algorithms.IndexOf, which
 * src/ uses to find an option on the command line.
 */
using System;

namespace Halfling.Collections
{
    public static class Algorithms
    {
        /// <summary>
        /// Returns the index of the first element equal to value, or -1 when there is none.
        /// </summary>
        public static int IndexOf<T>(T[] array, T value)
        {
            return Array.IndexOf(array, value);
        }
    }
}

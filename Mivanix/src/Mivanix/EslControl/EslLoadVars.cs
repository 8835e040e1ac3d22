/*
 * Pair of 16-bit load limits; ToString writes them as "min;max", so 10 and 200 give "10;200".
 */
using System;

namespace Mivanix.EslControl
{
    public class EslLoadVars
    {
        public ushort MinLoad { get; set; }
        public ushort MaxLoad { get; set; }

        public override string ToString()
        {
            return String.Format ( "{0};{1}", MinLoad, MaxLoad );
        }
    }
}

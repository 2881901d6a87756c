/*
 * Carries one text value, Tresc, settable only inside the class.
 */
using System;

namespace SyroRex
{
    class BladInfo
    {
        public String Tresc { get; private set; }
    }
}

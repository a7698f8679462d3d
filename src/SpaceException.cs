/*
 * Thrown by Download when free disk space is below the bytes still to fetch; its message becomes
 * ErrorMessage.
 */
using System;

namespace SelbeRex
{
    public class SpaceException:ApplicationException
    {
        public SpaceException() : base("Space Error") { }

        public SpaceException(string message)
            : base(message)
        {

        }

        public SpaceException(string message, Exception inner)
            : base(message, inner)
        {

        }
    }
}

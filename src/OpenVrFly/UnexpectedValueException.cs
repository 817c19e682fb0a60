/*
 * Builds its message from the type name and the value, e.g. New(ZeroPosition.Top) gives "Received
 * unexpected ZeroPosition: Top".
 */
using System;

namespace OpenVrFly
{
    public class UnexpectedValueException : Exception
    {
        public static UnexpectedValueException New<T>(T value)
        {
            return new UnexpectedValueException(string.Format("Received unexpected {0}: {1}", typeof(T).Name, value));
        }

        private UnexpectedValueException(string message) : base(message)
        {
        }
    }
}

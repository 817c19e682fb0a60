using System;

namespace OpenVrFly
{
    /// <summary>
    /// Thrown by Configuration for a line it cannot read; the message names the line, property or
    /// value.
    /// </summary>
    public class InvalidConfigurationException : Exception
    {
        public InvalidConfigurationException(string message) : base(message)
        {
        }
    }
}

using System;

namespace MilaLia.Neutro.Agent
{
    internal class InvalidArgumentException : Exception
    {
        public InvalidArgumentException(string message)
            : base(message)
        {
        }
    }
}

using System;
using System.Security.Principal;

namespace MilaLia.Neutro.Agent
{
    #region Exceptions

    internal class JobObjectException : Exception
    {
        internal JobObjectException(string message)
            : base(message)
        {

        }
    }
    #endregion
}

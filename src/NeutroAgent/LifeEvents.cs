/*
 * Event arguments that carry one LifeEvent, fixed when they are built.
 */
using System;

namespace MilaLia.Neutro.Agent
{
    class LifeEventArgs : EventArgs
    {
        internal LifeEvent LifeEvent { get; private set; }
        internal LifeEventArgs (LifeEvent lifeEvent)
        {
            LifeEvent = lifeEvent;
        }
    }
}

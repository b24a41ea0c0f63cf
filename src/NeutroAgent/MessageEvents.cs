/*
 * Event arguments describing either a request type or a response type.
 */
using MilaLia.Neutro.Master.Protobuf;
using System;

namespace MilaLia.Neutro.Agent
{
    class MessageEventArgs : EventArgs
    {
        internal RequestType RequestType { get; private set; }
        internal ResponseType ResponseType { get; private set; }
        internal bool IsRequest { get; private set; }
        internal bool IsResponse { get; private set; }

        /// <summary>
        /// Exactly one of IsRequest and IsResponse is true, set by whichever constructor is used;
        /// the type property of the other kind keeps its default value.
        /// </summary>
        internal MessageEventArgs (RequestType reqType)
        {
            this.RequestType = reqType;
            this.IsRequest = true;
        }
        internal MessageEventArgs (ResponseType resType)
        {
            this.ResponseType = resType;
            this.IsResponse = true;
        }
    }
}

/*
 * Delegate for events that carry a sender and a received Envelope.
 */
using ElreRo.Common.Comunication;

namespace ElreRo.Hub
{
    public delegate void ComunicationEventHandler(object sender, Envelope e);
}

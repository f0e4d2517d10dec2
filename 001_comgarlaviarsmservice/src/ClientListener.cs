/*
 * Declares a single callback that implementers receive with the Client instance.
 */
namespace com.garlavia.rsm.service
{
    interface ClientListener
    {
        void ClientFinished(Client client);
    }
}

/*
 * WCF duplex contracts. Clients call the server one-way to connect and to send envelopes, and the
 * server pushes envelopes back through the ISgClient callback.
 */
using System.ServiceModel;
using ElreRo.Common.Comunication;

namespace ElreRo.Hub.Comunication
{
    [ServiceContract(CallbackContract = typeof(ISgClient), SessionMode = SessionMode.Allowed)]

    public interface ISgServer
    {
        [OperationContract(IsOneWay = true)]
        void EnvelopeToServer(Envelope envelope);

        [OperationContract(IsOneWay = true)]
        void ConnectToServer();
    }

    public interface ISgClient : IClient
    {
        [OperationContract(IsOneWay = true)]
        void EnvelopeToClient(Envelope envelope);
    }
}

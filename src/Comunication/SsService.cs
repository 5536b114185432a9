/*
 * WCF duplex contracts between a client and the server. The server side receives connect calls,
 * messages, whitelist checks, quarantine records and process-block decisions. The callback side
 * receives engine tasks, settings and database-update notifications.
 */
using System.ServiceModel;
using ElreRo.Hub.EngineGate;
using System.Threading.Tasks;

namespace ElreRo.Hub.Comunication
{
    [ServiceContract(CallbackContract = typeof(ISsClient), SessionMode = SessionMode.Allowed)]
    public interface ISsServer
    {
        [OperationContract(IsOneWay = true)]
        void ConnectToServer();
        [OperationContract(IsOneWay = true)]
        void Ondemand_MesegesRegistrator(int msgType, string message);
        /// <summary>
        /// Request-reply, so the caller blocks until the boolean verdict arrives.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool Ondemand_CheckIsWhiteListed(string data, bool remote);
        /// <summary>
        /// Request-reply, so every record has reached the station when the list request returns.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        void Quarantine_QuarFileRegistrator(string message);
        [OperationContract(IsOneWay = true)]
        void RealTime_DebugMesegesRegistratorAction(int msgType, string message);
        [OperationContract(IsOneWay = true)]
        void RealTime_MesegesRegistrator(int msgType, string message);
        /// <summary>
        /// Returns whether the path is whitelisted. The remote flag is passed through as is.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool RealTime_CheckIsWhiteListed(string path, bool remote);
        /// <summary>
        /// Request-reply, so the caller waits for the boolean answer.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool RealTime_BlockProcessAction(string processPath, string accessPath);
    }
    public interface ISsClient : IClient
    {
        /// <summary>
        /// The Task-returning method lets the client implement the call asynchronously. On the wire
        /// it is still request-reply.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        Task<EngineTask> ToClientAsyncCall(EngineTask task);

        [OperationContract(IsOneWay = false)]
        EngineTask ToClient(EngineTask task);

        /// <summary>
        /// Like ToClient, but it returns only a success flag instead of the task.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool ToClientVoid(EngineTask task);
        /// <summary>
        /// One-way: the settings JSON is pushed without waiting for the client to apply it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void UpdateSettings(string settingsJson);
        [OperationContract(IsOneWay = false)]
        bool test01();
        [OperationContract(IsOneWay = false)]
        EngineTask test02(EngineTask task);
        [OperationContract(IsOneWay = true)]
        void UpdateDbClient();
    }
}

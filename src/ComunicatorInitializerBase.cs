/*
 * Builds WCF service hosts and duplex client channels that meet at one URI, Address() plus "/"
 * plus EndpointName(), using named pipes on Windows and net.tcp on loopback elsewhere. Address and
 * GetPipe are shared by both sides, so a host and a client built by the same subclass agree on URI
 * and binding settings. GetSsServer and GetSgServer store their callback context in _context,
 * which IsComunicationAlive reads afterwards, so a client getter must run first. Host creation
 * retries with a delay and then throws, while client creation returns null on any failure.
 */
using ElreRo.Common;
using ElreRo.Hub.Comunication;
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace ElreRo.Hub
{
    /// <summary>
    /// Builds the named-pipe hosts and the duplex clients that connect to them. Subclasses supply
    /// the base address and the endpoint name.
    /// </summary>
    abstract public class ComunicatorInitializerBase
    {
        /// <summary>
        /// Counts retries after the first attempt: retry runs from 0 to 5, so a host gets six
        /// attempts with five 500 ms waits, about 2.5 seconds in all, before the exception is
        /// thrown.
        /// </summary>
        const int maxReties = 5;

        /// <summary>
        /// Holds the callback context of the most recently built client. Each client getter
        /// replaces it, and it stays null until the first one runs.
        /// </summary>
        InstanceContext _context;
        abstract protected string BaseAddress();

        abstract protected string EndpointName();

        /// <summary>
        /// The base address: BaseAddress() on Windows; elsewhere, with no duplex net pipes, the same
        /// address over net.tcp on loopback (reachable from this machine only, as the pipes are)
        /// and the port that App.config gives this initializer.
        /// </summary>
        string Address()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return BaseAddress();
            // GetType() gives the runtime subclass, so a subclass named FooInitializer reads the
            // key "FooInitializerPort". A missing key hands null to int.Parse, which throws.
            var port = int.Parse(System.Configuration.ConfigurationManager.AppSettings[GetType().Name + "Port"]);
            // UriBuilder keeps the path and replaces only the scheme, host and port. The trailing
            // slash is trimmed because callers append "/" and the endpoint name themselves.
            return new UriBuilder(BaseAddress()) { Scheme = "net.tcp", Host = IPAddress.Loopback.ToString(), Port = port }.Uri.ToString().TrimEnd('/');
        }

        public ISsServer GetSsServer(IClient client)
        {
            ISsServer server = null;
            TryCatch.Exec(() =>
            {
                // The client object receives server callbacks through this context. Keeping it
                // lets IsComunicationAlive report the context's state later.
                _context = new InstanceContext(client);
                var channelFactory = new DuplexChannelFactory<ISsServer>(_context, GetPipe(), new EndpointAddress(Address() + "/" + EndpointName()));
                server = channelFactory.CreateChannel();
                try
                {
                    // This is the first call on the proxy, so an unreachable or closed host fails
                    // here. The channel is then dropped and callers receive null, which they must
                    // check for.
                    server.ConnectToServer();
                }
                catch
                {
                    server = null;
                }
            },
            (ex) =>
            {
                // Failures before ConnectToServer, such as a bad port setting in Address(), also
                // end in null rather than an exception.
                server = null;
            });

            return server;
        }

        /// <summary>
        /// Works like GetSsServer for the ISgServer contract and replaces the same shared _context.
        /// </summary>
        public ISgServer GetSgServer(IClient client)
        {
            ISgServer server = null;
            TryCatch.Exec(() =>
            {
                _context = new InstanceContext(client);
                var channelFactory = new DuplexChannelFactory<ISgServer>(_context, GetPipe(), new EndpointAddress(Address() + "/" + EndpointName()));
                server = channelFactory.CreateChannel();
                try
                {
                    server.ConnectToServer();
                }
                catch
                {
                    server = null;
                }
            },
            (ex) =>
            {
                server = null;
            });

            return server;
        }

        public bool IsComunicationAlive()
        {
            // Created counts as alive, so a context that has not been opened yet passes. A null
            // _context throws here.
            CommunicationState[] okstates = new CommunicationState[] { CommunicationState.Opened, CommunicationState.Created };
            return okstates.Contains(_context.State);
        }

        public ServiceHost InitServerHost<T>(T service, int retry = 0)
        {
            // Create a service host.
            try
            {
                // WCF accepts a service object in this overload only when its class is marked for
                // single-instance mode, so every client is served by this one instance.
                ServiceHost serviceHost = new ServiceHost(service, new[] { new Uri(Address()) });

                // Add a service endpoint to the service host.
                serviceHost.AddServiceEndpoint(typeof(T), GetPipe(), EndpointName());


                // These handlers only log. They are attached before Open so that the Opened event
                // is captured.
                serviceHost.Opened += (object s, EventArgs e) =>
                {
                    FileLogger.Log(LogType.FILE, "serviceHost.Opened");
                };
                serviceHost.Closed += (object s, EventArgs e) =>
                {
                    FileLogger.Log(LogType.FILE, "serviceHost.Closed");
                };
                serviceHost.Faulted += (object s, EventArgs e) =>
                {
                    FileLogger.Log(LogType.FILE, "serviceHost.Faulted");
                };
                serviceHost.UnknownMessageReceived += (object s, UnknownMessageReceivedEventArgs e) =>
                {
                    FileLogger.Log(LogType.FILE, "serviceHost.UnknownMessageReceived");
                };

                // Open the service host to start listening for messages.
                serviceHost.Open();
                return serviceHost;
            }
            catch (Exception ex)
            {
                // Worked case: after a failure at retry 5, the check 5 > 5 is false, so the
                // message reports 5 retries.
                if (maxReties > retry)
                {
                    retry++;
                    // This blocks the calling thread during each wait, and each retry adds a level
                    // of recursion.
                    Task.Delay(500).Wait();
                    return InitServerHost(service, retry);
                }
                // Only the exception from the last attempt is kept as the inner exception.
                throw new ApplicationException($"Comunicator.InitServer failed ({retry} retries)", ex);
            }
        }

        /// <summary>
        /// WCF builds service instances from the type itself here, and the same type serves as both
        /// the service and the contract.
        /// </summary>
        public ServiceHost InitServerHostMulti(System.Type type, int retry = 0)
        {
            // Create a service host.
            try
            {
                ServiceHost serviceHost = new ServiceHost(type, new[] { new Uri(Address()) });

                // Add a service endpoint to the service host.
                serviceHost.AddServiceEndpoint(type, GetPipe(), EndpointName());

                // Open the service host to start listening for messages.
                serviceHost.Open();
                return serviceHost;
            }
            catch (Exception ex)
            {
                if (maxReties > retry)
                {
                    retry++;
                    Task.Delay(500).Wait();
                    return InitServerHostMulti(type, retry);
                }
                throw new ApplicationException($"Comunicator.InitServerHostMulti failed ({retry} retries)", ex);
            }
        }

        /// <summary>
        /// Hosts and clients both call this, so their quotas, timeouts, security and transaction
        /// settings always match.
        /// </summary>
        Binding GetPipe()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                var tcpBinding = new NetTcpBinding(SecurityMode.None);
                // Int32.MaxValue quotas remove message size and depth limits, so large payloads
                // are not rejected.
                tcpBinding.MaxReceivedMessageSize = Int32.MaxValue;
                tcpBinding.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
                tcpBinding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
                tcpBinding.ReaderQuotas.MaxDepth = Int32.MaxValue;
                tcpBinding.ReaderQuotas.MaxBytesPerRead = Int32.MaxValue;
                // Sockets take their timeouts in int milliseconds: the longest they take stands in
                // for TimeSpan.MaxValue.
                var longest = TimeSpan.FromMilliseconds(Int32.MaxValue);
                tcpBinding.ReceiveTimeout = longest;
                tcpBinding.SendTimeout = longest;
                tcpBinding.OpenTimeout = longest;
                tcpBinding.CloseTimeout = longest;
                // Transaction flow is enabled on both bindings, so contracts that use transactions
                // can run over either transport.
                tcpBinding.TransactionFlow = true;
                return tcpBinding;
            }
            // Windows path: named pipes accept TimeSpan.MaxValue directly.
            NetNamedPipeBinding pipeBinding = new NetNamedPipeBinding();
            pipeBinding.MaxReceivedMessageSize = Int32.MaxValue;
            pipeBinding.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
            pipeBinding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
            pipeBinding.ReaderQuotas.MaxDepth = Int32.MaxValue;
            pipeBinding.ReaderQuotas.MaxBytesPerRead = Int32.MaxValue;
            pipeBinding.ReceiveTimeout = TimeSpan.MaxValue;
            pipeBinding.SendTimeout = TimeSpan.MaxValue;
            pipeBinding.OpenTimeout = TimeSpan.MaxValue;
            pipeBinding.CloseTimeout = TimeSpan.MaxValue;
            // Transport security with EncryptAndSign protects pipe traffic. The tcp branch uses
            // SecurityMode.None and depends on binding to loopback only.
            pipeBinding.Security.Mode = NetNamedPipeSecurityMode.Transport;
            pipeBinding.Security.Transport.ProtectionLevel = ProtectionLevel.EncryptAndSign;
            pipeBinding.TransactionFlow = true;
            return pipeBinding;
        }

    }
}

/*
 * Client side of a second service channel. It queues outgoing envelopes and hands incoming ones to
 * EnvelopeReceived subscribers. A one-shot 2-second init timer gets the server, tests it with an
 * empty envelope, and then starts a one-shot 100 ms sender timer. Each sender tick sends at most
 * one queued envelope and then starts the timer again. When the channel is lost, the service is
 * set to null and init is armed again. SendEnvelope goes through the static, most recently built
 * instance, and polls every 100 ms until one exists.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Timers;
using ElreRo.Common;
using ElreRo.Common.Comunication;
using ElreRo.Common.Helpers;

namespace ElreRo.Hub.Comunication
{
    /// <summary>
    /// Single concurrency: WCF delivers one callback at a time to this instance.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Single)]
    public class SgClient : ISgClient, IClient
    {
        static object sendLock = new object();
        ISgServer service = null;
        SgComunicatorInitializer _comunicator = null;
        Timer _initTimer = null;
        Timer _senderTimer = null;
        object _restartInitLock = new object();
        ConcurrentQueue<Envelope> _envelopesToSend = new ConcurrentQueue<Envelope>();
        /// <summary>
        /// Set on the first sender tick. It tells Init that a sender timer may be running and must
        /// be stopped before it is started again.
        /// </summary>
        bool _sendTimerStarted = false;
        public static bool Ready { get; private set; }

        public event ComunicationEventHandler EnvelopeReceived;

        static SgClient _instance;
        public SgClient()
        {
            FileLogger.Log(LogType.FILE, "SgClient constructor start ");
            //We just start the service and dont wait any responce back for speed reason
            this._comunicator = new SgComunicatorInitializer();
            this._senderTimer = new Timer();
            _senderTimer.Elapsed += _senderTimer_Elapsed;
            _senderTimer.Interval = 100;
            _senderTimer.AutoReset = false;

            this._initTimer = new Timer();
            _initTimer.Elapsed += (s, e) =>
            {
                FileLogger.Log(LogType.FILE, "SgClient _initTimer.Elapsed ");
                Init();
            };
            _initTimer.AutoReset = false;
            _initTimer.Interval = 2000;
            _initTimer.Enabled = false;
            _initTimer.Start();
            _instance = this;
            FileLogger.Log(LogType.FILE, "SgClient constructor finish ");
        }

        /// <summary>
        /// Raises the event on a pool thread so the callback returns at once. Handlers run inside
        /// TryCatch.Exec.
        /// </summary>
        public void EnvelopeToClient(Envelope envelope)
        {
            Task.Run(() =>
            {
                TryCatch.Exec(() =>
                {
                    EnvelopeReceived?.Invoke(this, envelope);
                });
            });
        }

        /// <summary>
        /// Runs from the init timer tick. Ready is set before the test envelope is sent and stays
        /// true even if the test throws.
        /// </summary>
        private async void Init()
        {
            FileLogger.Log(LogType.FILE, "SgClient Init start");
            if (service != null)
            {
                FileLogger.Log(LogType.FILE, "SgClient Init service!=null");
                return;
            }
            service = _comunicator.GetSgServer(this);

            if (service == null)
            {
                FileLogger.Log(LogType.FILE, "SgClient Init service == null :( call RestartInit()");
                RestartInit();//fail restart  _initTimer
            }
            else
            {
                Ready = true;
                FileLogger.Log(LogType.FILE, "SgClient Init comunication alive sending empty envelopes");
                // Probe envelope: a throw drops the service and hands control back to the init timer.
                try
                {
                    service.EnvelopeToServer(new Envelope());//send empty envelop to test if server alive
                }
                catch (Exception)
                {
                    service = null;
                    RestartInit();
                    return;
                }
                // After a 1 s pause, any sender timer left from an earlier connection is stopped.
                // The loop waits in 1 ms steps until Enabled is false before calling Start again.
                await Task.Delay(1000);
                if (_sendTimerStarted)
                {
                    _senderTimer.Stop();
                    while (_senderTimer.Enabled)
                    {
                        FileLogger.Log(LogType.FILE, "SgClient Init comunication While");
                        _senderTimer.Stop();
                        Task.Delay(1).Wait();
                    }
                    _senderTimer.Stop();
                }
                _senderTimer.Start();
            }
            FileLogger.Log(LogType.FILE, "SgClient Init finish");
        }

        /// <summary>
        /// If no instance exists yet, a retry is scheduled on the pool 100 ms later, and this
        /// repeats until a client is built. The lock covers only the scheduling.
        /// </summary>
        public static void SendEnvelope(Envelope envelope)
        {
            if (_instance == null)
            {
                lock (sendLock)
                {
                    Task.Run(async () =>//wait for instance
                    {
                        await Task.Delay(100);
                        SendEnvelope(envelope);
                        return;
                    });
                }
                return;
            }
            _instance.EnvelopeSender(envelope);
        }

        /// <summary>
        /// Adding the envelope also arms init again when there is no service. Sending then resumes
        /// once a connection exists.
        /// </summary>
        public void EnvelopeSender(Envelope envelope)
        {
            _envelopesToSend.Enqueue(envelope);
            RestartInit();
        }

        /// <summary>
        /// With no live service, the tick clears it and arms init, but does not start itself again;
        /// Init starts the sender later.
        /// </summary>
        private void _senderTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _sendTimerStarted = true;
            if (service == null || !_comunicator.IsComunicationAlive())
            {
                service = null;
                RestartInit();
                return;
            }
            TryCatch.Exec(() =>
            {
                Envelope envelope = null;
                // Takes at most one envelope per tick. An empty queue just starts the timer again.
                _envelopesToSend.TryDequeue(out envelope);
                if (envelope != null)
                {
                    try
                    {
                        service?.EnvelopeToServer(envelope);
                    }
                    catch (Exception ex)
                    {
                        // On an ignored communication error, subscribers are told the service
                        // stopped, the service is cleared, and the sender is not started again.
                        // The next EnvelopeSender call arms init. Other exceptions are swallowed,
                        // and the timer goes on to the next envelope.
                        if (ComunicationError.IsIgnoredException(ex))
                        {
                            EnvelopeToClient(Envelope.ServiceStopped());
                            service = null;
                            return;
                        }
                    }
                }
                _senderTimer.Start();
            },
            ex =>
            {
                // A failure anywhere in the block also notifies subscribers and clears the
                // service, without starting the sender again.
                EnvelopeToClient(Envelope.ServiceStopped());
                FileLogger.Log(LogType.IMPORTANT_INFO, $"_senderTimer_Elapsed EXCEPTION:{ex}", "1");
                service = null;
            });
        }

        void RestartInit()
        {
            // Arms the one-shot init timer only while there is no service and the timer is not
            // already pending.
            lock (_restartInitLock)
            {
                if (service == null && !_initTimer.Enabled) _initTimer.Start();
            }
        }

    }
}

/*
 * Base for hub stations: it holds a status, a map from message type to handler, and a report
 * callback that carries envelopes addressed to the UI. Incoming envelopes, Start and Stop all go
 * through the map, so a subclass constructor must add StartRequest and StopRequest entries first.
 * The GetEnvelopeBase overloads stamp each envelope with the sender station and the current
 * status.
 */
using ElreRo.Common;
using ElreRo.Common.Comunication;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElreRo.Hub.Stations
{
  public class BaseStation
  {
    /// <summary>
    /// Start and Stop index this map directly, so a missing key throws KeyNotFoundException;
    /// EnvelopeRecieved ignores unknown types instead.
    /// </summary>
    protected Dictionary<MessageType, Action<Envelope>> _actionMap;
    private StationStatus _status;
    public Station Station { get; protected set; }
    protected static LogType LogDebug;
    protected LogType LogWarning = LogType.File | LogType.Service | LogType.Database;
    protected static LogType LogError = LogType.File | LogType.Service | LogType.Database | LogType.EventLog;

    public StationStatus GetStatus()
    {
      return _status;
    }
    protected void SetStatusNoReport(StationStatus status)
    {
      if (_status != status)
      {
        _status = status;
      }
    }
    /// <summary>
    /// Reports only on a real change, so setting the same status twice sends one envelope. The
    /// field is set first so the envelope carries the new status.
    /// </summary>
    protected void SetStatus(StationStatus status, object extraParam = null, MessageType type = MessageType.RequestStationStatus)
    {
      if (_status != status)
      {
        _status = status;
        Report(GetEnvelopeBase(extraParam, type));
      }
    }


    private Action<Envelope> reportAction;
    public void SetReportAction(Action<Envelope> action)
    {
      reportAction = action;
    }
    private Func<bool> _canStartAction;

    protected void WaitTillCanStart()
    {
      // With no callback, the null-conditional call yields null, which does not equal false, so
      // the loop exits at once; otherwise it polls every 500 ms.
      while (_canStartAction?.Invoke() == false)
      {
        Task.Delay(500).Wait();
      }
    }
    public void EnvelopeRecieved(Envelope envelope)
    {
      if (envelope == null || !_actionMap.ContainsKey(envelope.Type))
      {
        return;
      }

      _actionMap[envelope.Type].Invoke(envelope);
    }
    public bool Start()
    {
      _actionMap[MessageType.StartRequest].Invoke(new Envelope());
      return true;
    }
    public virtual void Restart(Envelope envelope = null){}
    /// <summary>
    /// Without a callback, envelopes are dropped; exceptions thrown by the callback are logged
    /// rather than passed to the caller.
    /// </summary>
    protected void Report(Envelope envelope)
    {
      if (reportAction == null)
      {
        return;
      }
      TryCatch.Exec
        (
        () =>
        {
          reportAction(envelope);
        },
        (Exception ex) =>
        {
          FileLogger.Log(LogError, $"{ex}");
        }
        );
    }

    internal void SetCanStartAction(Func<bool> canStart)
    {
      _canStartAction = canStart;
    }

    public bool Stop()
    {
      _actionMap[MessageType.StopRequest].Invoke(new Envelope());
      return true;
    }
    /// <summary>
    /// A plain string argument binds to the non-generic overloads instead, so
    /// GetEnvelopeBase("Stoppping") sets Text rather than the data.
    /// </summary>
    protected Envelope GetEnvelopeBase<T>(T objToSend, MessageType type = MessageType.RequestStationStatus)
    {
      var envelope = GetEnvelopeBase("");
      envelope.SetData(objToSend);
      envelope.Type = type;
      return envelope;
    }
    protected Envelope GetEnvelopeBase(string info, float progress)
    {
      var envelope = GetEnvelopeBase(info);
      envelope.Type = MessageType.Progress;
      envelope.SetData(progress);
      return envelope;
    }
    protected Envelope GetEnvelopeBase(string info, MessageType type)
    {
      var envelope = GetEnvelopeBase(info);
      envelope.Type = type;
      return envelope;
    }
    protected Envelope GetEnvelopeBase(string info= "")
    {
      return new Envelope
      {
        Sender = Station,
        Receiver = Station.UI,
        Type = MessageType.RequestStationStatus,
        StationStatus = GetStatus(),
        Text = info,
      };
    }
  }
}

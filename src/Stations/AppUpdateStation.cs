/*
 * Checks a remote service for application updates and downloads them, sending results to the UI
 * through the base station's report callback. An hourly timer runs the same check that a
 * RequestUpdateAvailable message triggers, unless the update type is Manual. A check verifies the
 * RSA signature of the fetched info and reports either the update model or an empty
 * AppUpdateModel. A start request downloads the first setup file and validates AppUpdate.zip under
 * the base path against the signed token. Only then does it fetch the second setup file to the
 * same save path.
 */
using ElreRo.Common;
using ElreRo.Common.Comunication;
using ElreRo.Common.Entities;
using ElreRo.Common.Extensions;
using ElreRo.Common.LicenseHelper;
using ElreRo.Common.Database;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using System.Timers;
using ElreRo.Common.Encryptors;
using System.IO;
using ElreRo.Common.Comunication.Requests;

namespace ElreRo.Hub.Stations
{
  public class AppUpdateStation : BaseStation, IDisposable
  {
    private readonly WebClient _webClient;
    private readonly System.Timers.Timer _timer;
    /// <summary>
    /// Makes overlapping checks, such as a timer tick and a UI request, run one after the other on
    /// their pool threads.
    /// </summary>
    private readonly object _checkUpdateLock=new object();
    public AppUpdateStation()
    {
      Station = Station.Updater;
      _webClient = new WebClient();
      var settings = DbClient.Instance.GetSettings();
      // The backdated time makes the elapsed test in timer_Elapsed pass on the first tick, which
      // then sees about 25 hours since the last check.
      settings.LastAppUpdateCheck = DateTime.Now.AddDays(-1);//to check for update at application startup
      DbClient.Instance.SaveSettings(settings);
      // 3,600,000 ms is one hour, and AutoReset keeps the timer firing until Dispose stops it.
      _timer = new System.Timers.Timer(3600000) { AutoReset = true };
      _timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
      _timer.Start();

      _actionMap = new Dictionary<MessageType, Action<Envelope>>
      {
        { MessageType.StartRequest, StartRequested },
        {MessageType.StopRequest , StopRequested},
               {MessageType.RequestUpdateAvailable ,CheckUpdateAvailable }
      };

    }
    /// <summary>
    /// Returns at once and does its work on a pool thread; the envelope is never read, so
    /// timer_Elapsed can pass null. Each run reports one RequestUpdateAvailable envelope, where an
    /// empty AppUpdateModel means no valid update. The third delegate saves the check time that
    /// timer_Elapsed reads.
    /// </summary>
    private void CheckUpdateAvailable(Envelope envelope)
    {
      Task.Run(() =>
      {
        lock(_checkUpdateLock)
        {
          TryCatch.Exec
          (
            () =>
            {
              FileLogger.Log(LogDebug, $"{Station}:CheckUpdateAvailable");

              // A null deserialization result and a failed signature check are both reported as no
              // update.
              var appUpdateEnvelope = _webClient.GetAppUpdateInfo().JsonDeserialize<AppUpdateEnvelopeModel>();
              if (!IsModelValid(appUpdateEnvelope))
              {
                FileLogger.Log(LogError, $"{Station}:CheckUpdateAvailable UpdateNotAvailable");
                Report(GetEnvelopeBase(new AppUpdateModel(), MessageType.RequestUpdateAvailable));
                return;
              }
              // ChangeLog arrives Base64-encoded and is decoded in place, after the signature has
              // already been checked.
              appUpdateEnvelope.Update.ChangeLog = appUpdateEnvelope.Update.ChangeLog.Base64Decode();

              FileLogger.Log(LogError, $"{Station}:CheckUpdateAvailable UpdateAvailable");
              Report(GetEnvelopeBase(appUpdateEnvelope.Update, MessageType.RequestUpdateAvailable));
            },
            (Exception ex) =>
            {
              FileLogger.Log(LogError, $"{Station}:CheckUpdateAvailable Exception:{ex}");
              Report(GetEnvelopeBase(new AppUpdateModel(), MessageType.RequestUpdateAvailable));
            },
            () =>
            {
              var settings = DbClient.Instance.GetSettings();
              settings.LastAppUpdateCheck = DateTime.Now;
              DbClient.Instance.SaveSettings(settings);
            }
          );
        }
       
      });
    }
    /// <summary>
    /// Skips when the update type is Manual or the last check is under an hour old; for example, a
    /// check at 10:00 blocks ticks until 11:00.
    /// </summary>
    private void timer_Elapsed(object sender, ElapsedEventArgs e)
    {
      FileLogger.Log(LogDebug, $"{Station}:timer_Elapsed");
      var settings = DbClient.Instance.GetSettings();
      if(settings.AppUpdateType == Common.Comunication.Enums.UpdateType.Manual)
      {
        FileLogger.Log(LogDebug, $"{Station}:timer_Elapsed    settings.CheckForAppUpdates:{settings.AppUpdateType}");
        return;
      }
      if (settings.LastAppUpdateCheck != null)
      {
        var elapsed = DateTime.Now - settings.LastAppUpdateCheck;
        if (elapsed < new TimeSpan(1,0,0))
        {
          FileLogger.Log(LogDebug, $"{Station}:timer_Elapsed    settings.LastAppUpdateCheck:{settings.LastAppUpdateCheck}");
          return;
        }
      }
      CheckUpdateAvailable(null);
    }

    private void StopRequested(Envelope envelope)
    {
      _webClient.WClient?.CancelAsync();
    }

    /// <summary>
    /// Ignored unless the station is Stopped. Starting is set before any network call, so a start
    /// request arriving mid-download returns early. Status goes back to Stopped on invalid info,
    /// failed validation or an exception, or when the second download completes.
    /// </summary>
    private void StartRequested(Envelope envelope)
    {
      TryCatch.Exec
        (
        () =>
        {
          if (GetStatus() != StationStatus.Stopped)
          {
            return;
          }
          SetStatus(StationStatus.Starting);

          var appUpdateEnvelope = _webClient.GetAppUpdateInfo().JsonDeserialize<AppUpdateEnvelopeModel>();
          if (!IsModelValid(appUpdateEnvelope))
          {
            FileLogger.Log(LogError, $"{Station}:StartRequested AppUpdateEnvelopeModel not valid");
            SetStatus(StationStatus.Stopped);
            return;
          }
          var savePath = envelope.GetData<AppUpdateModel>().SavePath;
          // The progress callback reports only changed values, and because prevProgress starts at
          // 0, the sequence 0, 0, 42, 42, 43 sends 42 and 43. The int argument binds to the float
          // Progress overload of GetEnvelopeBase.
          var prevProgress = 0;
          _webClient.DownloadAppUpdate($"{Constants.ServicesWebUrl}/setups/Installer_Ralriro/{appUpdateEnvelope.Update.UrlCCSetup}",
            p => { if (prevProgress != p) { prevProgress = p; Report(GetEnvelopeBase("Progress", p)); } },
            () => //Completed
            {
              // The second setup file is fetched only after the first download completes and
              // passes validation.
              if (!ValidateAppUpdate(appUpdateEnvelope))
              {
                SetStatus(StationStatus.Stopped);
                return;
              }
              _webClient.DownloadAppUpdate($"{Constants.ServicesWebUrl}/setups/Installer_Ralriro/{appUpdateEnvelope.Update.UrlSetupIss}",
                                 p => { },
                                 () => { SetStatus(StationStatus.Stopped); },
                                 savePath
                                  );
            }
            , savePath
             );
        },
        (Exception ex) =>
        {
          FileLogger.Log(LogError, $"{Station}:StartRequested exception:{ex}");
          SetStatus(StationStatus.Stopped);
        }
        );
    }
    private bool IsModelValid(AppUpdateEnvelopeModel model)
    {
      if (model == null)
      {
        return false;
      }
      return RSAHelper.Verify(model.Token, model.Signature, Constants.AppUpdatePublicKey);
    }
    /// <summary>
    /// A signature failure, a value mismatch or an exception goes to the handler, which logs it,
    /// deletes the archive and returns false. A missing archive just returns false.
    /// </summary>
    private bool ValidateAppUpdate(AppUpdateEnvelopeModel model)
    {
      return TryCatch.Exec
        (
        () =>
        {
          if (!IsModelValid(model))
          {
            throw new ApplicationException($"{Station}:ValidateAppUpdate AppUpdateEnvelopeModel not valid");
          }
          if (!File.Exists(Constants.BasePath + "AppUpdate.zip"))
          {
            return false;
          }
          var setupHash = EncryptorHelper.GetFile256Hash(Constants.BasePath + "AppUpdate.zip");
          // The key is the key base followed by the hash characters at the eight listed indices,
          // in that order, so the hash string needs at least 61 characters.
          var key = GetKeyBase();
          foreach (int item in new int[] { 2, 23, 25, 31, 39, 45, 52, 60 })
          {
            key += setupHash[item].ToString();
          }
          
          // Every token key must exist in the serialized update with an equal string value; update
          // fields absent from the token are not checked.
          var tokenValues=EncryptorHelper.Decrypt(model.Token, key).JsonDeserialize<Dictionary<string, string>>();
          var updateValues = model.Update.JsonSerialize(false).JsonDeserialize<Dictionary<string, string>>();
          foreach(var kvp in tokenValues)
          {
            if(updateValues.ContainsKey(kvp.Key))
            {
              if(!updateValues[kvp.Key].Equals(kvp.Value))
              {
                throw new Exception($"{Station}:ValidateAppUpdate decryption not valid [{kvp.Key}] {kvp.Value}!={updateValues[kvp.Key]}");
              }
            }
            else
            {
              throw new Exception($"{Station}:ValidateAppUpdate decryption not valid [{kvp.Key}] does not exist in model");
            }
          }
          return true;
        },
        (Exception ex) =>
        {
          FileLogger.Log(LogError, $"{Station}:ValidateAppUpdate exception:{ex}");
          File.Delete(Constants.BasePath + "/AppUpdate.zip");
          return false;
        }
        );
    }

    private string GetKeyBase()
    {
      return "UPDATE_KEY_PLACEHOLDER";
    }
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool clean)
    {
      _timer?.Stop();
      _timer?.Dispose();
    }

  }
}

/*
 * Wraps the native OnDemand.dll engine behind one shared object that drives on-demand scanners,
 * the real-time and web protection engines, quarantine and definition updates. Most native calls
 * go through RunActionOnThread, which runs them on a dedicated large-stack thread and blocks until
 * they finish, so each call is still synchronous for the caller. On-demand scanners are created
 * into a map from caller-chosen ids to native handles, and later start, stop, settings and dispose
 * calls look the handle up by id. Library initialization happens lazily under its own lock, and a
 * second lock serializes cleanup with creation, quarantine, update and engine-stop operations.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ElreRo.Common;
using ElreRo.Common.Comunication;
using ElreRo.Common.Comunication.Enums;
using ElreRo.Common.Enums;
using ElreRo.Common.Helpers;
using ElreRo.Hub.Comunication.ServiceService;

namespace ElreRo.Hub.EngineGate
{
	public class EngineGate
	{
	private const string assemblyName = "OnDemand.dll";

		/// <summary>
		/// Imports from here through Stop declare no calling convention and so use the platform
		/// default (StdCall on x86 Windows), while the later ones declare Cdecl explicitly.
		/// </summary>
		[DllImport("OnDemand.dll")]
		public static extern void CleanUp();

		[DllImport("OnDemand.dll")]
		public static extern void InitScan([MarshalAs(UnmanagedType.BStr)] string sdk, [MarshalAs(UnmanagedType.BStr)] string url, [MarshalAs(UnmanagedType.BStr)] string enginePath, [MarshalAs(UnmanagedType.BStr)] string quarPath, [MarshalAs(UnmanagedType.BStr)] string quarFolderm);

		[DllImport("OnDemand.dll")]
		public static extern void SetMesageRegisterDelegate(IntPtr onDemandRegister);

		[DllImport("OnDemand.dll")]
		public static extern IntPtr CreateScanner(IntPtr onDemandRegister, IntPtr isWhiteListed, int smartScan, int scanArchives, int scanEmails, int deepScan, int scanCookies, int scanRegistry, int scanProcesses, int scanAction, int scannId);
		
		[DllImport("OnDemand.dll")]
		public static extern void DestroyScanner(IntPtr pClassNameObject);
		
		[DllImport("OnDemand.dll")]
		public static extern void UninitializeScanner();

		[DllImport("OnDemand.dll")]
		public static extern void SetSettings2(IntPtr pClassNameObject,int smartScan, int scanArchives, int scanEmails, int deepScan, int scanCookies, int scanRegistry, int scanProcesses, int scanAction);

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void Start(IntPtr pClassNameObject, string pasthToScan);

		[DllImport("OnDemand.dll")]
		public static extern void Stop(IntPtr pClassNameObject);

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int ShowQuarFiles([MarshalAs(UnmanagedType.BStr)] string quarFolder);

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int DeleteQuarFiles([MarshalAs(UnmanagedType.BStr)] string quarFolder, [MarshalAs(UnmanagedType.BStr)] string joinedIds);

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int RestoreQuarFiles([MarshalAs(UnmanagedType.BStr)] string quarFolder, [MarshalAs(UnmanagedType.BStr)] string joinedIds);

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int ExtractQuarFiles([MarshalAs(UnmanagedType.BStr)] string quarFolder, [MarshalAs(UnmanagedType.BStr)] string joinedIds, [MarshalAs(UnmanagedType.BStr)] string extractTo);
				
		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AddToQuarantine([MarshalAs(UnmanagedType.BStr)] string quarFolder, string joinedPaths, [MarshalAs(UnmanagedType.BStr)] string joinedThreatNames);

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int LoadQuarLibrary();

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int UnloadQuarLibrary();

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void ExposeQuarFileDelegate(IntPtr callback);
		
		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int StartRealTimeWithArw([MarshalAs(UnmanagedType.BStr)] string basePath,[MarshalAs(UnmanagedType.BStr)] string enginePpath, [MarshalAs(UnmanagedType.BStr)] string quarPath, [MarshalAs(UnmanagedType.BStr)] string quarFolderm);

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void UnloadRtEngine();

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void FastRestart();

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int IsLoaded();

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int IsRuning();

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetRTSettings([MarshalAs(UnmanagedType.BStr)] string arw, int smartScan, int scanArchives, int scanEmails, int deepScan, int scanAction, int mainPid, int purchased, int scanEnabled);

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void BlockProcessDelegate(IntPtr callback);

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void OnDemandIsWihiteListedDelegate(IntPtr callback);

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void OnAccessRegisterDelegate(IntPtr callback);

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void AddProtectedPaths([MarshalAs(UnmanagedType.BStr)] string basePath);

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void AddTrustedPaths([MarshalAs(UnmanagedType.BStr)] string basePath);

		/// <summary>
		/// Both totals come back as 64-bit out values; UpdateProgress narrows them to float for its
		/// callers.
		/// </summary>
		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void GetProgress(out long toDownlaod, out long downloaded);

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetUpdateBasePath([MarshalAs(UnmanagedType.BStr)] string basePath, [MarshalAs(UnmanagedType.BStr)] string currentPath);

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int UpdateEngineSimple();

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int StopUpdateEngine();

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetUpdateSettings(int iUpdateType);
		
		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int StartWEBEngine([MarshalAs(UnmanagedType.BStr)] string enginePath, [MarshalAs(UnmanagedType.BStr)] string basePath);

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void StopWEBEngine();

		/// <summary>
		/// The StringBuilder is marshaled as a writable character buffer, with its usable length
		/// passed as strLen.
		/// </summary>
		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int GetInfo(System.Text.StringBuilder str, int strLen);

		[DllImport("OnDemand.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetWEBSettings([MarshalAs(UnmanagedType.BStr)] string dci, [MarshalAs(UnmanagedType.BStr)] string url, [MarshalAs(UnmanagedType.BStr)] string sdk, int protectEmails,[MarshalAs(UnmanagedType.BStr)] string ignoredDomains);

		/// <summary>
		/// Backing field for Shared; it is set once and never reset.
		/// </summary>
		private static EngineGate _shared;

		/// <summary>
		/// Maps caller-chosen scanner ids to native scanner handles; CreateScanner adds an entry
		/// only for a non-zero handle and DisposeScanner removes it.
		/// </summary>
		ConcurrentDictionary<int, IntPtr> _scannersMap = new ConcurrentDictionary<int, IntPtr>();

		
		
		public static EngineGate Shared
		{
			get
			{
					if (_shared == null)
					{
						 // If two threads race here, CompareExchange keeps only the first instance
						 // stored and the other new EngineGate is discarded, so every caller gets
						 // the same object.
						 System.Threading.Interlocked.CompareExchange(ref _shared, new EngineGate(), null);
					}

				 return _shared;
			}
		}
		private const int max_stack_size = 4194304; // 4 * 1024 * 1024 = 4MB = 512kb * 8

		/// <summary>
		/// Starts a thread with a 4 MB stack, runs the action on it and joins, so the call blocks
		/// until the native work ends. Exceptions are logged and not rethrown, so callers that
		/// capture a result in the lambda keep its initial value (usually 0) when the native call
		/// throws.
		/// </summary>
		void RunActionOnThread(Action action)
		{
			var t = new System.Threading.Thread(() =>
			{
				try
				{
					action();
				}
				catch (SEHException seh)
				{
					AppCenterHelper.TrackError("EngineGate.RunActionOnThread failed(seh)", seh);
				}
				catch (ExternalException ex)
				{
					AppCenterHelper.TrackError("EngineGate.RunActionOnThread failed(external)", ex);
				}
				catch (Exception ex)
				{
					AppCenterHelper.TrackError("EngineGate.RunActionOnThread failed", ex);
				}
			}, max_stack_size);
			t.Start();
			t.Join();
		}

		/// <summary>
		/// Set once InitScan has run and cleared after UninitializeScanner; scanner operations
		/// refuse to run while it is false.
		/// </summary>
		public bool _threatScannerInitialized;
		/// <summary>
		/// Incremented only when InitializeThreatScannerLib(true) performs the initialization
		/// itself, not when the library was already initialized.
		/// </summary>
		private int _runningEngines;
		public object _threatScannerInitializedLOCK = new object();

		/// <summary>
		/// Idempotent: under the init lock it returns true at once if already initialized, returns
		/// false without touching the native library when SDK, URL or the engine path is missing,
		/// and otherwise runs InitScan once.
		/// </summary>
		bool InitializeThreatScannerLib(bool engineLoading=false)
		{
			FileLogger.Log(LogType.FILE, "EngineGate:_threatScannerInitializedLOCK before ");
			lock (_threatScannerInitializedLOCK)
			{
				FileLogger.Log(LogType.FILE, "EngineGate:_threatScannerInitializedLOCK after ");
				if (_threatScannerInitialized){
					return true;
				}

				// Both the engine path and the settings are read inside the lock, so they are
				// evaluated fresh on every first-time initialization attempt.
				var versionGetter = new EngineGetter();
				var settings = SsClient.Instance.GetSettings();
				if (string.IsNullOrEmpty(settings.SDK) || string.IsNullOrEmpty(settings.URL) || string.IsNullOrEmpty(versionGetter.EnginePath))
				{
					return false;
				}

				FileLogger.Log(LogType.FILE, "EngineGate:InitializeThreatScannerLib InitScan start");
				RunActionOnThread(() =>
				{
					InitScan(settings.SDK, settings.URL, versionGetter.EnginePath, Constants.BasePath, Constants.QuarantinePath);
				});
				FileLogger.Log(LogType.FILE, "EngineGate:InitializeThreatScannerLib InitScan END");

				_threatScannerInitialized = true;
				if (engineLoading)
				{
					_runningEngines++;
				}
			}

			FileLogger.Log(LogType.FILE, "EngineGate:InitializeThreatScannerLib Done");
			return true;
		}


		/// <summary>
		/// Mirrors InitializeThreatScannerLib: under the same lock it returns true when nothing is
		/// initialized, otherwise uninitializes the native scanner and clears the flag so the next
		/// caller re-runs InitScan.
		/// </summary>
		public bool DisposeThreatScannerLib()
		{
			FileLogger.Log(LogType.FILE, "EngineGate:DisposeThreatScannerLib before lock");
			lock (_threatScannerInitializedLOCK)
			{
				FileLogger.Log(LogType.FILE, "EngineGate:DisposeThreatScannerLib inside lock");
				if (!_threatScannerInitialized)
				{
					FileLogger.Log(LogType.FILE, "EngineGate:DisposeThreatScannerLib unloaded already DONE");
					return true;
				}
				RunActionOnThread(() =>
				{
					UninitializeScanner();
				});
				_threatScannerInitialized = false;
			}
			FileLogger.Log(LogType.FILE, "EngineGate:DisposeThreatScannerLib Done");
			return true;
		}

		public void SetDelegateForMesageRegister(IntPtr engineCallback)
		{
			SetMesageRegisterDelegate(engineCallback);
		}

		/// <summary>
		/// Whenever both locks are needed, this one is taken first and
		/// _threatScannerInitializedLOCK second (CleanUpMemory, and CreateScanner and QuarantineAdd
		/// through InitializeThreatScannerLib), which keeps the lock order the same everywhere.
		/// </summary>
		public  object _cleanUpMemoryLOCK = new object();
		/// <summary>
		/// Holds both locks, so cleanup cannot overlap scanner creation, quarantine work or library
		/// init and disposal.
		/// </summary>
		public void CleanUpMemory()
		{
			FileLogger.Log(LogType.FILE,"EngineGate:CleanUpMemory _cleanUpMemoryLOCK before ");
			lock (_cleanUpMemoryLOCK)
			{
			FileLogger.Log(LogType.FILE,"EngineGate:CleanUpMemory _cleanUpMemoryLOCK after ");
				lock (_threatScannerInitializedLOCK)
				{
			FileLogger.Log(LogType.FILE,"EngineGate:CleanUpMemory _threatScannerInitializedLOCK after ");
					FileLogger.Log(LogType.FILE, "EngineGate:CleanUpMemory inside lock");

					RunActionOnThread(() =>
					{
						CleanUp();
					});
				}
			}
			FileLogger.Log(LogType.FILE, "EngineGate:CleanUpMemory Done");
		}


		/// <summary>
		/// Initializes the library if needed, builds a native scanner from the current settings and
		/// records its handle under scannerId; returns false when initialization fails, SDK is
		/// empty, or the native call returns a zero handle.
		/// </summary>
		public bool CreateScanner(IntPtr engineCallback, IntPtr isWhiteListed, int scannerId, OndemandScanType scanType)
		{
			return TryCatch.Exec(() => 
			{
				FileLogger.Log(LogType.FILE, "EngineGate:CreateScanner _cleanUpMemoryLOCK before ");
				lock (_cleanUpMemoryLOCK)
				{
					FileLogger.Log(LogType.FILE, "EngineGate:CreateScanner _cleanUpMemoryLOCK inside ");
					if (!InitializeThreatScannerLib())
					{
						return false;
					}

					var settings = SsClient.Instance.GetSettings();
					if (string.IsNullOrEmpty(settings.SDK))
					{
						return false;
					}
					var result = false;
					// Cookies, registry and process scanning are always passed as 0. Archives are
					// forced off for FILE_SCAN, so FILE_SCAN with ScanArchives true sends 0, while
					// another scan type sends 1. The scan action becomes 0 whenever
					// EnableScanActions is false.
					var scannerPtr =  CreateScanner(engineCallback, isWhiteListed,
							settings.SmartScan ? 1 : 0,
							scanType == OndemandScanType.FILE_SCAN ? 0 : (settings.ScanArchives ? 1 : 0),
							settings.ScanEmails ? 1 : 0,
							settings.DeepScan ? 1 : 0,
							0,
							0,
							0,
							settings.EnableScanActions ?  settings.ScanAction : 0, 
							scannerId);
					if(scannerPtr != IntPtr.Zero)
					{
						// If scannerId is already mapped, TryAdd leaves the earlier handle in
						// place, yet result is still set to true.
						_scannersMap.TryAdd(scannerId, scannerPtr);
						result = true;
					}

					return result;
				}
			}, null, () =>
			{
				// This last callback passed to TryCatch.Exec only writes a log line.
				FileLogger.Log(LogType.FILE,"EngineGate:CreateScanner _cleanUpMemoryLOCK after ");
			});
		}

		/// <summary>
		/// Calls Start directly on the caller's thread with the default stack rather than through
		/// RunActionOnThread, so the native exceptions are caught here instead.
		/// </summary>
		public void StartScanner(int scannerId, string path)
		{
			var scanner = GetScannerPtr(scannerId);
			if (!IsScannerActionsAvailable(scanner))
			{
				FileLogger.Log(LogType.FILE, "EngineGate:StartScanner IsScannerActionsAvailable:FALSE ");
				return;
			}
			try
			{

				Start(scanner, path);
			}
			catch (SEHException seh)
			{
				AppCenterHelper.TrackError("EngineGate.StartScanner failed(seh)", seh);
			}
			catch (ExternalException ex)
			{
				AppCenterHelper.TrackError("EngineGate.StartScanner failed(external)", ex);
			}
			catch (Exception ex)
			{
				AppCenterHelper.TrackError("EngineGate.StartScanner failed", ex);
			}
		}
		public void StopScanner(int scannerId)
		{
			var scanner = GetScannerPtr(scannerId);
			if (!IsScannerActionsAvailable(scanner))
			{
				return;
			}

			RunActionOnThread(() =>
			{
				Stop(scanner);
			});
		}
		/// <summary>
		/// The finally block removes the id even when the handle was zero or the library was not
		/// initialized, so the id can be created again later.
		/// </summary>
		public void DisposeScanner(int scannerId)
		{
			var scanner = GetScannerPtr(scannerId);
			try
			{
				if (!IsScannerActionsAvailable(scanner))
				{
					return;
				}
				RunActionOnThread(() =>
				{
					DestroyScanner(scanner);
				});
				
			}
			finally
			{
				IntPtr ptr;
				_scannersMap.TryRemove(scannerId, out ptr);
			}
		}

		public void SetScannerSettings(int scannerId,int smartScan, int scanArchives, int scanEmails, int deepScan, int scanCookies, int scanRegistry, int scanProcesses, int scanAction)
		{
			var scanner = GetScannerPtr(scannerId);
			if (!IsScannerActionsAvailable(scanner))
			{
				return;
			}

			RunActionOnThread(() =>
			{
				SetSettings2(scanner,smartScan, scanArchives, scanEmails, deepScan, scanCookies, scanRegistry, scanProcesses, scanAction);
			});
		}

		/// <summary>
		/// A zero handle means the id was never created successfully or was already disposed; the
		/// init flag is read here without taking its lock.
		/// </summary>
		private bool IsScannerActionsAvailable(IntPtr scanner)
		{
			if(scanner == IntPtr.Zero)
			{
				FileLogger.Log(LogType.FILE,"EngineGate: IsScannerActionsAvailable:FALSE  scannerPtr = zero ");
				return false;
			}
			if (!_threatScannerInitialized)
			{
				FileLogger.Log(LogType.FILE, "EngineGate: IsScannerActionsAvailable:FALSE  _threatScannerInitialized = false ");
				return false;
			}

			return true;
		}
		/// <summary>
		/// Unknown ids yield IntPtr.Zero, which IsScannerActionsAvailable then rejects.
		/// </summary>
		private IntPtr GetScannerPtr(int scannerId)
		{
			IntPtr ptr;
			if (_scannersMap.TryGetValue(scannerId, out ptr))
			{
				return ptr;

			}
			return IntPtr.Zero;
		}

		public void UnloadRealTime()
		{
			lock (_cleanUpMemoryLOCK)
			{
		
				RunActionOnThread(() =>
				{
					UnloadRtEngine();
				});
			}
		}

		public int IsRealTimeLoaded()
		{
			return IsLoaded();
		}

		public int IsRealTimeRuning()
		{
			return IsRuning();
		}

		/// <summary>
		/// Entering and leaving the lock right away waits for any operation currently holding it to
		/// finish; the start itself then runs outside the lock.
		/// </summary>
		public int StartRealTime()
		{
			lock (_cleanUpMemoryLOCK)
			{
				
			}

			FileLogger.Log(LogType.FILE,"EngineGate:StartRealTime START ");
			

			// The return value is not checked, so the real-time engine is started even if
			// initialization returned false.
			InitializeThreatScannerLib(true);
			var versionGeter = new EngineGetter();
			var result = 0;
			RunActionOnThread(() =>
			{
				// The base path is given the NT object namespace prefix, so a base path of C:\Data
				// becomes \??\C:\Data. Null paths become empty strings, and result stays 0 if the
				// native call throws.
				result = StartRealTimeWithArw("\\??\\" + Constants.BasePath, versionGeter.EnginePath?? ""	 , Constants.BasePath?? "",
					Constants.QuarantinePath?? "");
			});
			FileLogger.Log(LogType.FILE,"EngineGate:StartRealTime END");
			return result;
		}

		/// <summary>
		/// Returns false without calling into the engine when the ARW value is empty; otherwise
		/// pushes the real-time settings and returns true.
		/// </summary>
		public bool PrepareRealTime()
		{
			FileLogger.Log(LogType.FILE,"EngineGate:PrepareRealTime Start");

			var settings = SsClient.Instance.GetSettings();

			if (String.IsNullOrEmpty(settings.ARW))
			{
				FileLogger.Log(LogType.FILE,"EngineGate:PrepareRealTime END NO license");
				return false;
			}

			

			RunActionOnThread(() =>
			{
				var mainPid = 0;
				// The main PID is the first process named ElreRo.WinService, or 0 when none is
				// running.
				var serviceProcesses = System.Diagnostics.Process.GetProcessesByName("ElreRo.WinService");
				if (serviceProcesses.Length > 0)
				{
					mainPid = serviceProcesses[0].Id;
				}
	
				var arw = settings.ARW;
				var smartScan = settings.SmartScan ? 1 : 0;
				// Archive scanning is always sent as 0 for real-time scanning.
				var scanArc = 0;
				var scanMail = settings.ScanEmails ? 1 : 0;
				var deepScan = settings.DeepScan ? 1 : 0;
				var scanAction = settings.ScanAction;


				var licensed = settings.IsPremiumFeaturesAvailable() ? 1 : 0;
				// Real-time is enabled only when it is switched on and no pause end time is set;
				// for example, enabled but paused until later sends 0.
				var rtEnabled = (settings.RealTimeScanEnabled && !settings.RealTimePausedTill.HasValue) ? 1 : 0;
				SetRTSettings(arw, smartScan,scanArc, scanMail, deepScan, scanAction, mainPid, licensed,rtEnabled);
			});
			FileLogger.Log(LogType.FILE,"EngineGate:PrepareRealTime END");
			return true;
		}

		public void AddArwProtectedPaths(string paths)
		{
			RunActionOnThread(() =>
			{
				AddProtectedPaths(paths);
			});
		}

		public void AddArwTrustedPaths(string paths)
		{
			RunActionOnThread(() =>
			{
				AddTrustedPaths(paths);
			});
		}



		public void RegisterRTMessageCallBack(IntPtr callBack)
		{
			RunActionOnThread(() =>
			{
				OnAccessRegisterDelegate(callBack);
			});
		}

		public void RegisterRTIsWhiteListedCallBack(IntPtr callBack)
		{
			RunActionOnThread(() =>
			{
				OnDemandIsWihiteListedDelegate(callBack);
			});
		}

		public void RegisterRTBlockProcessCallBack(IntPtr callBack)
		{
			RunActionOnThread(() =>
			{
				BlockProcessDelegate(callBack);
			});
		}


		

		/// <summary>
		/// Asks the engine to list the quarantine folder, under the cleanup lock; the 0 default is
		/// returned if the native call throws.
		/// </summary>
		public int QuarantineAskForQuarantinedFiles()
		{
			return TryCatch.Exec(() =>
			{
				FileLogger.Log(LogType.FILE, "EngineGate:QuarantineAskForQuarantinedFiles _cleanUpMemoryLOCK before ");
				lock (_cleanUpMemoryLOCK)
				{
					FileLogger.Log(LogType.FILE, "EngineGate:QuarantineAskForQuarantinedFiles _cleanUpMemoryLOCK inside ");
					var result = 0;
					RunActionOnThread(() =>
					{
						result = ShowQuarFiles(Constants.QuarantinePath);
					});
					return result;
				}
			}, null, () =>
			{
				FileLogger.Log(LogType.FILE, "EngineGate:QuarantineAskForQuarantinedFiles _cleanUpMemoryLOCK after ");
			});
		}

		/// <summary>
		/// Taking the cleanup lock keeps the callback change from overlapping a cleanup or another
		/// quarantine call.
		/// </summary>
		public void RegisterQuarantineCallBack(IntPtr callBack)
		{
			lock (_cleanUpMemoryLOCK)
			{
				RunActionOnThread(() =>
				{
					ExposeQuarFileDelegate(callBack);
				});
			}
		}

		/// <summary>
		/// ids is passed to the engine as one string unchanged; result stays 0 if the call throws.
		/// </summary>
		public int QuarantineDelete(string ids)
		{
			lock (_cleanUpMemoryLOCK)
			{
				var result = 0;
				RunActionOnThread(() =>
				{
					result = DeleteQuarFiles(Constants.QuarantinePath, ids);
				});

				return result;

			}
		}

		/// <summary>
		/// Initializes the library first (its result is ignored), then tries to quarantine the file
		/// up to five times, stopping early on a success status.
		/// </summary>
		public QuarStatus QuarantineAdd(string path,string threatName)
		{
			lock (_cleanUpMemoryLOCK)
			{
				InitializeThreatScannerLib();
				return TryCatch.Exec(() =>
				{
					var result = QuarStatus.ERROR_WHILE_ADDING;
					RunActionOnThread(() =>
					{
						// Waits of 100, 200, 300 and 400 ms come before attempts two to five, one
						// second of waiting in all when every attempt fails.
						int maxTries = 5;
						var tries = 0;

						do
						{
							if (tries > 0)
							{
							
								System.Threading.Tasks.Task.Delay(tries * 100).Wait();//wait increasing time
							}
							try
							{
								result = AddToQuarantine(Constants.QuarantinePath, path, threatName).ToQuarStatus();
								// A success status other than OKED breaks the loop here; the while
								// condition, in contrast, retries only until OKED.
								if (result.IsSucessType())
								{
									break;
								}
							}
							catch (SEHException seh)
							{

								AppCenterHelper.TrackError("EngineGate.QuarantineAdd failed(seh):"+Constants.QuarantinePath+ " path:" + path+ " threatName:" + threatName, seh);
							}

							FileLogger.Log(LogType.CONSOLE,string.Format("EngineGate:QuarantineAdd0 {0} :result:{1}", path, result));
							tries++;
							// After each failed attempt, the processes holding the file open are
							// logged to help explain why quarantining failed.
							var locks=ElreRo.Common.Helpers.FileUtil.WhoIsLocking(path);
							foreach (var proc in locks)
							{
								FileLogger.Log(LogType.FILE,"QuarantineAdd "+proc.ProcessName+" is locking "+path);
							}
						}
						while (result != QuarStatus.OKED && maxTries > tries);
					});

					FileLogger.Log(LogType.CONSOLE, string.Format("EngineGate:QuarantineAdd1 {0} :result:{1}", path, result));
					return result;
				}, (Exception ex) => {
					FileLogger.Log(LogType.CONSOLE, string.Format("EngineGate:QuarantineAdd :exception:{0}", ex));
					return QuarStatus.EXCEPTION; 
				}, () => {
					FileLogger.Log(LogType.FILE, "EngineGate:QuarantineAdd :Finished"); 
				});
			}
		}

		/// <summary>
		/// Returns the engine's restore code, or 0 if the native call throws.
		/// </summary>
		public int QuarantineRestore(string ids)
		{
			lock (_cleanUpMemoryLOCK)
			{
				var result = 0;
				RunActionOnThread(() =>
				{
					FileLogger.Log(LogType.FILE,"EngineGate:QuarantineRestore start "+ids);
					result = RestoreQuarFiles(Constants.QuarantinePath, ids);
					FileLogger.Log(LogType.FILE,string.Format("EngineGate:QuarantineRestore finished {0}",result));
				});
				return result;
			}
		}

		/// <summary>
		/// Extracts the quarantined items named in ids to the folder given by to; result stays 0 if
		/// the call throws.
		/// </summary>
		public int QuarantineExtract(string ids, string to)
		{
			lock (_cleanUpMemoryLOCK)
			{
				var result = 0;
				RunActionOnThread(() =>
				{
					result = ExtractQuarFiles(Constants.QuarantinePath, ids, to);
				});
				return result;
			}
		}

		public int QuarantineUnloadLibrary()
		{
			lock (_cleanUpMemoryLOCK)
			{
				var result = 0;
				RunActionOnThread(() =>
				{
					result = UnloadQuarLibrary();
				});
				return result;
			}
		}

		/// <summary>
		/// Not taken under the cleanup lock, so it can stop an update while UpdateDefinitions still
		/// holds that lock.
		/// </summary>
		public int UpdateStop()
		{
			var result = 0;
			RunActionOnThread(() =>
			{
				result = StopUpdateEngine();
			});
			return result;
		}

		public void SetUpdateType(int type)
		{
			RunActionOnThread(() =>
			{
				SetUpdateSettings(type);
			});
		}

		/// <summary>
		/// Engine?.Path passes null as the current path when no engine is found.
		/// </summary>
		public void SetUpdatePath()
		{
			var versionGetter = new EngineGetter();
			RunActionOnThread(() =>
			{
				SetUpdateBasePath(versionGetter.UpdatePath,versionGetter.Engine?.Path);
			});
		}

		/// <summary>
		/// Holds the cleanup lock for the whole update, so quarantine work, scanner creation and
		/// cleanup wait until it ends.
		/// </summary>
		public int UpdateDefinitions()
		{
			lock (_cleanUpMemoryLOCK)
			{
				var result = 0;
				RunActionOnThread(() =>
				{
					result = UpdateEngineSimple();
				});
				return result;
			}
		}
		
		/// <summary>
		/// Both outputs stay 0 if the native call throws; converting to float loses exactness above
		/// 16,777,216 bytes.
		/// </summary>
		public void UpdateProgress(out float outTotal, out float outDone)
		{
			float total = 0;
			float downloaded = 0;
			RunActionOnThread(() =>
			{
				GetProgress(out var toDownload, out var done);
				total = toDownload;
				downloaded = done;
			});
			outTotal = total;
			outDone = downloaded;
		}

		public void WebProtectionStop()
		{
			lock (_cleanUpMemoryLOCK)
			{
				RunActionOnThread(() =>
				{
					StopWEBEngine();
				});
			}
		}

		/// <summary>
		/// Ignored domains are joined with semicolons, so a.com and b.com become "a.com;b.com", and
		/// an empty list sends an empty string.
		/// </summary>
		public void SetWebProtectionSettings()
		{
			FileLogger.Log(LogType.FILE,"EngineGate:SetWebProtectionSettings START");
			var settings = SsClient.Instance.GetSettings();
			RunActionOnThread(() =>
			{
				SetWEBSettings(settings.DCI, settings.URL, settings.SDK, settings.WebProtectionProtectEmails ? 1 : 0,String.Join(";",Constants.GetDomains()));
			});
			FileLogger.Log(LogType.FILE,"EngineGate:SetWebProtectionSettings Done");
		}

		/// <summary>
		/// Like StartRealTime, it waits for the cleanup lock to be free, initializes with the
		/// running-engine flag and starts the engine outside the lock.
		/// </summary>
		public int WebProtectionStart()
		{
			lock (_cleanUpMemoryLOCK)
			{
				
			}

			FileLogger.Log(LogType.FILE, "EngineGate:WebProtectionStart START");
			InitializeThreatScannerLib(true);
			var versionGetter = new EngineGetter();
			var result = 0;
			FileLogger.Log(LogType.CONSOLE, "WebProtectionStart params :"+ versionGetter.EnginePath+ "        "+ Constants.BasePath);
			RunActionOnThread(() =>
			{
				result = StartWEBEngine(versionGetter.EnginePath?? "", Constants.BasePath?? "");
			});
			FileLogger.Log(LogType.FILE, "EngineGate:WebProtectionStart END");
			return result;
		}

		/// <summary>
		/// Calls GetInfo directly on the caller's thread and casts its integer return to
		/// MessageType without checking the value.
		/// </summary>
		public MessageType GetWebProtectionInfo(System.Text.StringBuilder sb, int size)
		{
			return (MessageType)GetInfo(sb, size);
		}
	}
}

/*
 * Runs a notification hub: subscriptions are kept in a list, notifications arrive over an embedded
 * HTTP listener, and each notification goes to a subscriber's handler delegate or to a window
 * message posted through WinApi. With async processing on, a /notification body is written as
 * {id}.txt to an input folder. A background thread then moves each file through processing to
 * success or failure, polling every second and waiting on a FileSystemWatcher when idle. The
 * subscription list, the id and request counters and the stop flag are shared by the HTTP thread,
 * the file thread and outside callers. The constructor sets up async processing, StartHttpListener
 * starts HTTP, and Dispose or the finalizer tears both down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

using log4net;
using log4net.Config;

using WebLib;

namespace NotificationLib
{
    /// <summary>
    /// Methods wrapped in try/catch here log the exception and report failure through false, null
    /// or an empty string instead of rethrowing, so callers learn of errors from return values.
    /// MoveFile is an exception to this: it rethrows after logging.
    /// </summary>
    internal class Worker : IDisposable
    {
        #region locks
        /// <summary>
        /// Each method below locks its own object, so a lock only keeps concurrent calls of that
        /// one method apart. Two different methods touching the same field, such as
        /// GetRequestsProcessed and SetRequestsProcessed, do not exclude each other.
        /// </summary>
        private object _GetRequestsProcessedLock = new object();
        private object _SetRequestsProcessedLock = new object();
        private object _IncrementRequestsProcessedLock = new object();
        private object _GetFileProcessorStopSignalLock = new object();
        private object _SetFileProcessorStopSignalLock = new object();
        private object _SubscriptionsLock = new object();
        private object _GetNotificationIDLock = new object();
        private object _GetVersionInfoLock = new object();
        private object _StartHttpListenerLock = new object();
        private object _StopHttpListenerLock = new object();
        private object _GetHttpListenerStatusLock = new object();
        private object _StartFileWatcherLock = new object();
        private object _StopFileWatcherLock = new object();
        private object _GetFileWatcherStatusLock = new object();
        private object _GetStatusJsonLock = new object();
        private object _SubscribeDelegateLock = new object();
        private object _SubscribeEventLock = new object();
        private object _NotifySubscriberLock = new object();
        private object _BroadcastLock = new object();
        private object _UnsubscribeLock = new object();
        private object _UnsubscribeAllLock = new object();
        private object _SubscribeImplLock = new object();
        private object _UnsubscribeImplLock = new object();
        private object _UnsubscribeAllImplLock = new object();
        private object _SubscribeAtNotificationProxyLock = new object();
        private object _UnsubscribeFromNotificationProxyLock = new object();
        private object _GetQueueFileCreatedLock = new object();
        private object _SetQueueFileCreatedLock = new object();
        private object _AsyncFileProcessorLock = new object();
        private object _ProcessFilesLock = new object();
        private object _ProcessFileLock = new object();
        private readonly object _HttpRequestHandlerImplLock = new object();
        private object _HttpProcessNotificationRequestLock = new object();
        private object _HttpProcessStatusRequestLock = new object();
        private object _GetStatusResponseJsonImplLock = new object();
        private object _GetProxyAsyncQueueStatusLock = new object();
        private object _GetSubscriptionStatusListLock = new object();
        private object _GetProxyAsyncDirectoryInfoLock = new object();
        private object _ExistsMessageIdInDirectoryLock = new object();
        private object _ProcessNotificationRawImplLock = new object();
        private object _ProcessNotificationObjectImplLock = new object();
        private object _PostHandlerDelegateImplLock = new object();
        private object _PostWindowEventImplLock = new object();
        private object _WinApiPostMessageLock = new object();
        private object _ProcessNotificationAsyncLock = new object();
        #endregion locks        

        #region members
        /// <summary>
        /// Set in the finally of Dispose(bool), so a second Dispose skips Teardown even when the
        /// first Teardown failed.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Shared by all instances and filled lazily by the Log property.
        /// </summary>
        private static ILog _log;
        /// <summary>
        /// True from the moment StartHttpServerThread launches the listener thread until
        /// StopHttpServerThread runs; GetHttpListenerStatus reports it as running or stopped.
        /// </summary>
        private bool _HttpListenerStarted;
        /// <summary>
        /// Tracks the async file processor thread, not the FileSystemWatcher: it is set when that
        /// thread is started and cleared by TeardownAsyncFileProcessor, and GetFileWatcherStatus
        /// reports it.
        /// </summary>
        private bool _fileWatcherStarted;
        /// <summary>
        /// Number of HTTP requests seen by HttpRequestHandlerImpl, 404 answers included; it goes
        /// into the status JSON.
        /// </summary>
        private int _requestsProcessed;
        /// <summary>
        /// Thread running AsyncFileProcessor; null until it is started and again after teardown.
        /// </summary>
        private Thread AsyncFileProcessorThread;
        /// <summary>
        /// Read by AsyncFileProcessor's loop condition and by ProcessFiles after each file; true
        /// asks the processor thread to leave its loop.
        /// </summary>
        private bool _fileProcessorStopSignal;
        private SubscriptionFactory _subscriptionFactory;
        /// <summary>
        /// Replaced as a whole on every add or remove and never changed in place, so a foreach
        /// already running over the old list keeps a stable view.
        /// </summary>
        private List<Subscription> _subscriptions;
        private HttpServerSimple _httpServer;
        private HttpClientSimple _httpClient;
        /// <summary>
        /// Zero until the first GetNotificationID call, which seeds it with the current Unix time
        /// in seconds; each later call adds one.
        /// </summary>
        private long _notificationID;
        private WorkerConfig _workerConfig;
        /// <summary>
        /// This field and the four below cache the queue paths. They are filled on first use and
        /// never refreshed, so changing the queue directory setting later does not move the queue.
        /// </summary>
        private string _asyncQueueDirectory;
        private string _asyncQueueDirectoryInput;
        private string _asyncQueueDirectoryProcessing;
        private string _asyncQueueDirectorySuccess;
        private string _asyncQueueDirectoryFailure;
        /// <summary>
        /// Set by OnQueueFileCreated and cleared before each watcher wait; the wait itself uses
        /// FileSystemWatcher.WaitForChanged rather than this flag.
        /// </summary>
        private bool _QueueFileCreated;
        private FileSystemWatcher _queueWatcher;
        /// <summary>
        /// When true, ProcessNotification keeps a copy of each synchronously handled notification
        /// in the processing folder and afterwards moves it to success or failure.
        /// </summary>
        private bool _ProcessNotificationDumpFile;
        /// <summary>
        /// Taken when the instance is built and reported in the status JSON; StopHttpServerThread
        /// sets it to DateTime.MinValue.
        /// </summary>
        private DateTime StartDateTime = DateTime.Now;
        /// <summary>
        /// When true, HttpRequestHandlerImpl logs every header, query value and connection detail
        /// of each request at Info level.
        /// </summary>
        private bool doDumpRequestInfo = true;
        #endregion members

        #region System.IDisposable        
        /// <summary>
        /// Runs Teardown only for an explicit dispose and only once. A failed Teardown is turned
        /// into an exception that is just logged, and the finally still marks the instance
        /// disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                Log.Debug($"START");
                if(!_disposed)
                {
                    if(disposing)
                    {
                        if(!Teardown())
                        {
                            throw new Exception($"Teardown failed");
                        }
                    }                    
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            finally
            {
                Log.Debug($"DONE");
                _disposed = true;
            }
        }
        /// <summary>
        /// Dispose(true) catches its own errors, so SuppressFinalize is reached even when Teardown
        /// failed, and the finalizer will not repeat the teardown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Log.Debug($"START");
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        #endregion System.IDisposable

        #region class properties
        /// <summary>
        /// Creates the log4net logger for this type on first use; later calls return the stored
        /// one.
        /// </summary>
        private static ILog Log
        {
            get
            {
                if(_log == null)
                {
                    _log = LogManager.GetLogger(typeof(Worker));
                }
                return _log;
            }
        }
        private int GetRequestsProcessed()
        {
            lock(_GetRequestsProcessedLock)
            {
                return _requestsProcessed;
            }
        }
        private void SetRequestsProcessed(int value)
        {
            lock(_SetRequestsProcessedLock)
            {
                _requestsProcessed = value;
            }
        }
        /// <summary>
        /// Reads the count, adds one and writes it back through the getter and setter, then returns
        /// the new value; a count of 4 becomes 5 and 5 is returned. Its lock keeps concurrent
        /// increments apart, while the getter and setter each take their own separate lock.
        /// </summary>
        private int IncrementRequestsProcessed()
        {
            lock(_IncrementRequestsProcessedLock)
            {
                var value = GetRequestsProcessed();
                value++;
                SetRequestsProcessed(value);
                return value;
            }
        }
        private bool GetFileProcessorStopSignal()
        {
            lock(_GetFileProcessorStopSignalLock)
            {
                return _fileProcessorStopSignal;
            }
        }
        private void SetFileProcessorStopSignal(bool flag)
        {
            lock(_SetFileProcessorStopSignalLock)
            {
                _fileProcessorStopSignal = flag;
            }
        }
        /// <summary>
        /// Built on first access; SubscribeDelegate and SubscribeEvent ask it for new Subscription
        /// objects.
        /// </summary>
        private SubscriptionFactory SubscriptionFactory
        {
            get
            {
                if(_subscriptionFactory == null)
                {
                    _subscriptionFactory = new SubscriptionFactory();
                }
                return _subscriptionFactory;
            }
            set
            {
                _subscriptionFactory = value;
            }
        }
        /// <summary>
        /// Readers use this getter without taking _SubscriptionsLock. That works because writers
        /// swap in a fresh list instead of changing the list being read.
        /// </summary>
        private List<Subscription> Subscriptions
        {
            get
            {
                if(_subscriptions == null)
                {
                    _subscriptions = new List<Subscription>();
                }
                return _subscriptions;
            }
            set
            {
                _subscriptions = value;
            }
        }
        /// <summary>
        /// Duplicates are not checked, so the same subscription added twice appears twice in the
        /// list.
        /// </summary>
        private bool AddSubscription(Subscription s)
        {
            lock(_SubscriptionsLock)
            {
                try
                {
                    Log.Debug($"START");
                    // Copies the current list, appends to the copy and then swaps it in, so an
                    // enumeration of the old list elsewhere, such as in UnsubscribeAllImpl or
                    // Broadcast, never sees a modified collection.
                    var subscriptions = new List<Subscription>(Subscriptions);
                    subscriptions.Add(s);
                    Subscriptions = subscriptions;
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Rebuilds the list without each entry that Equals s and drops null entries along the way.
        /// It returns true even when nothing matched, and false only for a null argument or an
        /// exception.
        /// </summary>
        private bool RemoveSubscription(Subscription s)
        {
            lock(_SubscriptionsLock)
            {
                try
                {
                    Log.Debug($"START");
                    if(s == null)
                    {
                        return false;
                    }
                    var subscriptions = new List<Subscription>();
                    foreach (var si in Subscriptions)
                    {
                        if(si == null)
                        {
                            continue;
                        }
                        if(s.Equals(si))
                        {
                            // remove
                            // add none, so it will be removed
                        }
                        else
                        {
                            subscriptions.Add(si);
                        }
                    }
                    Subscriptions = subscriptions;
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Linear search comparing ids ordinally and case-sensitively; it returns the first match,
        /// or null when nothing matches or the id is null. It reads the list without a lock and
        /// relies on the copy-on-write updates.
        /// </summary>
        private Subscription GetSubscription(string subscriptionId)
        {
            foreach(var s in Subscriptions)
            {
                if(s != null && subscriptionId != null && subscriptionId.Equals(s.SubscriptionId))
                {
                    return s;
                }
            }
            return null;
        }
        /// <summary>
        /// Lazy getter. StartHttpServerThread and StopHttpServerThread use the _httpServer field
        /// directly rather than this property.
        /// </summary>
        private HttpServerSimple HttpServer
        {
            get
            {
                if(_httpServer == null)
                {
                    _httpServer = new HttpServerSimple();
                }
                return _httpServer;
            }
            set
            {
                _httpServer = value;
            }
        }
        /// <summary>
        /// Created on first access, or replaced by InitializeHttpClient.
        /// </summary>
        private HttpClientSimple HttpClient
        {
            get
            {
                if(_httpClient == null)
                {
                    _httpClient = new HttpClientSimple();
                }
                return _httpClient;
            }
            set
            {
                _httpClient = value;
            }
        }        
        /// <summary>
        /// Current Unix time in whole seconds; GetNotificationID uses it to seed the id counter.
        /// </summary>
        private long UnixTimeSeconds()
        {
            return DateTimeOffset.Now.ToUnixTimeSeconds();
        }
        /// <summary>
        /// Seeds from the clock on the first call, or whenever the counter is zero or negative, and
        /// increments after that. Ids within one instance therefore strictly increase: seeded at T,
        /// successive calls return T, T+1, T+2.
        /// </summary>
        private long GetNotificationID()
        {
            lock(_GetNotificationIDLock)
            {
                if(_notificationID <= 0)
                {
                    _notificationID = UnixTimeSeconds();
                }
                else
                {
                    _notificationID++;
                }
                return _notificationID;
            }
        }
        /// <summary>
        /// Configuration source behind all the Get* wrappers and the Get/SetConfigValue pair;
        /// created on first use.
        /// </summary>
        private WorkerConfig WorkerConfig
        {
            get
            {
                if(_workerConfig == null)
                {
                    _workerConfig = new WorkerConfig();
                }
                return _workerConfig;
            }
            set
            {
                _workerConfig = value;
            }
        }
        /// <summary>
        /// These setting getters forward to WorkerConfig on every call, so a changed setting takes
        /// effect at its next read; only the queue folder getters below cache their result.
        /// </summary>
        public string GetHttpServerListenAddress()
        {
            return WorkerConfig.GetHttpServerListenAddress();
        }
        public int GetHttpServerListenPort()
        {
            return WorkerConfig.GetHttpServerListenPort();
        }
        public bool GetProcessRawData()
        {
            return WorkerConfig.GetProcessRawData();
        }
        public bool GetRejectUnknownSubscriptionIds()
        {
            return WorkerConfig.GetRejectUnknownSubscriptionIds();
        }
        public bool GetProcessingAsync()
        {
            return WorkerConfig.GetProcessingAsync();
        }
        /// <summary>
        /// Reads the base queue folder from WorkerConfig once and keeps it. The four subfolder
        /// getters combine it with input, processing, success and failure.
        /// </summary>
        public string GetAsyncQueueDirectory()
        {
            if(_asyncQueueDirectory == null)
            {
                _asyncQueueDirectory = WorkerConfig.GetAsyncQueueDirectory();
            }
            return _asyncQueueDirectory;
        }
        /// <summary>
        /// With a base folder Q on Windows this gives Q\input. AsyncFileProcessor polls this folder
        /// and ProcessNotificationAsync writes new files into it.
        /// </summary>
        public string GetAsyncQueueDirectoryInput()
        {
            if(_asyncQueueDirectoryInput == null)
            {
                _asyncQueueDirectoryInput = Path.Combine(
                    GetAsyncQueueDirectory(),
                    "input"
                );
            }
            return _asyncQueueDirectoryInput;
        }
        /// <summary>
        /// Name part of the glob used to find queue files. AsyncFileProcessor joins it with the
        /// extension as name + "." + ext, so "*" and "txt" give "*.txt".
        /// </summary>
        public string GetAsyncQueueSearchPatternFileName()
        {
            return WorkerConfig.GetAsyncQueueSearchPatternFileName();
        }
        public string GetAsyncQueueSearchPatternFileExt()
        {
            return WorkerConfig.GetAsyncQueueSearchPatternFileExt();
        }
        /// <summary>
        /// Files are moved here from input before delivery, so a file in progress is no longer
        /// listed by the next poll of input.
        /// </summary>
        public string GetAsyncQueueDirectoryProcessing()
        {
            if(_asyncQueueDirectoryProcessing == null)
            {
                _asyncQueueDirectoryProcessing = Path.Combine(
                    GetAsyncQueueDirectory(),
                    "processing"
                );
            }
            return _asyncQueueDirectoryProcessing;
        }
        /// <summary>
        /// Delivered files end up here, renamed with a numeric suffix when a file of the same name
        /// is already present.
        /// </summary>
        public string GetAsyncQueueDirectorySuccess()
        {
            if(_asyncQueueDirectorySuccess == null)
            {
                _asyncQueueDirectorySuccess = Path.Combine(                    
                    GetAsyncQueueDirectory(),
                    "success"
                );
            }
            return _asyncQueueDirectorySuccess;
        }
        /// <summary>
        /// Files whose delivery failed end up here. WriteNotificationToFile also moves an older
        /// file with the same id here before writing, and the status JSON shows a warning while
        /// this folder is not empty.
        /// </summary>
        public string GetAsyncQueueDirectoryFailure()
        {
            if(_asyncQueueDirectoryFailure == null)
            {
                _asyncQueueDirectoryFailure = Path.Combine(                    
                    GetAsyncQueueDirectory(),
                    "failure"
                );
            }
            return _asyncQueueDirectoryFailure;
        }
        /// <summary>
        /// Number of delivery attempts ProcessFile makes for one queued file before it gives up.
        /// </summary>
        public int GetAsyncRetryLimit()
        {
            return WorkerConfig.GetAsyncRetryLimit();
        }
        /// <summary>
        /// Pause between those attempts in seconds; ProcessFile multiplies it by 1000 for
        /// Thread.Sleep.
        /// </summary>
        public int GetAsyncRetrySleep()
        {
            return WorkerConfig.GetAsyncRetrySleep();
        }
        /// <summary>
        /// Number of empty polls AsyncFileProcessor allows before it waits on a FileSystemWatcher
        /// instead of polling every second.
        /// </summary>
        public int GetAsyncSwitchToFileWatcherModeThreshold()
        {
            return WorkerConfig.GetAsyncSwitchToFileWatcherModeThreshold();
        }        
        /// <summary>
        /// Passes the lookup to WorkerConfig. An exception is logged and becomes an empty string,
        /// so a failure looks the same as an empty value to the caller.
        /// </summary>
        public string GetConfigValue(string name)
        {
            try
            {
                Log.Debug($"START");
                return WorkerConfig.GetConfigValue(name);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return "";
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Rejects a null name or value, then stores the value. Turning async processing off only
        /// skips the setup, and a processor thread that is already running keeps running.
        /// </summary>
        public bool SetConfigValue(string name, string value)
        {
            try
            {
                Log.Debug($"START");
                if(name == null)
                {
                    throw new ArgumentNullException("name");
                }
                if(value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if(!WorkerConfig.SetConfigValue(name, value))
                {
                    throw new Exception($"SetConfigValue failed");
                }
                // Both sides are lower-cased, so a name that differs only in case still reruns
                // SetupAsyncProcessing, which creates the queue folders and starts the processor
                // thread when async is now on.
                if(name.ToLower().Equals(Consts.CONFIG_NAME_NotificationLib_Processing_Async.ToLower()))
                {
                    SetupAsyncProcessing();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        #endregion class properties

        #region class ctor, dtor
        /// <summary>
        /// Only async queue processing is set up here; the HTTP listener starts when
        /// StartHttpListener is called.
        /// </summary>
        public Worker()
        {
            Initialize();
        }
        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization; it calls
        /// Teardown directly on the finalizer thread.
        /// </summary>
        ~Worker()
        {
            Teardown();
        }
        /// <summary>
        /// The result of SetupAsyncProcessing is not checked, so a failed queue setup shows up only
        /// in the log.
        /// </summary>
        private bool Initialize()
        {
            try
            {
                Log.Debug($"START");
                SetupAsyncProcessing();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Returns success without doing anything when async processing is off. Otherwise the
        /// folders are created before the processor thread starts, because AsyncFileProcessor ends
        /// with an exception if the input folder is missing.
        /// </summary>
        private bool SetupAsyncProcessing()
        {
            try
            {
                Log.Debug($"START");
                if(!GetProcessingAsync())
                {
                    return true;
                }
                if(!InitializeDirectories())
                {
                    throw new Exception($"InitializeDirectories failed");
                }
                if(!InitializeAsyncFileProcessor())
                {
                    throw new Exception($"InitializeAsyncFileProcessor failed");
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Turns a false from CreateQueueDirectories into a logged exception and a false result.
        /// </summary>
        private bool InitializeDirectories()
        {
            try
            {
                Log.Debug($"START");
                if(!CreateQueueDirectories())
                {
                    throw new Exception($"failed");
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Reads address and port from WorkerConfig and hands them to the overload that starts the
        /// listener thread.
        /// </summary>
        private bool StartHttpServerThread()
        {
            try
            {
                Log.Debug($"START");
                var listenAddress = GetHttpServerListenAddress();
                var listenPort = GetHttpServerListenPort();
                if(!StartHttpServerThread(listenAddress, listenPort))
                {
                    throw new Exception($"StartHttpServerThread failed");
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Replaces any existing client with a fresh HttpClientSimple.
        /// </summary>
        private bool InitializeHttpClient()
        {
            try
            {
                Log.Debug($"START");
                HttpClient = new HttpClientSimple();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Shared by SetupAsyncProcessing and the public StartFileWatcher. Starting does nothing
        /// while the processor thread is still alive.
        /// </summary>
        private bool InitializeAsyncFileProcessor()
        {
            try
            {
                Log.Debug($"START");
                if(!StartAsyncFileProcessorThread())
                {
                    throw new Exception($"StartAsyncFileProcessorThread failed");
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Stops things in a fixed order: subscriptions first, then the HTTP server so no new
        /// requests arrive, then the watcher and finally the processor thread. Each step logs and
        /// swallows its own errors and its result is not checked, so the later steps still run and
        /// Teardown normally reports true.
        /// </summary>
        private bool Teardown()
        {
            try
            {
                Log.Debug($"START");
                TeardownSubscriptions();
                TeardownHttpServer();
                TeardownHttpClient();
                TeardownQueueFileWatcher();
                TeardownAsyncFileProcessor();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Goes through UnsubscribeAll, which also runs the proxy step for each entry.
        /// </summary>
        private bool TeardownSubscriptions()
        {
            try
            {
                Log.Debug($"START");
                UnsubscribeAll();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// StopHttpServerThread returns at once when no server was ever created.
        /// </summary>
        private bool TeardownHttpServer()
        {
            try
            {
                Log.Debug($"START");
                StopHttpServerThread();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        private bool TeardownHttpClient()
        {
            try
            {
                Log.Debug($"START");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Does nothing if no thread was started. Otherwise it raises the stop flag and gives the
        /// loop one second to notice it. The loop checks the flag only between polls and after each
        /// file, so a thread still blocked in a watcher wait or a retry sleep is then aborted. The
        /// reference is dropped so the next start creates a new thread.
        /// </summary>
        private bool TeardownAsyncFileProcessor()
        {
            try
            {
                Log.Debug($"START");
                if(AsyncFileProcessorThread != null)
                {
                    SetFileProcessorStopSignal(true);
                    Thread.Sleep(1000);
                    // On .NET Framework, Abort raises ThreadAbortException inside the thread. The
                    // loop's catch blocks log it, and the runtime re-raises it at the end of each
                    // catch until the thread ends.
                    AsyncFileProcessorThread.Abort();
                    AsyncFileProcessorThread = null;
                    _fileWatcherStarted = false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        #endregion class ctor, dtor

        #region class methods
        /// <summary>
        /// Returns Globals.ProgVersionString, the same string that goes into the status JSON.
        /// </summary>
        public string GetVersionInfo()
        {
            lock(_GetVersionInfoLock)
            {
                try
                {
                    Log.Debug($"START");

                    return Globals.ProgVersionString;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return null;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// A second call while the listener flag is set returns true without starting another
        /// listener.
        /// </summary>
        public bool StartHttpListener()
        {
            lock(_StartHttpListenerLock)
            {
                try
                {
                    Log.Debug($"START");
                    if(!StartHttpServerThread())
                    {
                        throw new Exception($"StartHttpServerThread failed");
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Returns StopHttpServerThread's result; the listener flag is cleared even when stopping
        /// fails.
        /// </summary>
        public bool StopHttpListener()
        {
            lock(_StopHttpListenerLock)
            {
                try
                {
                    Log.Debug($"START");
                    return StopHttpServerThread();
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Reports the flag, not the listener itself: "running" as soon as the listener thread was
        /// launched, and "stopped" after StopHttpServerThread.
        /// </summary>
        public string GetHttpListenerStatus()
        {
            lock(_GetHttpListenerStatusLock)
            {
                try
                {
                    Log.Debug($"START");
                    return _HttpListenerStarted ? "running" : "stopped";
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return null;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Starts the async file processor thread, which switches to a FileSystemWatcher on its own
        /// when idle. It does not check the async setting, so without the queue folders the new
        /// thread ends at once.
        /// </summary>
        public bool StartFileWatcher()
        {
            lock(_StartFileWatcherLock)
            {
                try
                {
                    Log.Debug($"START");
                    return InitializeAsyncFileProcessor();
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Stops the processor thread through TeardownAsyncFileProcessor.
        /// </summary>
        public bool StopFileWatcher()
        {
            lock(_StopFileWatcherLock)
            {
                try
                {
                    Log.Debug($"START");
                    return TeardownAsyncFileProcessor();
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Reports _fileWatcherStarted, which follows the processor thread.
        /// </summary>
        public string GetFileWatcherStatus()
        {
            lock(_GetFileWatcherStatusLock)
            {
                try
                {
                    Log.Debug($"START");
                    return _fileWatcherStarted ? "running" : "stopped";
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return null;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }

        /// <summary>
        /// Public entry to the same JSON that the /status endpoint returns.
        /// </summary>
        public string GetStatusJson()
        {
            lock(_GetStatusJsonLock)
            {
                try
                {
                    Log.Debug($"START");
                    return GetStatusResponseJsonImpl();
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return null;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Builds a subscription through SubscriptionFactory and registers it. It returns the new
        /// id, or null if the factory gives null or registration fails. Broadcast checks the
        /// filters; ProcessNotificationRawImpl and ProcessNotificationObjectImpl do not look at
        /// them.
        /// </summary>
        public string SubscribeDelegate(string appName, NotificationHandlerDelegate msgHandler, string msgAppFilter = "", string msgTypeFilter = "", string msgContentFilter = "", string remoteServerUrl = "", string callbackUrl = "")
        {
            lock(_SubscribeDelegateLock)
            {
                try
                {
                    Log.Debug($"START");
                    Log.Info($"Subscribe request from '{appName}' ...");

                    var s = SubscriptionFactory.NewDelegateSubscription(
                        appName, 
                        msgHandler,
                        msgAppFilter, 
                        msgTypeFilter, 
                        msgContentFilter, 
                        remoteServerUrl, 
                        callbackUrl
                    );
                    if (s == null)
                    {
                        throw new Exception($"NewDelegateSubscription failed");
                    }
                    if (!SubscribeImpl(s))
                    {
                        throw new Exception($"SubscribeImpl failed");
                    }
                    var subscriptionId = s.SubscriptionId;
                    Log.Info($"New Subscription with ID '{subscriptionId}' created");
                    Log.Info($"Subscribe request from '{appName}' OK");

                    return subscriptionId;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return null;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Same flow as SubscribeDelegate, with the window name, handle, event name and event id
        /// passed to the factory. WinApiPostMessage later refuses a subscription whose
        /// AppWindowHandle or EventId is zero or less.
        /// </summary>
        public string SubscribeEvent(string appName, string appWindowName, int appWindowHandle, string appEventName, int appEventId, string msgAppFilter = "", string msgTypeFilter = "", string msgContentFilter = "", string remoteServerUrl = "", string callbackUrl = "")
        {
            lock(_SubscribeEventLock)
            {
                try
                {
                    Log.Debug($"START");
                    Log.Info($"Subscribe request from '{appName}' ...");

                    var s = SubscriptionFactory.NewEventSubscription(
                        appName, 
                        appWindowName,
                        appWindowHandle,
                        appEventName,
                        appEventId,
                        msgAppFilter, 
                        msgTypeFilter,
                        msgContentFilter,
                        remoteServerUrl, 
                        callbackUrl
                    );
                    if (s == null)
                    {
                        throw new Exception($"NewEventSubscription failed");
                    }
                    if (!SubscribeImpl(s))
                    {
                        throw new Exception($"Subscribe failed");
                    }
                    var subscriptionId = s.SubscriptionId;
                    Log.Info($"New Subscription with ID '{subscriptionId}' created");
                    Log.Info($"Subscribe request from '{appName}' OK");

                    return subscriptionId;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return null;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Sends msgData straight to one subscription by id and skips every filter; appName,
        /// msgType and sourceIp are only logged. An unknown id gives false.
        /// </summary>
        public bool NotifySubscriber(string subscriptionId, string appName, string msgType, string msgData, string sourceIp)
        {
            lock(_NotifySubscriberLock)
            {
                try
                {
                    Log.Debug($"START");
                    Log.Info($"NotifySubscriber('{subscriptionId}') request from '{appName}', msgType '{msgType}', sourceIp '{sourceIp}' ...");
                    var subscription = GetSubscription(subscriptionId);
                    if(subscription == null)
                    {
                        throw new Exception($"Subscription '{subscriptionId}' not found");
                    }
                    return PostNotificationImpl(subscription, msgData);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Sends msgData to each subscription whose filters all pass. An empty filter passes
        /// everything, the app and type filters need a case-insensitive exact match, and the
        /// content filter needs a case-sensitive substring of msgData. A type filter "alert"
        /// accepts "ALERT" but not "alerts". A failed delivery is logged and the loop goes on; the
        /// result is false if any delivery failed.
        /// </summary>
        public bool Broadcast(string appName, string msgType, string msgData, string sourceIp)
        {
            lock(_BroadcastLock)
            {
                try
                {
                    Log.Debug($"START");
                    Log.Info($"Broadcast request from '{appName}', msgType '{msgType}', sourceIp '{sourceIp}' ...");
                    var res = true;
                    foreach(var s in Subscriptions)
                    {
                        if(s == null)
                        {
                            continue;
                        }
                        if(!String.IsNullOrEmpty(s.MsgAppFilter) && !s.MsgAppFilter.Equals(appName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        if(!String.IsNullOrEmpty(s.MsgTypeFilter) && !s.MsgTypeFilter.Equals(msgType, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // A null msgData can only pass when the subscription has no content
                        // filter.
                        if(!String.IsNullOrEmpty(s.MsgContentFilter) && (msgData == null || !msgData.Contains(s.MsgContentFilter)))
                        {
                            continue;
                        }
                        if(!PostNotificationImpl(s, msgData))
                        {
                            Log.Warn($"Broadcast to '{s.SubscriptionId}' failed");
                            res = false;
                        }
                    }
                    return res;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Routes by AppType: "D" goes to the subscription's handler delegate on a new thread, "E"
        /// posts a window message on the calling thread, and any other value gives false. For "D",
        /// true only means the thread was started, not that the handler succeeded.
        /// </summary>
        private bool PostNotificationImpl(Subscription s, string data)
        {
            try
            {
                Log.Debug($"START");
                if(s.AppType.Equals("D"))
                {
                    return PostHandlerDelegateImpl(s, data, threaded:true, null);
                }
                if(s.AppType.Equals("E"))
                {
                    return PostWindowEventImpl(s, data, threaded:false, null);
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// An unknown id makes GetSubscription return null, which UnsubscribeImpl rejects, so the
        /// call returns false.
        /// </summary>
        public bool Unsubscribe(string subscriptionId)
        {
            lock(_UnsubscribeLock)
            {
                try
                {
                    Log.Debug($"START");
                    Log.Info($"Unsubscribe('{subscriptionId}') ...");
                    Subscription subscription = GetSubscription(subscriptionId);
                    if(!UnsubscribeImpl(subscription))
                    {
                        throw new Exception($"Unsubscribe('{subscriptionId}') failed");
                    }
                    Log.Info($"Unsubscribe('{subscriptionId}') OK");
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    subscriptionId = "";
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Public wrapper around UnsubscribeAllImpl; TeardownSubscriptions calls it as well.
        /// </summary>
        public bool UnsubscribeAll()
        {
            lock(_UnsubscribeAllLock)
            {
                try
                {
                    Log.Debug($"START");
                    Log.Info($"UnsubscribeAll ...");
                    if(!UnsubscribeAllImpl())
                    {
                        throw new Exception($"UnsubscribeAllImpl failed");
                    }
                    Log.Info($"UnsubscribeAll OK");
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Runs the proxy step first and adds to the local list only after that succeeds, so a
        /// failed proxy step leaves the list unchanged.
        /// </summary>
        private bool SubscribeImpl(Subscription s)
        {
            lock(_SubscribeImplLock)
            {
                try
                {
                    Log.Debug($"START");
                    if(s == null)
                    {
                        throw new Exception($"subscription invalid");
                    }
                    if(!SubscribeAtNotificationProxy(s))
                    {
                        throw new Exception($"SubscribeAtNotificationProxy failed");
                    }
                    if(!AddSubscription(s))
                    {
                        throw new Exception($"AddSubscription failed");
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Mirrors SubscribeImpl: the proxy step first, then removal from the local list. A null
        /// subscription is an error.
        /// </summary>
        private bool UnsubscribeImpl(Subscription s)
        {
            lock(_UnsubscribeImplLock)
            {
                try
                {
                    Log.Debug($"START");
                    if(s == null)
                    {
                        throw new Exception($"subscription invalid");
                    }
                    if(!UnsubscribeFromNotificationProxy(s))
                    {
                        throw new Exception($"UnsubscribeFromNotificationProxy failed");
                    }
                    if(!RemoveSubscription(s))
                    {
                        throw new Exception($"RemoveSubscription failed");
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Iterates the list as it was when the loop began. Each UnsubscribeImpl swaps in a new
        /// list, which does not disturb this foreach, so each entry is visited once. Entries with a
        /// null id are skipped and stay in the list. Single failures are logged as warnings and the
        /// method still returns true.
        /// </summary>
        private bool UnsubscribeAllImpl()
        {
            lock(_UnsubscribeAllImplLock)
            {
                try
                {
                    Log.Debug($"START");
                    foreach(var s in Subscriptions)
                    {
                        if(s == null)
                        {
                            continue;
                        }
                        if(s.SubscriptionId == null)
                        {
                            continue;
                        }
                        var subscriptionId = s.SubscriptionId;
                        Log.Info($"Unsubscribe ('{subscriptionId}') ...");
                        if(!UnsubscribeImpl(s))
                        {
                            Log.Warn($"UnsubscribeImpl('{subscriptionId}') failed");
                        }
                        Log.Info($"Unsubscribe ('{subscriptionId}') OK");
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Logs and returns true, so SubscribeImpl's proxy check passes for every non-null
        /// subscription.
        /// </summary>
        private bool SubscribeAtNotificationProxy(Subscription s)
        {
            lock(_SubscribeAtNotificationProxyLock)
            {
                try
                {
                    Log.Debug($"START");
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Logs and returns true, so UnsubscribeImpl's proxy check passes for every non-null
        /// subscription.
        /// </summary>
        private bool UnsubscribeFromNotificationProxy(Subscription s)
        {
            lock(_UnsubscribeFromNotificationProxyLock)
            {
                try
                {
                    Log.Debug($"START");
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Returns at once if the flag says a listener is running. Otherwise a new thread creates
        /// the HttpServerSimple, wires HttpRequestHandlerImpl as its request handler and calls
        /// StartListening. The flag is set as soon as that thread is launched, without waiting for
        /// the server to be created or listening.
        /// </summary>
        private bool StartHttpServerThread(string listenAddress, int listenPort)
        {
            try
            {
                Log.Debug($"START");
                if(_HttpListenerStarted)
                {
                    return true;
                }
                Log.Info($"Start http-Server thread ...");                
                var uriString = $"http://{listenAddress}:{listenPort}/";   
                new Thread(() =>
                {
                    // The server is stored in the field from the listener thread; this is the
                    // instance StopHttpServerThread later stops and disposes.
                    _httpServer = new HttpServerSimple();
                    _httpServer.HttpRequestHandler += new HttpServerSimple.HttpRequestHandlerDelegate(HttpRequestHandlerImpl);
                    _httpServer.HttpListenAddress = listenAddress;
                    _httpServer.HttpListenPort = listenPort;
                    _httpServer.StartListening();
                })
                .Start();
                _HttpListenerStarted = true;
                Log.Info($"Start http-Server thread OK");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                _HttpListenerStarted = false;
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Stops and disposes the server and clears the field, so a later start builds a new one.
        /// The finally clears the listener flag and sets StartDateTime to DateTime.MinValue in
        /// every case, including when no server existed.
        /// </summary>
        private bool StopHttpServerThread()
        {
            try
            {
                Log.Debug($"START");
                if(_httpServer == null)
                {
                    return true;
                }
                Log.Info($"Stop http-Server ...");
                _httpServer.StopListening();
                _httpServer.Dispose();
                _httpServer = null;
                Log.Info($"Stop http-Server OK");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                _HttpListenerStarted = false;
                StartDateTime = DateTime.MinValue;
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Does nothing while an earlier processor thread is alive. The stop flag is cleared before
        /// the new thread starts; otherwise a flag left set by TeardownAsyncFileProcessor would end
        /// the new loop before its first poll.
        /// </summary>
        private bool StartAsyncFileProcessorThread()
        {
            try
            {
                Log.Debug($"START");
                if(AsyncFileProcessorThread != null && AsyncFileProcessorThread.IsAlive)
                {
                    return true;
                }
                Log.Info($"Start FileWatcher ...");
                SetFileProcessorStopSignal(false);
                AsyncFileProcessorThread = new Thread(AsyncFileProcessor);
                AsyncFileProcessorThread.Start();
                _fileWatcherStarted = true;
                Log.Info($"Start FileWatcher OK");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                _fileWatcherStarted = false;
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }                  
        /// <summary>
        /// Creates the base folder and the input, processing, success and failure subfolders when
        /// they are absent. Directory.CreateDirectory also creates missing parents and leaves an
        /// existing folder as it is. The first failure stops the sequence and gives false.
        /// </summary>
        private bool CreateQueueDirectories()
        {
            try
            {
                Log.Debug($"START");

                string path = GetAsyncQueueDirectory();
                Log.Debug($"path='{path}'");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                path = GetAsyncQueueDirectoryInput();
                Log.Debug($"path='{path}'");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                path = GetAsyncQueueDirectoryProcessing();
                Log.Debug($"path='{path}'");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                path = GetAsyncQueueDirectorySuccess();
                Log.Debug($"path='{path}'");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                path = GetAsyncQueueDirectoryFailure();
                Log.Debug($"path='{path}'");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }

        private bool GetQueueFileCreated()
        {
            lock (_GetQueueFileCreatedLock)
            {
                return _QueueFileCreated;
            }
        }
        private void SetQueueFileCreated(bool flag)
        {
            lock (_SetQueueFileCreatedLock)
            {
                _QueueFileCreated = flag;
            }
        }
        /// <summary>
        /// Points a watcher at the input folder with the queue glob, without subfolders, and
        /// subscribes OnQueueFileCreated. AsyncFileProcessor tears the watcher down after every
        /// wait, so a fresh watcher is normally built here and the Created handler is added to it
        /// once. Errors are only logged, and the caller goes on to WaitForQueueFileCreated
        /// regardless.
        /// </summary>
        private void InitializeQueueFileWatcher(string path, string searchPattern)
        {
            try
            {
                Log.Debug($"START");
                
                SetQueueFileCreated(false);

                if(_queueWatcher == null)
                {
                    _queueWatcher = new FileSystemWatcher();
                }
                _queueWatcher.Path = path;
                _queueWatcher.IncludeSubdirectories = false;
                _queueWatcher.Filter = searchPattern;
                // Created events for files depend on the FileName flag; the other flags widen what
                // the watcher reports, but only creations are waited for.
                _queueWatcher.NotifyFilter = NotifyFilters.FileName
                                    | NotifyFilters.DirectoryName
                                    | NotifyFilters.LastWrite
                                    | NotifyFilters.LastAccess;
                _queueWatcher.Created += new FileSystemEventHandler(OnQueueFileCreated);
                _queueWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Stops raising events before disposing, then clears the field so the next
        /// InitializeQueueFileWatcher builds a new watcher.
        /// </summary>
        private void TeardownQueueFileWatcher()
        {
            try
            {
                Log.Debug($"START");
                if (_queueWatcher == null)
                {
                    return;
                }
                _queueWatcher.EnableRaisingEvents = false;
                _queueWatcher.Dispose();
                _queueWatcher = null;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Called by the FileSystemWatcher on one of its own threads; it only records that a file
        /// appeared.
        /// </summary>
        private void OnQueueFileCreated(object sender, FileSystemEventArgs e)
        {
            try
            {
                Log.Debug($"START");
                Log.Debug($"New file='{e.FullPath}'");
                SetQueueFileCreated(true);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Blocks the processor thread until the watcher reports a newly created file that matches
        /// its filter. WaitForChanged without a timeout has no upper bound, so the stop flag is not
        /// seen during the wait and only the abort in TeardownAsyncFileProcessor ends it early.
        /// Returns false on abort or error.
        /// </summary>
        private bool WaitForQueueFileCreated()
        {
            try
            {
                Log.Debug($"START");
                if (_queueWatcher == null)
                {
                    throw new Exception($"QueueWatcher not initialized");
                }
                Log.Debug($"Waiting for new files ...");
                SetQueueFileCreated(false);
                _queueWatcher.WaitForChanged(WatcherChangeTypes.Created);
                return true;
            }
            catch (ThreadAbortException)
            {
                Log.Info($"ThreadAbortException caught");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Main loop of the processor thread. Each pass handles whatever matches the glob in the
        /// input folder, then sleeps one second. waitCounter counts passes that found no file since
        /// the last watcher wait; a pass that did handle files leaves it unchanged. With a
        /// threshold of 10, the eleventh empty pass switches to a watcher wait, after which the
        /// counter restarts at 0 and polling resumes.
        /// </summary>
        private void AsyncFileProcessor()
        {
            lock (_AsyncFileProcessorLock)
            {
                try
                {
                    Log.Debug($"START");

                    string queInput = GetAsyncQueueDirectoryInput();
                    Log.Debug($"queInput: '{queInput}'");
                    // A missing input folder ends the thread straight away; SetupAsyncProcessing
                    // creates the folder before starting the thread.
                    if(!Directory.Exists(queInput))
                    {
                        throw new Exception($"Queue directory 'input' does not exist");
                    }
                    string searchPatternName = GetAsyncQueueSearchPatternFileName();
                    string searchPatternExt = GetAsyncQueueSearchPatternFileExt();
                    string searchPattern = searchPatternName + "." + searchPatternExt;
                    Log.Debug($"searchPattern : '{searchPattern}'");

                    int switchToFileWatcherModeThreshold = GetAsyncSwitchToFileWatcherModeThreshold();
                    Log.Debug($"switchToFileWatcherModeThreshold: '{switchToFileWatcherModeThreshold}'");

                    int waitCounter = 0;
                    while(!GetFileProcessorStopSignal())
                    {
                        try
                        {
                            // The check is logged only on the first pass after each reset, which
                            // keeps idle polling out of the debug log.
                            if(waitCounter == 0)
                            {
                                Log.Debug($"Checking for new files ...");
                            }
                            int filesProcessed;
                            if(!ProcessFiles(
                                queInput,
                                searchPattern,
                                out filesProcessed
                            ))
                            {
                                // A failed pass skips the counter update and the watcher switch;
                                // the catch below logs it and pauses one second before the loop
                                // condition is checked again.
                                throw new Exception($"ProcessFiles failed");
                            }
                            if(filesProcessed == 0)
                            {
                                waitCounter++;
                            }
                            if(waitCounter > switchToFileWatcherModeThreshold)
                            {
                                // The watcher is built, waited on and torn down within this one
                                // pass, so no watcher remains between waits.
                                InitializeQueueFileWatcher(
                                    queInput,
                                    searchPattern
                                );                            
                                WaitForQueueFileCreated();
                                TeardownQueueFileWatcher();
                                waitCounter = 0;
                            }
                            Thread.Sleep(1000);
                        }
                        catch (ThreadAbortException)
                        {
                            Log.Info($"ThreadAbortException caught");
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex);
                            Thread.Sleep(1000);
                        }
                    }
                    return;
                }
                catch (ThreadAbortException)
                {
                    Log.Info($"ThreadAbortException caught");
                    return;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Handles the files matching the glob that exist when the listing is taken. Each file goes
        /// from input to processing, is delivered by ProcessFile and moves on to success or
        /// failure, and filesProcessed counts every file handled, success or not. A step that
        /// cannot be completed, or a stop request, abandons the rest of the batch and reports false
        /// with filesProcessed 0. Files still in input are picked up on a later pass.
        /// </summary>
        private bool ProcessFiles(string path, string searchPattern, out int filesProcessed)
        {
            lock (_ProcessFilesLock)
            {
                try
                {
                    Log.Debug($"START");
                    var files = Directory.GetFiles(path, searchPattern);
                    Log.Debug($"path: '{path}' ");
                    Log.Debug($"files: {files.Length} ");
                    filesProcessed = 0;
                    foreach (var fileName in files)
                    {
                        FileInfo fileInfo = new FileInfo(fileName);
                        Log.Debug($"Process file '{fileInfo.FullName}' ... ");
                        // Waits up to about 2.5 seconds for the writer to release the file (see
                        // WaitForFile). A file that stays locked or has vanished ends the batch.
                        if (!WaitForFile(fileInfo, 2000, 500))
                        {
                            throw new Exception($"WaitForFile 'input' failed");
                        }
                        // The file may get a numeric suffix in the processing folder, so from here
                        // on only the returned path is used.
                        string fileNameProcessing = MoveFileToProcessingDirectory(fileName);
                        Log.Debug($"FileNameProcessing='{fileNameProcessing}'");
                        if (string.IsNullOrEmpty(fileNameProcessing))
                        {
                            throw new Exception($"MoveFileToProcessingDirectory failed");
                        }
                        if (ProcessFile(fileNameProcessing))
                        {
                            Log.Debug($"Process file '{fileInfo.FullName}' OK ");
                            string res = MoveFileToSuccessDirectory(fileNameProcessing);
                            if (string.IsNullOrEmpty(res))
                            {
                                throw new Exception($"MoveFileToSuccessDirectory failed");
                            }
                        }
                        else
                        {
                            Log.Error($"Process file '{fileInfo.FullName}' FAIL");
                            string res = MoveFileToFailureDirectory(fileNameProcessing);
                            if (string.IsNullOrEmpty(res))
                            {
                                throw new Exception($"MoveFileToFailureDirectory failed");
                            }
                        }
                        // Checked after the current file has reached success or failure; the
                        // exception is how the loop is left early.
                        if (GetFileProcessorStopSignal())
                        {
                            throw new Exception($"StopSignal received");
                        }
                        filesProcessed++;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    filesProcessed = 0;
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }        
        /// <summary>
        /// Works on the copy in the processing folder: it reads the whole text, takes the
        /// notification id from the file name and delivers it, raw or as parsed JSON depending on
        /// the setting, retrying up to the configured limit. An empty file counts as a failure.
        /// Returns true when one attempt succeeds, and also when the limit is zero or less and no
        /// attempt is made.
        /// </summary>
        private bool ProcessFile(string fileName)
        {
            lock (_ProcessFileLock)
            {
                try
                {
                    Log.Debug($"START");
                    FileInfo fileInfo = new FileInfo(fileName);
                    if (!WaitForFile(fileInfo, 2000, 500))
                    {
                        throw new Exception($"WaitForFile failed");
                    }
                    // "12345.txt" gives 12345. A name that is not a positive number, such as
                    // "12345.txt.1" after a rename by MoveFileToDirectory (whose name without
                    // extension is "12345.txt"), falls back to a fresh id from GetNotificationID.
                    string fileNameShort = Path.GetFileNameWithoutExtension(fileInfo.Name);
                    long notificationId = 0;
                    try
                    {
                        long n;
                        if (long.TryParse(fileNameShort, out n))
                        {
                            notificationId = n;
                        }
                    }
                    catch
                    {
                        notificationId = -1;
                    }
                    // Zero means the name was not numeric; a negative number is handled the same
                    // way.
                    if (notificationId <= 0)
                    {
                        notificationId = GetNotificationID();
                    }
                    Log.Debug($"notificationId from name='{notificationId}'");
                    {
                        string data = File.ReadAllText(fileInfo.FullName);
                        if (string.IsNullOrEmpty(data))
                        {
                            throw new Exception($"ReadAllText returned empty string");
                        }
                        Log.Debug($"data='{data}'");

                        int retrySleep= GetAsyncRetrySleep();
                        int retryLimit = GetAsyncRetryLimit();
                        int retryCount = 0;
                        // With a limit of 3 and a pause of 5: the first attempt fails and 5 s
                        // pass, the second fails and 5 s pass, the third fails and the method
                        // gives up. That is at most 3 attempts and 10 s of waiting. The request
                        // argument is null because queued files have no HTTP request.
                        while (retryCount < retryLimit)
                        {
                            if (GetProcessRawData())
                            {
                                if (ProcessNotificationRawImpl(notificationId, data, null))
                                {
                                    break;
                                }
                            }
                            else
                            {
                                if (ProcessNotificationObjectImpl(notificationId, data, null))
                                {
                                    break;
                                }
                            }
                            retryCount++;
                            if (retryCount >= retryLimit)
                            {
                                throw new Exception($"ProcessNotification failed {retryLimit} times - giving up");                                 
                            }
                            Log.Warn($"ProcessNotification failed - retry in {retrySleep} seconds ...");
                            Thread.Sleep(retrySleep * 1000);
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }        
        /// <summary>
        /// Deserializes with JavaScriptSerializer into NotificationInfo; malformed JSON gives false
        /// and a null result. Success does not guarantee a non-null object, so
        /// ProcessNotificationObjectImpl checks that separately.
        /// </summary>
        private bool ParseJson(
            string json,
            out NotificationInfo notification
        )
        {
            try
            {
                Log.Debug($"START");
                var serializer = new JavaScriptSerializer();
                notification = serializer.Deserialize<NotificationInfo>(json);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                notification = null;
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Writes every header, query string pair and connection property of the request to the log
        /// at Info level. Properties are read one after another, so the first one that throws ends
        /// the dump; the error is logged and the request itself is not affected. Values are looked
        /// up by key, so a repeated header appears once, with its values combined by
        /// NameValueCollection.
        /// </summary>
        private void DumpRequestInfo(HttpListenerRequest request)
        {
            try
            {
                Log.Debug($"START");
                if(request == null)
                {
                    Log.Info($"httpListenerContext is null");
                    return;
                }
                if (request.Headers != null)
                {
                    var nvc = request.Headers;
                    int nvcCount = nvc.Count;
                    for (int i = 0; i < nvcCount; i++)
                    {
                        string key = nvc.Keys[i];
                        object val = nvc[key];
                        Log.Info($"Header[{i}]: {key}={val}");
                    }
                }
                if (request.QueryString != null)
                {
                    var qsc = request.QueryString;
                    int qscCount = qsc.Count;
                    for (int i = 0; i < qscCount; i++)
                    {
                        string key = qsc.Keys[i];
                        object val = qsc[key];
                        Log.Info($"QuerySrting[{i}]: {key}={val}");
                    }
                }
                Log.Info($"ContentEncoding.CodePage: {request.ContentEncoding.CodePage}");
                Log.Info($"ContentEncoding.EncodingName: {request.ContentEncoding.EncodingName}");
                Log.Info($"ContentEncoding.HeaderName: {request.ContentEncoding.HeaderName}");
                Log.Info($"ContentLength64: {request.ContentLength64}");
                Log.Info($"ContentType: {request.ContentType}");
                Log.Info($"HasEntityBody: {request.HasEntityBody}");
                Log.Info($"HttpMethod: {request.HttpMethod}");
                Log.Info($"IsAuthenticated: {request.IsAuthenticated}");
                Log.Info($"IsLocal: {request.IsLocal}");
                Log.Info($"IsSecureConnection: {request.IsSecureConnection}");
                Log.Info($"IsWebSocketRequest: {request.IsWebSocketRequest}");
                Log.Info($"KeepAlive: {request.KeepAlive}");
                Log.Info($"LocalEndPoint.Adress: {request.LocalEndPoint.Address}");
                Log.Info($"LocalEndPoint.AdressFamily: {request.LocalEndPoint.AddressFamily}");
                Log.Info($"LocalEndPoint.Port: {request.LocalEndPoint.Port}");
                Log.Info($"ProtocolVersion.Major: {request.ProtocolVersion.Major}");
                Log.Info($"ProtocolVersion.Minor: {request.ProtocolVersion.Minor}");
                Log.Info($"ProtocolVersion.Revision: {request.ProtocolVersion.Revision}");
                Log.Info($"ProtocolVersion.Build: {request.ProtocolVersion.Build}");
                Log.Info($"RawUrl: {request.RawUrl}");
                Log.Info($"RemoteEndPoint.Adress: {request.RemoteEndPoint.Address}");
                Log.Info($"RemoteEndPoint.AdressFamily: {request.RemoteEndPoint.AddressFamily}");
                Log.Info($"RemoteEndPoint.Port: {request.RemoteEndPoint.Port}");
                Log.Info($"RequestTraceIdentifier: {request.RequestTraceIdentifier}");
                Log.Info($"ServiceName: {request.ServiceName}");
                Log.Info($"Url.OriginalString: {request.Url.OriginalString}");
                Log.Info($"Url.AbsoluteUri: {request.Url.AbsoluteUri}");
                Log.Info($"UrlReferrer: {request.UrlReferrer}");
                Log.Info($"UserAgent: {request.UserAgent}");
                Log.Info($"UserHostAddress: {request.UserHostAddress}");
                Log.Info($"UserHostName: {request.UserHostName}");
                if (request.UserLanguages != null)
                {
                    int UserLanguagesCount = request.UserLanguages.Length;
                    for (int i = 0; i < UserLanguagesCount; i++)
                    {
                        Log.Info($"UserLanguages[{i}]: {request.UserLanguages[i]}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Entry point for each request the server hands over. The counter is bumped for every
        /// request, 404s included. Routing compares the lower-cased path exactly: "/Notification"
        /// and "/notification" both go to the notification handler, while "/notification/" or any
        /// other path gets a 404 and false. The lock makes requests through this handler run one at
        /// a time.
        /// </summary>
        private bool HttpRequestHandlerImpl(HttpListenerContext httpListenerContext)
        {
            lock(_HttpRequestHandlerImplLock)
            {
                try
                {
                    Log.Debug($"START");
                    IncrementRequestsProcessed();
                    HttpListenerRequest request = httpListenerContext.Request;
                    if(doDumpRequestInfo)
                    {
                        DumpRequestInfo(request);
                    }
                    // AbsolutePath leaves out the query string, so ?test=1 and ?getid=1 do not
                    // affect routing.
                    string requestPath = request.Url.AbsolutePath;
                    if("/notification".Equals(requestPath.ToLower()))
                    {
                        return HttpProcessNotificationRequest(httpListenerContext);
                    }
                    if("/status".Equals(requestPath.ToLower()))
                    {
                        return HttpProcessStatusRequest(httpListenerContext);
                    }
                    HttpWriteResponseText(
                        "404 page not found",
                        HttpStatusCode.NotFound,
                        httpListenerContext
                    );
                    return false;
                }
                catch (Exception ex)
                {
                    // An exception here, such as one from a request without a Url, is answered
                    // with a plain 500.
                    Log.Error(ex);
                    HttpWriteResponseText(
                        "500 internal server error",
                        HttpStatusCode.InternalServerError,
                        httpListenerContext
                    );
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }   
        /// <summary>
        /// Reserves a notification id first, so test requests also use one up. With test=1 the body
        /// is ignored and "OK" is returned after half a second. Otherwise the body is read in full
        /// and either queued to disk (async on) or delivered now. Success answers "OK", and getid=1
        /// appends the id in both cases, e.g. "OK (id=42)". Any failure answers 500 with the
        /// exception message.
        /// </summary>
        private bool HttpProcessNotificationRequest(HttpListenerContext httpListenerContext)
        {
            lock(_HttpProcessNotificationRequestLock)
            {
                try
                {
                    Log.Debug($"START");
                    var request = httpListenerContext.Request;
                    var queryString = HttpUtility.ParseQueryString(request.Url.Query);
                    var notificationId = GetNotificationID();
                    Log.Debug($"id='{notificationId}'");
                    // Only the exact value "1" turns on test mode or the id suffix; test=true does
                    // not.
                    if("1".Equals(queryString["test"]))
                    {
                        Log.Warn($"Process notification (TestMode) ...");
                        string response = "OK";
                        if("1".Equals(queryString["getid"]))
                        {
                            response += $" (id={notificationId})";
                        }
                        Thread.Sleep(500);
                        return HttpWriteResponseText(
                            response,
                            HttpStatusCode.OK,
                            httpListenerContext
                        );
                    }
                    // Only the presence of a content type is required; its value is not checked.
                    if(request.ContentType == null)
                    {
                        throw new Exception($"request.ContentType is null");
                    }
                    if(request.InputStream == null)
                    {
                        throw new Exception($"request.InputStream is null");
                    }
                    if(request.ContentEncoding == null)
                    {
                        throw new Exception($"request.ContentEncoding is null");
                    }
                    Stream body = request.InputStream;
                    System.Text.Encoding encoding = request.ContentEncoding;
                    // The reader decodes with the encoding the request declares, and the body is
                    // read to its end in one piece.
                    StreamReader reader = new StreamReader(body, encoding);
                    string data = reader.ReadToEnd();
                    if (data == null)
                    {
                        throw new Exception($"data is null");
                    }
                    Log.Debug($"data='{data}'");

                    // In async mode "OK" only means the file was written to the input folder;
                    // delivery happens later on the processor thread.
                    if (GetProcessingAsync())
                    {
                        if (!ProcessNotificationAsync(notificationId, data, request))
                        {
                            throw new Exception($"ProcessNotificationAsync failed");
                        }
                    }
                    else
                    {
                        if (!ProcessNotification(notificationId, data, request))
                        {
                            throw new Exception($"ProcessNotification failed");
                        }
                    }
                            
                    string response_text = "OK";
                    if("1".Equals(queryString["getid"]))
                    {
                        response_text += $" (id={notificationId})";
                    }
                    return HttpWriteResponseText(
                        response_text,
                        HttpStatusCode.OK,
                        httpListenerContext
                    );
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    var text = $"ERROR (500 internal server error, {ex.Message})";
                    HttpWriteResponseText(
                        text,
                        HttpStatusCode.InternalServerError,
                        httpListenerContext
                    );
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }   
        /// <summary>
        /// Answers 200 with the status JSON. GetStatusResponseJsonImpl returns an ERROR text
        /// instead of throwing, so a failure to build the JSON still goes out with status 200.
        /// </summary>
        private bool HttpProcessStatusRequest(HttpListenerContext httpListenerContext)
        {
            lock(_HttpProcessStatusRequestLock)
            {
                try
                {
                    Log.Debug($"START");
                    string json = GetStatusResponseJsonImpl();
                    return HttpWriteResponseText(
                        json,
                        HttpStatusCode.OK,
                        httpListenerContext
                    );
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    var text = $"ERROR (500 internal server error, {ex.Message})";
                    HttpWriteResponseText(
                        text,
                        HttpStatusCode.InternalServerError,
                        httpListenerContext
                    );
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        } 
        /// <summary>
        /// Collects version, start time in round-trip format ("O"), request count, listener and
        /// processor states, per-folder queue statistics and the subscription list, then serializes
        /// them with JavaScriptSerializer. StatusInfo stays "OK" unless the failure folder holds
        /// files: 1 file gives "WARNING: Failure queue contains 1 file", 3 give "... 3 files". On
        /// error the text ERROR='message is returned instead of JSON.
        /// </summary>
        private string GetStatusResponseJsonImpl()
        {
            lock(_GetStatusResponseJsonImplLock)
            {
                try
                {
                    Log.Debug($"START");
                    var statusResponse = new StatusResponse();

                    statusResponse.Version = Globals.ProgVersionString;
                    statusResponse.StartDateTime = StartDateTime.ToString("O");
                    statusResponse.RequestsProcessed = GetRequestsProcessed();
                    statusResponse.HttpListenerStatus = GetHttpListenerStatus();
                    statusResponse.FileWatcherStatus = GetFileWatcherStatus();
                    statusResponse.QueueInfo = GetProxyAsyncQueueStatus();
                    statusResponse.Subscriptions = GetSubscriptionStatusList();

                    statusResponse.StatusInfo = "OK";
                    if( statusResponse.QueueInfo != null &&
                        statusResponse.QueueInfo.Failure != null && 
                        statusResponse.QueueInfo.Failure.FileCount > 0
                    )
                    {
                        statusResponse.StatusInfo = $"WARNING: Failure queue contains {statusResponse.QueueInfo.Failure.FileCount} file{(statusResponse.QueueInfo.Failure.FileCount > 1 ? "s" : "")}";
                    }
                    var serializer = new JavaScriptSerializer();
                    var json = serializer.Serialize(statusResponse);
                    return json;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return $"ERROR='{ex.Message}";
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// A folder entry is null when that folder cannot be read, for example when async
        /// processing was never enabled and the folders were never created.
        /// </summary>
        private AsyncQueueInfo GetProxyAsyncQueueStatus()
        {
            lock(_GetProxyAsyncQueueStatusLock)
            {
                try
                {
                    Log.Debug($"START");
                    return new AsyncQueueInfo() {
                        Input = GetProxyAsyncDirectoryInfoInput(),
                        Processing = GetProxyAsyncDirectoryInfoProcessing(),
                        Success = GetProxyAsyncDirectoryInfoSuccess(),
                        Failure = GetProxyAsyncDirectoryInfoFailure()
                    };
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return null;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Copies the fields of each subscription into a SubscriptionStatus for the JSON; the
        /// handler delegate is not copied. A null entry in the list makes the method return null.
        /// </summary>
        private List<SubscriptionStatus> GetSubscriptionStatusList()
        {
            lock(_GetSubscriptionStatusListLock)
            {
                try
                {
                    Log.Debug($"START");
                    var slist = new List<SubscriptionStatus>();
                    foreach(var subscription in Subscriptions)
                    {
                        var s = new SubscriptionStatus();
                        s.SubscriptionId = subscription.SubscriptionId;
                        s.AppType = subscription.AppType;
                        s.AppName = subscription.AppName;                        
                        s.AppWindowName = subscription.AppWindowName;
                        s.AppWindowHandle = subscription.AppWindowHandle;
                        s.AppWindowEventName = subscription.EventName;
                        s.AppWindowMessageCode = subscription.EventId;
                        s.MsgAppFilter = subscription.MsgAppFilter;
                        s.MsgTypeFilter = subscription.MsgTypeFilter;
                        s.MsgContentFilter = subscription.MsgContentFilter;
                        s.CallbackUrl = subscription.CallbackUrl;
                        slist.Add(s);
                    }
                    return slist;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return null;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// The four wrappers differ only in the folder and the label; each turns a null from
        /// GetProxyAsyncDirectoryInfo into a logged error and a null result.
        /// </summary>
        private AsyncDirectoryInfo GetProxyAsyncDirectoryInfoInput()
        {
            try
            {
                Log.Debug($"START");

                string path = GetAsyncQueueDirectoryInput();
                var n = GetProxyAsyncDirectoryInfo("Input", path);
                if(n == null)
                {
                    throw new Exception($"GetProxyAsyncDirectoryInfo failed");
                }
                return n;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return null;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        private AsyncDirectoryInfo GetProxyAsyncDirectoryInfoProcessing()
        {
            try
            {
                Log.Debug($"START");

                string path = GetAsyncQueueDirectoryProcessing();
                var n = GetProxyAsyncDirectoryInfo("Processing", path);
                if(n == null)
                {
                    throw new Exception($"GetProxyAsyncDirectoryInfo failed");
                }
                return n;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return null;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }      
        private AsyncDirectoryInfo GetProxyAsyncDirectoryInfoSuccess()
        {
            try
            {
                Log.Debug($"START");

                string path = GetAsyncQueueDirectorySuccess();
                var n = GetProxyAsyncDirectoryInfo("Success", path);
                if(n == null)
                {
                    throw new Exception($"GetProxyAsyncDirectoryInfo failed");
                }
                return n;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return null;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }   
        private AsyncDirectoryInfo GetProxyAsyncDirectoryInfoFailure()
        {
            try
            {
                Log.Debug($"START");

                string path = GetAsyncQueueDirectoryFailure();
                var n = GetProxyAsyncDirectoryInfo("Failure", path);
                if(n == null)
                {
                    throw new Exception($"GetProxyAsyncDirectoryInfo failed");
                }
                return n;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return null;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }    
        /// <summary>
        /// Counts the files directly in the folder, ignoring subfolders, and adds up their sizes in
        /// bytes: files of 100 and 250 bytes give FileCount 2 and FileSizeTotal 350. A missing or
        /// unreadable folder gives null.
        /// </summary>
        private AsyncDirectoryInfo GetProxyAsyncDirectoryInfo(string name, string path)
        {
            lock(_GetProxyAsyncDirectoryInfoLock)
            {
                try
                {
                    Log.Debug($"START");
                    var d = new DirectoryInfo(path);
                    var f = d.GetFiles();
                    int fc = f.Length;
                    long fs = 0;                                        
                    foreach(var fi in f)
                    {
                        Interlocked.Add(ref fs, fi.Length);
                    }
                    return new AsyncDirectoryInfo() {
                        Name = name,
                        Path = path,
                        FileCount = fc,
                        FileSizeTotal = fs                            
                    };
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return null;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// These four wrappers check whether "{id}.txt" is in one queue folder; any error, a
        /// missing folder included, counts as not found.
        /// </summary>
        private bool ExistsMessageIdInDirectoryInput(string messageid)
        {
            try
            {
                Log.Debug($"START");

                string path = GetAsyncQueueDirectoryInput();
                return ExistsMessageIdInDirectory(messageid, path);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        private bool ExistsMessageIdInDirectoryProcessing(string messageid)
        {
            try
            {
                Log.Debug($"START");

                string path = GetAsyncQueueDirectoryProcessing();
                return ExistsMessageIdInDirectory(messageid, path);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        private bool ExistsMessageIdInDirectorySuccess(string messageid)
        {
            try
            {
                Log.Debug($"START");

                string path = GetAsyncQueueDirectorySuccess();
                return ExistsMessageIdInDirectory(messageid, path);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        private bool ExistsMessageIdInDirectoryFailure(string messageid)
        {
            try
            {
                Log.Debug($"START");

                string path = GetAsyncQueueDirectoryFailure();
                return ExistsMessageIdInDirectory(messageid, path);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Looks for exactly "{notificationId}.{fileExt}", such as "42.txt"; a copy renamed to
        /// "42.txt.1" does not match.
        /// </summary>
        private bool ExistsMessageIdInDirectory(string notificationId, string path, string fileExt = "txt")
        {
            lock(_ExistsMessageIdInDirectoryLock)
            {
                try
                {
                    Log.Debug($"START");
                    var d = new DirectoryInfo(path);
                    var f = d.GetFiles($"{notificationId}.{fileExt}");
                    if(f.Length == 0)
                    {
                        return false;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }        
        /// <summary>
        /// Synchronous delivery for an HTTP request, raw or parsed according to the setting, done
        /// once with no retry. With dump files enabled, the text is first written to the processing
        /// folder as "{id}.txt" and moved to success or failure after delivery; the results of
        /// those moves are not checked.
        /// </summary>
        private bool ProcessNotification(
            long id,
            string data, 
            HttpListenerRequest request
        )
        {
            try
            {
                string processingFileName = "";
                if(_ProcessNotificationDumpFile)
                {
                    string path = GetAsyncQueueDirectoryProcessing();
                    processingFileName = WriteNotificationToFile(path, id, data);
                    if(string.IsNullOrEmpty(processingFileName))
                    {
                        throw new Exception($"WriteNotificationToFile failed");
                    }
                }
                var res = false;
                if(GetProcessRawData())
                {
                    res = ProcessNotificationRawImpl(id, data, request);                    
                }
                else
                {
                    res = ProcessNotificationObjectImpl(id, data, request);
                }

                if(_ProcessNotificationDumpFile)
                {
                    // move file to processed, regardless success
                    if(res)
                    {
                        MoveFileToSuccessDirectory(processingFileName);
                    }
                    else
                    {
                        MoveFileToFailureDirectory(processingFileName);
                    }
                }                
                return res;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Hands the unparsed text to each subscription in list order, ignoring filters and
        /// subscription ids. The first post that reports failure throws, so the remaining
        /// subscriptions do not get the notification and the whole call fails. In ProcessFile the
        /// retry then delivers again to the subscriptions that had already received it.
        /// </summary>
        private bool ProcessNotificationRawImpl(
            long id, 
            string data, 
            HttpListenerRequest request
        )
        {
            lock(_ProcessNotificationRawImplLock)
            {
                try
                {
                    Log.Debug($"START");
                    if(data == null)
                    {
                        throw new ArgumentNullException("data");
                    }
                    Log.Info($"id={id}");
                    Log.Info($"data='{data}'");
                    foreach (var s in Subscriptions)
                    {
                        if(s == null)
                        {
                            continue;
                        }
                        if(s.AppType.Equals("D"))
                        {
                            if(!PostHandlerDelegateImpl(s, data, threaded:true, request))
                            {
                                throw new Exception($"PostHandlerDelegateImpl failed");
                            }
                        }
                        if(s.AppType.Equals("E"))
                        {
                            if(!PostWindowEventImpl(s, data, threaded:false, request))
                            {
                                throw new Exception($"PostWindowEventImpl failed");
                            }
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Parses the text as a NotificationInfo and stamps it with the id, then delivers the
        /// original text, not the stamped object. When unknown subscription ids are rejected, only
        /// the subscription whose id equals the notification's SubscriptionId (ordinal,
        /// case-sensitive) receives it, and a notification without an id reaches nobody yet still
        /// counts as success. Otherwise every subscription receives it. A failed post ends the loop
        /// as in the raw variant.
        /// </summary>
        private bool ProcessNotificationObjectImpl(
            long id, 
            string data,
            HttpListenerRequest request
        )
        {
            lock(_ProcessNotificationObjectImplLock)
            {
                try
                {
                    Log.Debug($"START");
                    if(data == null)
                    {
                        throw new ArgumentNullException("data");
                    }
                    NotificationInfo n;
                    if(!ParseJson(
                        data, 
                        out n
                    ))
                    {
                        throw new Exception($"ParseJson failed");
                    }
                    if(n == null)
                    {
                        throw new ArgumentNullException("n");
                    }
                    n.NotificationId = id.ToString();
                    Log.Info($"NotificationId='{n.NotificationId}'");

                    bool reject = GetRejectUnknownSubscriptionIds();
                    foreach (var s in Subscriptions)
                    {
                        if(s == null)
                        {
                            continue;
                        }
                        if(reject)
                        {
                            if(String.IsNullOrEmpty(n.SubscriptionId))
                            {
                                continue;
                            }
                            if(!n.SubscriptionId.Equals(s.SubscriptionId))
                            {
                                continue;
                            }
                        }
                        if(s.AppType.Equals("D"))
                        {
                            if(!PostHandlerDelegateImpl(s, data, threaded:true, request))
                            {
                                throw new Exception($"PostHandlerDelegateImpl failed");
                            }
                        }
                        if(s.AppType.Equals("E"))
                        {
                            if(!PostWindowEventImpl(s, data, threaded:false, request))
                            {
                                throw new Exception($"PostWindowEventImpl failed");
                            }
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }   
        /// <summary>
        /// Calls the subscription's handler with the text and the request, which is null for queued
        /// files. Threaded, it starts a new thread for each call and returns true at once, and a
        /// false or an exception from the handler is then only logged. Unthreaded, the handler runs
        /// on the caller's thread and its false becomes this method's false. A missing handler
        /// fails in both modes.
        /// </summary>
        private bool PostHandlerDelegateImpl(
            Subscription subscription, 
            string data, 
            bool threaded,
            HttpListenerRequest request
        )
        {
            // Captured by the thread lambda, so the thread uses the handler read here even if the
            // subscription changes afterwards.
            NotificationHandlerDelegate handler;
            lock (_PostHandlerDelegateImplLock)
            {
                try
                {
                    Log.Debug($"START");
                    if(subscription == null)
                    {
                        throw new ArgumentNullException("subscription");
                    }                    
                    handler = subscription.MsgHandler;
                    if(handler == null)
                    {
                        throw new Exception($"subscriptionHandler invalid");
                    }
                    if(threaded)
                    {
                        new Thread(() =>
                        {
                            try
                            {
                                Log.Debug($"handler ...");
                                if(!handler.Invoke(data, request))
                                {
                                    throw new Exception($"handler failed");
                                }
                                Log.Debug($"handler OK");
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex);
                            }
                        })
                        .Start();
                        return true;
                    }
                    Log.Debug($"handler ...");
                    if(!handler.Invoke(data, request))
                    {
                        throw new Exception($"handler failed");
                    }
                    Log.Debug($"handler OK");
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Same threading choice as PostHandlerDelegateImpl, wrapped around WinApiPostMessage.
        /// Every caller in this class passes threaded false, so a failed post is reported back to
        /// the caller.
        /// </summary>
        private bool PostWindowEventImpl(
            Subscription s,
            string data,
            bool threaded,
            HttpListenerRequest request
        )
        {
            lock (_PostWindowEventImplLock)
            {
                try
                {
                    Log.Debug($"START");
                    if(threaded)
                    {
                        new Thread(() =>
                        {
                            try
                            {
                                Log.Debug($"WinApiPostMessage ...");
                                if (!WinApiPostMessage(s, data, request))
                                {
                                    throw new Exception($"WinApiPostMessage failed");
                                }
                                Log.Debug($"WinApiPostMessage OK");
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex);
                            }
                        })
                        .Start();
                        return true;
                    }
                    Log.Debug($"WinApiPostMessage ...");
                    if (!WinApiPostMessage(s, data, request))
                    {
                        throw new Exception($"WinApiPostMessage failed");
                    }
                    Log.Debug($"WinApiPostMessage OK");
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Checks the handle, the message id and the text, copies the text into memory through
        /// WinApi.MemCopy and posts the message to the window with wParam 0 and the copy's address
        /// as lParam. PostMessage returns without waiting for the window to handle the message, so
        /// true only means the message was queued.
        /// </summary>
        private bool WinApiPostMessage(
            Subscription s, 
            string data, 
            HttpListenerRequest request
        )
        {
            lock (_WinApiPostMessageLock)
            {
                try
                {
                    if(s == null)
                    {
                        throw new Exception($"Subscription invalid");
                    }
                    if(s.AppWindowHandle <= 0)
                    {
                        throw new Exception($"AppWindowHandle invalid");
                    }
                    var hWnd = (IntPtr)(s.AppWindowHandle);
                    if(s.EventId <= 0)
                    {
                        throw new Exception($"EventId invalid");
                    }
                    var uMsg = s.EventId;
                    if(String.IsNullOrEmpty(data))
                    {
                        throw new Exception($"data invalid");
                    }
                    IntPtr iptrAddr = WinApi.MemCopy(data);
                    if(iptrAddr == IntPtr.Zero) 
                    {
                        throw new Exception($"MemCpy failed");
                    }           
                    int wParam = 0;
                    int lParam = iptrAddr.ToInt32();
                    if(!WinApi.PostMessage(
                        hWnd,
                        uMsg,
                        wParam,
                        lParam
                    ))
                    {
                        throw new Exception($"PostMessage failed");
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Queues the text as "{id}.txt" in the input folder for the processor thread; the file is
        /// only picked up if the configured glob matches that name, such as "*.txt". The request
        /// object is not stored, so the later delivery passes null as the request.
        /// </summary>
        private bool ProcessNotificationAsync(
            long id, 
            string data,             
            HttpListenerRequest request
        )
        {
            lock (_ProcessNotificationAsyncLock)
            {
                try
                {
                    Log.Debug($"START");
                    string path = GetAsyncQueueDirectoryInput();
                    string filePathName = WriteNotificationToFile(path, id, data, "txt");
                    if(string.IsNullOrEmpty(filePathName))
                    {
                        throw new Exception($"WriteNotificationToFile failed");
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return false;
                }
                finally
                {
                    Log.Debug($"DONE");
                }
            }
        }
        /// <summary>
        /// Encodes the text as UTF-8, sets content type "application/text", the length and the
        /// status, writes the body and closes the response. If any of that throws, it tries once
        /// more with a fixed 500 body on the same response. That fallback has no handler of its
        /// own, so an error in it reaches the caller.
        /// </summary>
        private bool HttpWriteResponseText(
            string text, 
            HttpStatusCode code, 
            HttpListenerContext httpListenerContext
        )
        {
            try
            {
                Log.Debug($"START");
                var response = httpListenerContext.Response;
                byte[] output = System.Text.Encoding.UTF8.GetBytes(
                    text
                );
                response.ContentType = "application/text";
                response.ContentEncoding = System.Text.Encoding.UTF8;
                response.ContentLength64 = output.Length;
                response.StatusCode = (int)code;
                response.OutputStream.Write(
                    output, 
                    0, 
                    output.Length
                );
                response.Close();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                var response = httpListenerContext.Response;
                byte[] output = System.Text.Encoding.UTF8.GetBytes(
                    "500 internal server error"
                );
                response.ContentType = "application/text";
                response.ContentEncoding = System.Text.Encoding.UTF8;
                response.ContentLength64 = output.Length;
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                response.OutputStream.Write(
                    output, 
                    0, 
                    output.Length
                );
                response.Close();
                return false;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Builds action + "?phone=" + the normalized, URL-encoded number + "&amp;message=" + the
        /// encoded text, adding "&amp;test=1" and "&amp;getid=1" when asked. For example, action
        /// "send", msisdn "+1 (2)3-4", text "hi there" and getId true give
        /// "send?phone=1234&amp;message=hi+there&amp;getid=1". Null arguments give null, and the
        /// exception names match the query keys.
        /// </summary>
        private string GetUriString(string action, string msisdn, string text, bool testMode=false, bool getId=false)
        {
            try
            {
                Log.Debug($"START");
                if(action == null)
                {
                    throw new ArgumentNullException("action");
                }
                if(msisdn == null)
                {
                    throw new ArgumentNullException("phone");
                }
                if(text == null)
                {
                    throw new ArgumentNullException("message");
                }
                string msisdn_normal = NormalizeMSISDN(msisdn);
                if(!msisdn_normal.Equals(msisdn))
                {
                    Log.Debug($"original phone='{msisdn}'");
                    Log.Debug($"normaled phone='{msisdn_normal}'");
                }
                string reqUriString = action + "?";
                List<string> parms = new List<string>();
                parms.Add("phone=" + this.UrlEncodeParm(msisdn_normal));
                parms.Add("message=" + this.UrlEncodeParm(text));
                if(testMode)
                {
                    parms.Add("test=1");
                }
                if(getId)
                {
                    parms.Add("getid=1");
                }
                reqUriString += this.UrlParmsToString(parms);
                Log.Debug($"DONE");
                return reqUriString;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return null;
            }
        }        
        /// <summary>
        /// Joins the entries with "&amp;" in order: ["a=1", "b=2"] gives "a=1&amp;b=2", and an
        /// empty list gives an empty string.
        /// </summary>
        private string UrlParmsToString(List<string> parms)
        {
            string s = "";
            int count = parms.Count;
            for(int i = 0; i < count; i++)
            {
                if(i == 0)
                {
                    s += parms[i];
                }
                else
                {
                    s += "&" + parms[i];
                }
            }
            return s;
        }
        /// <summary>
        /// URL-encodes through HttpUtility, which turns spaces into "+"; an exception is logged and
        /// gives null.
        /// </summary>
        private string UrlEncodeParm(string parm)
        {
            try
            {
                return HttpUtility.UrlEncode(parm);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return null;
            }
        }
        /// <summary>
        /// Reverses UrlEncodeParm through HttpUtility; an exception is logged and gives null.
        /// </summary>
        private string UrlDecodeParm(string parm)
        {
            try
            {
                return HttpUtility.UrlDecode(parm);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return null;
            }
        }
        /// <summary>
        /// Trims the text, turns a leading "++" or "+" into "00", drops a leading "00", then keeps
        /// only characters that parse as a single digit. " +1 (2)3-4 " becomes "+1 (2)3-4", then
        /// "001 (2)3-4", then "1 (2)3-4", then "1234". A single leading "0" is kept, so "012" stays
        /// "012". A null argument throws in Trim, is logged, and null is returned.
        /// </summary>
        private string NormalizeMSISDN(string msisdn)
        {
            try
            {
                string res = "";
                int l = 0;
                int n = 0;
                msisdn = msisdn.Trim();
                if(msisdn.StartsWith("++"))
                {
                    msisdn = $"00{msisdn.Substring(2)}";
                }
                if(msisdn.StartsWith("+"))
                {
                    msisdn = $"00{msisdn.Substring(1)}";
                }
                if(msisdn.StartsWith("00"))
                {
                    msisdn = $"{msisdn.Substring(2)}";
                }
                l = msisdn.Length;
                for(int i = 0; i < l; i++)
                {
                    string c = msisdn.Substring(i,1);
                    if( !String.IsNullOrEmpty(c) && 
                        !String.IsNullOrWhiteSpace(c) &&
                        int.TryParse(c, out n)
                    )
                    {
                        res += n.ToString();
                    }
                }
                return res;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return msisdn;
            }
        }
        /// <summary>
        /// Masks a number for logging, keeping 7 characters at the start and 3 at the end around
        /// "***".
        /// </summary>
        private string LogfuscateMSISDN(string msisdn)
        {
            return Logfuscate(msisdn, 7,3,"***");
        }
        /// <summary>
        /// Builds left part + mask + right part, with the parts taken by Strings.Left and
        /// Strings.Right.
        /// </summary>
        private string Logfuscate(string txt, int charsLeft=2, int charsRight=2, string mask="***")
        {
            string left = Strings.Left(txt, charsLeft);
            string right = Strings.Right(txt, charsRight);
            return $"{left}{mask}{right}";
        }
        /// <summary>
        /// Deletes the file only when it exists; errors are logged and not passed on.
        /// </summary>
        private void DeleteFile(string fileName)
        {
            try
            {
                if (File.Exists(fileName))  
                {
                    File.Delete(fileName);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
        /// <summary>
        /// Returns the file's new path, which may carry a numeric suffix, or null when the move
        /// failed; callers must continue with the returned path.
        /// </summary>
        private string MoveFileToProcessingDirectory(string fileName)
        {
            try
            {
                Log.Debug($"START");
                string path = GetAsyncQueueDirectoryProcessing();
                return MoveFileToDirectory(fileName, path);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return null;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        private string MoveFileToSuccessDirectory(string fileName)
        {
            try
            {
                Log.Debug($"START");
                string path = GetAsyncQueueDirectorySuccess();
                return MoveFileToDirectory(fileName, path);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return null;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }   
        private string MoveFileToFailureDirectory(string fileName)
        {
            try
            {
                Log.Debug($"START");
                string path = GetAsyncQueueDirectoryFailure();
                return MoveFileToDirectory(fileName, path);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return null;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Keeps the file name when it is free in the target; otherwise it tries "name.1", "name.2"
        /// and so on until a free name is found, so nothing in the target is overwritten. Moving
        /// "42.txt" into a folder that holds "42.txt" and "42.txt.1" gives "42.txt.2". Returns the
        /// new full path, or null if the move fails.
        /// </summary>
        private string MoveFileToDirectory(string fileName, string directory)
        {
            try
            {
                Log.Debug($"START");
                FileInfo fileInfoSrc = new FileInfo(fileName);
                var fi = new FileInfo(
                    Path.Combine(directory, fileInfoSrc.Name)
                );
                int index = 0;
                while(File.Exists(fi.FullName))
                {
                    index++;
                    fi = new FileInfo(
                        Path.Combine(
                            directory, 
                            $"{fileInfoSrc.Name}.{index}"
                        )
                    );
                }
                MoveFile(fileInfoSrc.FullName, fi.FullName);
                return fi.FullName;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return null;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }   
        /// <summary>
        /// Logs and rethrows, so the handler in MoveFileToDirectory turns the failure into a null
        /// path.
        /// </summary>
        private void MoveFile(string fileNameFrom, string fileNameTo)
        {
            try
            {
                Log.Debug($"START");
                File.Move(fileNameFrom, fileNameTo);
                return;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Writes data as "{id}.{fileExt}" in path, creating the folder if needed, and returns the
        /// full path or null. A file already present under that name is first moved to the failure
        /// folder, renamed there if needed, so it is not overwritten. File.WriteAllText writes
        /// UTF-8 without a byte-order mark.
        /// </summary>
        private string WriteNotificationToFile(string path, long id, string data, string fileExt="txt")
        {
            try
            {
                Log.Debug($"START");
                Log.Debug($"path='{path}'");
                Log.Debug($"id='{id}'");
                Log.Debug($"data='{data}'");

                // Interpolation turns a null data into an empty string, so a null body produces an
                // empty file, which ProcessFile later treats as a failure.
                string dump = $"{data}";
                Log.Debug($"contents='{dump}'");

                string n = $"{id}.{fileExt}";
                DirectoryInfo di = new DirectoryInfo(path);
                if (di == null)
                {
                    throw new Exception($"dirInfo invalid");
                }
                if(!di.Exists)
                {
                    di.Create();
                }
                string fileName = new FileInfo(Path.Combine(path, n)).FullName;                
                Log.Debug($"FileName='{fileName}'");                
                // archive possibly existing old file
                if(File.Exists(fileName))
                {
                    var res = MoveFileToFailureDirectory(fileName);
                    if(string.IsNullOrEmpty(res))
                    {
                        throw new Exception($"MoveFileToFailureDirectory failed");
                    }
                }

                File.WriteAllText(fileName, dump);                
                Log.Debug($"New file='{fileName}'");
                return fileName;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return null;
            }
            finally
            {
                Log.Debug($"DONE");
            }
        }
        /// <summary>
        /// Tries to open the file for reading with no sharing; the open fails while any other
        /// handle is open on it, which is how a file still being written is detected. Exceptions
        /// other than IOException, such as UnauthorizedAccessException, are not caught here and
        /// reach the caller of WaitForFile.
        /// </summary>
        private bool IsFileLocked(FileInfo file )
        {
            try
            {    
                using (FileStream stream = file.Open( FileMode.Open, FileAccess.Read, FileShare.None ))
                {    
                    stream.Close();
                }    
            }    
            catch (IOException) 
            {    
                //the file is unavailable because it is:    
                //still being written to
                //or being processed by another thread    
                //or does not exist (has already been processed)    
                return true;    
            }    
            //file is not locked    
            return false;    
        } 
        /// <summary>
        /// With the defaults it checks the file at 0, 500, 1000, 1500 and 2000 ms, sleeping 500 ms
        /// after each failed check, so a file that stays locked costs about 2.5 seconds before
        /// false is returned. With a waitInterval of 0, the loop only ends once the file is free.
        /// </summary>
        private bool WaitForFile(FileInfo file, int timeOut=2000, int waitInterval = 500)
        {
            for(int millis = 0; millis <= timeOut; millis+=waitInterval)
            {
                if(!IsFileLocked(file))
                {
                    return true;
                }
                Thread.Sleep(waitInterval);
            }
            return false;
        } 
        #endregion class methods
    }
}

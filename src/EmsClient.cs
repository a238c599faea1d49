/*
 * Moves text messages between EMS queues and a scripting host, in both directions. For sending,
 * EmsClient reads producer-queue settings from the queue configuration at Initialize, opens one
 * cached EmsConnection per queue name on first use, and sends under that connection's write lock,
 * dropping the connection when a send fails. For receiving, EmsDataSource reads listener-queue
 * settings at Initialize; Start then runs a poller thread and one EmsListenerQueue per queue,
 * whose receive thread writes each message as a JSON file into a cache folder and then moves it
 * into the work folder. The poller hands those files to the host every 500 ms and retries failed
 * queues about every 10 s. NotificationService limits failure alerts per type, and Stop stops the
 * listeners before ending the poller.
 */
using BitFactory.Logging;
using DM.Library;
using DM.Library.Collections.Threaded;
using DM.Library.Domain;
using DM.Library.Domain.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using TIBCO.EMS;

namespace Ems.Messaging

{
    /// <summary>
    /// Both caches below are static, so every instance shares the same queue settings and
    /// connections.
    /// </summary>
    public class EmsClient : IQueueLibrary
    {
        private const string LogCategory = "EmsClient";

        /// <summary>
        /// Keyed by queue name and filled by Initialize; a later Initialize overwrites entries with
        /// the same name but keeps the others.
        /// </summary>
        private static TDictionary<string, EmsQueueProperties> _QueueNames = new TDictionary<string, EmsQueueProperties>();
        /// <summary>
        /// One producer connection per queue name; created on the first Enqueue and removed after a
        /// failed send, so the next call reconnects.
        /// </summary>
        private static TDictionary<String, EmsConnection> _EmsConnections = new TDictionary<String, EmsConnection>();
        private IScriptingManagerHost _ScriptingHost;

       


        /// <summary>
        /// messageLabel becomes MsgType and additionalParameters becomes MessageID, and an empty
        /// value leaves that field unset. The whole send runs under the connection's write lock, so
        /// two threads never use one session at once. On failure the data is written to the trace
        /// folder as error.txt, the connection is dropped and disposed, and the exception is thrown
        /// again.
        /// </summary>
        public void Enqueue(string queuename, string data, string messageLabel, string additionalParameters)
        {
            EmsConnection connection = null;
            try
            {
                // An unknown queue throws here before any connection exists, so the catch only
                // logs and rethrows and the finally has nothing to unlock.
                connection = GetConnection(queuename);
                // The lock is a ReaderWriterLockSlim without recursion, so this thread must not
                // already hold it; UnLockConnection in the finally releases it.
                connection.LockConnection();

                var tMessage = connection.CreateTextMessage();
                if (!string.IsNullOrEmpty(messageLabel))
                {
                    tMessage.MsgType = messageLabel;
                }
                if (!string.IsNullOrEmpty(additionalParameters))
                {
                    tMessage.MessageID = additionalParameters;
                }
                ((TextMessage)tMessage).Text = data;
                connection.Producer.Send(tMessage);
                // The trace copy is written only after Send has returned without error.
                if (!string.IsNullOrEmpty(connection.Properties.TraceFolder))
                {
                    TraceFileWriter.Write(connection.Properties.TraceFolder, data, "");
                }
            }
            catch (Exception ex)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, ex);

                if (connection != null)
                {
                    if (!string.IsNullOrEmpty(connection.Properties.TraceFolder))
                    {
                        TraceFileWriter.Write(connection.Properties.TraceFolder, data, "error.txt");
                    }
                    // Disposing here closes the session while this thread still holds the write
                    // lock; the finally then releases it.
                    RemoveConnection(queuename, connection);
                }
                throw ex;
            }
            finally
            {
                if (connection != null)
                    connection.UnLockConnection();
            }
        }

        /// <summary>
        /// The connection is disposed whether or not it was still cached, and outside the cache
        /// lock.
        /// </summary>
        private void RemoveConnection(string connectionName, EmsConnection connection)
        {
            // Only this connection leaves the cache; one that another thread has built since stays.
            lock (_EmsConnections)
            {
                if (_EmsConnections.ContainsKey(connectionName) && _EmsConnections[connectionName] == connection)
                    _EmsConnections.Remove(connectionName);
            }
            connection.Dispose();
        }

        /// <summary>
        /// The connection is built inside the cache lock, so other threads wait for it whichever
        /// queue they ask for. If the constructor throws, nothing is cached and the next call tries
        /// again.
        /// </summary>
        private EmsConnection GetConnection(string queuename)
        {

            // The check and the insert run under one lock, so two threads entering at once share
            // one connection for the same queue.
            lock (_EmsConnections)
            {
                if (!_EmsConnections.ContainsKey(queuename))
                {
                    _EmsConnections[queuename] = new EmsConnection(queuename, GetQueue(queuename), EmsConnection.ConnectTypeEnum.Producer);
                }
                return _EmsConnections[queuename];
            }

        }

        /// <summary>
        /// Reads settings loaded by Initialize, so Enqueue before Initialize fails with
        /// ApplicationException for every queue.
        /// </summary>
        EmsQueueProperties GetQueue(string queuename)
        {
            if (!_QueueNames.ContainsKey(queuename))
            {
                throw new ApplicationException("Queue name is not $" + queuename + " defined as an Ems.Messaging.EmsClient queue");
            }

            return _QueueNames[queuename];

        }

        /// <summary>
        /// Passes an empty string, so MessageID stays unset.
        /// </summary>
        public void Enqueue(string queuename, string data, string messageLabel)
        {
            Enqueue(queuename, data, messageLabel, "");
        }

        /// <summary>
        /// Only stores settings; no connection is opened until the first Enqueue to each queue.
        /// </summary>
        public void Initialize(IScriptingManagerHost host)
        {
            _ScriptingHost = host;

            foreach (ScriptingQueueConnectionsSection.QueuesElementCollection.QueueElement element in ScriptingQueueConnections.Config.Queues)
            {


                // A prefix match, so any client class text beginning with this value qualifies;
                // the full text is kept as ClassName.
                if (element.ClientClass.StartsWith("Ems.Messaging.EmsClient"))
                {
                    EmsQueueProperties props = new EmsQueueProperties(element.ClientClass);

                    foreach (ScriptingQueueConnectionsSection.QueuesElementCollection.QueueElement.ParametersElementCollection.ParameterElement param in element.Parameters)
                    {
                        // Names are matched case-sensitively by SetValue, and unknown names are
                        // ignored.
                        props.SetValue(param.Name, param.Value);
                    }

                    // With a duplicate queue name, the later element wins.
                    _QueueNames[element.Name] = props;
                }
            }
        }

        /// <summary>
        /// Send tracing is set per queue through the traceFolder parameter instead.
        /// </summary>
        public void Trace(bool enable, string targetFolder)
        {
            // not available here at this time
        }

        /// <summary>
        /// Only string payloads are supported; both generic overloads throw.
        /// </summary>
        public void Enqueue<T>(string queuename, T data, string messageLabel)
        {
            throw new NotSupportedException();
        }

        public void Enqueue<T>(string queuename, T data, string messageLabel, string userDefinedValue)
        {
            throw new NotSupportedException();
        }
    }


    /// <summary>
    /// Carries only a message, with no inner exception.
    /// </summary>
    public class EmsServerException : Exception
    {
        public EmsServerException(string msg)
            : base(msg)
        { }
    }



    /// <summary>
    /// Wraps one EMS connection, one non-transacted client-acknowledge session, and either a
    /// producer or a consumer on a single queue.
    /// </summary>
    public class EmsConnection : IDisposable
    {
        private const string LogCategory = "EmsConnection";

        Connection emsConnection;
        Session emsSession;
        MessageProducer emsProducer;
        MessageConsumer emsConsumer;
        Destination emsDestination;
        /// <summary>
        /// Starts at 0, so the first NextFileName call uses counter 1.
        /// </summary>
        public long LocalMessageId = 0;

        public string ConnectionName { get; set; }
        /// <summary>
        /// Joins the UTC tick count and the counter. For example, ticks 638000000000000000 and
        /// counter 3 give "638000000000000000-3.txt"; the counter keeps names apart within one tick
        /// on this connection.
        /// </summary>
        public string NextFileName()
        {
            LocalMessageId++;
            return string.Format("{0}-{1}.txt", DateTime.UtcNow.Ticks, LocalMessageId);
        }
        private DateTime bornOnDate = DateTime.UtcNow;
        public enum ConnectTypeEnum { Producer, Consumer };

        EmsQueueProperties _Properties;
        public EmsQueueProperties Properties { get { return _Properties; } set { _Properties = value; } }

        /// <summary>
        /// Only the write side is used. Exiting from a thread that did not enter throws
        /// SynchronizationLockException, so LockConnection and UnLockConnection must run on the
        /// same thread.
        /// </summary>
        private readonly System.Threading.ReaderWriterLockSlim _ConnectionLock = new System.Threading.ReaderWriterLockSlim();
        public void LockConnection() { _ConnectionLock.EnterWriteLock(); }
        public void UnLockConnection() { _ConnectionLock.ExitWriteLock(); }


        /// <summary>
        /// Opens the connection, then the session, the queue and finally the producer or consumer.
        /// The connection is not started here, so a consumer receives nothing until StartReceiver
        /// runs.
        /// </summary>
        public EmsConnection(string connectionName, EmsQueueProperties properties, ConnectTypeEnum connectType)
        {
            this.ConnectionName = connectionName;
            this.Properties = properties;

            // Machine name plus a new GUID gives each connection a distinct client ID.
            string clientId = Environment.MachineName + "-AiL-" + Guid.NewGuid().ToString();

            // The log shows the server and queue, but not the credentials.
            ConfigLogger.Instance.LogInfo(LogCategory, "Create connection using " + clientId + " for server " + properties.ServerUrl + "@" + properties.QueueName);

            // Create a connection factory object
            ConnectionFactory emsConnectionFactory = new ConnectionFactory(properties.ServerUrl, clientId);

            // Use the factory to create the connection object
            emsConnection = emsConnectionFactory.CreateConnection(properties.Username, properties.Password);

            // With CLIENT_ACKNOWLEDGE, a received message stays unacknowledged until Acknowledge
            // is called, and closing the session without it returns the message to the queue.
            try
            {
                // Create a session
                emsSession = emsConnection.CreateSession(false, Session.CLIENT_ACKNOWLEDGE);

                // Create the destination
                emsDestination = emsSession.CreateQueue(properties.QueueName);
                // Only one of the two is created; the Producer or Consumer property for the other
                // type returns null.
                if (connectType == ConnectTypeEnum.Producer)
                    emsProducer = emsSession.CreateProducer(emsDestination);
                else
                    emsConsumer = emsSession.CreateConsumer(emsDestination);
            }
            catch
            {
                // The caller gets no object to dispose, so the opened connection is closed here.
                Dispose();
                throw;
            }


        }

        /// <summary>
        /// Close leaves the fields set, so a later Dispose closes them again; any error from that
        /// is swallowed in Dispose.
        /// </summary>
        internal void StopReceiver()
        {
            ConfigLogger.Instance.LogInfo(LogCategory, "Stop EMS Listener on " + Properties.QueueName);
            emsConnection.Stop();
            emsConnection.Close();
        }

        /// <summary>
        /// Listen calls this before starting its receive loop.
        /// </summary>
        internal void StartReceiver()
        {
            // Start the connection
            emsConnection.Start();
            ConfigLogger.Instance.LogInfo(LogCategory, "EMS Listening on " + Properties.QueueName);
        }

        public void Rollback()
        {
            if (emsSession != null)
                emsSession.Rollback();
        }



        /// <summary>
        /// After Dispose the session field is null, so this throws NullReferenceException.
        /// </summary>
        public Message CreateTextMessage()
        {
            return emsSession.CreateTextMessage();
        }

        internal void Commit()
        {
            emsSession.Commit();
        }

        #region IDisposable Members


        /// <summary>
        /// Closes the session before the connection and swallows every error. The fields are nulled
        /// only if both closes succeed, and a second call skips fields that are already null.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (emsSession != null)
                    emsSession.Close();
                if (emsConnection != null)
                    emsConnection.Close();

                emsSession = null;
                emsConnection = null;

            }
            catch
            {
            }
        }


        /// <summary>
        /// Null on a consumer connection.
        /// </summary>
        public MessageProducer Producer
        {
            get { return emsProducer; }
        }

        public MessageConsumer Consumer
        {
            get { return emsConsumer; }
        }

        #endregion
    }

    /// <summary>
    /// Receives messages from configured listener queues and hands them to the host through files
    /// on disk, so a message stays on disk between receipt and processing.
    /// </summary>
    public class EmsDataSource : IScriptingDataSource
    {
        private const string LogCategory = "EmsDataSource";
        private const string UNKNOWN_SCRIPT_MESSAGE = "Unknown_Script_Message";

        /// <summary>
        /// Settings for every configured listener queue. They are kept for the process's lifetime
        /// and supply both GetState and reconnect attempts.
        /// </summary>
        private TDictionary<string, EmsQueueProperties> _QReaders = new TDictionary<string, EmsQueueProperties>();
        /// <summary>
        /// Listeners that are running now; a listener leaves this map when its connection goes bad.
        /// </summary>
        private TDictionary<string, EmsListenerQueue> _QListeners = new TDictionary<string, EmsListenerQueue>();
        /// <summary>
        /// Queues waiting to reconnect; the poller empties and retries this map about every 10 s.
        /// </summary>
        private TDictionary<string, EmsQueueProperties> _QBadListeners = new TDictionary<string, EmsQueueProperties>();

        private string _WorkingFolder = string.Empty;

        private IScriptingManagerHost _Host = null;
        private NotificationService _NotificationService;

        /// <summary>
        /// Lists every configured queue, connected or not, using the State objects that listeners
        /// and reconnect code update in place.
        /// </summary>
        public DataSourceState GetState()
        {
            DataSourceState result = new DataSourceState() { Name = LogCategory, Sources = new List<DataSourceItemState>() };

            result.Sources.AddRange(from a in _QReaders select a.Value.State);


            return result;


        }

        /// <summary>
        /// Must run before Start, which needs _QReaders, the working folder and
        /// _NotificationService set here.
        /// </summary>
        public void Initialize(IScriptingManagerHost host)
        {
            ConfigLogger.Instance.LogInfo(LogCategory, "Initializing Ems.Messaging data source");

            _NotificationService = new NotificationService(host);

            var inboundWorkFolder = System.Configuration.ConfigurationManager.AppSettings["WorkFolder"];

            // A missing or relative WorkFolder falls back to the application base folder.
            if ((string.IsNullOrEmpty(inboundWorkFolder)) || (!System.IO.Path.IsPathRooted(inboundWorkFolder)))
            {
                ConfigLogger.Instance.LogWarning(
                  LogCategory,
                  "WorkFolder  parameter not set in app.config or is not an absolute path for temporary inbound messages.  Using " + AppDomain.CurrentDomain.BaseDirectory + @"\EMS.Inbound instead.");

                inboundWorkFolder = AppDomain.CurrentDomain.BaseDirectory;
            }

            // For example, WorkFolder "C:\Work" gives "C:\Work\EMS.Inbound", with "cache" and
            // "error" inside it.
            _WorkingFolder = System.IO.Path.Combine(inboundWorkFolder, "EMS.Inbound");

            _Host = host;

            ConfigLogger.Instance.LogInfo(LogCategory, "Use inbound work folder " + _WorkingFolder);

            System.IO.Directory.CreateDirectory(_WorkingFolder);
            // Directory.GetFiles on the work folder returns only top-level files, so nothing in
            // the cache and error subfolders is picked up. CreateDirectory does nothing for
            // folders that already exist.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(_WorkingFolder, "cache"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(_WorkingFolder, "error"));


            long count = 0;
            foreach (ScriptingQueueConnectionsSection.QueuesElementCollection.QueueElement element in ScriptingQueueConnections.Config.Queues)
            {


                // Listener queues match on ServerClass, while EmsClient matches ClientClass, so
                // one queue element can configure both sides.
                if (element.ServerClass.StartsWith("Ems.Messaging.EmsListenerQueue"))
                {
                    EmsQueueProperties props = new EmsQueueProperties(element.ServerClass);

                    foreach (ScriptingQueueConnectionsSection.QueuesElementCollection.QueueElement.ParametersElementCollection.ParameterElement param in element.Parameters)
                    {
                        props.SetValue(param.Name, param.Value);
                    }
                    ConfigLogger.Instance.LogDebug(LogCategory, "Ems.Messaging.EmsListenerQueue ... " + element.Name);
                    // A duplicate name overwrites the earlier settings, but count still counts
                    // both.
                    _QReaders[element.Name] = props;
                    count++;
                }
            }

            // With no queues, Start still runs the poller; only this warning is logged.
            if (count == 0)
            {
                ConfigLogger.Instance.LogWarning(LogCategory, "ALERT No EMS.Listener queues were defined in the Queue Configuration");
            }
        }

        /// <summary>
        /// Each queue's failure is caught inside TryCreateConnection, so one bad queue does not
        /// stop the others from connecting.
        /// </summary>
        public void Start()
        {

            backgroundThread = new Thread(new ThreadStart(BackGroundLoaderProc));
            backgroundThread.Start();

            foreach (KeyValuePair<string, EmsQueueProperties> keyValuePair in _QReaders)
            {
                TryCreateConnection(keyValuePair.Key, keyValuePair.Value);
            }

        }

        /// <summary>
        /// Called by Start and by the reconnect loop. On success the queue becomes a live listener
        /// marked Connected; on any failure it goes to _QBadListeners marked Error, and nothing is
        /// thrown.
        /// </summary>
        private void TryCreateConnection(string queueName, EmsQueueProperties properties)
        {
            EmsListenerQueue q = null;
            try
            {
                q = new EmsListenerQueue(new EmsConnection(queueName, properties, EmsConnection.ConnectTypeEnum.Consumer));

                // Removing before adding leaves at most one subscription from this data source.
                q.OnBadConnection -= Q_OnBadConnection;
                q.OnBadConnection += Q_OnBadConnection;

                q.OnReceive -= Q_OnReceive;
                q.OnReceive += Q_OnReceive;

                // Starts the connection and the receive thread; if this throws, the catch disposes
                // the listener and its connection.
                q.Listen();

                _QListeners[queueName] = q;


                properties.State.Status = "Connected";
                properties.State.ErrorMessage = "";

                ConfigLogger.Instance.LogInfo(LogCategory, "EMS listener setup on $" + queueName + " path $" + properties.ServerUrl);

            }
            catch (Exception ex)
            {
                if (q != null)
                    q.Dispose();

                // The type includes the queue name, so alerts are limited per queue.
                _NotificationService.InvokeNotification("Q_CONNECT_FAIL_" + queueName, ex.Message);
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
                // The poller picks this queue up on its next retry, within about 10 s.
                _QBadListeners[queueName] = properties;
                properties.State.Status = "Error";
                properties.State.ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Raised on the listener's own receive thread, whose loop ends right after this returns.
        /// </summary>
        private void Q_OnBadConnection(object sender, EventArgs args)
        {
            EmsListenerQueue q = (EmsListenerQueue)sender;

            ConfigLogger.Instance.LogCritical(LogCategory, q.Connection.ConnectionName + " received BadConnection");

            RegisterBadListener(q);
        }

        /// <summary>
        /// The listener leaves the live map and loses its handlers before it is disposed, and its
        /// settings are queued for reconnect.
        /// </summary>
        private void RegisterBadListener(EmsListenerQueue listenerQueue)
        {
            _QListeners.Remove(listenerQueue.Connection.ConnectionName);

            listenerQueue.OnBadConnection -= Q_OnBadConnection;
            listenerQueue.OnReceive -= Q_OnReceive;

            // Reconnects always use the settings loaded at Initialize.
            _QBadListeners[listenerQueue.Connection.ConnectionName] = _QReaders[listenerQueue.Connection.ConnectionName];

            // Closing the dead session hands its unacknowledged message back to the queue. The lock
            // keeps Stop from stopping this listener while it is disposed.
            lock (_QListeners)
                listenerQueue.Dispose();
        }

        /// <summary>
        /// Runs on the receive thread before Acknowledge. If it throws, the listener loop catches
        /// it, raises OnBadConnection and stops, so the message is not acknowledged and the server
        /// delivers it again after reconnect; each failed attempt also leaves an error file.
        /// </summary>
        private void Q_OnReceive(object sender, EMSMessageEventArgs m)
        {
            EmsListenerQueue listenerQueue = (EmsListenerQueue)sender;
            try
            {
                string scriptName = DetermineScriptName(listenerQueue, m.Message);
                // The same name is used in the cache folder and the work folder.
                string cacheFileName = listenerQueue.Connection.NextFileName();

                //
                //  First save the contents into the cache directory to allow for the ability 
                //     to first create a file and then move it to the main directory to instantiate its creation
                //
                //

                EmsMessage msg = new EmsMessage()
                {
                    Source = listenerQueue.Properties.QueueName,
                    ScriptName = scriptName,
                    Arguments = null,
                    Message = ((TextMessage)m.Message).Text
                };

                string cacheFullFile = System.IO.Path.Combine(this._WorkingFolder, "cache", cacheFileName);
                string msgFullFile = System.IO.Path.Combine(this._WorkingFolder, cacheFileName);

                // The file is written in full under cache first and then moved in, so the poller
                // never reads a half-written file.
                System.IO.File.WriteAllText(cacheFullFile, JsonConvert.SerializeObject(msg));


                //
                //  Next take the now populated cached contents and move it to the main process configuration
                //
                //
                System.IO.File.Move(cacheFullFile, msgFullFile);



            }
            catch (Exception ex)
            {
                // Takes a fresh name and appends ".err", e.g. "…-5.txt.err".
                SaveMessageToErrorFolder(m, listenerQueue.Connection.NextFileName());

                // Counts failures for GetState; the count is not reset by a reconnect.
                listenerQueue.Properties.State.Error++;

                _NotificationService.InvokeNotification("CACHE_MESSAGE_FAIL", ex.Message);
                throw new ScriptingHostException("Critical Error - Failed to deserialize contents to cache folder; contents saved to error directory instead", ex);
            }
        }



        /// <summary>
        /// Errors are only logged, so the caller still throws its exception with the original
        /// cause.
        /// </summary>
        private void SaveMessageToErrorFolder(EMSMessageEventArgs m, string filename)
        {
            try
            {
                string sMessage = ((TextMessage)m.Message).Text;

                System.IO.File.WriteAllText(System.IO.Path.Combine(this._WorkingFolder, "error", filename) + ".err", sMessage);


            }
            catch (Exception subEx)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, subEx);
            }

        }


        // here spawns a thread that actually checks the connection on the below interval setting.
        private Thread backgroundThread;
        /// <summary>
        /// A manual-reset handle: once set it stays set, so the poller loop ends for good.
        /// </summary>
        EventWaitHandle eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        /// <summary>
        /// Removes the receive handler from each listener and stops it, all under the lock that
        /// RegisterBadListener also takes; then it signals the poller and waits for it to finish
        /// its current pass.
        /// </summary>
        public void Stop()
        {


            lock (_QListeners)
            {
                foreach (var listener in this._QListeners)
                {
                    listener.Value.OnReceive -= Q_OnReceive;
                    listener.Value.Stop();
                }
            }

            // The handle is manual-reset, so every later WaitOne returns true and the poller loop
            // ends.
            eventWaitHandle.Set();

            // here joins the thread to the kill.
            backgroundThread.Join();

        }

        /// <summary>
        /// Each turn waits up to 500 ms for the stop signal, then processes inbound files. For
        /// example, with lastCheck at T, the test first holds on a turn at or after T+10 s;
        /// reconnects run and lastCheck moves to that time.
        /// </summary>
        public void BackGroundLoaderProc()
        {
            TimeSpan span = new TimeSpan(0, 0, 10);
            DateTime lastCheck = DateTime.UtcNow;
            while (!eventWaitHandle.WaitOne(new TimeSpan(0, 0, 0, 0, 500)))
            {

                CheckAndProcessInboundMessages();

                if (DateTime.UtcNow.Subtract(span) >= lastCheck)
                {
                    RetryBadQueueConnections();
                    lastCheck = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Iterates a snapshot, so TryCreateConnection can add a queue back if it fails again. Each
        /// entry is removed before its attempt; this catch handles only errors that escape
        /// TryCreateConnection's own handler.
        /// </summary>
        private void RetryBadQueueConnections()
        {
            foreach (var badQueue in this._QBadListeners.ToArray())
            {
                try
                {
                    _QBadListeners.Remove(badQueue.Key);
                    TryCreateConnection(badQueue.Key, badQueue.Value);
                }
                catch (Exception ex)
                {
                    ConfigLogger.Instance.LogCritical(LogCategory, ex);
                }
            }
        }


        /// <summary>
        /// Runs on the poller thread. A file is deleted only after CreateMessage returns, so if the
        /// delete fails the same message is handed to the host again on the next pass.
        /// </summary>
        private void CheckAndProcessInboundMessages()
        {


            try
            {
                // If the folder cannot be listed, the outer catch logs the error and sends an
                // alert, and the next pass tries again.
                var files = System.IO.Directory.GetFiles(this._WorkingFolder);
                // A failing file is not deleted, so it is retried every 500 ms until it succeeds;
                // the files after it in this pass are still processed.
                for (int n = 0; n < files.Length; n++)
                {
                    string sFullFile = files[n];

                    try
                    {
                        EmsMessage message = JsonConvert.DeserializeObject<EmsMessage>
                            (System.IO.File.ReadAllText(sFullFile));

                        _Host.CreateMessage(
                            message.Source, message.ScriptName, message.Message, "");

                        System.IO.File.Delete(sFullFile);
                    }
                    catch (Exception ex)
                    {
                        _NotificationService.InvokeNotification("AILDB_CREATEMESSAGE_FAILED", ex.Message);
                        ConfigLogger.Instance.LogCritical(LogCategory, ex);
                    }

                }


            }
            catch (Exception ex)
            {
                _NotificationService.InvokeNotification("AILDB_CREATEMESSAGE_FAILED", ex.Message);
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
            }






        }

        /// <summary>
        /// MessageTypePath has the form "source:selector". An empty path gives the default; text
        /// without a colon is used as the script name itself. "ems:msgtype" and "ems:correlationid"
        /// read those headers, "json:path" uses SelectToken, and "xml:xpath" takes the first node's
        /// text. An empty result falls back to DefaultMessage, or to UNKNOWN_SCRIPT_MESSAGE when
        /// that is empty.
        /// </summary>
        private string DetermineScriptName(EmsListenerQueue q, Message message)
        {

            String scriptName = string.IsNullOrEmpty(q.Properties.DefaultMessage) ? UNKNOWN_SCRIPT_MESSAGE : q.Properties.DefaultMessage;

            if (string.IsNullOrEmpty(q.Properties.MessageTypePath))
                return scriptName;

            // Splits at every colon, so only the text between the first and second colons becomes
            // the selector; "xml:a:b" gives selector "a".
            var paths = q.Properties.MessageTypePath.Split(new char[] { ':' });
            // For example, "OrderScript" names the script for every message without reading any of
            // them.
            if (paths.Length == 1)
            {
                return paths[0];
            }


            // Source names and ems selectors compare in lower case; JSON paths and XPath
            // expressions are used as written.
            switch (paths[0].ToLower())
            {
                case "ems":
                    // An ems selector other than these two leaves the default in place.
                    switch (paths[1].ToLower())
                    {
                        case "msgtype":
                            scriptName = message.MsgType;
                            break;
                        case "correlationid":
                            scriptName = message.CorrelationID;
                            break;
                    }
                    break;

                case "json":
                    try
                    {
                        var sJson = ((TextMessage)message).Text;

                        var jobj = JObject.Parse(sJson);
                        // A missing token keeps the default. An object or array token gives its
                        // JSON text, and a parse error is logged and also keeps the default.
                        var jtoken = jobj.SelectToken(paths[1]);
                        if (jtoken != null)
                        {
                            scriptName = jtoken.ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        ConfigLogger.Instance.LogError(LogCategory, ex);
                    }
                    break;

                case "xml":
                    try
                    {
                        var sXml = ((TextMessage)message).Text;
                        var xmlDoc = new System.Xml.XmlDocument();
                        // With no resolver, external DTDs and entities are not fetched while
                        // loading.
                        xmlDoc.XmlResolver = null;
                        xmlDoc.LoadXml(sXml);

                        var v = xmlDoc.SelectSingleNode(paths[1]);


                        // This throw lands in the catch below, which logs it and keeps the
                        // default.
                        if (v == null)
                            throw new ApplicationException("Cannot find XML path " + paths[1]);

                        scriptName = v.InnerText;
                    }
                    catch (Exception ex)
                    {
                        ConfigLogger.Instance.LogError(LogCategory, ex);
                    }
                    break;



            }

            // making sure we always return something
            if (!string.IsNullOrEmpty(scriptName))
                return scriptName;

            return string.IsNullOrEmpty(q.Properties.DefaultMessage) ? UNKNOWN_SCRIPT_MESSAGE : q.Properties.DefaultMessage;
        }



        /// <summary>
        /// Builds a JSON object from the label and from the query text after a single "?". For
        /// example, "Run?a=1&amp;b=2" with label "L" gives MessageLabel "L", a "1" and b "2". With
        /// no "?" or more than one, only the label is added, and a query key named MessageLabel
        /// makes Add throw.
        /// </summary>
        private string FindScriptArguments(string scriptName, string label)
        {
            var jobj = new JObject();

            if (!string.IsNullOrEmpty(label))
            {
                jobj.Add("MessageLabel", label);
            }

            var paths = scriptName.Split(new char[] { '?' });
            if (paths.Length != 2)
                return jobj.ToString();

            var q = System.Web.HttpUtility.ParseQueryString(paths[1]);
            if (q.Count == 0)
                return jobj.ToString();

            foreach (var key in q.AllKeys)
            {
                jobj.Add(key, q[key]);
            }

            return jobj.ToString();

        }
    }

    /// <summary>
    /// The JSON shape of the files passed from Q_OnReceive to the poller. Properties are serialized
    /// by name, so renaming one breaks files already waiting on disk.
    /// </summary>
    public class EmsMessage
    {
        public string Source { get; set; }
        public string ScriptName { get; set; }
        public string Message { get; set; }
        public string Arguments { get; set; }
    }


    /// <summary>
    /// Owns one consumer EmsConnection, which Dispose closes, and runs one receive thread per
    /// Listen call.
    /// </summary>
    public class EmsListenerQueue : IDisposable
    {

        private const string LogCategory = "EmsPollingListenerQueue";


        /// <summary>
        /// Both events are raised on the receive thread.
        /// </summary>
        public event OnReceiveMessageHandler OnReceive;
        public event OnBadConnectionHandler OnBadConnection;
        public EmsListenerQueue(EmsConnection connection)
        {
            _EmsConnection = connection;
        }



        private EmsConnection _EmsConnection;
        public EmsConnection Connection { get { return _EmsConnection; } }

        public EmsQueueProperties Properties { get { return _EmsConnection.Properties; } set { _EmsConnection.Properties = value; } }


        /// <summary>
        /// Cleared by Stop and checked once per turn, after each Receive returns.
        /// </summary>
        bool bThreadRunning = true;


        /// <summary>
        /// Drops the reference after disposing, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_EmsConnection != null)
            {
                _EmsConnection.Dispose();
                _EmsConnection = null;
            }
        }
        /// <summary>
        /// Each turn waits up to 250 ms. A message is passed to OnReceive, then acknowledged, then
        /// counted, so a handler exception skips the acknowledgement. Any exception marks the queue
        /// Error, raises OnBadConnection and ends the thread for good; reconnecting means building
        /// a new listener.
        /// </summary>
        public void Listen()
        {
            _EmsConnection.StartReceiver();

            // Start the listening thread
            Thread tr = new Thread(new ThreadStart(() =>
            {
                while (bThreadRunning)
                {
                    try
                    {
                        // Wait for a message
                        Message message = _EmsConnection.Consumer.Receive(250); // 250 ms = quarter second.

                        // Dispatch the message if we got one.
                        if (message != null)
                        {
                            if (OnReceive != null)
                                OnReceive(this, new EMSMessageEventArgs(message));
                            // In client-acknowledge mode this acknowledges every message the
                            // session has consumed so far.
                            message.Acknowledge();
                            QueueStateIncrement();
                        }
                    }
                    catch (Exception ex)
                    {
                        BitFactory.Logging.ConfigLogger.Instance.LogCritical(LogCategory, ex);

                        this.Properties.State.ErrorMessage = ex.Message;
                        this.Properties.State.Status = "Error";

                        if (OnBadConnection != null)
                        {
                            OnBadConnection(this, new EventArgs());
                        }

                        break;
                    }


                }
            }));

            // New threads are foreground by default, so a running loop keeps the process alive.
            tr.Start();

        }

        /// <summary>
        /// Counts only messages that were acknowledged.
        /// </summary>
        private void QueueStateIncrement()
        {
            this.Properties.State.Processed++;
            this.Properties.State.LastProcessed = DateTime.UtcNow;
        }

        /// <summary>
        /// Stops and closes the connection before clearing the loop flag.
        /// </summary>
        public void Stop()
        {
            _EmsConnection.StopReceiver();
            bThreadRunning = false;
        }
    }


    /// <summary>
    /// Holds one configured queue's settings and the live State object that GetState reports.
    /// </summary>
    public class EmsQueueProperties
    {
        public EmsQueueProperties(string className)
        {

            State = new DataSourceItemState();
            State.Status = "Initializing";
            ClassName = className;
        }

        public string ClassName { get; set; }

        public string ServerUrl { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string AckType { get; set; }

        public string QueueName { get; set; }
        public string MessageTypePath { get; set; }

        public string DefaultMessage { get; set; }

        public DataSourceItemState State { get; set; }

        public string TraceFolder { get; set; }

        /// <summary>
        /// Names are case-sensitive and unknown names are ignored; queueName and serverUrl also set
        /// the State's name and description.
        /// </summary>
        internal void SetValue(string name, string value)
        {
            switch (name)
            {
                case "username": Username = value; break;
                case "password": Password = value; break;
                case "ackType": AckType = value; break;
                case "queueName": QueueName = value; State.Name = value; break;
                case "serverUrl": ServerUrl = value; State.Description = value; break;
                case "defaultMessage": DefaultMessage = value; break;
                case "messageTypePath": MessageTypePath = value; break;

                case "traceFolder": TraceFolder = value; break;
            }
        }
    }

    /// <summary>
    /// Sends email and SMS alerts through the host, at most once per interval for each notification
    /// type.
    /// </summary>
    public class NotificationService
    {

        /// <summary>
        /// Last send time for each type, in UTC.
        /// </summary>
        public TDictionary<string, DateTime> LastNotificationTimes { get; set; }

        private IScriptingManagerHost _Host;

        private long timeBetweenMessagesInMins = 10;
        public NotificationService(IScriptingManagerHost host)
        {
            _Host = host;
            this.LastNotificationTimes = new TDictionary<string, DateTime>();
            // The interval is in minutes, read from the TimeBetweenFailures app setting with a
            // default of 10.
            timeBetweenMessagesInMins = GetParameter("TimeBetweenFailures", 10L);
        }

        /// <summary>
        /// For example, "15" gives 15, while "abc", "-5" or a missing setting each give the
        /// default.
        /// </summary>
        public long GetParameter(string paramName, long defaultValue)
        {
            long result = defaultValue;
            // A value that does not parse sets result to 0, and the check below then turns it into
            // the default.
            string s = System.Configuration.ConfigurationManager.AppSettings[paramName];
            if (!string.IsNullOrEmpty(s))
            {
                long.TryParse(s, out result);
            }
            if (result <= 0)
            {
                // Zero, negative or unparseable settings become the default.
                result = defaultValue;
            }

            return result;
        }

        /// <summary>
        /// For example, with a 10-minute interval and a send at minute 0, a call at minute 9 is
        /// dropped and one at minute 11 sends. The time is stored only after both sends return, so
        /// if either throws, the next call tries again.
        /// </summary>
        public void InvokeNotification(string notificationType, string message)
        {
            if (this.LastNotificationTimes.ContainsKey(notificationType))
            {
                if (this.LastNotificationTimes[notificationType].AddMinutes(timeBetweenMessagesInMins) >= DateTime.UtcNow)
                    return;
            }

            FailureEvent f = new FailureEvent();

            f.Message = message;
            f.Subject = notificationType + " failure with the EMS Driver";
            f.Name = notificationType;

            _Host.SendEmail(f);
            _Host.SendSMS(f);


            this.LastNotificationTimes[notificationType] = DateTime.UtcNow;
        }

    }

    public delegate void OnBadConnectionHandler(object sender, EventArgs args);

    public delegate void OnReceiveMessageHandler(object sender, EMSMessageEventArgs m);

}

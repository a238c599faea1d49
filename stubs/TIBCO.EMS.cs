// Stand-in for the TIBCO EMS client library and, in the same process, the EMS server it talks
// to; neither is served by a registry. A small in-memory broker with only the members that
// src/EmsClient.cs calls: StandInServer runs a server per URL holding named queues, whose
// messages survive a stop and start of the server.
using System;
using System.Collections.Generic;
using System.Threading;

namespace TIBCO.EMS
{
    public static class StandInServer
    {
        // One lock guards every server, queue, connection and session; waiting consumers are
        // woken with PulseAll on it.
        internal static readonly object Sync = new object();
        private static readonly Dictionary<string, Server> _Servers = new Dictionary<string, Server>();

        internal class Server
        {
            public bool Running;
            // Raised at each start, so connections made before a stop stay broken after it.
            public long Epoch;
            public readonly Dictionary<string, LinkedList<Message>> Queues = new Dictionary<string, LinkedList<Message>>();

            public LinkedList<Message> Queue(string name)
            {
                LinkedList<Message> queue;
                if (!Queues.TryGetValue(name, out queue))
                    Queues[name] = queue = new LinkedList<Message>();
                return queue;
            }
        }

        public static void Start(string serverUrl)
        {
            lock (Sync)
            {
                Server server;
                if (!_Servers.TryGetValue(serverUrl, out server))
                    _Servers[serverUrl] = server = new Server();
                if (!server.Running)
                {
                    server.Running = true;
                    server.Epoch++;
                }
            }
        }

        public static void Stop(string serverUrl)
        {
            lock (Sync)
            {
                Server server;
                if (_Servers.TryGetValue(serverUrl, out server))
                    server.Running = false;
                Monitor.PulseAll(Sync);
            }
        }

        internal static Server Find(string serverUrl)
        {
            Server server;
            if (serverUrl == null || !_Servers.TryGetValue(serverUrl, out server) || !server.Running)
                throw new EMSException("Failed to connect to the server at " + serverUrl);
            return server;
        }
    }

    public class EMSException : Exception
    {
        public EMSException(string message)
            : base(message)
        { }
    }

    public class IllegalStateException : EMSException
    {
        public IllegalStateException(string message)
            : base(message)
        { }
    }

    public class ConnectionFactory
    {
        private string _ServerUrl;

        public ConnectionFactory(string serverUrl, string clientId)
        {
            _ServerUrl = serverUrl;
        }

        /// <summary>
        /// The stub ignores the client id given to the factory and the username and password given
        /// here, so it never refuses a login as an EMS server can.
        /// </summary>
        public Connection CreateConnection(string username, string password)
        {
            lock (StandInServer.Sync)
            {
                return new Connection(StandInServer.Find(_ServerUrl));
            }
        }
    }

    public class Connection
    {
        internal readonly StandInServer.Server Server;
        private readonly long _Epoch;
        private readonly List<Session> _Sessions = new List<Session>();
        internal bool Started;
        internal bool Closed;

        internal Connection(StandInServer.Server server)
        {
            Server = server;
            _Epoch = server.Epoch;
        }

        // Called under the lock: throws once the connection is closed or its server stopped.
        internal void Check()
        {
            if (Closed)
                throw new IllegalStateException("Connection is closed");
            if (!Server.Running || Server.Epoch != _Epoch)
                throw new EMSException("Connection to the server is lost");
        }

        /// <summary>
        /// acknowledgeMode is ignored here: every session keeps received messages unacknowledged
        /// until Acknowledge or Close, as CLIENT_ACKNOWLEDGE does, while in EMS an AUTO_ACKNOWLEDGE
        /// session acknowledges them on receipt.
        /// </summary>
        public Session CreateSession(bool transacted, int acknowledgeMode)
        {
            lock (StandInServer.Sync)
            {
                Check();
                Session session = new Session(this, transacted);
                _Sessions.Add(session);
                return session;
            }
        }

        public void Start()
        {
            lock (StandInServer.Sync)
            {
                Check();
                Started = true;
                Monitor.PulseAll(StandInServer.Sync);
            }
        }

        public void Stop()
        {
            lock (StandInServer.Sync)
            {
                Started = false;
            }
        }

        public void Close()
        {
            lock (StandInServer.Sync)
            {
                foreach (Session session in _Sessions)
                    session.Close();
                Closed = true;
                Started = false;
                Monitor.PulseAll(StandInServer.Sync);
            }
        }
    }

    public class Session
    {
        public const int CLIENT_ACKNOWLEDGE = 2;

        internal readonly Connection Connection;
        private readonly bool _Transacted;
        // Messages received and not yet acknowledged, in the order they were received.
        internal readonly List<KeyValuePair<string, Message>> Unacknowledged = new List<KeyValuePair<string, Message>>();

        internal Session(Connection connection, bool transacted)
        {
            Connection = connection;
            _Transacted = transacted;
        }

        public Queue CreateQueue(string name) { return new Queue(name); }

        public MessageProducer CreateProducer(Destination destination) { return new MessageProducer(this, (Queue)destination); }

        public MessageConsumer CreateConsumer(Destination destination) { return new MessageConsumer(this, (Queue)destination); }

        public TextMessage CreateTextMessage() { return new TextMessage(); }

        /// <summary>
        /// For a transacted session, Commit and Rollback do nothing in this stub: sends are queued
        /// at once and receipts wait for Acknowledge, whereas EMS holds sends until Commit and
        /// redelivers receipts after Rollback.
        /// </summary>
        public void Commit()
        {
            if (!_Transacted)
                throw new IllegalStateException("Session is not transacted");
        }

        public void Rollback()
        {
            if (!_Transacted)
                throw new IllegalStateException("Session is not transacted");
        }

        public void Close()
        {
            lock (StandInServer.Sync)
            {
                // Unacknowledged messages go back to the head of their queues, in their order.
                for (int n = Unacknowledged.Count - 1; n >= 0; n--)
                    Connection.Server.Queue(Unacknowledged[n].Key).AddFirst(Unacknowledged[n].Value);
                Unacknowledged.Clear();
                Monitor.PulseAll(StandInServer.Sync);
            }
        }
    }

    public class Destination
    {
    }

    public class Queue : Destination
    {
        public Queue(string queueName) { QueueName = queueName; }

        public string QueueName { get; private set; }
    }

    public class MessageProducer
    {
        private readonly Session _Session;
        private readonly Queue _Queue;

        internal MessageProducer(Session session, Queue queue)
        {
            _Session = session;
            _Queue = queue;
        }

        /// <summary>
        /// The message is queued as it is, so a MessageID the caller set arrives unchanged; EMS,
        /// like JMS, replaces it with one of its own on send.
        /// </summary>
        public void Send(Message message)
        {
            lock (StandInServer.Sync)
            {
                _Session.Connection.Check();
                _Session.Connection.Server.Queue(_Queue.QueueName).AddLast(message);
                Monitor.PulseAll(StandInServer.Sync);
            }
        }
    }

    public class MessageConsumer
    {
        private readonly Session _Session;
        private readonly Queue _Queue;

        internal MessageConsumer(Session session, Queue queue)
        {
            _Session = session;
            _Queue = queue;
        }

        /// <summary>
        /// The next message of the queue, waiting up to timeout milliseconds while the connection
        /// is started; null when none came or the connection was closed during the wait.
        /// </summary>
        public Message Receive(long timeout)
        {
            Connection connection = _Session.Connection;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            lock (StandInServer.Sync)
            {
                connection.Check();
                while (true)
                {
                    LinkedList<Message> queue = connection.Server.Queue(_Queue.QueueName);
                    if (connection.Started && queue.Count > 0)
                    {
                        Message message = queue.First.Value;
                        queue.RemoveFirst();
                        message.Session = _Session;
                        _Session.Unacknowledged.Add(new KeyValuePair<string, Message>(_Queue.QueueName, message));
                        return message;
                    }
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return null;
                    Monitor.Wait(StandInServer.Sync, left);
                    if (connection.Closed)
                        return null;
                    connection.Check();
                }
            }
        }
    }

    public class Message
    {
        internal Session Session;

        public string MsgType { get; set; }
        public string MessageID { get; set; }
        public string CorrelationID { get; set; }

        /// <summary>
        /// Acknowledges every message that this message's session has received so far.
        /// </summary>
        public void Acknowledge()
        {
            lock (StandInServer.Sync)
            {
                if (Session != null)
                    Session.Unacknowledged.Clear();
            }
        }
    }

    public class TextMessage : Message
    {
        public string Text { get; set; }
    }

    public class EMSMessageEventArgs : EventArgs
    {
        public EMSMessageEventArgs(Message message) { Message = message; }

        public Message Message { get; private set; }
    }
}

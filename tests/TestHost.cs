using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DM.Library.Domain;
using DM.Library.Domain.Interfaces;
using TIBCO.EMS;
using Xunit;

namespace Ems.Messaging.Tests
{
    /// <summary>
    /// The host's part: records what the plug-in hands it.
    /// </summary>
    public class TestHost : IScriptingManagerHost
    {
        public const string ServerUrl = "tcp://localhost:7301";

        /// <summary>
        /// Calls can come from the data source's threads while a test reads them, so every access
        /// takes the lock on the list.
        /// </summary>
        private readonly List<string> _Calls = new List<string>();

        static TestHost()
        {
            StandInServer.Start(ServerUrl);
        }

        public void CreateMessage(string source, string scriptName, string message, string arguments)
        {
            // Join writes an empty or null argument as nothing, so such a call leaves the line
            // ending in "|".
            Record(string.Join("|", "CreateMessage", source, scriptName, message, arguments));
        }

        public void SendEmail(FailureEvent failure) { Record("SendEmail|" + failure.Name); }

        public void SendSMS(FailureEvent failure) { Record("SendSMS|" + failure.Name); }

        private void Record(string call)
        {
            lock (_Calls)
                _Calls.Add(call);
        }

        public string[] Calls(string prefix)
        {
            // Sorted by ordinal rather than call order, so tests can compare calls that arrive
            // from several threads in any order.
            lock (_Calls)
                return _Calls.Where(c => c.StartsWith(prefix)).OrderBy(c => c, StringComparer.Ordinal).ToArray();
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Checks every 50 ms and fails the test once 30 seconds have passed without the
            // condition holding.
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Takes the next message straight from a queue of the stand-in server.
        /// </summary>
        public static TextMessage Receive(string serverUrl, string queueName, long timeout)
        {
            // Each call opens and closes its own connection; without the Acknowledge, Close would
            // put the message back at the head of the queue.
            Connection connection = new ConnectionFactory(serverUrl, "test").CreateConnection(null, null);
            try
            {
                Session session = connection.CreateSession(false, Session.CLIENT_ACKNOWLEDGE);
                connection.Start();
                Message message = session.CreateConsumer(session.CreateQueue(queueName)).Receive(timeout);
                if (message != null)
                    message.Acknowledge();
                return (TextMessage)message;
            }
            finally
            {
                connection.Close();
            }
        }
    }
}

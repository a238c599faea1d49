using System;
using System.IO;
using System.Linq;
using DM.Library.Domain;
using TIBCO.EMS;
using Xunit;

namespace Ems.Messaging.Tests
{
    /// <summary>
    /// Every data source shares the work folder, so these tests are kept in one class, which
    /// xunit runs one test at a time.
    /// </summary>
    public class EmsDataSourceTests : IDisposable
    {
        /// <summary>
        /// The work folder lies under the test binaries' folder; the tests expect Initialize to
        /// create its cache and error subfolders.
        /// </summary>
        private static readonly string WorkFolder = Path.Combine(AppContext.BaseDirectory, "EMS.Inbound");

        private readonly TestHost _Host = new TestHost();
        private readonly EmsClient _Client = new EmsClient();
        private readonly EmsDataSource _DataSource = new EmsDataSource();
        /// <summary>
        /// Set by Start so that Dispose stops only a data source that was started; a test that
        /// stops the data source itself clears it.
        /// </summary>
        private bool _Started;

        public EmsDataSourceTests()
        {
            _Client.Initialize(_Host);
            _DataSource.Initialize(_Host);
        }

        private void Start()
        {
            _DataSource.Start();
            _Started = true;
        }

        public void Dispose()
        {
            if (_Started)
                _DataSource.Stop();
            // A file that the stopped poller did not hand on would reach the next test's host.
            foreach (string file in Directory.GetFiles(WorkFolder))
                File.Delete(file);
        }

        private DataSourceItemState State(string queueName)
        {
            // Single fails the test when the queue is missing from the state or is listed twice.
            return _DataSource.GetState().Sources.Single(s => s.Name == queueName);
        }

        [Fact]
        public void Initialize_makes_the_work_folders_and_registers_the_listener_queues()
        {
            Assert.True(Directory.Exists(Path.Combine(WorkFolder, "cache")));
            Assert.True(Directory.Exists(Path.Combine(WorkFolder, "error")));
            // The names are sorted by ordinal, so the check does not depend on the order in which
            // GetState lists the queues.
            Assert.Equal(new[] { "ds.correlation", "ds.json", "ds.late", "ds.nopath", "ds.orders", "ds.plain", "ds.xml" },
                _DataSource.GetState().Sources.Select(s => s.Name).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void A_received_message_is_handed_to_the_host_and_its_file_deleted()
        {
            Start();
            _Client.Enqueue("ds.orders", "<o id=\"6\"/>", "NewOrder");

            TestHost.WaitFor(() => _Host.Calls("CreateMessage").Length == 1);
            // The host gets the queue name as source, the label as script name, the text as
            // message and an empty argument string, which ends the recorded line with "|".
            Assert.Equal("CreateMessage|ds.orders|NewOrder|<o id=\"6\"/>|", _Host.Calls("CreateMessage")[0]);
            // Once the message has been handed on, its file is expected to be gone from both the
            // work folder and its cache.
            TestHost.WaitFor(() => Directory.GetFiles(WorkFolder).Length == 0);
            Assert.Empty(Directory.GetFiles(Path.Combine(WorkFolder, "cache")));
        }

        [Fact]
        public void The_script_name_follows_the_messageTypePath()
        {
            Start();
            _Client.Enqueue("ds.orders", "msgtype", "NewOrder");
            _Client.Enqueue("ds.orders", "no msgtype", "");
            _Client.Enqueue("ds.json", "{\"type\":\"Shipped\"}", "");
            _Client.Enqueue("ds.json", "{\"kind\":\"Shipped\"}", "");
            _Client.Enqueue("ds.xml", "<o type=\"Paid\"/>", "");
            _Client.Enqueue("ds.xml", "<o/>", "");
            _Client.Enqueue("ds.plain", "plain", "NewOrder");
            _Client.Enqueue("ds.nopath", "no path", "NewOrder");
            Connection connection = new ConnectionFactory(TestHost.ServerUrl, "test").CreateConnection(null, null);
            Session session = connection.CreateSession(false, Session.CLIENT_ACKNOWLEDGE);
            TextMessage message = session.CreateTextMessage();
            message.Text = "correlation";
            message.CorrelationID = "ByCorrelation";
            session.CreateProducer(session.CreateQueue("ds.correlation")).Send(message);
            connection.Close();

            // Calls sorts by ordinal, so the expected list is in that order, not in send order; it
            // shows each queue's rule, for example ds.json taking "type" from the JSON and falling
            // back to JsonDefault when that field is missing.
            TestHost.WaitFor(() => _Host.Calls("CreateMessage").Length == 9);
            Assert.Equal(new[]
            {
                "CreateMessage|ds.correlation|ByCorrelation|correlation|",
                "CreateMessage|ds.json|JsonDefault|{\"kind\":\"Shipped\"}|",
                "CreateMessage|ds.json|Shipped|{\"type\":\"Shipped\"}|",
                "CreateMessage|ds.nopath|NoPath|no path|",
                "CreateMessage|ds.orders|NewOrder|msgtype|",
                "CreateMessage|ds.orders|OrderReceived|no msgtype|",
                "CreateMessage|ds.plain|Fixed|plain|",
                "CreateMessage|ds.xml|Paid|<o type=\"Paid\"/>|",
                "CreateMessage|ds.xml|Unknown_Script_Message|<o/>|",
            }, _Host.Calls("CreateMessage"));
        }

        [Fact]
        public void Files_left_from_an_earlier_run_are_handed_to_the_host_after_Start()
        {
            string file = Path.Combine(WorkFolder, "earlier.txt");
            // A work-folder file holds the host's CreateMessage arguments as JSON; Start is
            // expected to hand on such a file even though no message arrived.
            File.WriteAllText(file, "{\"Source\":\"earlier\",\"ScriptName\":\"Left\",\"Message\":\"from before\"}");

            Start();

            TestHost.WaitFor(() => _Host.Calls("CreateMessage").Length == 1);
            Assert.Equal("CreateMessage|earlier|Left|from before|", _Host.Calls("CreateMessage")[0]);
            TestHost.WaitFor(() => !File.Exists(file));
        }

        [Fact]
        public void GetState_reports_each_listener_queue()
        {
            DateTime before = DateTime.UtcNow;
            Start();
            _Client.Enqueue("ds.json", "{}", "");

            TestHost.WaitFor(() => State("ds.json").Processed == 1);
            DataSourceItemState state = State("ds.json");
            // Description is expected to be the server URL, and ErrorMessage an empty string
            // rather than null while connected.
            Assert.Equal(new[] { TestHost.ServerUrl, "Connected", "" }, new[] { state.Description, state.Status, state.ErrorMessage });
            Assert.True(state.LastProcessed >= before);
            Assert.Equal(0, state.Error);
        }

        [Fact]
        public void A_listener_that_cannot_connect_is_notified_once_and_retried()
        {
            // ds.late is expected to use this server, which is started only after the listener has
            // failed once.
            const string url = "tcp://localhost:7302";
            try
            {
                Start();
                // Start returns with the listener already in Error, and the failure is sent by
                // email and by SMS named Q_CONNECT_FAIL_ followed by the queue name.
                Assert.Equal("Error", State("ds.late").Status);
                Assert.Equal(new[] { "SendEmail|Q_CONNECT_FAIL_ds.late" }, _Host.Calls("SendEmail"));
                Assert.Equal(new[] { "SendSMS|Q_CONNECT_FAIL_ds.late" }, _Host.Calls("SendSMS"));

                StandInServer.Start(url);

                TestHost.WaitFor(() => State("ds.late").Status == "Connected");
                // The successful retry sends no second notice.
                Assert.Single(_Host.Calls("SendEmail"));
            }
            finally
            {
                // Stopping the server again leaves ds.late unreachable for the other tests, as it
                // was at the start of this one.
                StandInServer.Stop(url);
            }
        }

        [Fact]
        public void A_message_that_cannot_be_cached_goes_to_the_error_folder()
        {
            string cache = Path.Combine(WorkFolder, "cache"), text = Guid.NewGuid().ToString();
            Start();
            // Deleting the cache folder after Start makes the next received message fail to be
            // cached.
            Directory.Delete(cache, true);
            try
            {
                _Client.Enqueue("ds.orders", text, "NewOrder");

                TestHost.WaitFor(() => State("ds.orders").Status == "Error");
                // The raw text is expected in the error folder in a file ending in .err; the Guid
                // picks that file out among files from other runs.
                string errorFile = Directory.GetFiles(Path.Combine(WorkFolder, "error")).Single(f => File.ReadAllText(f) == text);
                Assert.EndsWith(".err", errorFile);
                Assert.Equal(1, State("ds.orders").Error);
                // The "CACHE" prefix keeps other notices, such as the one for ds.late, out of the
                // comparison.
                Assert.Equal(new[] { "SendEmail|CACHE_MESSAGE_FAIL" }, _Host.Calls("SendEmail|CACHE"));
                Assert.Equal(new[] { "SendSMS|CACHE_MESSAGE_FAIL" }, _Host.Calls("SendSMS|CACHE"));
            }
            finally
            {
                // Rebuilding the cache folder in finally keeps it for the tests that follow even
                // when an assert fails.
                Directory.CreateDirectory(cache);
            }
            // The rebuilt listener gets the message again, as the failed one was never acknowledged.
            TestHost.WaitFor(() => _Host.Calls("CreateMessage").Length == 1);
            Assert.Equal("CreateMessage|ds.orders|NewOrder|" + text + "|", _Host.Calls("CreateMessage")[0]);
        }

        [Fact]
        public void A_file_the_host_cannot_take_is_notified_once_and_stays()
        {
            // Two files are written first only to learn the order in which the folder lists them;
            // the first is then filled with text that is not JSON, the second with a valid record.
            File.WriteAllText(Path.Combine(WorkFolder, "a.txt"), "");
            File.WriteAllText(Path.Combine(WorkFolder, "b.txt"), "");
            // The poller lists the folder in this same order: the first file fails, the next one
            // still reaches the host.
            string[] files = Directory.GetFiles(WorkFolder);
            string file = files[0];
            File.WriteAllText(file, "{ not json");
            File.WriteAllText(files[1], "{\"Source\":\"later\",\"ScriptName\":\"Later\",\"Message\":\"after\"}");
            Start();

            TestHost.WaitFor(() => _Host.Calls("CreateMessage").Length == 1);
            Assert.Equal("CreateMessage|later|Later|after|", _Host.Calls("CreateMessage")[0]);
            // Waits for the first failure notice before counting notices across later passes.
            TestHost.WaitFor(() => _Host.Calls("SendSMS|AILDB").Length == 1);
            // Several passes of the poller, 500 ms apart, fail on the same file.
            System.Threading.Thread.Sleep(1500);
            Assert.Equal(new[] { "SendEmail|AILDB_CREATEMESSAGE_FAILED" }, _Host.Calls("SendEmail|AILDB"));
            Assert.Single(_Host.Calls("SendSMS|AILDB"));
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void After_Stop_nothing_more_reaches_the_host()
        {
            Start();
            // Stopped by the test itself, so _Started is cleared to keep Dispose from stopping the
            // data source twice.
            _DataSource.Stop();
            _Started = false;

            _Client.Enqueue("ds.orders", "after stop", "NewOrder");

            // The message sent after Stop is still on the server queue, which shows that no
            // listener took it.
            Assert.Equal("after stop", TestHost.Receive(TestHost.ServerUrl, "ds.orders", 5000).Text);
            Assert.Empty(_Host.Calls("CreateMessage"));
        }
    }
}

using System;
using System.IO;
using System.Linq;
using TIBCO.EMS;
using Xunit;

namespace Ems.Messaging.Tests
{
    public class EmsClientTests
    {
        private readonly EmsClient _Client = new EmsClient();

        public EmsClientTests()
        {
            _Client.Initialize(new TestHost());
        }

        [Fact]
        public void Initialize_registers_the_EmsClient_queues_with_their_parameters()
        {
            _Client.Enqueue("client.plain", "one", "L");

            Assert.Equal("one", TestHost.Receive(TestHost.ServerUrl, "client.plain.ems", 5000).Text);
            Assert.Throws<ApplicationException>(() => _Client.Enqueue("client.other", "two", "L"));
        }

        [Fact]
        public void Enqueue_sends_the_label_as_MsgType_and_the_additional_value_as_MessageID()
        {
            _Client.Enqueue("client.plain", "<o/>", "NewOrder", "Id-2");

            TextMessage message = TestHost.Receive(TestHost.ServerUrl, "client.plain.ems", 5000);
            Assert.Equal(new[] { "<o/>", "NewOrder", "Id-2" }, new[] { message.Text, message.MsgType, message.MessageID });
        }

        [Fact]
        public void Enqueue_refuses_a_queue_that_Initialize_did_not_register()
        {
            Assert.Throws<ApplicationException>(() => _Client.Enqueue("nope", "x", "y"));
        }

        [Fact]
        public void Enqueue_traces_and_after_a_failed_send_reconnects()
        {
            const string url = "tcp://localhost:7303";
            string sent = Guid.NewGuid().ToString(), failed = Guid.NewGuid().ToString(), again = Guid.NewGuid().ToString();
            StandInServer.Start(url);

            _Client.Enqueue("client.trace", sent, "T");
            StandInServer.Stop(url);
            // With the server stopped, the send fails, and the client is expected to trace the
            // data to a file whose name ends in error.txt.
            Assert.ThrowsAny<EMSException>(() => _Client.Enqueue("client.trace", failed, "T"));
            StandInServer.Start(url);
            _Client.Enqueue("client.trace", again, "T");

            // Files are grouped by their content, which the Guids make unique, so each lookup
            // finds the trace of one send even when earlier runs left files in the folder.
            var traced = Directory.GetFiles("trace").ToLookup(File.ReadAllText);
            Assert.DoesNotContain("error.txt", traced[sent].Single());
            Assert.EndsWith("error.txt", traced[failed].Single());
            Assert.Equal(sent, TestHost.Receive(url, "client.trace", 5000).Text);
            Assert.Equal(again, TestHost.Receive(url, "client.trace", 5000).Text);
        }
    }
}

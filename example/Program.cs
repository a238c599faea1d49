// The host's part, in its shortest form: starts the stand-in EMS server, loads the plug-in's
// EmsClient and EmsDataSource, and sends each line of standard input, "<queue> <label> <text>".
using System;
using System.Threading;
using DM.Library.Domain;
using DM.Library.Domain.Interfaces;
using Ems.Messaging;
using Newtonsoft.Json;
using TIBCO.EMS;

namespace Example
{
    public class ConsoleHost : IScriptingManagerHost
    {
        public void CreateMessage(string source, string scriptName, string message, string arguments)
        {
            Console.WriteLine("CreateMessage {0} {1} {2}", source, scriptName, message);
        }

        public void SendEmail(FailureEvent failure)
        {
            Console.WriteLine("SendEmail {0}: {1}: {2}", failure.Name, failure.Subject, failure.Message);
        }

        public void SendSMS(FailureEvent failure)
        {
            Console.WriteLine("SendSMS {0}: {1}: {2}", failure.Name, failure.Subject, failure.Message);
        }
    }

    public static class Program
    {
        public static void Main()
        {
            StandInServer.Start("tcp://localhost:7222");

            ConsoleHost host = new ConsoleHost();
            EmsClient client = new EmsClient();
            EmsDataSource dataSource = new EmsDataSource();
            client.Initialize(host);
            dataSource.Initialize(host);
            dataSource.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Split(new char[] { ' ' }, 3);
                if (parts.Length < 3)
                    continue;
                try
                {
                    client.Enqueue(parts[0], parts[2], parts[1]);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error {0}", ex.Message);
                }
            }

            // Gives the poller time to hand the last messages to the host.
            Thread.Sleep(2000);
            Console.WriteLine(JsonConvert.SerializeObject(dataSource.GetState(), Formatting.Indented));
            dataSource.Stop();
        }
    }
}

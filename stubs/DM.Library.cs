// Stand-in for DM.Library, the scripting host's library, which no registry serves: the types
// that src/EmsClient.cs uses, with only the members it calls. The host itself implements
// IScriptingManagerHost and hands it to the plug-in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using DM.Library.Domain;

namespace DM.Library.Domain.Interfaces
{
    public interface IScriptingManagerHost
    {
        void CreateMessage(string source, string scriptName, string message, string arguments);
        void SendEmail(FailureEvent failure);
        void SendSMS(FailureEvent failure);
    }

    public interface IQueueLibrary
    {
        void Initialize(IScriptingManagerHost host);
        void Enqueue(string queuename, string data, string messageLabel);
        void Enqueue(string queuename, string data, string messageLabel, string additionalParameters);
        void Enqueue<T>(string queuename, T data, string messageLabel);
        void Enqueue<T>(string queuename, T data, string messageLabel, string userDefinedValue);
        void Trace(bool enable, string targetFolder);
    }

    public interface IScriptingDataSource
    {
        void Initialize(IScriptingManagerHost host);
        void Start();
        void Stop();
        DataSourceState GetState();
    }
}

namespace DM.Library.Domain
{
    public class DataSourceState
    {
        public string Name { get; set; }
        public List<DataSourceItemState> Sources { get; set; }
    }

    public class DataSourceItemState
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public string ErrorMessage { get; set; }
        public long Processed { get; set; }
        public DateTime LastProcessed { get; set; }
        public long Error { get; set; }
    }

    public class FailureEvent
    {
        public string Name { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
    }

    public class ScriptingHostException : Exception
    {
        public ScriptingHostException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}

namespace DM.Library.Collections.Threaded
{
    /// <summary>
    /// A thread-safe dictionary; enumerating it while another thread changes it does not throw.
    /// </summary>
    public class TDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
    {
        public bool Remove(TKey key)
        {
            TValue value;
            return TryRemove(key, out value);
        }
    }
}

namespace DM.Library
{
    public static class ScriptingQueueConnections
    {
        /// <summary>
        /// The ScriptingQueueConnections section of the application's .config file.
        /// </summary>
        public static ScriptingQueueConnectionsSection Config
        {
            get { return (ScriptingQueueConnectionsSection)ConfigurationManager.GetSection("ScriptingQueueConnections"); }
        }
    }

    // <ScriptingQueueConnections><queues><queue name="" clientClass="" serverClass="">
    //   <parameters><parameter name="" value="" /></parameters></queue></queues></ScriptingQueueConnections>
    public class ScriptingQueueConnectionsSection : ConfigurationSection
    {
        [ConfigurationProperty("queues")]
        public QueuesElementCollection Queues { get { return (QueuesElementCollection)this["queues"]; } }

        [ConfigurationCollection(typeof(QueueElement), AddItemName = "queue")]
        public class QueuesElementCollection : ConfigurationElementCollection
        {
            protected override ConfigurationElement CreateNewElement() { return new QueueElement(); }

            protected override object GetElementKey(ConfigurationElement element) { return ((QueueElement)element).Name; }

            public class QueueElement : ConfigurationElement
            {
                [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
                public string Name { get { return (string)this["name"]; } }

                // Both class names default to "", since the plug-in tests them with StartsWith.
                [ConfigurationProperty("clientClass", DefaultValue = "")]
                public string ClientClass { get { return (string)this["clientClass"]; } }

                [ConfigurationProperty("serverClass", DefaultValue = "")]
                public string ServerClass { get { return (string)this["serverClass"]; } }

                [ConfigurationProperty("parameters")]
                public ParametersElementCollection Parameters { get { return (ParametersElementCollection)this["parameters"]; } }

                [ConfigurationCollection(typeof(ParameterElement), AddItemName = "parameter")]
                public class ParametersElementCollection : ConfigurationElementCollection
                {
                    protected override ConfigurationElement CreateNewElement() { return new ParameterElement(); }

                    protected override object GetElementKey(ConfigurationElement element) { return ((ParameterElement)element).Name; }

                    public class ParameterElement : ConfigurationElement
                    {
                        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
                        public string Name { get { return (string)this["name"]; } }

                        [ConfigurationProperty("value", DefaultValue = "")]
                        public string Value { get { return (string)this["value"]; } }
                    }
                }
            }
        }
    }

    public static class TraceFileWriter
    {
        /// <summary>
        /// Writes data to a new, uniquely named file in folder, which is created when missing; the
        /// suffix ends the file's name.
        /// </summary>
        public static void Write(string folder, string data, string suffix)
        {
            System.IO.Directory.CreateDirectory(folder);
            string fileName = string.Format("{0}-{1}{2}", DateTime.UtcNow.Ticks, Guid.NewGuid().ToString("N"), suffix);
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, fileName), data);
        }
    }
}

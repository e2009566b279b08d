/*
 * Persists the managed MQTT client's pending message queue as one JSON file per message, named
 * from the message ID joined with a configured file name, so queued messages can be read back
 * after a restart. SaveQueuedMessagesAsync compares the queue it receives with an in-memory list
 * of messages already on disk. It writes files for new entries and deletes files for entries that
 * have left the queue. LoadQueuedMessagesAsync reads back every matching file in the folder and
 * adds each message to that same list, so a later save does not rewrite it.
 * SetupRetainedMessageHandler should run first, since it sets the folder, the file name and the
 * logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MQTTnet.Extensions.ManagedClient;
using Newtonsoft.Json;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet
{
    public class ClientRetainedMessageHandler : IManagedMqttClientStorage
    {
        /// <summary>
        /// Serializes access to alreadyWrittenMessages and the per-message files between saving and
        /// loading.
        /// </summary>
        private readonly object messageLock = new object();

        private string filename = "RetainedMessages.json";
        private string filepath = string.Empty;
        /// <summary>
        /// Messages taken to be on disk; diffing this against each incoming queue decides which
        /// files to write and which to delete.
        /// </summary>
        private List<ManagedMqttApplicationMessage> alreadyWrittenMessages = new List<ManagedMqttApplicationMessage>();

        private ILogger logger;

        /// <summary>
        /// Until this runs, the logger is null, so failures are not logged, and the suffix stays
        /// RetainedMessages.json.
        /// </summary>
        public void SetupRetainedMessageHandler(string filepath, string filename, ILogger logger)
        {
            this.filename = filename;
            this.filepath = filepath;
            this.logger = logger;
        }

        public Task SaveQueuedMessagesAsync(IList<ManagedMqttApplicationMessage> messages)
        {
            try
            {
                if (!Directory.Exists(filepath))
                {
                    Directory.CreateDirectory(filepath);
                }

                lock (messageLock)
                {
                    // Iterate over the application message and determine whether they are 
                    // already persisted and whether they are now removed
                    List<ManagedMqttApplicationMessage> messagesToStore =
                        messages.Except(alreadyWrittenMessages).ToList();

                    // Example: if A and B are on disk and the queue now holds B and C, C's file is
                    // written and A's file is deleted, leaving B and C tracked.
                    List<ManagedMqttApplicationMessage> messagesToDelete =
                        alreadyWrittenMessages.Except(messages).ToList();


                    // Persist messages
                    foreach (ManagedMqttApplicationMessage newMessage in messagesToStore)
                    {
                        // Note: The messages ALWAYS have an ID. Whenever a message is enqueued the ID is created.
                        if (!File.Exists(Path.Combine(filepath, newMessage.Id + "_" + filename)))
                        {
                            // The File.Exists check avoids rewriting a message whose file is
                            // already present.
                            File.WriteAllText(Path.Combine(filepath, newMessage.Id + "_" + filename),
                                JsonConvert.SerializeObject(newMessage));
                        }
                    }

                    alreadyWrittenMessages.AddRange(messagesToStore);

                    // Delete handled messages
                    foreach (ManagedMqttApplicationMessage handledMessage in messagesToDelete)
                    {
                        File.Delete(Path.Combine(filepath, handledMessage.Id + "_" + filename));
                    }

                    // Rebuilt after the deletes so the tracked list mirrors the queue that was
                    // just saved.
                    alreadyWrittenMessages = alreadyWrittenMessages.Except(messagesToDelete).ToList();
                }
            }
            catch (Exception e)
            {
                // Any failure, including directory creation, is logged and swallowed, so the
                // returned task always completes without error.
                logger?.LogWarning(e,
                    "Error during persisting message. Message may be lost if Luna crashes. Check persistance path and if Luna has appropriate write permissions.");
            }

            // All work above is synchronous; the completed task only satisfies the asynchronous
            // interface.
            return Task.FromResult(0);
        }

        public Task<IList<ManagedMqttApplicationMessage>> LoadQueuedMessagesAsync()
        {
            IList<ManagedMqttApplicationMessage> retainedMessages = new List<ManagedMqttApplicationMessage>();

            // A missing folder means nothing was persisted, so an empty list is returned.
            if (!Directory.Exists(filepath))
            {
                return Task.FromResult(retainedMessages);
            }

            // The pattern matches any name ending with the configured suffix, such as
            // <id>_RetainedMessages.json.
            LoadMessages(Directory.EnumerateFiles(filepath, "*" + filename), ref retainedMessages);

            return Task.FromResult(retainedMessages);
        }

        /// <summary>
        /// Passed by ref so that a null list can be replaced with a new one that the caller then
        /// sees.
        /// </summary>
        private void LoadMessages(IEnumerable<string> files, ref IList<ManagedMqttApplicationMessage> retainedMessages)
        {
            if (retainedMessages == null)
            {
                retainedMessages = new List<ManagedMqttApplicationMessage>();
            }

            foreach (string file in files)
            {
                // Each file has its own try, so an unreadable or malformed file is logged and
                // skipped while the remaining files still load.
                try
                {
                    lock (messageLock)
                    {
                        ManagedMqttApplicationMessage message =
                            JsonConvert.DeserializeObject<ManagedMqttApplicationMessage>(File.ReadAllText(file));
                        retainedMessages.Add(message);
                        // Keep track of loaded messages so that we do not write then again if they were not yet deleted
                        alreadyWrittenMessages.Add(message);
                    }
                }
                catch (Exception e)
                {
                    logger?.LogWarning(e,
                        "Error while loading persisted messages. Check persistance path and if Luna has appropriate read permissions.");
                }
            }
        }
    }
}

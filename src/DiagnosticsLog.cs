/*
 * Collects diagnostic messages in memory. Every read and write locks the instance, so several
 * threads can log and read at the same time.
 */
using System.Collections.Generic;

namespace FaceRecognitionService
{
    public class DiagnosticsLog : IDiagnosticsLog
    {
        private List<Message> _messages = new List<Message>();

        public void LogMessage(Components component, Levels level, string text)
        {
            lock (this)
            {
                _messages.Add(new Message(component, level, text));
            }
        }

        /// <summary>
        /// Builds a new list copied under the lock, so callers can enumerate it while other threads
        /// keep logging.
        /// </summary>
        public List<Message> Messages
        {
            get
            {
                var messages = new List<Message>();
                lock (this)
                {
                    foreach (var message in _messages)
                    {
                        messages.Add(message);
                    }
                }
                return messages;
            }
        }
    }
}

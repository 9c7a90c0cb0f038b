/*
 * Holds one log record: message, numeric level, optional transaction id and user, a UTC creation
 * time, and a source naming this host's FQDN.
 */
using SollaTra.model.helpers;
using MongoDB.Bson;
using System;

namespace SollaTra.log
{
    public class LogEntry
    {
        private string transactionId;
        private string user;
        private string message;
        private int logLevel;
        private DateTime timestamp = DateTime.UtcNow;
        private string source = "ADCS Driver @ {0}";

        public LogEntry(string message, int logLevel)
        {
            this.message = message;
            this.logLevel = logLevel;
            this.source = "ADCS Driver @" + Network.GetFQDN();
        }

        /// <summary>
        /// Chains to the two-argument constructor, so message, level and source are set before the
        /// ids.
        /// </summary>
        public LogEntry(string transactionId, string user, string message, int logLevel) : this(message, logLevel)
        {
            this.transactionId = transactionId;
            this.user = user;
        }
    }
}

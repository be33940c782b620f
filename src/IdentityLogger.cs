/*
 * Receives every MSAL log event, since IsEnabled returns true for all levels, writes each to trace
 * output and keeps it in an in-memory list.
 */
using Microsoft.IdentityModel.Abstractions;
using System.Collections.Generic;

namespace PurplePlusDCAuth
{
    internal class IdentityLogger : IIdentityLogger
    {
        public bool IsEnabled(EventLogLevel eventLogLevel)
        {
            return true;
        }

        public void Log(LogEntry entry)
        {
            System.Diagnostics.Trace.WriteLine($"{entry.EventLogLevel}: {entry.Message}");

            logEntries.Add(entry);
        }
        private List<LogEntry> logEntries = new();
    }
}

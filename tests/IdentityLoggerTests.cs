/*
 * Checks that MSAL log output passed through IdentityLogger reaches System.Diagnostics.Trace. A
 * listener captures WriteLine calls while a client built with that logger lists its accounts. The
 * captured lines are then checked for a level prefix and a GetAccounts mention.
 */
using Microsoft.Identity.Client;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace PurplePlusDCAuth.Tests
{
    public class IdentityLoggerTests
    {
        private class CapturingListener : TraceListener
        {
            public readonly List<string> Lines = new();

            /// <summary>
            /// Write output is dropped; only WriteLine lines are captured and checked.
            /// </summary>
            public override void Write(string message) { }

            public override void WriteLine(string message)
            {
                // Locking keeps these adds from overlapping the snapshot copy taken after the
                // call.
                lock (Lines) Lines.Add(message);
            }
        }

        [Fact]
        public async Task MsalLogEntriesAreEchoedToTraceAsLevelAndMessage()
        {
            var listener = new CapturingListener();
            Trace.Listeners.Add(listener);
            try
            {
                // Wired up as CreatePublicClientApplication does, less the Windows broker.
                var app = PublicClientApplicationBuilder.Create("00000000-0000-0000-0000-000000000000")
                    .WithRedirectUri("http://localhost")
                    .WithLogging(new IdentityLogger(), enablePiiLogging: true)
                    .Build();

                await app.GetAccountsAsync();
            }
            finally
            {
                // Removing the listener in finally keeps the process-wide Trace.Listeners clean
                // even if the call throws.
                Trace.Listeners.Remove(listener);
            }

            List<string> lines;
            lock (listener.Lines) lines = listener.Lines.ToList();
            Assert.NotEmpty(lines);
            // Each line must start with an EventLevel name and ": ", as in "Verbose: ...".
            Assert.All(lines, line => Assert.Matches(@"^(LogAlways|Critical|Error|Warning|Informational|Verbose): ", line));
            Assert.Contains(lines, line => line.Contains("GetAccounts"));
        }
    }
}

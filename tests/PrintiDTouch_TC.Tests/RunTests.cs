/*
 * Runs ThinClient against Printer objects listening on loopback addresses: validation, starting
 * the software, registering the input URL with each printer, and stopping. It also covers a
 * printer that accepts a connection but never answers, an address where nothing answers, and the
 * trimming of the log. Parallel runs are disabled for the whole assembly because these tests share
 * TCConfiguration, the Logger and fixed ports.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintiDTouch_TC.Tests
{
    public class RunTests
    {
        [Fact]
        public async Task RunRegistersWithEachPrinterAndStopEndsTheSoftware()
        {
            var printers = new[] { new Printer("127.0.0.2", "SN-A", "1.1.23"), new Printer("127.0.0.3", "SN-B", "1.1.24") };
            string software = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "software.sh");
            var thinClients = printers.Select((p, i) => new ThinClient("127.0.0." + (i + 2), software)).ToArray();
            foreach (var printer in printers) printer.Start();
            try
            {
                // As Run_Click: validate, start the software, then monitor each row in turn.
                foreach (var thinClient in thinClients)
                {
                    Assert.True(await thinClient.ValidatePrinter());
                    thinClient.StartProcess();
                    thinClient.StartMonitoring();
                }
                // The serial and firmware come from /api/v1/about, which Printer answers only with
                // the session returned by login.
                Assert.Contains("127.0.0.2 - Comunicação ok! Serial: SN-A Firmware: 1.1.23", Logger.getLog());
                Assert.Contains("127.0.0.3 - Comunicação ok! Serial: SN-B Firmware: 1.1.24", Logger.getLog());
                Assert.True(thinClients.All(tc => tc.IsSWRunning()));

                // The test waits up to ten seconds for each Printer to receive POST
                // /kds/v1/config, which sets InputURL.
                Assert.True(SpinWait.SpinUntil(() => printers.All(p => p.InputURL != null), 10000));
                foreach (var printer in printers)
                {
                    Assert.Equal(55555, printer.InputPort);
                    Assert.Equal("/input", printer.InputURL);
                }

                // As Stop_Click.
                foreach (var thinClient in thinClients)
                {
                    thinClient.StopAll();
                    // The software process must exit within five seconds of StopAll.
                    Assert.True(thinClient.process.WaitForExit(5000));
                    Assert.Equal("Parado", thinClient.HWStatus);
                }
            }
            finally
            {
                // Closing each listener ends its request thread, even after a failed assert.
                foreach (var printer in printers) printer.Stop();
            }
        }

        [Fact]
        public void StopAllWaitsForThePrinterLoop()
        {
            // A printer that takes the connection and never answers, so the registration is
            // still waiting for its timeout when Stop comes.
            var listener = new TcpListener(IPAddress.Parse("127.0.0.4"), 80);
            listener.Start();
            try
            {
                var thinClient = new ThinClient("127.0.0.4", "software.sh");
                thinClient.StartMonitoring();
                // AcceptTcpClient blocks until the ThinClient connects, so StopAll runs only while
                // that request is pending; the using keeps the connection open until then.
                using (listener.AcceptTcpClient())
                {
                    thinClient.StopAll();
                    // The failed registration must already be logged when StopAll returns.
                    Assert.Contains("127.0.0.4 - Erro configurando impressora", Logger.getLog());
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task ValidatePrinterIsFalseWhenNothingAnswers()
        {
            Assert.False(await new ThinClient("127.0.0.9", "software.sh").ValidatePrinter());
            Assert.Contains("127.0.0.9 - Erro comunicando com impressora", Logger.getLog());
        }

        [Fact]
        public void LogPastTenKilobytesKeepsTheNewestFiveStartingOnAnEntry()
        {
            string log = Logger.getLog();
            int before;
            int i = 0;
            // Logs until the log shrinks, which happens once it passes 10 KB.
            do
            {
                before = log.Length;
                Logger.Log("Entrada de teste " + i++);
                log = Logger.getLog();
            } while (log.Length > before && i < 1000);
            Assert.InRange(log.Length, 4 * 1024, 5 * 1024);
            // A leading "[" shows the kept text starts on a whole entry.
            Assert.StartsWith("[", log);
        }
    }
}

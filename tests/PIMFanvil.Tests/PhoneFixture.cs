/*
 * Starts FanvilPhone.dll with dotnet from the test output folder and queues each line it prints.
 * It blocks until the startup banner appears, so port 80 is listening before any test runs.
 * Parallel test runs are turned off for the whole assembly because every test uses the one
 * PIMFanvil, the one phone process and the files in the Settings folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PIMFanvil.Tests
{
    // One PIMFanvil (its listener on port 3039 can't be stopped) and the stand-in phone on port 80, shared by all tests.
    public sealed class PhoneFixture : IDisposable
    {
        /// <summary>
        /// A field initializer runs before the constructor body, so the library is created before
        /// the phone process starts.
        /// </summary>
        public readonly PIMFanvil Fanvil = new PIMFanvil();
        /// <summary>
        /// These are the files in the test output folder that some tests overwrite or move and then
        /// restore.
        /// </summary>
        public static readonly string ConfigFile = Path.Combine(AppContext.BaseDirectory, "Settings", "Configuration.xml");
        public static readonly string PhonebookFile = Path.Combine(AppContext.BaseDirectory, "Settings", "Phonebook.xml");
        readonly Process phone;
        /// <summary>
        /// Filled from the process's output-reading thread and drained by PhoneSays.
        /// </summary>
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public PhoneFixture()
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "FanvilPhone.dll"))
            { RedirectStandardOutput = true };
            phone = Process.Start(start);
            // The handler is attached before BeginOutputReadLine so that no early line is lost;
            // e.Data is null at the end of the stream.
            phone.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            phone.BeginOutputReadLine();
            PhoneSays("Phone stand-in on");
        }

        // Waits for the phone to print a line holding text; then lets the library's command finish.
        public string PhoneSays(string text, int settleMs = 0)
        {
            // Each TryTake waits up to 10 seconds for the next line. Lines that don't match are
            // consumed and dropped, so tests must ask for lines in the order the phone prints
            // them.
            while (lines.TryTake(out string line, TimeSpan.FromSeconds(10)))
            {
                if (line.Contains(text))
                {
                    Thread.Sleep(settleMs);
                    return line;
                }
            }
            throw new TimeoutException("The phone did not print: " + text);
        }

        // Plays the phone calling an Action URL on port 3039.
        public static async Task<string> ActionUrl(string query, string credentials = "30:38")
        {
            // A new client is made for each call, with a 2-second timeout. GetStringAsync throws
            // on a non-success status such as 401.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            return await client.GetStringAsync("http://127.0.0.1:3039/?" + query);
        }

        public void Dispose()
        {
            // Only the phone process is stopped.
            phone.Kill();
        }
    }

    [CollectionDefinition("Phone")]
    public class PhoneCollection : ICollectionFixture<PhoneFixture> { }
}

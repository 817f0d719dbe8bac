/*
 * Test helper that wires a Communication's callbacks to thread-safe collections and starts the
 * upgrade at once with thread id 7. Result then blocks until a completion arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using BelbeZa.Model;
using Xunit;

namespace BelbeZa.Tests
{
    /// <summary>
    /// Starts an upgrade as the window does and collects what it reports.
    /// </summary>
    public class Upgrade
    {
        /// <summary>
        /// Each completion is added as "type: message", for example "Success: Completed
        /// Successfully"; Result takes them in order, so a reused Communication yields its results
        /// one after another.
        /// </summary>
        public readonly BlockingCollection<string> Results = new BlockingCollection<string>();
        public readonly ConcurrentQueue<int> Progress = new ConcurrentQueue<int>();
        public readonly Communication Communication;

        public Upgrade(Communication communication, string hostName, byte[] file)
        {
            Communication = communication;
            communication.FirmwareUpgradeCompleted = (threadId, message, type) =>
                Results.Add(type + ": " + message);
            communication.FirmwareUpgradeProgress = (threadId, progress, message) => Progress.Enqueue(progress);
            communication.UpgradeFirmware(hostName, 7, file.ToList());
        }

        public string Result()
        {
            string result;
            // Waits up to 90 seconds; a missing result fails the assertion instead of hanging the
            // test.
            Assert.True(Results.TryTake(out result, TimeSpan.FromSeconds(90)), "no result");
            return result;
        }

        public static byte[] File(int length, int seed)
        {
            var bytes = new byte[length];
            // A fixed seed makes a given length and seed always produce the same bytes.
            new Random(seed).NextBytes(bytes);
            return bytes;
        }
    }
}

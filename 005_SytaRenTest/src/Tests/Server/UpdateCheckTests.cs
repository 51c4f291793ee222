/*
 * Starts the server from a copy of seed.json whose version field is replaced, then starts the
 * program and collects Unity's log messages. Once the program logs the 200 response to its version
 * request, the test checks whether a patcher launch was attempted and that no quit was requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SytaRen.ServerStandIn;
using UnityEngine;
using Xunit;

namespace SytaRen.Test.Tests.Server
{
    public class UpdateCheckTests
    {
        /// <summary>
        /// The program is 1.0.0. A newer server version takes the patcher branch, which finds no
        /// patcher beside the program and only warns; the program keeps running.
        /// </summary>
        [Theory]
        [InlineData("1.0.0", false)]
        [InlineData("1.1.0", true)]
        public void StartChecksTheServerVersion(string serverVersion, bool patcher)
        {
            var seed = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
            seed["version"] = serverVersion;
            // One file per version lives under TestProgram.Root, which is deleted when the process
            // exits.
            string seedFile = Path.Combine(TestProgram.Root, "seed-" + serverVersion + ".json");
            File.WriteAllText(seedFile, seed.ToString());
            using var server = BackEnd.Start(ServerProgram.Address, seedFile);
            using var program = ServerProgram.Start();
            var logs = new List<string>();
            // The handler is added after Start, but the version reply arrives only while frames
            // run below.
            Application.logMessageReceived += (message, stackTrace, type) => logs.Add(message);

            Assert.True(program.RunUntil(() => logs.Any(l => l.StartsWith("HTTP RESPONSE 200") && l.Contains("/api/v1/version"))));

            // The launch message appears only for the newer version, 1.1.0.
            Assert.Equal(patcher, logs.Any(l => l.StartsWith("Attempting to launch patcher")));
            Assert.False(PlayerLoopHost.QuitRequested);
        }
    }
}

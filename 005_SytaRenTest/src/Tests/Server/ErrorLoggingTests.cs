/*
 * Checks that errors logged through the program's error logger reach the test server's error log.
 * The server starts first and its Store is read under lock, then the program starts against the
 * same address and four errors are logged. Frames are pumped until exactly three matching entries
 * are stored: the repeated "BookMissing: 7" call adds no second entry, while the "BookMissing: 8"
 * call and the exception each add one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using SytaRen.ServerStandIn;
using SytaRen.Web;
using Xunit;

namespace SytaRen.Test.Tests.Server
{
    public class ErrorLoggingTests
    {
        [Fact]
        public void ErrorsReachTheServerOncePerNameInFiveMinutes()
        {
            using var server = BackEnd.Start(ServerProgram.Address);
            var store = server.Services.GetRequiredService<Store>();
            using var program = ServerProgram.Start();
            var logger = program.Resolve<IErrorLogger>();

            logger.LogError("BookMissing: 7", "Book 7 is not in the bundle.");
            logger.LogError("BookMissing: 7", "Book 7 is not in the bundle.");
            logger.LogError("BookMissing: 8", "Book 8 is not in the bundle.");
            logger.LogException(new InvalidOperationException("No page."));

            // The program logs errors of its own while it starts (no tracker service here).
            var names = new[] { "BookMissing", "System.InvalidOperationException" };
            List<JObject> Errors() => store.Read(s => s.Items("log/error").Where(e => names.Contains((string) e["error"])).ToList());
            // Waiting also for no open connections means a late extra upload would still be
            // counted before the assertions run. RunUntil returns false after its frame limit,
            // hence Assert.True.
            Assert.True(program.RunUntil(() => Errors().Count == 3 && !program.Resolve<IServerAPI>().HasActiveConnections()));
            var errors = Errors();
            // Sorting makes the check independent of the order in which uploads arrive.
            Assert.Equal(new[] { "BookMissing", "BookMissing", "System.InvalidOperationException" }, errors.Select(e => (string) e["error"]).OrderBy(n => n));
            // The stored "error" is the text before the colon, and "details" joins the full first
            // argument and the description with a newline.
            Assert.Equal(new[] { "BookMissing: 7\nBook 7 is not in the bundle.", "BookMissing: 8\nBook 8 is not in the bundle." },
                errors.Where(e => (string) e["error"] == "BookMissing").Select(e => (string) e["details"]).OrderBy(d => d));
            Assert.All(errors, e => Assert.Equal("sytaren-local", (string) e["client"]));
        }
    }
}

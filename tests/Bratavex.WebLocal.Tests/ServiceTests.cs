/*
 * These tests talk to an already running service, found through the port and folder in environment
 * variables, rather than starting a program of their own. One test installs the example app under
 * a unique name and starts it. Through the app's Caller and RunAsCaller methods, it then checks
 * that work is done under this test process's user id, and finally uninstalls the app. The other
 * test checks that the service refuses to quit and keeps answering.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Bratavex.WebLocal.Tests
{
    /// <summary>
    /// The /Service start, run as root under mono-service by tests/run, which gives its port and
    /// folder in WEBLOCAL_SERVICE_PORT and WEBLOCAL_SERVICE_DIR; these tests are its non-root
    /// clients (jobs 3, 12, 14).
    /// </summary>
    public class ServiceTests
    {
        static string Controller
        {
            get
            {
                string port = Environment.GetEnvironmentVariable("WEBLOCAL_SERVICE_PORT");
                // Failing here, rather than building a URL with no port, gives a clear message
                // when the tests run some other way.
                Assert.True(port != null, "the service runs through tests/run");
                return "http://localhost:" + port + "/Bratavex.WebLocal/Controller";
            }
        }

        /// <summary>
        /// The token's text is compared with the output of id -u and stat -c %u, so the assertions
        /// expect it to be the numeric user id.
        /// </summary>
        static readonly string Uid = WindowsIdentity.GetCurrent().Token.ToString();

        [Fact]
        public void TheService_RunsAServiceModeApp_AsItsNonRootClient()
        {
            JToken infos = WebLocal.Call(Controller, "ControllerGetInfos", new JObject());
            Assert.Equal("1.0.0.0", (string)infos["ServiceVersion"]);
            // The GUID suffix keeps each run's app folder distinct within the shared service
            // folder.
            string name = "service" + Guid.NewGuid().ToString("N");
            WebLocal.Call(Controller, "AppInstall", new { Name = name, Base64Data = WebLocal.ExampleApp() });
            Assert.True(Directory.Exists(Path.Combine(Environment.GetEnvironmentVariable("WEBLOCAL_SERVICE_DIR"), "Apps", name)));
            string uri = (string)WebLocal.Call(Controller, "AppStart", new { Name = name })["Uri"];

            // The expected reply joins the caller's uid, the key sent in X-ClientInstanceKey, and
            // False.
            Assert.Equal(Uid + " key False", (string)WebLocal.Call(uri, "Caller", new { AliveTimeout = 100 }, "key"));
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The command writes id -u into file + ".launched". Both that file and the FileName
            // file are then checked to be owned by this user.
            int pid = (int)WebLocal.Call(uri, "RunAsCaller", new { FileName = file, CommandLine = "id -u > '" + file + ".launched'" });
            Assert.True(pid > 0);
            Assert.Equal(Uid, Run("stat", "-c %u " + file));
            // The launched command finishes on its own time, so this waits up to 50 × 100 ms for
            // its output file to exist and be non-empty.
            for (int i = 0; i < 50 && (!File.Exists(file + ".launched") || new FileInfo(file + ".launched").Length == 0); i++)
                Thread.Sleep(100);
            Assert.Equal(Uid, File.ReadAllText(file + ".launched").Trim());
            Assert.Equal(Uid, Run("stat", "-c %u " + file + ".launched"));

            WebLocal.Call(Controller, "AppUninstall", new { Name = name });
            File.Delete(file);
            File.Delete(file + ".launched");
        }

        [Fact]
        public void ControllerQuit_IsRefusedInTheService()
        {
            // The refused call gets an error reply, and the next call shows the service kept
            // running.
            Assert.Equal("Invalid operation", Assert.Throws<WebException>(() => WebLocal.Call(Controller, "ControllerQuit", new JObject())).Message);
            Assert.NotNull(WebLocal.Call(Controller, "ControllerGetInfos", new JObject()));
        }

        static string Run(string command, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }
    }
}

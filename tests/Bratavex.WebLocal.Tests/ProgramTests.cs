/*
 * These tests start the built program in its own folder, as ControllerTests do, but drive its
 * lifecycle. They reload the controller from the Controller folder, quit the program, and start it
 * in /ServiceUserMode, where a SOAP client replaces the JSON calls. Replies to reload and quit may
 * be lost while the controller shuts down, so those calls swallow transport and parse errors, and
 * the tests then check the effect instead.
 */
using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using Bratavex.WebLocal.Controller.API.Contract;
using Bratavex.WebLocal.Tools.WCF;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Bratavex.WebLocal.Tests
{
    /// <summary>
    /// The program's own jobs: reload and quit in the standalone program, /ServiceUserMode
    /// (jobs 1, 2, 11, 12).
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void ControllerReload_LoadsTheHighestVersionFolder()
        {
            using (var program = new WebLocal())
            {
                // The first controller's DateStart is kept so that a later answer can be told
                // apart as coming from a new controller.
                DateTime started = (DateTime)program.Started()["DateStart"];
                string controllers = Path.Combine(program.Dir, "Controller");
                Directory.CreateDirectory(Path.Combine(controllers, "1.10.0"));
                foreach (string file in Directory.GetFiles(Path.Combine(controllers, "1.0.0.0")))
                    File.Copy(file, Path.Combine(controllers, "1.10.0", Path.GetFileName(file)));
                // Were the older version or the folder that is no version loaded, no controller
                // would answer.
                File.Delete(Path.Combine(controllers, "1.0.0.0", "Bratavex.WebLocal.Controller.dll"));
                Directory.CreateDirectory(Path.Combine(controllers, "9.latest"));
                // 1.9.2 is empty and sorts above 1.10.0 only when the names are compared as text,
                // so a text sort would pick a folder with nothing in it.
                Directory.CreateDirectory(Path.Combine(controllers, "1.9.2"));

                try
                {
                    program.Call("ControllerReload", new JObject());
                }
                catch (Exception e) when (e is WebException || e is JsonReaderException)
                {
                    // The controller may close before its reply is out; Mono's listener then
                    // cuts the reply off or appends an empty one of its own.
                }
                // The old controller may still answer while it closes.
                JToken reloaded = program.Started();
                // Waits up to 50 × 300 ms, about 15 s, for a DateStart later than the saved one.
                for (int i = 0; i < 50 && (DateTime)reloaded["DateStart"] <= started; i++)
                {
                    System.Threading.Thread.Sleep(300);
                    reloaded = program.Started();
                }
                // A later start date proves a new controller loaded, and the process still running
                // shows the reload happened inside the same program.
                Assert.True((DateTime)reloaded["DateStart"] > started);
                Assert.False(program.Process.HasExited);
            }
        }

        [Fact]
        public void ControllerQuit_EndsTheStandaloneProgram()
        {
            using (var program = new WebLocal())
            {
                program.Started();
                try
                {
                    program.Call("ControllerQuit", new JObject());
                }
                catch (Exception e) when (e is WebException || e is JsonReaderException)
                {
                }
                // Quit is judged only by the process ending within 30 s, since its reply may never
                // arrive.
                Assert.True(program.Process.WaitForExit(30000));
            }
        }

        [Fact]
        public void ServiceUserMode_AnswersTheProgramsOwnSOAPClient()
        {
            using (var program = new WebLocal("/ServiceUserMode"))
            {
                // UserModeController's client, at the address it builds.
                var uri = new Uri("http://localhost:" + program.Port + "/" + string.Format(Controller.Controller.PathControllerUserModeFormat, program.Process.Id) + "/");
                // The address combines the test port with PathControllerUserModeFormat filled with
                // this program's process id.
                var service = SOAPChannelFactory.CreateChannel<IService>(uri);
                ControllerInfos infos = null;
                // Retries while the endpoint is not yet listening, up to 100 waits of 300 ms. Once
                // the count is spent or the process has exited, the EndpointNotFoundException is
                // thrown instead.
                for (int i = 0; infos == null; i++)
                {
                    try
                    {
                        infos = service.ControllerGetInfos();
                    }
                    catch (EndpointNotFoundException) when (i < 100 && !program.Process.HasExited)
                    {
                        System.Threading.Thread.Sleep(300);
                    }
                }
                Assert.Equal("1.0.0.0", infos.ServiceVersion);

                Assert.Equal(AppStatus.Installed, service.AppInstall("user", WebLocal.ExampleApp()).Status);
                AppInfos started = service.AppStart("user");
                // Status is a flags value, so after AppStart the app reports both Installed and
                // Running.
                Assert.Equal(AppStatus.Installed | AppStatus.Running, started.Status);
                // The started app's own Uri takes the same JSON call form as the controller, and
                // Add with 40 and 2 returns 42.
                Assert.Equal(42, (int)WebLocal.Call(started.Uri.ToString(), "Add", new { A = 40, B = 2 }));
            }
        }
    }
}

using System;
using System.IO;
using System.Net;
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
                DateTime started = (DateTime)program.Started()["DateStart"];
                string controllers = Path.Combine(program.Dir, "Controller");
                Directory.CreateDirectory(Path.Combine(controllers, "1.10.0"));
                foreach (string file in Directory.GetFiles(Path.Combine(controllers, "1.0.0.0")))
                    File.Copy(file, Path.Combine(controllers, "1.10.0", Path.GetFileName(file)));
                // Were the older version or the folder that is no version loaded, no controller
                // would answer.
                File.Delete(Path.Combine(controllers, "1.0.0.0", "Bratavex.WebLocal.Controller.dll"));
                Directory.CreateDirectory(Path.Combine(controllers, "9.latest"));
                Directory.CreateDirectory(Path.Combine(controllers, "1.9.2"));

                try
                {
                    program.Call("ControllerReload", new JObject());
                }
                catch (WebException)
                {
                    // The controller may close before its reply is out.
                }
                JToken reloaded = program.Started();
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
                catch (WebException)
                {
                }
                Assert.True(program.Process.WaitForExit(30000));
            }
        }

        [Fact]
        public void ServiceUserMode_OpensItsSOAPHost()
        {
            using (var program = new WebLocal("/ServiceUserMode"))
            {
                string path = "Bratavex.WebLocal/ControllerUserMode/ProcessId" + program.Process.Id + "/";
                for (int i = 0; i < 100 && !program.Process.HasExited; i++)
                {
                    var request = (HttpWebRequest)WebRequest.Create("http://localhost:" + program.Port + "/" + path);
                    request.Method = "POST";
                    request.ContentType = "text/xml";
                    request.Headers["SOAPAction"] = "\"http://vendor.example/Bratavex.WebLocal/IService/ControllerGetInfos\"";
                    try
                    {
                        using (var stream = request.GetRequestStream())
                        using (var writer = new StreamWriter(stream))
                            writer.Write("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><ControllerGetInfos xmlns=\"http://vendor.example/Bratavex.WebLocal/\"/></s:Body></s:Envelope>");
                        request.GetResponse().Close();
                        return;
                    }
                    catch (WebException e) when (e.Response != null)
                    {
                        // A SOAP fault is an answer of the host (Mono's SOAP dispatch: README).
                        Assert.Contains("xml", e.Response.ContentType);
                        return;
                    }
                    catch (WebException)
                    {
                        System.Threading.Thread.Sleep(300);
                    }
                }
                Assert.Fail("the SOAP host did not answer");
            }
        }
    }
}

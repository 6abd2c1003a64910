/*
 * Each test starts a private copy of the standalone program through WebLocal, waits for its
 * controller with Started, then drives the controller's JSON API through Call. It checks replies,
 * error messages and the files left under the copy's Apps folder. Disposing the WebLocal at the
 * end of each using block kills the process and deletes its folder, so no test sees another's
 * installed apps.
 */
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Bratavex.WebLocal.Tests
{
    /// <summary>
    /// The standalone program's controller API (jobs 1, 5, 6, 7).
    /// </summary>
    public class ControllerTests
    {
        [Fact]
        public void ControllerGetInfos_ReportsTheControllerAndProgramVersions()
        {
            using (var program = new WebLocal())
            {
                JToken infos = program.Started();
                Assert.Equal("1.0.0.0", (string)infos["ControllerVersion"]);
                Assert.Equal("1.0.0.0", (string)infos["ServiceVersion"]);
                Assert.NotNull(infos["DateStart"]);
            }
        }

        [Fact]
        public void AppInstall_UnzipsUnderApps_AndAppGetInfosSaysInstalled()
        {
            using (var program = new WebLocal())
            {
                program.Started();
                // AppInstall sends the example app zipped as base64. A Status of 1 is expected
                // both here and from AppGetInfos, while a name that was never installed reports 0.
                Assert.Equal(1, (int)program.AppInstall("installed")["Status"]);
                Assert.True(File.Exists(Path.Combine(program.Dir, "Apps", "installed", "Bratavex.WebLocal.App.Example.dll")));
                JToken infos = program.Call("AppGetInfos", new { Name = "installed" });
                Assert.Equal(1, (int)infos["Status"]);
                Assert.Equal(0, (int)program.Call("AppGetInfos", new { Name = "other" })["Status"]);
            }
        }

        [Fact]
        public void AnInvalidAppName_GetsAnErrorReply_AndTheProgramGoesOn()
        {
            using (var program = new WebLocal())
            {
                program.Started();
                // Call turns an error reply into a WebException whose message is the reply body
                // parsed as JSON and printed, so a JSON string reply compares equal to the plain
                // text here.
                Assert.Equal("Empty AppName", Assert.Throws<WebException>(() => program.Call("AppGetInfos", new { Name = "" })).Message);
                Assert.Equal("Invalid AppName", Assert.Throws<WebException>(() => program.Call("AppInstall", new { Name = "", Base64Data = WebLocal.ExampleApp() })).Message);
                Assert.Equal("Invalid AppName", Assert.Throws<WebException>(() => program.Call("AppInstall", new { Name = "../escape", Base64Data = WebLocal.ExampleApp() })).Message);
                // The controller still answers after the three refused calls, which shows a bad
                // name ends only that request.
                Assert.NotNull(program.Call("ControllerGetInfos", new JObject()));
            }
        }

        [Fact]
        public void AppInstall_RefusesAnEntryThatLeavesTheAppFolder_AndLeavesNothingBehind()
        {
            using (var program = new WebLocal())
            {
                program.Started();
                string apps = Path.Combine(program.Dir, "Apps");
                string[] before = Directory.GetFileSystemEntries(apps);
                var e = Assert.Throws<WebException>(() => program.Call("AppInstall", new { Name = "evil", Base64Data = WebLocal.Zip("../../evil.dll", new byte[] { 1 }) }));
                Assert.StartsWith("Invalid entry name in archive", e.Message);
                // The unchanged Apps listing shows the refused archive left no "evil" folder
                // behind. The entry would resolve from Apps/evil through "../../" to the program
                // folder itself, which the next check covers.
                Assert.Equal(before, Directory.GetFileSystemEntries(apps));
                Assert.False(File.Exists(Path.Combine(program.Dir, "evil.dll")));
            }
        }
    }
}

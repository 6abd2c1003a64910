/*
 * Drives the standalone program over HTTP through the WebLocal test helper. Each test installs and
 * starts the example app under its own name, then calls the program's methods and the app's
 * methods at the app's Uri. Page acts as a browser page on the app's event endpoint, so tests can
 * read the app's calls to the page and push answers back. The rule test compiles small sources to
 * temporary DLLs, zips and installs each as an app, and checks the message with which AppStart
 * refuses it.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CSharp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Bratavex.WebLocal.Tests
{
    /// <summary>
    /// Apps in the standalone program: the example app of App.Interface, installed from its zip
    /// (jobs 6-10, 13-16).
    /// </summary>
    public class AppTests
    {
        /// <summary>
        /// Returns AppStart's reply, the app's infos with Status, Uri, UriEvent, AppLifetime and
        /// ListMethod.
        /// </summary>
        static JToken Start(WebLocal program, string name)
        {
            program.Started();
            program.AppInstall(name);
            return program.Call("AppStart", new { Name = name });
        }

        [Fact]
        public void AppStart_HostsTheApp_AndAppGetInfosSaysTheSame()
        {
            using (var program = new WebLocal())
            {
                JToken started = Start(program, "started");
                // A running app reports Status 3. After AppStop or a refused start, the app
                // reports 1.
                Assert.Equal(3, (int)started["Status"]);
                var uri = new Uri((string)started["Uri"]);
                // The app listens on its own port, not the program's.
                Assert.NotEqual(program.Port, uri.Port);
                // The event endpoint is the app's Uri plus one fixed path segment.
                Assert.Equal((string)started["Uri"] + "/e-v-e-n-t", (string)started["UriEvent"]);
                // This matches the [AppLifetime(1)] attribute on IExample.
                Assert.Equal(1, (int)started["AppLifetime"]);
                // Methods are listed sorted by name, each with its parameter names in declared
                // order.
                Assert.Equal(new[] { "Add(A,B)", "Ask(Question)", "Caller(AliveTimeout)", "RunAsCaller(FileName,CommandLine)", "Versions()" },
                             started["ListMethod"].Select(m => m["Name"] + "(" + string.Join(",", m["InputParameters"]) + ")"));
                // AppGetInfos returns exactly the JSON that AppStart did.
                Assert.Equal(started.ToString(), program.Call("AppGetInfos", new { Name = "started" }).ToString());
                // Started again, the running app answers as it is, in its one domain.
                Assert.Equal(started.ToString(), program.Call("AppStart", new { Name = "started" }).ToString());
            }
        }

        [Fact]
        public void TheAppsMethods_AnswerAtItsUri()
        {
            using (var program = new WebLocal())
            {
                string uri = (string)Start(program, "calls")["Uri"];
                // Parameters bind by name, so member order does not matter: 40 + 2 gives 42, and B
                // = -3 with A = 2 gives -1.
                Assert.Equal(42, (int)WebLocal.Call(uri, "Add", new { A = 40, B = 2 }));
                Assert.Equal(-1, (int)WebLocal.Call(uri, "Add", new { B = -3, A = 2 }));
            }
        }

        [Fact]
        public void TheAppsContext_GivesVersionsAndTheCaller()
        {
            using (var program = new WebLocal())
            {
                JToken app = Start(program, "context");
                Assert.Equal("1.0.0.0 1.0.0.0", (string)WebLocal.Call((string)app["Uri"], "Versions", new { }));

                // The page's first poll is already pending before Caller runs, carrying the key
                // page-1.
                var page = new Page((string)app["UriEvent"], "page-1");
                // The last argument is the client instance key that the call carries.
                Task<JToken> caller = Task.Run(() => WebLocal.Call((string)app["Uri"], "Caller", new { AliveTimeout = 10000 }, "page-1"));
                // The first poll must end before the next one starts, because the endpoint serves
                // one request at a time. The second poll then runs in the background while Caller
                // is still waiting.
                page.Polling.Wait();
                Task.Run(() => page.Peek());
                Assert.Equal(WindowsIdentity.GetCurrent().Token + " page-1 True", (string)caller.Result);
                // A key that no page polls is reported as not alive once the short AliveTimeout of
                // 100 has passed.
                Assert.Equal(WindowsIdentity.GetCurrent().Token + " gone False", (string)WebLocal.Call((string)app["Uri"], "Caller", new { AliveTimeout = 100 }, "gone"));
            }
        }

        [Fact]
        public void Events_ReachThePage_AndItsAnswersTheApp()
        {
            using (var program = new WebLocal())
            {
                JToken app = Start(program, "events");
                var page = new Page((string)app["UriEvent"], "page-2");
                {
                    Task<JToken> ask = Task.Run(() => WebLocal.Call((string)app["Uri"], "Ask", new { Question = "why?" }, "page-2"));
                    // Notify arrives first and Answer second, as queued calls on page-2's polls.
                    // Notify is void, so it has no FunctionResultUID. Answer carries a UID and its
                    // result type, and the page must echo that UID when it pushes a value.
                    JToken notify = page.Next(), answer = page.Next();
                    Assert.Equal("Notify", (string)notify["MethodName"]);
                    Assert.Equal(new[] { "why?" }, notify["Args"].Select(x => (string)x));
                    Assert.Null((string)notify["FunctionResultUID"]);
                    Assert.Equal("Answer", (string)answer["MethodName"]);
                    Assert.StartsWith("System.String,", (string)answer["FunctionResultTypeId"]);
                    // Pushing a value under Answer's UID makes page.Answer return it, so Ask
                    // yields "because".
                    page.Push(new { UID = (string)answer["FunctionResultUID"], Value = "because" });
                    Assert.Equal("because", (string)ask.Result);

                    ask = Task.Run(() => WebLocal.Call((string)app["Uri"], "Ask", new { Question = "how?" }, "page-2"));
                    page.Next();
                    // A pushed Exception in place of a Value reaches the app as a
                    // JavascriptException with Message, Url and Line, which Ask then formats.
                    page.Push(new { UID = (string)page.Next()["FunctionResultUID"], Exception = new { Message = "boom", Url = "page.js", Line = 3, StackTrace = "at page.js:3" } });
                    Assert.Equal("JavascriptException: boom (page.js:3)", (string)ask.Result);

                    ask = Task.Run(() => WebLocal.Call((string)app["Uri"], "Ask", new { Question = "when?" }, "page-2"));
                    // The page reads both calls but pushes nothing, so Answer's EventResultTimeout
                    // of 10 runs out and Ask returns its TimeoutException text.
                    page.Next();
                    page.Next();
                    Assert.Equal("TimeoutException", (string)ask.Result);
                }
            }
        }

        [Fact]
        public void AppStop_StopsTheApp_AndAppUninstallRemovesIt()
        {
            using (var program = new WebLocal())
            {
                string uri = (string)Start(program, "stopped")["Uri"];
                // Once stopped, the app's Uri no longer answers, and the call fails with a
                // WebException within the 5000 timeout.
                Assert.Equal(1, (int)program.Call("AppStop", new { Name = "stopped" })["Status"]);
                Assert.Throws<WebException>(() => WebLocal.Call(uri, "Add", new { A = 1, B = 1 }, null, 5000));
                Assert.Equal(1, (int)program.Call("AppGetInfos", new { Name = "stopped" })["Status"]);

                // Installed as given, used under either case.
                Assert.Equal(3, (int)Start(program, "MyNote")["Status"]);
                Assert.Equal(0, (int)program.Call("AppUninstall", new { Name = "mynote" })["Status"]);
                // Apps holds one folder per installed app, named by the app name, so after the
                // uninstall only the stopped app's folder is left.
                Assert.Equal(new[] { "stopped" }, Directory.GetDirectories(Path.Combine(program.Dir, "Apps")).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void AnAppNotPolledForItsLifetime_IsStopped_ThenTheProgramQuits()
        {
            using (var program = new WebLocal())
            {
                // The app has a lifetime of 1 and no page polls it, so the program stops it by
                // itself. The loop checks its status every 5 seconds for at most 40 rounds.
                Start(program, "lifetime");
                for (int i = 0; (int)program.Call("AppGetInfos", new { Name = "lifetime" })["Status"] == 3; i++)
                {
                    Assert.True(i < 40, "the app still runs after its lifetime");
                    Thread.Sleep(5000);
                }
                // With no app left running, the program's process exits by itself.
                Assert.True(program.Process.WaitForExit(150000), "the program goes on with no running app");
            }
        }

        [Fact]
        public void AppStart_RefusesAnAppThatBreaksTheRules_AndTheProgramGoesOn()
        {
            // Each case pairs an app source with the exact message AppStart must fail with. In
            // turn, the sources break these rules: exactly one AppInterface class, an interface,
            // exactly one interface, a parameterless constructor, at least one method, unique
            // method names in the interface and in the event interface, and no out parameter.
            var cases = new[]
            {
                Tuple.Create("public class NoApp { }", "No derived class found for type Bratavex.WebLocal.App.Interface.AppInterface"),
                Tuple.Create("public interface I { int A(); } public class X : AppInterface, I { public int A() { return 1; } } public class Y : X { }", "Several derived classes found for type Bratavex.WebLocal.App.Interface.AppInterface"),
                Tuple.Create("public class X : AppInterface { }", "Interface required for type X"),
                Tuple.Create("public interface I { int A(); } public interface J { } public class X : AppInterface, I, J { public int A() { return 1; } }", "Several interfaces for type X"),
                Tuple.Create("public interface I { int A(); } public class X : AppInterface, I { X(int a) { } public int A() { return 1; } }", "Constructor without argument required for type Bratavex.WebLocal.App.Interface.AppInterface"),
                Tuple.Create("public interface I { } public class X : AppInterface, I { }", "Method required in interface I"),
                Tuple.Create("public interface I { int A(); int A(int b); } public class X : AppInterface, I { public int A() { return 1; } public int A(int b) { return b; } }", "Two methods with same name found in interface I (A)"),
                Tuple.Create("public interface I { void A(out int b); } public class X : AppInterface, I { public void A(out int b) { b = 1; } }", "Invalid parameter definition. Name : b. Method : A"),
                Tuple.Create("public interface E { void A(); void A(int b); } [Event(typeof(E))] public interface I { int A(); } public class X : AppInterface, I { public int A() { return 1; } }", "Two methods with same name found in interface E (A)"),
            };
            using (var program = new WebLocal())
            {
                program.Started();
                for (int i = 0; i < cases.Length; i++)
                {
                    string name = "rule" + i;
                    // Each case is installed under its own name from a zip that holds its compiled
                    // DLL.
                    program.Call("AppInstall", new { Name = name, Base64Data = WebLocal.Zip(name + ".dll", Compile(cases[i].Item1)) });
                    // The refusal arrives as a WebException carrying the expected message, and the
                    // app stays at Status 1.
                    Assert.Equal(cases[i].Item2, Assert.Throws<WebException>(() => program.Call("AppStart", new { Name = name })).Message);
                    Assert.Equal(1, (int)program.Call("AppGetInfos", new { Name = name })["Status"]);
                }
                // After every refusal, the program still answers its own calls.
                Assert.NotNull(program.Call("ControllerGetInfos", new JObject()));
            }
        }

        static byte[] Compile(string source)
        {
            // GetTempFileName creates an empty temp file. The DLL is written next to it, under
            // that name plus .dll.
            string dll = Path.GetTempFileName() + ".dll";
            var options = new CompilerParameters(new[] { "System.dll", WebLocal.AppInterfaceDll }, dll);
            // Every source gets the App.Interface namespace in scope and compiles against
            // System.dll and the App.Interface DLL.
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, "using Bratavex.WebLocal.App.Interface; " + source);
            // A compile error fails the test here, so it cannot pass as one of the expected
            // refusals.
            Assert.Empty(result.Errors);
            byte[] data = File.ReadAllBytes(dll);
            File.Delete(dll);
            return data;
        }

        /// <summary>
        /// A page that polls the app's event endpoint with its own client instance key: its
        /// first poll runs at once in the background, so that the app finds the page, then it
        /// polls again only for more calls (Mono serves that endpoint one request at a time).
        /// </summary>
        sealed class Page
        {
            readonly string uriEvent, key;
            /// <summary>
            /// Calls already read from a poll but not yet handed out by Next.
            /// </summary>
            readonly Queue<JToken> calls = new Queue<JToken>();
            /// <summary>
            /// The first, background poll. Next uses its result once and then sets it to null.
            /// </summary>
            public Task<JToken> Polling;

            public Page(string uriEvent, string key)
            {
                this.uriEvent = uriEvent;
                this.key = key;
                Polling = Task.Run(() => Peek());
                // Gives the background poll a second to reach the app before the test makes its
                // first call.
                Thread.Sleep(1000);
            }

            public JToken Peek()
            {
                return WebLocal.Call(uriEvent, "Peek", new { }, key);
            }

            public JToken Next()
            {
                while (calls.Count == 0)
                {
                    // A poll that returns no calls is followed by another one, so Next blocks
                    // until the app calls the page.
                    foreach (JToken call in (Polling != null ? Polling.Result : Peek())["ListCallObject"])
                        calls.Enqueue(call);
                    Polling = null;
                }
                return calls.Dequeue();
            }

            public void Push(object Value)
            {
                // The pushed object holds either UID and Value or UID and Exception, and it is
                // sent under a member named Value.
                WebLocal.Call(uriEvent, "PushFunctionResult", new { Value }, key);
            }
        }
    }
}

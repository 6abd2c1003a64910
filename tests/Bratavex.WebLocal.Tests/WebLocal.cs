/*
 * WebLocal copies the built program into a fresh temp folder, writes a Mono registry file giving a
 * new service name its own ClientPort, and starts the copy under mono. Tests then wait with
 * Started and talk to its controller through Call, which sends arguments as JSON and returns the
 * reply's Method + "Result" member. ExampleApp and Zip build the base64 zip archives that
 * AppInstall takes. Dispose kills the process if it is still running and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Bratavex.WebLocal.Tests
{
    /// <summary>
    /// A copy of the built program in a folder of its own, started with mono as its users start it,
    /// on a port of its own (the registry's ClientPort for its service name).
    /// </summary>
    sealed class WebLocal : IDisposable
    {
        /// <summary>
        /// Five levels above the test binaries' folder is taken as the repository root, from which
        /// the program and example app build outputs are found.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        /// <summary>
        /// The name of the test output's parent folder is taken as the build configuration, so
        /// copies come from the matching configuration's net48 folders.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        /// <summary>
        /// Each test process draws ports from its own block of ten. For example, process id 12345
        /// gives 4800 + 345 × 10 = 8250, so its first instance gets 8251.
        /// </summary>
        static int NextPort = 4800 + Process.GetCurrentProcess().Id % 1000 * 10;

        public readonly string Dir;
        public readonly int Port;
        public readonly Process Process;

        public WebLocal(string Switch = "")
        {
            Dir = Path.Combine(Path.GetTempPath(), "weblocal-" + Guid.NewGuid());
            Copy(Path.Combine(Root, "002_BratavexWebLocal", "bin", Configuration, "net48"), Dir);
            // Interlocked.Increment keeps ports distinct when instances are constructed in
            // parallel within the same test process.
            Port = Interlocked.Increment(ref NextPort);
            string name = "Test" + Port;
            // The service name is lowercased in the path, so "Test8251" becomes "test8251".
            string parameters = Path.Combine(Dir, "registry", "LocalMachine", "system", "currentcontrolset", "services", name.ToLowerInvariant(), "parameters");
            Directory.CreateDirectory(parameters);
            // The values file follows the layout under MONO_REGISTRY_PATH, so when the program
            // reads ClientPort for its service name it gets Port.
            File.WriteAllText(Path.Combine(parameters, "values.xml"), "<values><value name=\"ClientPort\" type=\"int\">" + Port + "</value></values>");

            // Switch is empty for the standalone program or, for example, "/ServiceUserMode".
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} /ServiceName={2}", Path.Combine(Dir, "Bratavex.WebLocal.exe"), Switch, name)) { UseShellExecute = false };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
            Process = Process.Start(start);
        }

        public string Controller
        {
            get { return "http://localhost:" + Port + "/Bratavex.WebLocal/Controller"; }
        }

        /// <summary>
        /// Calls the controller until it answers.
        /// </summary>
        public JToken Started()
        {
            // Tries every 300 ms. An empty reply (null) is retried until i reaches 100 and then
            // returned anyway. A WebException that is not an HTTP error reply is swallowed only
            // while i < 100 and the process is alive. An HTTP error reply escapes at once.
            for (int i = 0; ; i++)
            {
                try
                {
                    JToken infos = Call("ControllerGetInfos", new JObject());
                    if (infos != null || i == 100)
                        return infos;
                }
                catch (WebException e) when (e.Status != WebExceptionStatus.ProtocolError && i < 100 && !Process.HasExited)
                {
                }
                Thread.Sleep(300);
            }
        }

        public JToken Call(string Method, object Arguments)
        {
            return Call(Controller, Method, Arguments);
        }

        public JToken AppInstall(string Name)
        {
            return Call("AppInstall", new { Name, Base64Data = ExampleApp() });
        }

        /// <summary>
        /// POSTs the arguments as wrapped JSON and returns the unwrapped result. An error reply
        /// throws a WebException whose message is the reply's body.
        /// </summary>
        public static JToken Call(string Uri, string Method, object Arguments, string ClientInstanceKey = null, int Timeout = 60000)
        {
            // Trailing slashes are trimmed so that a Uri ending in "/" still yields a single
            // separator before the method name.
            var request = (HttpWebRequest)WebRequest.Create(Uri.TrimEnd('/') + "/" + Method);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = Timeout;
            if (ClientInstanceKey != null)
                request.Headers["X-ClientInstanceKey"] = ClientInstanceKey;
            // Arguments may be an anonymous object or a JObject, and either becomes the UTF-8 JSON
            // body.
            byte[] body = Encoding.UTF8.GetBytes(JToken.FromObject(Arguments).ToString());
            using (var stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            try
            {
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string text = reader.ReadToEnd();
                    // The result is read from the member named after the method plus "Result", for
                    // example AddResult for Add. An empty body gives null.
                    return text.Length == 0 ? null : JObject.Parse(text)[Method + "Result"];
                }
            }
            catch (WebException e) when (e.Response != null)
            {
                using (var reader = new StreamReader(e.Response.GetResponseStream()))
                    throw new WebException(JToken.Parse(reader.ReadToEnd()).ToString(), e.Status);
            }
        }

        public static string ExampleApp()
        {
            return Zip("Bratavex.WebLocal.App.Example.dll", File.ReadAllBytes(Path.Combine(Root, "003_BratavexWebLocalAppInterface", "example", "bin", Configuration, "net48", "Bratavex.WebLocal.App.Example.dll")));
        }

        public static string Zip(string EntryName, byte[] Data)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen true keeps the MemoryStream usable after the archive is disposed.
                // Disposing the archive first writes the rest of the zip, so ToArray returns a
                // complete archive.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                using (var entry = zip.CreateEntry(EntryName).Open())
                    entry.Write(Data, 0, Data.Length);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static string AppInterfaceDll
        {
            get { return Path.Combine(Root, "003_BratavexWebLocalAppInterface", "bin", Configuration, "net48", "Bratavex.WebLocal.App.Interface.dll"); }
        }

        /// <summary>
        /// Copies files and then subfolders recursively, creating each target folder first.
        /// </summary>
        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        public void Dispose()
        {
            if (!Process.HasExited)
                Process.Kill();
            // Waiting after Kill makes sure the process has ended before its folder is deleted.
            Process.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }
}

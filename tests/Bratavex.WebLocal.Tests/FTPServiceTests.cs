/*
 * FTPServer starts a python3 pyftpdlib process on a free loopback port, serving a fresh temp
 * folder. xUnit's class fixture shares that one server with every test in FTPServiceTests. Each
 * test writes or reads files straight in the server's folder and exercises FTPService against it,
 * using distinct file names so the tests do not depend on their order. Dispose kills the server
 * and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Net40Utils.FTP;
using Xunit;

namespace Bratavex.WebLocal.Tests
{
    /// <summary>
    /// A real FTP server on loopback (Debian's python3-pyftpdlib), serving a folder of its own
    /// to anonymous users with write access.
    /// </summary>
    public sealed class FTPServer : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid());
        public readonly string Url;
        readonly Process server;

        public FTPServer()
        {
            Directory.CreateDirectory(Dir);
            // Binding to port 0 lets the system pick a free port. The listener is stopped at once
            // so that pyftpdlib can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = Process.Start(new ProcessStartInfo("python3", string.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -w -d \"{1}\"", port, Dir)) { UseShellExecute = false, RedirectStandardError = true });
            // Standard error is redirected and read asynchronously into an empty handler, so the
            // server's log output is drained and dropped rather than filling the pipe.
            server.ErrorDataReceived += delegate { };
            server.BeginErrorReadLine();
            Url = "ftp://127.0.0.1:" + port;
            // Polls until a TCP connection succeeds. Each SocketException waits 200 ms, and the
            // filter stops catching once i reaches 50, so after about ten seconds the 51st failure
            // escapes the constructor.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        break;
                }
                catch (SocketException) when (i < 50)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// Net40Utils.FTP against the real server (job 18).
    /// </summary>
    public class FTPServiceTests : IClassFixture<FTPServer>
    {
        readonly FTPServer server;
        readonly FTPService ftp;

        public FTPServiceTests(FTPServer server)
        {
            this.server = server;
            ftp = new FTPService(server.Url, new NetworkCredential("anonymous", "test@localhost"));
        }

        /// <summary>
        /// Creates the file directly in the served folder and returns its bare name, which
        /// FTPService takes as a path relative to the server root.
        /// </summary>
        string Remote(string name, string text)
        {
            File.WriteAllText(Path.Combine(server.Dir, name), text);
            return name;
        }

        [Fact]
        public void GetListFiles_ListsTheFolder_OrTheNamesWithTheExtension()
        {
            Remote("list-a.csv", "a");
            Remote("list-b.txt", "b");
            // The folder also holds files written by the other tests, so the checks use Contains
            // rather than an exact list. The ".csv" filter must keep list-a.csv and drop
            // list-b.txt.
            Assert.Contains("list-a.csv", ftp.GetListFiles());
            Assert.Contains("list-b.txt", ftp.GetListFiles());
            Assert.Contains("list-a.csv", ftp.GetListFiles(".csv"));
            Assert.DoesNotContain("list-b.txt", ftp.GetListFiles(".csv"));
        }

        [Fact]
        public void TransfertFile_UploadsTheFileUnderItsOwnName()
        {
            string local = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            File.WriteAllText(local, "uploaded");
            // The upload keeps the local file's GUID-based name, so the assertion reads it back
            // from the server folder under Path.GetFileName(local).
            ftp.TransfertFile(local);
            File.Delete(local);
            Assert.Equal("uploaded", File.ReadAllText(Path.Combine(server.Dir, Path.GetFileName(local))));
        }

        [Fact]
        public void DownloadFile_WritesTheRemoteFile_AndReturnsItsPath()
        {
            string destination = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Assert.Equal(destination, ftp.DownloadFile(Remote("download.bin", "downloaded"), destination));
            Assert.Equal("downloaded", File.ReadAllText(destination));
            File.Delete(destination);
        }

        [Fact]
        public void DeleteFile_RemovesTheRemoteFile()
        {
            ftp.DeleteFile(Remote("delete.txt", "x"));
            Assert.False(File.Exists(Path.Combine(server.Dir, "delete.txt")));
        }

        [Fact]
        public void DownloadingAMissingFile_ThrowsItsOwnException_WithTheFTPError()
        {
            // Assert.Throws requires exactly Exception, not a subclass. Its InnerException must be
            // a WebException whose FTP response carries status 550, ActionNotTakenFileUnavailable.
            var e = Assert.Throws<Exception>(() => ftp.DownloadFile("missing.txt", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())));
            Assert.Equal("Erreur lors de l'enregistrement du fichier à partir du FTP.", e.Message);
            Assert.Equal(FtpStatusCode.ActionNotTakenFileUnavailable, ((FtpWebResponse)Assert.IsType<WebException>(e.InnerException).Response).StatusCode);
        }
    }
}

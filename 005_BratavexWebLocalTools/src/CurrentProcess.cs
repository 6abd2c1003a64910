using System.Diagnostics;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Bratavex.WebLocal.Tools
{
    public class CurrentProcess
    {
	static CurrentProcess _Singleton;
	public int PID   { get; private set; }
	public string FileName { get; private set; }
	public string Path { get { return System.IO.Path.GetDirectoryName(FileName); } }
	public int SessionId { get; private set; }
	public Version Version { get; private set; }

	/// <summary>
	/// Built on first read and cached for the life of the process. Later reads return the same
	/// instance without querying the process again.
	/// </summary>
	public static CurrentProcess Singleton {
	    get {
		if (_Singleton != null) return _Singleton;
		using (var P = Process.GetCurrentProcess()) {
		    // The program's own executable, in every domain, is named by its configuration file
		    // (under Mono, MainModule is the runtime).
		    var FileName = System.IO.Path.ChangeExtension(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, null);
		    var R = new CurrentProcess { PID = P.Id, FileName = FileName, SessionId = GetSessionId(P.Id),
			Version = new Version(FileVersionInfo.GetVersionInfo(FileName).FileVersion)
		    };
		    _Singleton = R;
		    return R;
		}
	    }
	}

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool ProcessIdToSessionId(int dwProcessId, out int pSessionId);

	/// <summary>
	/// The session of a process (Process.SessionId is 0 for every process under Mono).
	/// </summary>
	public static int GetSessionId(int PID)
	{
	    int SessionId;
	    if (!ProcessIdToSessionId(PID, out SessionId))
		throw new Win32Exception();
	    return SessionId;
	}
    }
}

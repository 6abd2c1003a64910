using System.Diagnostics;
using System;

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

		    var R = new CurrentProcess { PID = P.Id, FileName = P.MainModule.FileName, SessionId = P.SessionId,
			Version = new Version(P.MainModule.FileVersionInfo.FileVersion)
		    };
		    _Singleton = R;
		    return R;
		}
	    }
	}
    }
}

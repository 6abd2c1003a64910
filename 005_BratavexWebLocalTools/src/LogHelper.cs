/*
 * Writes diagnostic messages to the trace listeners with an "LWL - " prefix. Errors also go to the
 * Windows event log as one entry holding the message and stack trace of each exception in the
 * inner chain, separated by "---".
 */
using System;
using System.Diagnostics;

namespace Bratavex.WebLocal.Tools
{
    public static class LogHelper
    {
	public static void WriteActivity(string format, params object[] args)
	{
	    var msg = string.Format(format, args);
	    System.Diagnostics.Trace.WriteLine("LWL - " + msg);
	}

	public static void WriteError(string From, Exception exception)
	{
	    System.Diagnostics.Trace.WriteLine("LWL - Error from " + From + ": " + exception.Message);
	    var Trace = new System.Text.StringBuilder();
	    Trace.AppendLine("Error from " + From);
	    var First = true;
	    var ex = exception;
	    do {
		if (!First)
		    Trace.AppendLine("---");
		Trace.AppendLine(ex.Message);
		Trace.AppendLine(ex.StackTrace);
		First = false;
		var iex = ex.InnerException;
		ex = iex;
	    } while (ex != null);

	    // Failures writing to the event log are ignored, since the message has already gone to
	    // trace.
	    try {
		using (System.Diagnostics.EventLog L = new System.Diagnostics.EventLog()) {
		    L.Source = "Bratavex.WebLocal";
		    L.WriteEntry(Trace.ToString(), EventLogEntryType.Error);
		}
	    } catch { }
	}
    }
}

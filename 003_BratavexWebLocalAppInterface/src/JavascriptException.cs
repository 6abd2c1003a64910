/*
 * Carries a script error's message, source Url, Line and script stack text, and keeps those fields
 * intact through binary serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Bratavex.WebLocal.App.Interface
{
    /// <summary>
    /// Serializable with its Url, Line and JSStackTrace: it reaches the app through the remoting
    /// proxy of its event contract.
    /// </summary>
    [Serializable]
    public class JavascriptException : Exception
    {
        /// <summary>
        /// Only the message is set here, so Url and JSStackTrace start null and Line starts at zero
        /// until the setters run.
        /// </summary>
        public JavascriptException(string Message)
            : base(Message)
        {
        }

        /// <summary>
        /// The runtime calls this constructor during deserialization. The keys must match
        /// GetObjectData, or the missing entry throws SerializationException.
        /// </summary>
        protected JavascriptException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            Url = info.GetString("Url");
            Line = info.GetInt32("Line");
            JSStackTrace = info.GetString("JSStackTrace");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Calling the base first stores the message and the .NET stack trace alongside the
            // three script fields.
            base.GetObjectData(info, context);
            info.AddValue("Url", Url);
            info.AddValue("Line", Line);
            info.AddValue("JSStackTrace", JSStackTrace);
        }

        public string Url
        {
            get;
            set;
        }

        public int Line
        {
            get;
            set;
        }

        public string JSStackTrace
        {
            get;
            set;
        }
    }
}

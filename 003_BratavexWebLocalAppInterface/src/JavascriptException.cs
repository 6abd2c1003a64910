using System;

namespace Bratavex.WebLocal.App.Interface
{
    public class JavascriptException : Exception
    {
        /// <summary>
        /// Url, Line and JSStackTrace stay null or zero until set after construction.
        /// </summary>
        public JavascriptException(string Message)
            : base(Message)
        {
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

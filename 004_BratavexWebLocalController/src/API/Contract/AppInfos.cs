/*
 * Data contracts returned to API callers that describe one app: its status flags and, while it is
 * running, its address, event address, callable methods and lifetime.
 */
using System;

namespace Bratavex.WebLocal.Controller.API.Contract
{
    public class AppInfos
    {
        public AppStatus Status { get; set; }
        public Uri Uri { get; set; }
        public Method[] ListMethod { get; set; }
        public Uri UriEvent { get; set; }
        public int? AppLifetime { get; set; }

        public class Method
        {
            public string Name { get; set; }
            public string[] InputParameters { get; set; }
        }
    }
}

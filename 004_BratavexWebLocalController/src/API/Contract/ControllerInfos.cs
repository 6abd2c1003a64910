/*
 * Data contract that reports the controller and service version strings and when the API service
 * was created.
 */
using System;

namespace Bratavex.WebLocal.Controller.API.Contract
{
    public class ControllerInfos
    {
        public string ControllerVersion { get; set; }
        public string ServiceVersion { get; set; }
        public DateTime DateStart { get; set; }
    }
}

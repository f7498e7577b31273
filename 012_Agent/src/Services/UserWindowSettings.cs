/*
 * Plain settings holder for a window: a URL, a timeout, a height and width, and a WindowPosition,
 * with no logic of its own.
 */
using Agent.Services;
using Torvabex.Client.Common;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Interop;
using Agent;
using Torvabex.Client.Windowing;
using Torvabex.Client.Common.Logging;
using Agent.Controllers;
using Agent.State;



namespace Agent.Services
{
    public class UserWindowSettings
    {
        public string Url { get; set; }
        public int Timeout { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
        public WindowPosition Position { get; set; }
    }
}

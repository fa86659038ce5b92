using System;

namespace InstallerCommon
{
    /// <summary>
    /// A progress report from the installing code, handed to the window's progress callbacks.
    /// </summary>
    public class ControlEventArgs : EventArgs
    {
        public string Text { get; set; }
        public int Percent { get; set; }
        // Reports at the window's log level or above also go to its log callback.
        public int DebugLevel { get; set; }
    }
}

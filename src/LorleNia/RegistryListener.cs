using System;
using System.Diagnostics;

namespace LorleNia
{
    public delegate void ProcessDelegate();

    /// <summary>
    /// starts the helper beside the plug-in and tells when it ends
    /// </summary>
    class RegistryListener
    {
        private Process _Process;
        private int _IsAvaliable;
        private string _Reason = "";

        /// <summary>
        /// raised once, when the helper ends
        /// </summary>
        public event ProcessDelegate ProcessEvent;

        public RegistryListener(string processPath, string folder)
        {
            try
            {
                _Process = new Process();
                _Process.StartInfo.FileName = processPath;
                _Process.StartInfo.Arguments = folder;
                _Process.StartInfo.UseShellExecute = false;
                _Process.StartInfo.CreateNoWindow = true;
                _Process.EnableRaisingEvents = true;
                _Process.Exited += OnExited;
                _IsAvaliable = 1;
                _Process.Start();
            }
            catch (System.Exception ex)
            {
                _IsAvaliable = 0;
                _Reason = "cannot start " + processPath + ": " + ex.Message;
            }
        }

        /// <summary>
        /// 1 while the helper runs, 0 when it could not start or has ended; reading 0 logs why
        /// </summary>
        public int IsAvaliable
        {
            get
            {
                if (_IsAvaliable == 0)
                {
                    LogHelper.WriteLog("RegistryListener: " + _Reason);
                }
                return _IsAvaliable;
            }
        }

        private void OnExited(object sender, EventArgs e)
        {
            _IsAvaliable = 0;
            _Reason = _Process.StartInfo.FileName + " has ended";
            ProcessDelegate handler = ProcessEvent;
            if (null != handler)
            {
                handler();
            }
        }
    }
}

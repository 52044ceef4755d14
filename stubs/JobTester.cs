// Stand-in for Fenlalio.CommonLibrary's job tester: a window that drives an IDebugableJob by hand.
using System;
using System.Windows.Forms;
using Fenlalio.CommonLibrary.WindowsServicesBase.DebugableJob;

namespace Fenlalio.CommonLibrary.WindowsServicesBase.Tester
{
    public class JobTester : Form
    {
        private readonly Label _status = new Label { Dock = DockStyle.Bottom, Height = 100 };
        private string _state = "Stopped";
        private string _lastRound = "none";

        public JobTester(IDebugableJob job)
        {
            Text = string.Format("Job tester: {0}", job.GetType().Name);
            Width = 520;
            Height = 200;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
            AddButton(buttons, "Start", () => { job.Start(); _state = "Started"; });
            AddButton(buttons, "Pause", () => { job.Pause(); _state = "Paused"; });
            AddButton(buttons, "Stop", () => { job.Stop(); _state = "Stopped"; });
            AddButton(buttons, "Run now", () =>
            {
                try
                {
                    job.Execute();
                    _lastRound = string.Format("succeeded at {0:T}", DateTime.Now);
                }
                catch (Exception ex)
                {
                    _lastRound = string.Format("failed at {0:T}: {1}", DateTime.Now, ex.Message);
                }
            });
            Controls.Add(buttons);
            Controls.Add(_status);
            ShowStatus();
        }

        private void AddButton(Control parent, string text, Action action)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (sender, e) =>
            {
                action();
                ShowStatus();
            };
            parent.Controls.Add(button);
        }

        private void ShowStatus()
        {
            _status.Text = string.Format("State: {0}\nLast round: {1}", _state, _lastRound);
        }
    }
}

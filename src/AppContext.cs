using System;
using System.Windows.Forms;

namespace VPNClient
{
    // Ties the application's lifetime to whichever form is currently the main
    // form: switching forms moves that role, and closing the current main form
    // ends the message loop.
    internal sealed class AppContext : ApplicationContext
    {
        private Form _mainForm;

        public AppContext(Form mainForm)
        {
            _mainForm = mainForm;
            MainForm = mainForm;
            if (_mainForm != null)
            {
                _mainForm.FormClosed += MainFormClosed;
            }
        }

        public void SwitchTo(Form next)
        {
            if (next == null) return;
            if (ReferenceEquals(next, _mainForm)) return;

            Form previous = _mainForm;
            if (previous != null)
            {
                previous.FormClosed -= MainFormClosed;
            }

            _mainForm = next;
            // MainForm moves to the new form before the old one closes. ApplicationContext ends
            // the thread when its MainForm closes, so closing first would end the loop.
            MainForm = next;
            _mainForm.FormClosed += MainFormClosed;
            _mainForm.Show();

            if (previous != null && !previous.IsDisposed)
            {
                try { previous.Close(); } catch { }
                try { previous.Dispose(); } catch { }
            }
        }

        private void MainFormClosed(object sender, FormClosedEventArgs e)
        {
            // Replaced forms are ignored. Only the current main form ends the loop.
            if (ReferenceEquals(sender, _mainForm))
            {
                ExitThread();
            }
        }
    }
}

using System;
using System.Windows.Forms;

namespace ServiceExecutor
{
    /// <summary>
    /// The program's main window, kept out of sight: it runs the command it is given when it loads
    /// and stops the command server when it closes.
    /// </summary>
    public class ExecutorForm : Form
    {
        SystemControl m_SystemControl;
        string m_strCommand;

        public ExecutorForm(SystemControl sc, string strCmd)
        {
            m_SystemControl = sc;
            m_strCommand = strCmd;

            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Location = new System.Drawing.Point(-32000, -32000);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (m_strCommand != null)
            {
                m_SystemControl.DoAction(m_strCommand);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            m_SystemControl.StopServer();
            base.OnFormClosed(e);
        }
    }
}

using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace FlashUtilityTool
{
    public partial class Form1
    {
        public unsafe Form1()
        {
            InitializeComponent();
            obj = Module1.obj;
            g_strAppLogfile = Path.Combine(Application.StartupPath, "FlashUtilityTool.log");
            m_buttonRefreshPorts_Click(this, EventArgs.Empty);
            // 115200 8N1, one stop bit, no flow control.
            m_pCmbBaudRate.SelectedIndex = 6;
            m_pCmbParity.SelectedIndex = 2;
            m_pCmbStopBits.SelectedIndex = 0;
            m_pDataBits.SelectedIndex = 0;
            m_pCmbFlowControl.SelectedIndex = 1;
        }

        /// <summary>
        /// the components go with the window
        /// </summary>
        private void DisposeComponents()
        {
            if (components != null)
            {
                components.Dispose();
            }
        }

        /// <summary>
        /// write a line to the log through the hook, when logging is on
        /// </summary>
        private void LogData(string data)
        {
            Module1.LogData(data);
        }

        /// <summary>
        /// run the registered callback on the window's thread; Invoke waits until it is done.
        /// </summary>
        public void UpdateProgress()
        {
            try
            {
                if (InvokeRequired)
                {
                    Invoke(callback);
                }
                else
                {
                    callback();
                }
            }
            catch (InvalidOperationException)
            {
                // The window is gone; there is nothing left to update.
            }
        }

        /// <summary>
        /// Thread for the brick recovery call
        /// </summary>
        private unsafe void RecoveryThread()
        {
            Module1.recoverystatus = Module1.RecoverBrickDevice(obj, portnumber, s_strMocfPath);
            LogData("Recovery status" + Module1.recoverystatus);
            // The status thread stops on the flag; its last update lands before the result does.
            Module1.g_bRecovery = false;
            m_RecoveryStatusThread.Join();
            EnableControlsAfterBrickRecovery();
        }

        /// <summary>
        /// the port number is the digits that end the port's name (COM7, /dev/ttyS7)
        /// </summary>
        private int GetPortNumber()
        {
            string strPort = m_pCmbPortNumber.SelectedItem as string ?? "";
            int i = strPort.Length;
            while (i > 0 && char.IsDigit(strPort[i - 1]))
            {
                i--;
            }
            return i < strPort.Length ? int.Parse(strPort.Substring(i)) : 0;
        }

        private void m_buttonRefreshPorts_Click(object sender, EventArgs e)
        {
            m_pCmbPortNumber.Items.Clear();
            m_pCmbPortNumber.Items.AddRange(SerialPort.GetPortNames());
            if (m_pCmbPortNumber.Items.Count > 0)
            {
                m_pCmbPortNumber.SelectedIndex = 0;
            }
        }

        private string BrowseFirmware()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Select Firmware";
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        private void m_buttonBrowseForFlash_Click(object sender, EventArgs e)
        {
            string strFile = BrowseFirmware();
            if (strFile != null)
            {
                m_pTxtMocfFileForFlash.Text = strFile;
                m_pBtnFlash.Enabled = true;
            }
        }

        private void m_buttonBrowseForRecovery_Click(object sender, EventArgs e)
        {
            string strFile = BrowseFirmware();
            if (strFile != null)
            {
                m_pTxtMocfFileForRecovery.Text = strFile;
                m_pBtnRecoverBrickDevice.Enabled = true;
            }
        }

        /// <summary>
        /// start the flash: the settings into the static fields FlashThread reads, logging into
        /// the hook, then the flash and its status on their own threads
        /// </summary>
        private unsafe void m_buttonFlash_Click(object sender, EventArgs e)
        {
            portnumber = GetPortNumber();
            s_nBaudrate = int.Parse((string)m_pCmbBaudRate.SelectedItem);
            s_strMocfPath = m_pTxtMocfFileForFlash.Text;
            s_strParity = (string)m_pCmbParity.SelectedItem;
            s_strStopbits = (string)m_pCmbStopBits.SelectedItem;
            s_strDatabits = (string)m_pDataBits.SelectedItem;
            s_strFlowControl = (string)m_pCmbFlowControl.SelectedItem;
            intrface = GetInterface();

            // +0 the log path (UTF-16), +8 the logging switch.
            Marshal.FreeHGlobal((IntPtr)(*(char**)obj));
            *(char**)obj = (char*)Marshal.StringToHGlobalUni(g_strAppLogfile);
            *(int*)((nint)obj + 8) = m_pChklogs.Checked ? 1 : 0;

            m_pCmbPortNumber.Enabled = false;
            m_pCmbBaudRate.Enabled = false;
            m_pCmbFlowControl.Enabled = false;
            m_pCmbParity.Enabled = false;
            m_pCmbStopBits.Enabled = false;
            m_pDataBits.Enabled = false;
            m_pChklogs.Enabled = false;
            m_pBtnBrowse.Enabled = false;
            m_pBtnFlash.Enabled = false;
            m_pBtnBrowseForBrickRecovery.Enabled = false;
            m_pTxtStatus.Text = "";

            Module1.g_bFlash = true;
            // Closed mid-transfer, the window is gone before the status thread's last update.
            m_FlashStatusThread = new Thread(() =>
            {
                try
                {
                    FlashStatusThread();
                }
                catch (InvalidOperationException)
                {
                }
            });
            m_FlashStatusThread.IsBackground = true;
            m_FlashStatusThread.Start();
            // FlashThread waits for the status thread, so that one starts first.
            m_FlashThread = new Thread(FlashThread);
            m_FlashThread.IsBackground = true;
            m_FlashThread.Start();
        }

        private unsafe void m_buttonCancelDownload_Click(object sender, EventArgs e)
        {
            LogData("Cancel download clicked");
            Module1.CancelFlash(obj);
        }

        /// <summary>
        /// start the brick recovery with the recovery firmware on the chosen port
        /// </summary>
        private void m_buttonRecoverBrickDevice_Click(object sender, EventArgs e)
        {
            portnumber = GetPortNumber();
            s_strMocfPath = m_pTxtMocfFileForRecovery.Text;

            m_pBtnBrowse.Enabled = false;
            m_pBtnFlash.Enabled = false;
            m_pBtnBrowseForBrickRecovery.Enabled = false;
            m_pBtnRecoverBrickDevice.Enabled = false;
            m_pChklogs.Enabled = false;
            m_pTxtStatus.Text = "";

            Module1.g_bRecovery = true;
            m_RecoveryStatusThread = new Thread(RecoveryStatusThread);
            m_RecoveryStatusThread.IsBackground = true;
            m_RecoveryStatusThread.Start();
            m_RecoveryThread = new Thread(RecoveryThread);
            m_RecoveryThread.IsBackground = true;
            m_RecoveryThread.Start();
        }
    }
}

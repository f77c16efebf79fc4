/*
 * Collects serial or USB connection settings and a firmware file path, then flashes or recovers a
 * device through native objects that are held as unsafe pointers and driven through static Module1
 * calls. A flash runs on a worker thread in FlashThread, which reads the static settings fields,
 * while a status thread polls Module1.g_nProgress and Module1.g_bFlash and repaints the progress
 * bar and a blinking warning. State is shared only through statics: g_bFlash, g_bRecovery,
 * g_nProgress, g_errorcodes and recoverystatus in Module1, plus the settings and counters here.
 * FlashThread clears g_bFlash so the status loop ends, joins the status thread, re-enables the
 * controls and then writes the result text. Worker threads reach the controls only through the
 * InvokeRequired wrappers.
 */
#region Using Directives

using CommunicationLib;
using System;
using System.Data;
using System.Drawing;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

#endregion

namespace FlashUtilityTool
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        #region Class Member Declarations

        private System.Windows.Forms.GroupBox m_pGrpConnectionSettings;
        private System.Windows.Forms.Button m_pBtnFlash;
        private System.Windows.Forms.Button m_pBtnBrowse;
        private System.Windows.Forms.TextBox m_pTxtMocfFileForFlash;
        private System.Windows.Forms.ComboBox m_pCmbFlowControl;
        private System.Windows.Forms.Label m_pLblFlowControl;
        private System.Windows.Forms.Label m_pLblStopBits;
        private System.Windows.Forms.ComboBox m_pCmbStopBits;
        private System.Windows.Forms.ComboBox m_pCmbParity;
        private System.Windows.Forms.ComboBox m_pCmbBaudRate;
        private System.Windows.Forms.ComboBox m_pCmbPortNumber;
        private System.Windows.Forms.Label m_pLblSelectFirmware;
        private System.Windows.Forms.Label m_pLblParity;
        private System.Windows.Forms.Label m_pLblBaudRate;
        private System.Windows.Forms.Label m_pLblPortNumber;
        private System.Windows.Forms.GroupBox m_pGrpDownloadStatus;
        public System.Windows.Forms.ProgressBar m_pPrgBarDownload;
        private System.Windows.Forms.Button m_pBtnCancelDownload;
        private System.Windows.Forms.TextBox m_pTxtStatus;
        private System.Windows.Forms.Button m_pBtnClose;
        private System.Windows.Forms.GroupBox m_pGrpInterfaceType;
        private System.Windows.Forms.RadioButton m_pRdbHid;
        private System.Windows.Forms.RadioButton m_pRdbUsb;
        private System.Windows.Forms.Button m_pBtnRecoverBrickDevice;
        private System.Windows.Forms.GroupBox m_pGrpBrickRecovery;
        private System.Windows.Forms.TextBox m_pTxtMocfFileForRecovery;
        private System.Windows.Forms.Label m_pLblSelectFirmwareForBric;
        private System.Windows.Forms.Button m_pBtnBrowseForBrickRecovery;
        private System.Windows.Forms.Button m_pBtnRefreshPorts;
        private System.Windows.Forms.RadioButton m_pRdbRs232;
        private System.Windows.Forms.ComboBox m_pDataBits;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.CheckBox m_pChklogs;


        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label m_pLblStatus;
        private System.Windows.Forms.Label m_pLblDownload;
        private System.Windows.Forms.ToolTip m_tooltip;
        /// <summary>
        /// Worker that runs FlashThread, so the blocking FlashFirmware call stays off the UI
        /// thread.
        /// </summary>
        private Thread m_FlashThread;
        private Thread m_RecoveryStatusThread;
        private Thread m_RecoveryThread;
        

        /// <summary>
        /// Status poller that FlashThread joins, so it must hold a started thread by the time the
        /// worker finishes FlashFirmware.
        /// </summary>
        private Thread m_FlashStatusThread;
        /// <summary>
        /// object for hook firmware tool dll
        /// </summary>
        #region REFERENCES
        private unsafe CHookFlashDLL* obj;
        // pointer to the common class object
        private unsafe Commonclass* g_ObjCommon;
       
        private string g_strAppLogfile;
        private string g_strDLLLogfile;
        #endregion

        #endregion
        
        #region LOCAL_VARIABLES

        /// <summary>
        /// Progress display hook: the status threads put ShowFlashProgress or ShowRecoveryProgress
        /// here on entry, and FlashStatusThread may chain Enablectrls and StatusUpdate onto it.
        /// </summary>
        public delegate void MyCallback();
        public MyCallback callback;
        
        /// <summary>
        /// These two statics are read by FlashThread as the baud rate and firmware path arguments
        /// of FlashFirmware.
        /// </summary>
        public static int s_nBaudrate;
        public static string s_strMocfPath;
        
        #endregion
        
        /// <summary>
        /// Both first-time flags are set back to true when a flash or a recovery finishes.
        /// </summary>
        private static bool b_FirstTime = true;
        private static bool b_RecFirstTime = true;
        /// <summary>
        /// Tick counter for the status blink, shared by both progress routines and never reset, so
        /// only its parity matters.
        /// </summary>
        private static int count = 0;
        private static int reccount = 0;
        
        #region Windows Form Designer generated code
        
        #region Form globals
        /// <summary>
        /// Settings handed to FlashFirmware as they stand, so each must be filled before the worker
        /// starts; intrface starts at 0 until set.
        /// </summary>
        public static int portnumber;
        public static string s_strParity;
        public static string s_strStopbits;
        public static string s_strDatabits;
        public static string s_strFlowControl;
        public static int intrface = 0;
        
        #endregion
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.m_pGrpConnectionSettings = new System.Windows.Forms.GroupBox();
            this.m_pChklogs = new System.Windows.Forms.CheckBox();
            this.m_pDataBits = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.m_pBtnRefreshPorts = new System.Windows.Forms.Button();
            this.m_pGrpInterfaceType = new System.Windows.Forms.GroupBox();
            this.m_pRdbRs232 = new System.Windows.Forms.RadioButton();
            this.m_pRdbHid = new System.Windows.Forms.RadioButton();
            this.m_pRdbUsb = new System.Windows.Forms.RadioButton();
            this.m_pBtnFlash = new System.Windows.Forms.Button();
            this.m_pBtnBrowse = new System.Windows.Forms.Button();
            this.m_pTxtMocfFileForFlash = new System.Windows.Forms.TextBox();
            this.m_pCmbFlowControl = new System.Windows.Forms.ComboBox();
            this.m_pLblFlowControl = new System.Windows.Forms.Label();
            this.m_pLblStopBits = new System.Windows.Forms.Label();
            this.m_pCmbStopBits = new System.Windows.Forms.ComboBox();
            this.m_pCmbParity = new System.Windows.Forms.ComboBox();
            this.m_pCmbBaudRate = new System.Windows.Forms.ComboBox();
            this.m_pCmbPortNumber = new System.Windows.Forms.ComboBox();
            this.m_pLblSelectFirmware = new System.Windows.Forms.Label();
            this.m_pLblParity = new System.Windows.Forms.Label();
            this.m_pLblBaudRate = new System.Windows.Forms.Label();
            this.m_pLblPortNumber = new System.Windows.Forms.Label();
            this.m_pBtnRecoverBrickDevice = new System.Windows.Forms.Button();
            this.m_pBtnCancelDownload = new System.Windows.Forms.Button();
            this.m_pGrpDownloadStatus = new System.Windows.Forms.GroupBox();
            this.m_pTxtStatus = new System.Windows.Forms.TextBox();
            this.m_pLblStatus = new System.Windows.Forms.Label();
            this.m_pPrgBarDownload = new System.Windows.Forms.ProgressBar();
            this.m_pLblDownload = new System.Windows.Forms.Label();
            this.m_pBtnClose = new System.Windows.Forms.Button();
            this.m_pGrpBrickRecovery = new System.Windows.Forms.GroupBox();
            this.m_pBtnBrowseForBrickRecovery = new System.Windows.Forms.Button();
            this.m_pTxtMocfFileForRecovery = new System.Windows.Forms.TextBox();
            this.m_pLblSelectFirmwareForBric = new System.Windows.Forms.Label();
            this.m_tooltip = new System.Windows.Forms.ToolTip(this.components);
            this.m_pGrpConnectionSettings.SuspendLayout();
            this.m_pGrpInterfaceType.SuspendLayout();
            this.m_pGrpDownloadStatus.SuspendLayout();
            this.m_pGrpBrickRecovery.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_pGrpConnectionSettings
            // 
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pChklogs);
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pDataBits);
            this.m_pGrpConnectionSettings.Controls.Add(this.label1);
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pBtnRefreshPorts);
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pGrpInterfaceType);
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pBtnFlash);
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pBtnBrowse);
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pTxtMocfFileForFlash);
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pCmbFlowControl);
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pLblFlowControl);
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pLblStopBits);
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pCmbStopBits);
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pCmbParity);
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pCmbBaudRate);
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pCmbPortNumber);
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pLblSelectFirmware);
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pLblParity);
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pLblBaudRate);
            this.m_pGrpConnectionSettings.Controls.Add(this.m_pLblPortNumber);
            this.m_pGrpConnectionSettings.Location = new System.Drawing.Point(38, 31);
            this.m_pGrpConnectionSettings.Name = "m_pGrpConnectionSettings";
            this.m_pGrpConnectionSettings.Size = new System.Drawing.Size(694, 218);
            this.m_pGrpConnectionSettings.TabIndex = 3;
            this.m_pGrpConnectionSettings.TabStop = false;
            this.m_pGrpConnectionSettings.Text = "Device Connection Settings";
            // 
            // m_pChklogs
            // 
            this.m_pChklogs.AutoSize = true;
            this.m_pChklogs.Location = new System.Drawing.Point(597, 134);
            this.m_pChklogs.Name = "m_pChklogs";
            this.m_pChklogs.Size = new System.Drawing.Size(81, 17);
            this.m_pChklogs.TabIndex = 10;
            this.m_pChklogs.Text = "Enable logs";
            this.m_pChklogs.UseVisualStyleBackColor = true;
            // 
            // m_pDataBits
            // 
            this.m_pDataBits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_pDataBits.FormattingEnabled = true;
            this.m_pDataBits.Items.AddRange(new object[] {
            "8",
            "7"});
            this.m_pDataBits.Location = new System.Drawing.Point(420, 65);
            this.m_pDataBits.Name = "m_pDataBits";
            this.m_pDataBits.Size = new System.Drawing.Size(121, 21);
            this.m_pDataBits.TabIndex = 34;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(343, 68);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(50, 13);
            this.label1.TabIndex = 26;
            this.label1.Text = "Data Bits";
            // 
            // m_pBtnRefreshPorts
            // 
            this.m_pBtnRefreshPorts.Location = new System.Drawing.Point(489, 134);
            this.m_pBtnRefreshPorts.Name = "m_pBtnRefreshPorts";
            this.m_pBtnRefreshPorts.Size = new System.Drawing.Size(90, 23);
            this.m_pBtnRefreshPorts.TabIndex = 9;
            this.m_pBtnRefreshPorts.Text = "Refresh Ports";
            this.m_pBtnRefreshPorts.UseVisualStyleBackColor = true;
            this.m_pBtnRefreshPorts.Click += new System.EventHandler(this.m_buttonRefreshPorts_Click);
            // 
            // m_pGrpInterfaceType
            // 
            this.m_pGrpInterfaceType.Controls.Add(this.m_pRdbRs232);
            this.m_pGrpInterfaceType.Controls.Add(this.m_pRdbHid);
            this.m_pGrpInterfaceType.Controls.Add(this.m_pRdbUsb);
            this.m_pGrpInterfaceType.Location = new System.Drawing.Point(565, 19);
            this.m_pGrpInterfaceType.Name = "m_pGrpInterfaceType";
            this.m_pGrpInterfaceType.Size = new System.Drawing.Size(112, 97);
            this.m_pGrpInterfaceType.TabIndex = 1;
            this.m_pGrpInterfaceType.TabStop = false;
            this.m_pGrpInterfaceType.Text = "Interface";
            // 
            // m_pRdbRs232
            // 
            this.m_pRdbRs232.AutoSize = true;
            this.m_pRdbRs232.Location = new System.Drawing.Point(17, 69);
            this.m_pRdbRs232.Name = "m_pRdbRs232";
            this.m_pRdbRs232.Size = new System.Drawing.Size(58, 17);
            this.m_pRdbRs232.TabIndex = 3;
            this.m_pRdbRs232.TabStop = true;
            this.m_pRdbRs232.Text = "RS232";
            this.m_pRdbRs232.UseVisualStyleBackColor = true;
            // 
            // m_pRdbHid
            // 
            this.m_pRdbHid.AutoSize = true;
            this.m_pRdbHid.Location = new System.Drawing.Point(17, 46);
            this.m_pRdbHid.Name = "m_pRdbHid";
            this.m_pRdbHid.Size = new System.Drawing.Size(44, 17);
            this.m_pRdbHid.TabIndex = 2;
            this.m_pRdbHid.TabStop = true;
            this.m_pRdbHid.Text = "HID";
            this.m_pRdbHid.UseVisualStyleBackColor = true;
            // 
            // m_pRdbUsb
            // 
            this.m_pRdbUsb.AutoSize = true;
            this.m_pRdbUsb.Location = new System.Drawing.Point(17, 23);
            this.m_pRdbUsb.Name = "m_pRdbUsb";
            this.m_pRdbUsb.Size = new System.Drawing.Size(47, 17);
            this.m_pRdbUsb.TabIndex = 1;
            this.m_pRdbUsb.TabStop = true;
            this.m_pRdbUsb.Text = "USB";
            this.m_pRdbUsb.UseVisualStyleBackColor = true;
            // 
            // m_pBtnFlash
            // 
            this.m_pBtnFlash.Enabled = false;
            this.m_pBtnFlash.Location = new System.Drawing.Point(141, 175);
            this.m_pBtnFlash.Name = "m_pBtnFlash";
            this.m_pBtnFlash.Size = new System.Drawing.Size(62, 23);
            this.m_pBtnFlash.TabIndex = 8;
            this.m_pBtnFlash.Text = "Flash";
            this.m_pBtnFlash.UseVisualStyleBackColor = true;
            this.m_pBtnFlash.Click += new System.EventHandler(this.m_buttonFlash_Click);
            // 
            // m_pBtnBrowse
            // 
            this.m_pBtnBrowse.Location = new System.Drawing.Point(403, 134);
            this.m_pBtnBrowse.Name = "m_pBtnBrowse";
            this.m_pBtnBrowse.Size = new System.Drawing.Size(59, 23);
            this.m_pBtnBrowse.TabIndex = 7;
            this.m_pBtnBrowse.Text = "Browse";
            this.m_pBtnBrowse.UseVisualStyleBackColor = true;
            this.m_pBtnBrowse.Click += new System.EventHandler(this.m_buttonBrowseForFlash_Click);
            // 
            // m_pTxtMocfFileForFlash
            // 
            this.m_pTxtMocfFileForFlash.BackColor = System.Drawing.SystemColors.Window;
            this.m_pTxtMocfFileForFlash.Location = new System.Drawing.Point(141, 135);
            this.m_pTxtMocfFileForFlash.Name = "m_pTxtMocfFileForFlash";
            this.m_pTxtMocfFileForFlash.ReadOnly = true;
            this.m_pTxtMocfFileForFlash.Size = new System.Drawing.Size(250, 20);
            this.m_pTxtMocfFileForFlash.TabIndex = 30;
            this.m_pTxtMocfFileForFlash.TabStop = false;
            // 
            // m_pCmbFlowControl
            // 
            this.m_pCmbFlowControl.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_pCmbFlowControl.FormattingEnabled = true;
            this.m_pCmbFlowControl.Items.AddRange(new object[] {
            "Hardware",
            "None"});
            this.m_pCmbFlowControl.Location = new System.Drawing.Point(420, 100);
            this.m_pCmbFlowControl.Name = "m_pCmbFlowControl";
            this.m_pCmbFlowControl.Size = new System.Drawing.Size(121, 21);
            this.m_pCmbFlowControl.TabIndex = 6;
            // 
            // m_pLblFlowControl
            // 
            this.m_pLblFlowControl.AutoSize = true;
            this.m_pLblFlowControl.Location = new System.Drawing.Point(343, 103);
            this.m_pLblFlowControl.Name = "m_pLblFlowControl";
            this.m_pLblFlowControl.Size = new System.Drawing.Size(65, 13);
            this.m_pLblFlowControl.TabIndex = 27;
            this.m_pLblFlowControl.Text = "Flow Control";
            // 
            // m_pLblStopBits
            // 
            this.m_pLblStopBits.AutoSize = true;
            this.m_pLblStopBits.Location = new System.Drawing.Point(343, 33);
            this.m_pLblStopBits.Name = "m_pLblStopBits";
            this.m_pLblStopBits.Size = new System.Drawing.Size(49, 13);
            this.m_pLblStopBits.TabIndex = 25;
            this.m_pLblStopBits.Text = "Stop Bits";
            // 
            // m_pCmbStopBits
            // 
            this.m_pCmbStopBits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_pCmbStopBits.FormattingEnabled = true;
            this.m_pCmbStopBits.Items.AddRange(new object[] {
            "0",
            "1",
            "2"});
            this.m_pCmbStopBits.Location = new System.Drawing.Point(420, 30);
            this.m_pCmbStopBits.Name = "m_pCmbStopBits";
            this.m_pCmbStopBits.Size = new System.Drawing.Size(121, 21);
            this.m_pCmbStopBits.TabIndex = 5;
            // 
            // m_pCmbParity
            // 
            this.m_pCmbParity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_pCmbParity.FormattingEnabled = true;
            this.m_pCmbParity.Items.AddRange(new object[] {
            "Even",
            "Odd",
            "None",
            "Mark",
            "Space"});
            this.m_pCmbParity.Location = new System.Drawing.Point(141, 100);
            this.m_pCmbParity.Name = "m_pCmbParity";
            this.m_pCmbParity.Size = new System.Drawing.Size(121, 21);
            this.m_pCmbParity.TabIndex = 4;
            // 
            // m_pCmbBaudRate
            // 
            this.m_pCmbBaudRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_pCmbBaudRate.FormattingEnabled = true;
            this.m_pCmbBaudRate.Items.AddRange(new object[] {
            "9600",
            "14400",
            "19200",
            "38400",
            "56000",
            "57600",
            "115200",
            "128000",
            "256000"});
            this.m_pCmbBaudRate.Location = new System.Drawing.Point(141, 65);
            this.m_pCmbBaudRate.Name = "m_pCmbBaudRate";
            this.m_pCmbBaudRate.Size = new System.Drawing.Size(121, 21);
            this.m_pCmbBaudRate.TabIndex = 3;
            // 
            // m_pCmbPortNumber
            // 
            this.m_pCmbPortNumber.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_pCmbPortNumber.FormattingEnabled = true;
            this.m_pCmbPortNumber.Location = new System.Drawing.Point(141, 30);
            this.m_pCmbPortNumber.Name = "m_pCmbPortNumber";
            this.m_pCmbPortNumber.Size = new System.Drawing.Size(121, 21);
            this.m_pCmbPortNumber.TabIndex = 2;
            // 
            // m_pLblSelectFirmware
            // 
            this.m_pLblSelectFirmware.AutoSize = true;
            this.m_pLblSelectFirmware.Location = new System.Drawing.Point(47, 138);
            this.m_pLblSelectFirmware.Name = "m_pLblSelectFirmware";
            this.m_pLblSelectFirmware.Size = new System.Drawing.Size(82, 13);
            this.m_pLblSelectFirmware.TabIndex = 20;
            this.m_pLblSelectFirmware.Text = "Select Firmware";
            // 
            // m_pLblParity
            // 
            this.m_pLblParity.AutoSize = true;
            this.m_pLblParity.Location = new System.Drawing.Point(47, 103);
            this.m_pLblParity.Name = "m_pLblParity";
            this.m_pLblParity.Size = new System.Drawing.Size(33, 13);
            this.m_pLblParity.TabIndex = 19;
            this.m_pLblParity.Text = "Parity";
            // 
            // m_pLblBaudRate
            // 
            this.m_pLblBaudRate.AutoSize = true;
            this.m_pLblBaudRate.Location = new System.Drawing.Point(47, 68);
            this.m_pLblBaudRate.Name = "m_pLblBaudRate";
            this.m_pLblBaudRate.Size = new System.Drawing.Size(58, 13);
            this.m_pLblBaudRate.TabIndex = 18;
            this.m_pLblBaudRate.Text = "Baud Rate";
            // 
            // m_pLblPortNumber
            // 
            this.m_pLblPortNumber.AutoSize = true;
            this.m_pLblPortNumber.Location = new System.Drawing.Point(47, 33);
            this.m_pLblPortNumber.Name = "m_pLblPortNumber";
            this.m_pLblPortNumber.Size = new System.Drawing.Size(66, 13);
            this.m_pLblPortNumber.TabIndex = 17;
            this.m_pLblPortNumber.Text = "Port Number";
            // 
            // m_pBtnRecoverBrickDevice
            // 
            this.m_pBtnRecoverBrickDevice.Enabled = false;
            this.m_pBtnRecoverBrickDevice.Location = new System.Drawing.Point(141, 68);
            this.m_pBtnRecoverBrickDevice.Name = "m_pBtnRecoverBrickDevice";
            this.m_pBtnRecoverBrickDevice.Size = new System.Drawing.Size(171, 23);
            this.m_pBtnRecoverBrickDevice.TabIndex = 34;
            this.m_pBtnRecoverBrickDevice.Text = "Recover Brick Device";
            this.m_pBtnRecoverBrickDevice.UseVisualStyleBackColor = true;
            this.m_pBtnRecoverBrickDevice.Click += new System.EventHandler(this.m_buttonRecoverBrickDevice_Click);
            // 
            // m_pBtnCancelDownload
            // 
            this.m_pBtnCancelDownload.Location = new System.Drawing.Point(264, 123);
            this.m_pBtnCancelDownload.Name = "m_pBtnCancelDownload";
            this.m_pBtnCancelDownload.Size = new System.Drawing.Size(119, 23);
            this.m_pBtnCancelDownload.TabIndex = 33;
            this.m_pBtnCancelDownload.Text = "Cancel Download";
            this.m_pBtnCancelDownload.UseVisualStyleBackColor = true;
            this.m_pBtnCancelDownload.Click += new System.EventHandler(this.m_buttonCancelDownload_Click);
            // 
            // m_pGrpDownloadStatus
            // 
            this.m_pGrpDownloadStatus.Controls.Add(this.m_pBtnCancelDownload);
            this.m_pGrpDownloadStatus.Controls.Add(this.m_pTxtStatus);
            this.m_pGrpDownloadStatus.Controls.Add(this.m_pLblStatus);
            this.m_pGrpDownloadStatus.Controls.Add(this.m_pPrgBarDownload);
            this.m_pGrpDownloadStatus.Controls.Add(this.m_pLblDownload);
            this.m_pGrpDownloadStatus.Location = new System.Drawing.Point(38, 413);
            this.m_pGrpDownloadStatus.Name = "m_pGrpDownloadStatus";
            this.m_pGrpDownloadStatus.Size = new System.Drawing.Size(694, 173);
            this.m_pGrpDownloadStatus.TabIndex = 3;
            this.m_pGrpDownloadStatus.TabStop = false;
            this.m_pGrpDownloadStatus.Text = "Download Status";
            // 
            // m_pTxtStatus
            // 
            this.m_pTxtStatus.BackColor = System.Drawing.Color.White;
            this.m_pTxtStatus.Enabled = false;
            this.m_pTxtStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.m_pTxtStatus.Location = new System.Drawing.Point(219, 83);
            this.m_pTxtStatus.Multiline = true;
            this.m_pTxtStatus.Name = "m_pTxtStatus";
            this.m_pTxtStatus.ReadOnly = true;
            this.m_pTxtStatus.Size = new System.Drawing.Size(360, 23);
            this.m_pTxtStatus.TabIndex = 7;
            this.m_pTxtStatus.TextChanged += new System.EventHandler(this.m_pTxtStatus_TextChanged);
            this.m_pTxtStatus.MouseLeave += new System.EventHandler(this.m_pTxtStatus_MouseLeave);
            this.m_pTxtStatus.MouseHover += new System.EventHandler(this.m_pTxtStatus_MouseHover);
            // 
            // m_pLblStatus
            // 
            this.m_pLblStatus.AutoSize = true;
            this.m_pLblStatus.Location = new System.Drawing.Point(138, 86);
            this.m_pLblStatus.Name = "m_pLblStatus";
            this.m_pLblStatus.Size = new System.Drawing.Size(37, 13);
            this.m_pLblStatus.TabIndex = 6;
            this.m_pLblStatus.Text = "Status";
            // 
            // m_pPrgBarDownload
            // 
            this.m_pPrgBarDownload.Location = new System.Drawing.Point(219, 44);
            this.m_pPrgBarDownload.Name = "m_pPrgBarDownload";
            this.m_pPrgBarDownload.Size = new System.Drawing.Size(237, 23);
            this.m_pPrgBarDownload.TabIndex = 4;
            // 
            // m_pLblDownload
            // 
            this.m_pLblDownload.AutoSize = true;
            this.m_pLblDownload.Location = new System.Drawing.Point(138, 44);
            this.m_pLblDownload.Name = "m_pLblDownload";
            this.m_pLblDownload.Size = new System.Drawing.Size(55, 13);
            this.m_pLblDownload.TabIndex = 3;
            this.m_pLblDownload.Text = "Download";
            // 
            // m_pBtnClose
            // 
            this.m_pBtnClose.Location = new System.Drawing.Point(327, 625);
            this.m_pBtnClose.Name = "m_pBtnClose";
            this.m_pBtnClose.Size = new System.Drawing.Size(75, 23);
            this.m_pBtnClose.TabIndex = 4;
            this.m_pBtnClose.Text = "Close";
            this.m_pBtnClose.UseVisualStyleBackColor = true;
            this.m_pBtnClose.Click += new System.EventHandler(this.m_buttonClose_Click);
            // 
            // m_pGrpBrickRecovery
            // 
            this.m_pGrpBrickRecovery.Controls.Add(this.m_pBtnBrowseForBrickRecovery);
            this.m_pGrpBrickRecovery.Controls.Add(this.m_pTxtMocfFileForRecovery);
            this.m_pGrpBrickRecovery.Controls.Add(this.m_pLblSelectFirmwareForBric);
            this.m_pGrpBrickRecovery.Controls.Add(this.m_pBtnRecoverBrickDevice);
            this.m_pGrpBrickRecovery.Location = new System.Drawing.Point(38, 275);
            this.m_pGrpBrickRecovery.Name = "m_pGrpBrickRecovery";
            this.m_pGrpBrickRecovery.Size = new System.Drawing.Size(694, 114);
            this.m_pGrpBrickRecovery.TabIndex = 5;
            this.m_pGrpBrickRecovery.TabStop = false;
            this.m_pGrpBrickRecovery.Text = "Brick Recovery";
            // 
            // m_pBtnBrowseForBrickRecovery
            // 
            this.m_pBtnBrowseForBrickRecovery.Location = new System.Drawing.Point(404, 30);
            this.m_pBtnBrowseForBrickRecovery.Name = "m_pBtnBrowseForBrickRecovery";
            this.m_pBtnBrowseForBrickRecovery.Size = new System.Drawing.Size(59, 23);
            this.m_pBtnBrowseForBrickRecovery.TabIndex = 37;
            this.m_pBtnBrowseForBrickRecovery.Text = "Browse";
            this.m_pBtnBrowseForBrickRecovery.UseVisualStyleBackColor = true;
            this.m_pBtnBrowseForBrickRecovery.Click += new System.EventHandler(this.m_buttonBrowseForRecovery_Click);
            // 
            // m_pTxtMocfFileForRecovery
            // 
            this.m_pTxtMocfFileForRecovery.BackColor = System.Drawing.SystemColors.Window;
            this.m_pTxtMocfFileForRecovery.Location = new System.Drawing.Point(142, 30);
            this.m_pTxtMocfFileForRecovery.Name = "m_pTxtMocfFileForRecovery";
            this.m_pTxtMocfFileForRecovery.ReadOnly = true;
            this.m_pTxtMocfFileForRecovery.Size = new System.Drawing.Size(250, 20);
            this.m_pTxtMocfFileForRecovery.TabIndex = 36;
            // 
            // m_pLblSelectFirmwareForBric
            // 
            this.m_pLblSelectFirmwareForBric.AutoSize = true;
            this.m_pLblSelectFirmwareForBric.Location = new System.Drawing.Point(47, 34);
            this.m_pLblSelectFirmwareForBric.Name = "m_pLblSelectFirmwareForBric";
            this.m_pLblSelectFirmwareForBric.Size = new System.Drawing.Size(82, 13);
            this.m_pLblSelectFirmwareForBric.TabIndex = 35;
            this.m_pLblSelectFirmwareForBric.Text = "Select Firmware";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(750, 679);
            this.Controls.Add(this.m_pGrpBrickRecovery);
            this.Controls.Add(this.m_pBtnClose);
            this.Controls.Add(this.m_pGrpDownloadStatus);
            this.Controls.Add(this.m_pGrpConnectionSettings);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.Text = "FlashUtility Tool";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.m_pGrpConnectionSettings.ResumeLayout(false);
            this.m_pGrpConnectionSettings.PerformLayout();
            this.m_pGrpInterfaceType.ResumeLayout(false);
            this.m_pGrpInterfaceType.PerformLayout();
            this.m_pGrpDownloadStatus.ResumeLayout(false);
            this.m_pGrpDownloadStatus.PerformLayout();
            this.m_pGrpBrickRecovery.ResumeLayout(false);
            this.m_pGrpBrickRecovery.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// setting the thread for serial flash
        /// </summary>
        private unsafe void FlashThread()
        {
            // FlashFirmware blocks until the device work ends, and the code it returns is kept in
            // g_errorcodes for UpdateReturnvalues to turn into text.
            try
            {
                // call the flash function in the dlls
                Module1.g_errorcodes = Module1.FlashFirmware(obj,portnumber, Form1.s_nBaudrate, Form1.s_strMocfPath, Form1.intrface, Form1.s_strParity, Form1.s_strStopbits, Form1.s_strDatabits, Form1.s_strFlowControl);
                // The raw numeric code goes to the log before any text lookup, so the log still
                // holds it if the later lookup fails.
                LogData("Flashing status" + Module1.g_errorcodes);
                // The catch below clears it as well if the call above throws.
                Module1.g_bFlash = false;

            }
            catch (Exception e)
            {
                LogData("Exception in serial flash" + e.Message);
                // On a throw g_errorcodes keeps whatever value it had before this call, and that
                // value is what the status box will show.
                Module1.g_bFlash = false;
            }
            // A separate try, so a failed join or UI update is logged on its own and never taken
            // for a flashing error.
            try
            {
                // The status thread ends on the cleared flag; its last tick lands before the result.
                m_FlashStatusThread.Join();
                // The controls come back first and the result text second, because
                // EnableControlsAfterFlash resets the box colour but not its text, so the message
                // written next stays on screen.
                Enablectrls();

                StatusUpdate();
            }
            catch (Exception e)
            {
                LogData("Exception in status update after serial flash" + e.Message);

            }


        }

        #region Sample_Method

        /// <summary>
        /// function calls for the functions in c#
        /// </summary>
        private void ShowFlashProgress()
        {

            #region Progress_Bar
            // The cast drops any fraction, and ProgressBar.Value throws if the number falls
            // outside the bar's Minimum to Maximum, which are 0 and 100 unless set elsewhere.
            m_pPrgBarDownload.Value = (int)Module1.g_nProgress;
            m_pPrgBarDownload.Refresh();
            #endregion
            // count is static and shared with ShowRecoveryProgress. Even ticks show the red warning
            // and odd ticks only switch the background back to white, so the text stays but blinks.
            // One full blink spans two ticks.
            count++;
            if (count % 2 == 0)
            {

                m_pTxtStatus.Text = "Dont Unplug the device.";
                m_pTxtStatus.Refresh();

                m_pTxtStatus.BackColor = Color.Red;
                m_pTxtStatus.Refresh();
            }
            else
            {
                m_pTxtStatus.BackColor = Color.White;
                m_pTxtStatus.Refresh();

            }

            // Holds the calling thread on every tick, so repaints come no faster than this pause
            // allows.
            Module1.Sleep(1000);
        }

        private void ShowRecoveryProgress()
        {

            #region Progress_Bar
            // Same progress handling as the flash path, driven by the same g_nProgress value.
            m_pPrgBarDownload.Value = (int)Module1.g_nProgress;
            m_pPrgBarDownload.Refresh();
            #endregion
            // Shares count with ShowFlashProgress, so the blink phase carries over from one run to
            // the next.
            count++;
            if (count % 2 == 0)
            {

                // Only the warning text differs from the flash path, so the colour toggling
                // behaves the same.
                m_pTxtStatus.Text = "Dont Unplug the device Recovery in Progress.";
                m_pTxtStatus.Refresh();

                m_pTxtStatus.BackColor = Color.Red;
                m_pTxtStatus.Refresh();
            }
            else
            {
                m_pTxtStatus.BackColor = Color.White;
                m_pTxtStatus.Refresh();

            }

            Module1.Sleep(1000);
        }

        #endregion


        /// <summary>
        /// set the controls after the fw brick recovery operation
        /// </summary>
        private void EnableControlsAfterBrickRecovery()
        {
            // Invoke runs the body on the UI thread and blocks the caller until it returns, so a
            // worker can go on only after the controls are reset.
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(EnableControlsAfterBrickRecovery1));
            }
            else
            {
                EnableControlsAfterBrickRecovery1();
            }
        }

        /// <summary>
        /// Actually Controls will enable after brick recovery through this function body written.
        /// </summary>
        private void EnableControlsAfterBrickRecovery1()
        {

           

            // After recovery the Flash and Recover buttons and Cancel Download come back, but the
            // port and serial setting combos are not touched here.
            m_pBtnBrowse.Enabled = true;
            m_pBtnFlash.Enabled = true;

            m_pBtnBrowseForBrickRecovery.Enabled = true;
            m_pBtnCancelDownload.Enabled = true;
            m_pBtnRecoverBrickDevice.Enabled = true;
            b_RecFirstTime = true;
            // Progress goes back to 0 in the shared static and in the bar, so the next run starts
            // empty and FormClosing does not see leftover progress as work to cancel.
            Module1.g_nProgress = 0;
            m_pPrgBarDownload.Value = 0;
            m_pChklogs.Enabled = true;

            m_pPrgBarDownload.Refresh();

            m_pTxtStatus.BackColor = Color.White;
            // Two outcomes count as success; for example RECOVERY_NOT_NEEDED shows Recovered
            // Successfully, and any other status, including one never set by a run, shows Brick
            // Recovery Failed.
            if (Module1.recoverystatus != FIRMWARE_RECOVERY_STATUS.RECOVERED_SUCCESSFULLY && Module1.recoverystatus != FIRMWARE_RECOVERY_STATUS.RECOVERY_NOT_NEEDED)
            {
                m_pTxtStatus.Text = "Brick Recovery Failed";
            }
            else
            {
                m_pTxtStatus.Text = "Recovered Successfully";
            }
           
          



        }

        /// <summary>
        /// func to enable the controls after flash operation
        /// </summary>
        private void EnableControlsAfterFlash()
        {


            // Runs on the UI thread through Enablectrls and undoes the disabling done for a flash;
            // the Recover and Cancel Download buttons are left as they are.
            m_pCmbPortNumber.Enabled = true;
            m_pCmbBaudRate.Enabled = true;
            m_pCmbFlowControl.Enabled = true;
            m_pCmbParity.Enabled = true;
            m_pCmbStopBits.Enabled = true;
            m_pPrgBarDownload.Value = 0;
            m_pPrgBarDownload.Refresh();

            m_pBtnBrowse.Enabled = true;


            #region Status_TextBox
            // Resets the first-time flag and the colour, but not the text, so the last status
            // message stays visible.
            b_FirstTime = true;
            m_pTxtStatus.BackColor = Color.White;
            m_pTxtStatus.Refresh();
            #endregion

            m_pPrgBarDownload.Value = 0;
            m_pPrgBarDownload.Refresh();
            m_pBtnFlash.Enabled = true;
            m_pDataBits.Enabled = true;
            m_pChklogs.Enabled = true;
            m_pBtnBrowseForBrickRecovery.Enabled = true;
            // Clearing progress last keeps FormClosing from calling CancelFlash on a run that has
            // already ended, since it cancels only while progress is above 0.
            Module1.g_nProgress = 0;
        }

        /// <summary>
        /// calling the update return values function from a different thread (delegates)
        /// </summary>
        public void StatusUpdate()
        {
            // Marshals UpdateReturnvalues onto the UI thread when called from FlashThread or from
            // the status thread.
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(UpdateReturnvalues));
            }
            else
            {
                UpdateReturnvalues();
            }
        }

        /// <summary>
        /// show the return value of flash methods in the status box.
        /// </summary>
        public unsafe void UpdateReturnvalues()
        {
            // The numeric code from the last flash is turned into a name by the native common
            // object; the two battery and base names are then swapped for text from the resources,
            // and any other name is shown as it stands.
            String errorstring = Module1.GetErrorMessage(g_ObjCommon, Module1.g_errorcodes);

            if (errorstring.Equals("CUR_SCANNER_NOT_IN_BASE"))
            {
                // GetStringLiteral returns null when the resource holds NULL or the key is
                // missing, and a null Text leaves the box empty.
                m_pTxtStatus.Text = GetStringLiteral("CUR_SCANNER_NOT_IN_BASE");


            }
            else if (errorstring.Equals("CUR_SCANNER_LOW_BATTERY"))
            {
                m_pTxtStatus.Text = GetStringLiteral("CUR_SCANNER_LOW_BATTERY");
            }
            else
            {
                m_pTxtStatus.Text = errorstring;
            }


        }

        /// <summary>
        /// Enableing the controls from different threads
        /// </summary>
        public void Enablectrls()
        {
            //calling enablecontrolsafterflash from differnet thread (delegates)
            // through invorkerequired.
            if (InvokeRequired)
            {
                // Same marshalling pattern as StatusUpdate, so the worker or poller waits until
                // the controls are re-enabled.
                Invoke(new MethodInvoker(EnableControlsAfterFlash));
            }
            else
            {
                EnableControlsAfterFlash();
            }
        }

        /// <summary>
        /// Thread for updating status during flash
        /// </summary>
        public void FlashStatusThread()
        {
            // Returns at once if g_bFlash is already false on entry. Otherwise it polls every 200
            // until progress reaches exactly 100 or another thread clears g_bFlash.
            // register the progress callback
            callback = new MyCallback(ShowFlashProgress);
            if (Module1.g_bFlash)
            {

                // A run that ends early, with the flag cleared and progress below 100, takes the
                // cancelled branch below on the same pass and then leaves the loop.
                do
                {
                    Module1.Sleep(200);
                    // A value above 100 matches neither branch, so the loop only keeps sleeping
                    // until another thread clears g_bFlash.
                    if (Module1.g_nProgress < 100)
                    {
                        // update function for updating the progress and text box with respective
                        // values as its in main thread called here.
                        UpdateProgress();
                    }
                    if (Module1.g_nProgress == 100)
                    {
                        // to make sure everything is updated correctly calling the update function one more time.
                        UpdateProgress();
                        // Clearing the flag here also serves FlashThread, whose own clear comes
                        // after FlashFirmware returns.
                        Module1.g_bFlash = false;
                        break;
                    }
                    // enable the controls if flash is cancelled 
                    if (Module1.g_bFlash == false)
                    {
                        // after flash operation is cancelled the controls are enabled on differnt threads
                        callback = (MyCallback)Delegate.Combine(callback, new MyCallback(this.Enablectrls));
                        // Besides chaining onto callback, this branch calls StatusUpdate and
                        // Enablectrls directly, so on the cancelled path the text and controls are
                        // set before FlashThread sets them again.
                        this.StatusUpdate();
                        callback = (MyCallback)Delegate.Combine(callback, new MyCallback(this.StatusUpdate));
                        this.Enablectrls();
                    }

                }
                while (Module1.g_bFlash);
            }

        }
        
        
        /// <summary>
        /// Get the interface type to flash
        /// </summary>
        /// <returns></returns>
        public int GetInterface()
        {

            // Only two values come out. A checked USB or HID button gives INTERFACE_USB_HID, and
            // every other state, including no selection, gives INTERFACE_RS232.
            if (m_pRdbRs232.Checked)
            {
                // RS232 is tested first, so it wins even if a USB or HID button were also checked.
                return (int)Interface_Type.INTERFACE_RS232;
            }
            if (m_pRdbUsb.Checked || m_pRdbHid.Checked)
            {
                return (int)Interface_Type.INTERFACE_USB_HID;
            }
            return (int)Interface_Type.INTERFACE_RS232;
        }
        
        #region Form_Events
        private void Form1_Load(object sender, EventArgs e)
        {

           
        }
        /// <summary>
        /// function to handle the close click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_buttonClose_Click(object sender, EventArgs e)
        {
            try
            {
                // Close raises FormClosing at once, so any CancelFlash there runs before the flags
                // below are cleared.
                LogData("Entering the close click function");

                Close();
                // Clearing both flags ends either status loop on its next test of the flag.
                Module1.g_bRecovery = false;
                Module1.g_bFlash = false;
            }
            catch (Exception _pException)
            {
                LogData("Exeption in closing the form" + _pException.Message.ToString());
                LogData("Exeption in closing the form" + _pException.StackTrace.ToString());
                Module1.g_bFlash = false;
                Module1.g_bRecovery = false;
            }
            
        }
        /// <summary>
        /// handling the form closing even to make sure the threads are killed and de initialization is done correctly.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private unsafe void Form1_FormClosing(System.Object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            try
            {
               
                // With no native object created there is nothing to cancel, and the form closes
                // without touching the DLL.
                if (obj != null)
                {
                    // check progress is > 0 means there is something to cancel before closing.
                    if (Module1.g_nProgress > 0)
                    {
                        LogData("calling the cancel method in form closing");
                        // Cancel runs only while progress is above 0; a run that ended normally
                        // has reset progress to 0, so no cancel is sent.
                        Module1.CancelFlash(obj);
                        Module1.g_bRecovery = false;
                        Module1.g_bFlash = false;
                    }
                }

            }
            catch (Exception _pException)
            {
                // The exception is only logged and the flags cleared; e.Cancel stays unset, so the
                // form still closes.
                LogData("Exeption in closing the form" + _pException.Message.ToString());
                Module1.g_bFlash = false;
                Module1.g_bRecovery = false;
            }
        }
        
        /// <summary>
        /// Thread for updating status during firmware downloading
        /// </summary>
        private void RecoveryStatusThread()
        {
            // Unlike the flash poller this loop has no pause and no cancelled branch, so it spins
            // without sleeping until progress reaches exactly 100 or g_bRecovery is cleared.
            callback = new MyCallback(ShowRecoveryProgress);
            if (Module1.g_bRecovery)
            {

                do
                {
                    // As in the flash poller, progress above 100 matches neither test, and only
                    // clearing g_bRecovery ends the loop.
                    if (Module1.g_nProgress < 100)
                    {
                        UpdateProgress();
                    }
                    if (Module1.g_nProgress == 100)
                    {
                        UpdateProgress();
                        Module1.g_bRecovery = false;
                        break;
                    }
                }
                while (Module1.g_bRecovery);

            }

        }
        #endregion
        
        /// <summary>
        /// get the string literal from the resource file
        /// </summary>
        /// <param name="f_pStrLiteralId"></param>
        /// <returns></returns>
        public string GetStringLiteral(string f_pStrLiteralId)
        {
            //Fetch the requested string literal Value
            String l_strLiteral = new System.Resources.ResourceManager("FlashUtilityTool.constants", System.Reflection.Assembly.GetExecutingAssembly()).GetString(f_pStrLiteralId);

            // A new ResourceManager for the constants resources is built on every call; the
            // literal text NULL in a resource entry is mapped to a real null.
            if (l_strLiteral != "NULL")
            {
                return l_strLiteral;
            }
            else
            {
                return null;
            }
        }
        
        private void m_pTxtStatus_TextChanged(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// setting the tooltip for the mouse hover event for the textstatus (label control)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_pTxtStatus_MouseHover(object sender, EventArgs e)
        {
            // The tooltip is set on each hover, so it always shows the current status text, even
            // when that text is too long for the one-line box.
            m_tooltip.SetToolTip(m_pTxtStatus, m_pTxtStatus.Text);
        }
        /// <summary>
        /// if mouse is leaving the control then killing the tooltip.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_pTxtStatus_MouseLeave(object sender, EventArgs e)
        {
            // Hiding on leave keeps the tooltip from staying up with text that the next status
            // update has replaced.
            m_tooltip.Hide(m_pTxtStatus);

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeComponents();
                }
                finally
                {
                    // In finally, so the base form is disposed even when DisposeComponents throws.
                    base.Dispose(true);
                }
            }
            else
            {
                // When disposing is false only the base runs, so DisposeComponents is not called
                // from the finalizer path.
                base.Dispose(false);
            }
        }
    }
}

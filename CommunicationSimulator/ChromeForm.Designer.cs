namespace CommunicationSimulator
{
    partial class ChromeForm
    {
        /// <summary>Required designer variable.</summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>Clean up any resources being used.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.dockPanel1 = new WeifenLuo.WinFormsUI.Docking.DockPanel();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.toolStripButton_NewFile = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_Open = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_Save = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_SaveAs = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_OpenDesktop = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonOpenConnect = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonCloseDisconnect = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_Advanced = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_EditAutoResponses = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_AutoRespond = new CommunicationSimulator.ToolStripButton_Ext();
            this.toolStripButton_Heartbeat = new CommunicationSimulator.ToolStripButton_Ext();
            this.toolStripButton_AutoResponseScript = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_PlayEventToScript = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_WindowTextScriptEditor = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_DeviceCommands = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_EditDeviceCommands = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_ShowVariableWindow = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_InitVariableWindow = new System.Windows.Forms.ToolStripButton();
            this.toolStripSplitButton1 = new System.Windows.Forms.ToolStripSplitButton();
            this.toolStripButton_AutoresponseScriptEditor = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripButton_MessageTracer = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem_SequenceBuilder = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem_NetStat = new System.Windows.Forms.ToolStripMenuItem();
            this.webClientToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem_CanWindowsMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem_OpenAllCanWindows = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem_CanReceive = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem_CanTransmit = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem_CanWatch = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem_CanStatistics = new System.Windows.Forms.ToolStripMenuItem();
            this.resetCanWindowLayoutsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem_ResetWindowLayout = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem_MoveToScreen = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem_TileGrid = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripDropDownButton_Tools = new System.Windows.Forms.ToolStripDropDownButton();
            this.toolStripMenuItem_AsciiTable = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem_UpdateCheck = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripButton_DataInBuffer = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_DataInBuffer2 = new System.Windows.Forms.ToolStripButton();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel_TimeDiff = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel_IpAddresses = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel_PowerStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel_VersionNumber = new System.Windows.Forms.ToolStripStatusLabel();
            this.contextMenuStrip_SendText = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.removeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.toolStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.contextMenuStrip_SendText.SuspendLayout();
            this.SuspendLayout();
            //
            // dockPanel1
            //
            this.dockPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dockPanel1.Name = "dockPanel1";
            //
            // toolStrip1
            //
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButton_NewFile,
            this.toolStripButton_Open,
            this.toolStripButton_Save,
            this.toolStripButton_SaveAs,
            this.toolStripButton_OpenDesktop,
            new System.Windows.Forms.ToolStripSeparator(),
            this.toolStripButtonOpenConnect,
            this.toolStripButtonCloseDisconnect,
            new System.Windows.Forms.ToolStripSeparator(),
            this.toolStripButton_Advanced,
            this.toolStripButton_EditAutoResponses,
            this.toolStripButton_AutoRespond,
            this.toolStripButton_Heartbeat,
            new System.Windows.Forms.ToolStripSeparator(),
            this.toolStripButton_AutoResponseScript,
            this.toolStripButton_PlayEventToScript,
            this.toolStripButton_WindowTextScriptEditor,
            new System.Windows.Forms.ToolStripSeparator(),
            this.toolStripButton_DeviceCommands,
            this.toolStripButton_EditDeviceCommands,
            this.toolStripButton_ShowVariableWindow,
            this.toolStripButton_InitVariableWindow,
            new System.Windows.Forms.ToolStripSeparator(),
            this.toolStripSplitButton1,
            this.toolStripDropDownButton_Tools,
            this.toolStripButton_DataInBuffer,
            this.toolStripButton_DataInBuffer2});
            this.toolStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.TabIndex = 1;
            //
            // tool strip buttons
            //
            this.toolStripButton_NewFile.Name = "toolStripButton_NewFile";
            this.toolStripButton_NewFile.Text = "New";
            this.toolStripButton_NewFile.ToolTipText = "New simulator file";
            this.toolStripButton_NewFile.Click += new System.EventHandler(this.toolStripButton_NewFile_Click);
            this.toolStripButton_Open.Name = "toolStripButton_Open";
            this.toolStripButton_Open.Text = "Open";
            this.toolStripButton_Open.ToolTipText = "Open a simulator file";
            this.toolStripButton_Open.Click += new System.EventHandler(this.toolStripButton_Open_Click);
            this.toolStripButton_Save.Name = "toolStripButton_Save";
            this.toolStripButton_Save.Text = "Save";
            this.toolStripButton_Save.ToolTipText = "Save the simulator file (Ctrl+S)";
            this.toolStripButton_Save.Click += new System.EventHandler(this.toolStripButton_Save_Click);
            this.toolStripButton_SaveAs.Name = "toolStripButton_SaveAs";
            this.toolStripButton_SaveAs.Text = "Save As...";
            this.toolStripButton_SaveAs.Click += new System.EventHandler(this.toolStripButton_Save_Click);
            this.toolStripButton_OpenDesktop.Name = "toolStripButton_OpenDesktop";
            this.toolStripButton_OpenDesktop.Text = "Open Desktop";
            this.toolStripButton_OpenDesktop.ToolTipText = "Open a window layout (*.Desktop)";
            this.toolStripButton_OpenDesktop.Click += new System.EventHandler(this.toolStripButton_OpenDesktop_Click);
            this.toolStripButtonOpenConnect.Name = "toolStripButtonOpenConnect";
            this.toolStripButtonOpenConnect.Text = "Connect";
            this.toolStripButtonOpenConnect.ToolTipText = "Open communications (Ctrl+Alt+C)";
            this.toolStripButtonOpenConnect.Click += new System.EventHandler(this.toolStripButtonOpenConnect_Click);
            this.toolStripButtonCloseDisconnect.Enabled = false;
            this.toolStripButtonCloseDisconnect.Name = "toolStripButtonCloseDisconnect";
            this.toolStripButtonCloseDisconnect.Text = "Disconnect";
            this.toolStripButtonCloseDisconnect.ToolTipText = "Close communications (Ctrl+Alt+D)";
            this.toolStripButtonCloseDisconnect.Click += new System.EventHandler(this.toolStripButtonCloseDisconnect_Click);
            this.toolStripButton_Advanced.Name = "toolStripButton_Advanced";
            this.toolStripButton_Advanced.Text = "Settings";
            this.toolStripButton_Advanced.Click += new System.EventHandler(this.toolStripButton_Advanced_Click);
            this.toolStripButton_EditAutoResponses.Name = "toolStripButton_EditAutoResponses";
            this.toolStripButton_EditAutoResponses.Text = "Auto Responses";
            this.toolStripButton_EditAutoResponses.ToolTipText = "Show or hide the auto response editor";
            this.toolStripButton_EditAutoResponses.Click += new System.EventHandler(this.toolStripButtonEditAutoResponses_Click);
            this.toolStripButton_AutoRespond.CheckOnClick = true;
            this.toolStripButton_AutoRespond.Name = "toolStripButton_AutoRespond";
            this.toolStripButton_AutoRespond.Text = "Auto Respond";
            this.toolStripButton_AutoRespond.Click += new System.EventHandler(this.toolStripButton_AutoRespond_Click);
            this.toolStripButton_AutoRespond.CheckedChanged += new System.EventHandler(this.toolStripButtonEnableAutoResponse_CheckedChanged);
            this.toolStripButton_Heartbeat.CheckOnClick = true;
            this.toolStripButton_Heartbeat.Name = "toolStripButton_Heartbeat";
            this.toolStripButton_Heartbeat.Text = "Heartbeat";
            this.toolStripButton_AutoResponseScript.Name = "toolStripButton_AutoResponseScript";
            this.toolStripButton_AutoResponseScript.Text = "Script";
            this.toolStripButton_AutoResponseScript.ToolTipText = "Show the script editor";
            this.toolStripButton_AutoResponseScript.Click += new System.EventHandler(this.toolStripButton_AutoResponseScript_Click);
            this.toolStripButton_PlayEventToScript.CheckOnClick = true;
            this.toolStripButton_PlayEventToScript.Name = "toolStripButton_PlayEventToScript";
            this.toolStripButton_PlayEventToScript.Text = "Start";
            this.toolStripButton_PlayEventToScript.ToolTipText = "Send the start / stop event to the script";
            this.toolStripButton_PlayEventToScript.Click += new System.EventHandler(this.toolStripButton_PlayEventToScript_Click);
            this.toolStripButton_WindowTextScriptEditor.Name = "toolStripButton_WindowTextScriptEditor";
            this.toolStripButton_WindowTextScriptEditor.Text = "Converter Script";
            this.toolStripButton_WindowTextScriptEditor.ToolTipText = "Edit the message window converter script";
            this.toolStripButton_WindowTextScriptEditor.Click += new System.EventHandler(this.toolStripButton_WindowTextScriptEditor_Click);
            this.toolStripButton_DeviceCommands.Name = "toolStripButton_DeviceCommands";
            this.toolStripButton_DeviceCommands.Text = "Commands";
            this.toolStripButton_DeviceCommands.ToolTipText = "Show or hide the device command buttons";
            this.toolStripButton_DeviceCommands.Click += new System.EventHandler(this.toolStripButton_DeviceCommands_Click);
            this.toolStripButton_EditDeviceCommands.Name = "toolStripButton_EditDeviceCommands";
            this.toolStripButton_EditDeviceCommands.Text = "Edit Commands";
            this.toolStripButton_EditDeviceCommands.Click += new System.EventHandler(this.toolStripButton_EditDeviceCommands_Click);
            this.toolStripButton_ShowVariableWindow.Name = "toolStripButton_ShowVariableWindow";
            this.toolStripButton_ShowVariableWindow.Text = "Variables";
            this.toolStripButton_ShowVariableWindow.Click += new System.EventHandler(this.toolStripButton_ShowVariableWindow_Click);
            this.toolStripButton_InitVariableWindow.Name = "toolStripButton_InitVariableWindow";
            this.toolStripButton_InitVariableWindow.Text = "Initial Variables";
            this.toolStripButton_InitVariableWindow.Click += new System.EventHandler(this.toolStripButton_InitVariableWindow_Click);
            this.toolStripButton_DataInBuffer.Name = "toolStripButton_DataInBuffer";
            this.toolStripButton_DataInBuffer.Text = "DATA IN BUFFER";
            this.toolStripButton_DataInBuffer.Visible = false;
            this.toolStripButton_DataInBuffer.Click += new System.EventHandler(this.toolStripButton_DataInBuffer_Click);
            this.toolStripButton_DataInBuffer2.Name = "toolStripButton_DataInBuffer2";
            this.toolStripButton_DataInBuffer2.Text = "DATA IN BUFFER";
            this.toolStripButton_DataInBuffer2.Visible = false;
            this.toolStripButton_DataInBuffer2.Click += new System.EventHandler(this.toolStripButton_DataInBuffer_Click);
            //
            // toolStripSplitButton1 (window menu)
            //
            this.toolStripSplitButton1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButton_AutoresponseScriptEditor,
            this.toolStripButton_MessageTracer,
            this.toolStripMenuItem_SequenceBuilder,
            this.toolStripMenuItem_NetStat,
            this.webClientToolStripMenuItem1,
            this.toolStripMenuItem_CanWindowsMenu,
            new System.Windows.Forms.ToolStripSeparator(),
            this.toolStripMenuItem_ResetWindowLayout,
            this.toolStripMenuItem_MoveToScreen,
            this.toolStripMenuItem_TileGrid});
            this.toolStripSplitButton1.Name = "toolStripSplitButton1";
            this.toolStripSplitButton1.Text = "Windows";
            this.toolStripSplitButton1.ButtonClick += (sender, e) => this.toolStripSplitButton1.ShowDropDown();
            this.toolStripButton_AutoresponseScriptEditor.Name = "toolStripButton_AutoresponseScriptEditor";
            this.toolStripButton_AutoresponseScriptEditor.Text = "Script Editor";
            this.toolStripButton_AutoresponseScriptEditor.Click += new System.EventHandler(this.toolStripButton_AutoResponseScript_Click);
            this.toolStripButton_MessageTracer.Name = "toolStripButton_MessageTracer";
            this.toolStripButton_MessageTracer.Text = "Message Tracer";
            this.toolStripButton_MessageTracer.Click += new System.EventHandler(this.toolStripButton_MessageTracer_Click);
            this.toolStripMenuItem_SequenceBuilder.Name = "toolStripMenuItem_SequenceBuilder";
            this.toolStripMenuItem_SequenceBuilder.Text = "Sequence Builder";
            this.toolStripMenuItem_SequenceBuilder.Click += new System.EventHandler(this.toolStripMenuItem_SequenceBuilder_Click);
            this.toolStripMenuItem_NetStat.Name = "toolStripMenuItem_NetStat";
            this.toolStripMenuItem_NetStat.Text = "Network Statistics";
            this.toolStripMenuItem_NetStat.Click += new System.EventHandler(this.toolStripMenuItem_NetStat_Click);
            this.webClientToolStripMenuItem1.Name = "webClientToolStripMenuItem1";
            this.webClientToolStripMenuItem1.Text = "Web Client";
            this.webClientToolStripMenuItem1.Click += new System.EventHandler(this.webClientToolStripMenuItem1_Click);
            this.toolStripMenuItem_CanWindowsMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItem_OpenAllCanWindows,
            this.toolStripMenuItem_CanReceive,
            this.toolStripMenuItem_CanTransmit,
            this.toolStripMenuItem_CanWatch,
            this.toolStripMenuItem_CanStatistics,
            this.resetCanWindowLayoutsToolStripMenuItem});
            this.toolStripMenuItem_CanWindowsMenu.Name = "toolStripMenuItem_CanWindowsMenu";
            this.toolStripMenuItem_CanWindowsMenu.Text = "CAN Windows";
            this.toolStripMenuItem_OpenAllCanWindows.Text = "Open All CAN Windows";
            this.toolStripMenuItem_OpenAllCanWindows.Click += new System.EventHandler(this.toolStripMenuItem_OpenAllCanWindows_Click);
            this.toolStripMenuItem_CanReceive.Text = "CAN Receive";
            this.toolStripMenuItem_CanReceive.Click += new System.EventHandler(this.toolStripMenuItem_CanWindow_Click);
            this.toolStripMenuItem_CanTransmit.Text = "CAN Transmit";
            this.toolStripMenuItem_CanTransmit.Click += new System.EventHandler(this.toolStripMenuItem_CanWindow_Click);
            this.toolStripMenuItem_CanWatch.Text = "CAN Watch";
            this.toolStripMenuItem_CanWatch.Click += new System.EventHandler(this.toolStripMenuItem_CanWindow_Click);
            this.toolStripMenuItem_CanStatistics.Text = "CAN Statistics";
            this.toolStripMenuItem_CanStatistics.Click += new System.EventHandler(this.toolStripMenuItem_CanWindow_Click);
            this.resetCanWindowLayoutsToolStripMenuItem.Name = "resetCanWindowLayoutsToolStripMenuItem";
            this.resetCanWindowLayoutsToolStripMenuItem.Text = "Reset CAN Window Layouts";
            this.resetCanWindowLayoutsToolStripMenuItem.Click += new System.EventHandler(this.resetCanWindowLayoutsToolStripMenuItem_Click);
            this.toolStripMenuItem_ResetWindowLayout.Name = "toolStripMenuItem_ResetWindowLayout";
            this.toolStripMenuItem_ResetWindowLayout.Text = "Reset Window Layout";
            this.toolStripMenuItem_ResetWindowLayout.Click += new System.EventHandler(this.toolStripMenuItem_ResetWindowLayout_Click);
            this.toolStripMenuItem_MoveToScreen.Name = "toolStripMenuItem_MoveToScreen";
            this.toolStripMenuItem_MoveToScreen.Text = "Move To Screen";
            this.toolStripMenuItem_TileGrid.Name = "toolStripMenuItem_TileGrid";
            this.toolStripMenuItem_TileGrid.Text = "Tile Simulators";
            //
            // toolStripDropDownButton_Tools
            //
            this.toolStripDropDownButton_Tools.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItem_AsciiTable,
            this.toolStripMenuItem_UpdateCheck});
            this.toolStripDropDownButton_Tools.Name = "toolStripDropDownButton_Tools";
            this.toolStripDropDownButton_Tools.Text = "Tools";
            this.toolStripMenuItem_AsciiTable.Name = "toolStripMenuItem_AsciiTable";
            this.toolStripMenuItem_AsciiTable.Text = "ASCII Table";
            this.toolStripMenuItem_AsciiTable.Click += new System.EventHandler(this.toolStripMenuItem_AsciiTable_Click);
            this.toolStripMenuItem_UpdateCheck.Name = "toolStripMenuItem_UpdateCheck";
            this.toolStripMenuItem_UpdateCheck.Text = "Check Website for Updates";
            this.toolStripMenuItem_UpdateCheck.Click += new System.EventHandler(this.toolStripMenuItem_UpdateCheck_Click);
            //
            // statusStrip1
            //
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel_TimeDiff,
            this.toolStripStatusLabel_IpAddresses,
            this.toolStripStatusLabel_PowerStatus,
            this.toolStripStatusLabel_VersionNumber});
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.TabIndex = 2;
            this.toolStripStatusLabel_TimeDiff.Name = "toolStripStatusLabel_TimeDiff";
            this.toolStripStatusLabel_TimeDiff.Text = "0min(s) 0sec(s) 0mil(s)";
            this.toolStripStatusLabel_IpAddresses.Name = "toolStripStatusLabel_IpAddresses";
            this.toolStripStatusLabel_PowerStatus.Name = "toolStripStatusLabel_PowerStatus";
            this.toolStripStatusLabel_VersionNumber.IsLink = true;
            this.toolStripStatusLabel_VersionNumber.Name = "toolStripStatusLabel_VersionNumber";
            this.toolStripStatusLabel_VersionNumber.Click += new System.EventHandler(this.toolStripStatusLabel_VersionNumber_Click);
            //
            // contextMenuStrip_SendText
            //
            this.contextMenuStrip_SendText.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.removeToolStripMenuItem});
            this.contextMenuStrip_SendText.Name = "contextMenuStrip_SendText";
            this.removeToolStripMenuItem.Name = "removeToolStripMenuItem";
            this.removeToolStripMenuItem.Text = "Remove";
            this.removeToolStripMenuItem.Click += new System.EventHandler(this.removeToolStripMenuItem_Click);
            //
            // ChromeForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1280, 800);
            this.Controls.Add(this.dockPanel1);
            this.Controls.Add(this.toolStrip1);
            this.Controls.Add(this.statusStrip1);
            this.Name = "ChromeForm";
            this.Text = "Communication Simulator";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.contextMenuStrip_SendText.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private WeifenLuo.WinFormsUI.Docking.DockPanel dockPanel1;
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton toolStripButton_NewFile;
        private System.Windows.Forms.ToolStripButton toolStripButton_Open;
        private System.Windows.Forms.ToolStripButton toolStripButton_Save;
        private System.Windows.Forms.ToolStripButton toolStripButton_SaveAs;
        private System.Windows.Forms.ToolStripButton toolStripButton_OpenDesktop;
        private System.Windows.Forms.ToolStripButton toolStripButtonOpenConnect;
        private System.Windows.Forms.ToolStripButton toolStripButtonCloseDisconnect;
        private System.Windows.Forms.ToolStripButton toolStripButton_Advanced;
        private System.Windows.Forms.ToolStripButton toolStripButton_EditAutoResponses;
        private CommunicationSimulator.ToolStripButton_Ext toolStripButton_AutoRespond;
        private CommunicationSimulator.ToolStripButton_Ext toolStripButton_Heartbeat;
        private System.Windows.Forms.ToolStripButton toolStripButton_AutoResponseScript;
        private System.Windows.Forms.ToolStripButton toolStripButton_PlayEventToScript;
        private System.Windows.Forms.ToolStripButton toolStripButton_WindowTextScriptEditor;
        private System.Windows.Forms.ToolStripButton toolStripButton_DeviceCommands;
        private System.Windows.Forms.ToolStripButton toolStripButton_EditDeviceCommands;
        private System.Windows.Forms.ToolStripButton toolStripButton_ShowVariableWindow;
        private System.Windows.Forms.ToolStripButton toolStripButton_InitVariableWindow;
        private System.Windows.Forms.ToolStripSplitButton toolStripSplitButton1;
        private System.Windows.Forms.ToolStripMenuItem toolStripButton_AutoresponseScriptEditor;
        private System.Windows.Forms.ToolStripMenuItem toolStripButton_MessageTracer;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem_SequenceBuilder;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem_NetStat;
        private System.Windows.Forms.ToolStripMenuItem webClientToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem_CanWindowsMenu;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem_OpenAllCanWindows;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem_CanReceive;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem_CanTransmit;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem_CanWatch;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem_CanStatistics;
        private System.Windows.Forms.ToolStripMenuItem resetCanWindowLayoutsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem_ResetWindowLayout;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem_MoveToScreen;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem_TileGrid;
        private System.Windows.Forms.ToolStripDropDownButton toolStripDropDownButton_Tools;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem_AsciiTable;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem_UpdateCheck;
        private System.Windows.Forms.ToolStripButton toolStripButton_DataInBuffer;
        private System.Windows.Forms.ToolStripButton toolStripButton_DataInBuffer2;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel_TimeDiff;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel_IpAddresses;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel_PowerStatus;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel_VersionNumber;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip_SendText;
        private System.Windows.Forms.ToolStripMenuItem removeToolStripMenuItem;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
    }
}

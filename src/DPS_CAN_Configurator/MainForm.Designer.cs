namespace DPS_CAN_Configurator
{
    partial class MainForm
    {
        /// <summary>
        /// Обязательная переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором форм Windows

        /// <summary>
        /// Требуемый метод для поддержки конструктора — не изменяйте
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.toolStripProgressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.toolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.labelInfoNames = new System.Windows.Forms.Label();
            this.labelInfo = new System.Windows.Forms.Label();
            this.labelValueNames = new System.Windows.Forms.Label();
            this.labelValue = new System.Windows.Forms.Label();
            this.comboBoxUnits = new System.Windows.Forms.ComboBox();
            this.labelPorogMax = new System.Windows.Forms.Label();
            this.numericPorogMax = new System.Windows.Forms.NumericUpDown();
            this.labelPorogMin = new System.Windows.Forms.Label();
            this.numericPorogMin = new System.Windows.Forms.NumericUpDown();
            this.buttonRead = new System.Windows.Forms.Button();
            this.buttonWrite = new System.Windows.Forms.Button();
            this.tabControlTables = new System.Windows.Forms.TabControl();
            this.buttonSave = new System.Windows.Forms.Button();
            this.buttonLoad = new System.Windows.Forms.Button();
            this.buttonReset = new System.Windows.Forms.Button();
            this.buttonUpdate = new System.Windows.Forms.Button();
            this.buttonUpdateGroup = new System.Windows.Forms.Button();
            this.statusStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericPorogMax)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericPorogMin)).BeginInit();
            this.SuspendLayout();
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripProgressBar,
            this.toolStripStatusLabel});
            this.statusStrip.Location = new System.Drawing.Point(0, 578);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(984, 22);
            this.statusStrip.TabIndex = 0;
            // 
            // toolStripProgressBar
            // 
            this.toolStripProgressBar.Name = "toolStripProgressBar";
            this.toolStripProgressBar.Size = new System.Drawing.Size(200, 16);
            // 
            // toolStripStatusLabel
            // 
            this.toolStripStatusLabel.Name = "toolStripStatusLabel";
            this.toolStripStatusLabel.Size = new System.Drawing.Size(0, 17);
            // 
            // labelInfoNames
            // 
            this.labelInfoNames.AutoSize = true;
            this.labelInfoNames.Location = new System.Drawing.Point(12, 12);
            this.labelInfoNames.Name = "labelInfoNames";
            this.labelInfoNames.TabIndex = 1;
            // 
            // labelInfo
            // 
            this.labelInfo.AutoSize = true;
            this.labelInfo.Location = new System.Drawing.Point(200, 12);
            this.labelInfo.Name = "labelInfo";
            this.labelInfo.TabIndex = 2;
            // 
            // labelValueNames
            // 
            this.labelValueNames.AutoSize = true;
            this.labelValueNames.Location = new System.Drawing.Point(12, 120);
            this.labelValueNames.Name = "labelValueNames";
            this.labelValueNames.TabIndex = 3;
            // 
            // labelValue
            // 
            this.labelValue.AutoSize = true;
            this.labelValue.Location = new System.Drawing.Point(200, 120);
            this.labelValue.Name = "labelValue";
            this.labelValue.TabIndex = 4;
            // 
            // comboBoxUnits
            // 
            this.comboBoxUnits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxUnits.Location = new System.Drawing.Point(300, 12);
            this.comboBoxUnits.Name = "comboBoxUnits";
            this.comboBoxUnits.Size = new System.Drawing.Size(80, 21);
            this.comboBoxUnits.TabIndex = 5;
            this.comboBoxUnits.SelectedIndexChanged += new System.EventHandler(this.comboBoxUnits_SelectedIndexChanged);
            // 
            // labelPorogMax
            // 
            this.labelPorogMax.AutoSize = true;
            this.labelPorogMax.Location = new System.Drawing.Point(12, 252);
            this.labelPorogMax.Name = "labelPorogMax";
            this.labelPorogMax.TabIndex = 6;
            // 
            // numericPorogMax
            // 
            this.numericPorogMax.Location = new System.Drawing.Point(200, 250);
            this.numericPorogMax.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.numericPorogMax.Name = "numericPorogMax";
            this.numericPorogMax.Size = new System.Drawing.Size(80, 20);
            this.numericPorogMax.TabIndex = 7;
            // 
            // labelPorogMin
            // 
            this.labelPorogMin.AutoSize = true;
            this.labelPorogMin.Location = new System.Drawing.Point(12, 278);
            this.labelPorogMin.Name = "labelPorogMin";
            this.labelPorogMin.TabIndex = 8;
            // 
            // numericPorogMin
            // 
            this.numericPorogMin.Location = new System.Drawing.Point(200, 276);
            this.numericPorogMin.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.numericPorogMin.Name = "numericPorogMin";
            this.numericPorogMin.Size = new System.Drawing.Size(80, 20);
            this.numericPorogMin.TabIndex = 9;
            // 
            // buttonRead
            // 
            this.buttonRead.Enabled = false;
            this.buttonRead.Location = new System.Drawing.Point(12, 320);
            this.buttonRead.Name = "buttonRead";
            this.buttonRead.Size = new System.Drawing.Size(180, 26);
            this.buttonRead.TabIndex = 10;
            this.buttonRead.Click += new System.EventHandler(this.buttonRead_Click);
            // 
            // buttonWrite
            // 
            this.buttonWrite.Enabled = false;
            this.buttonWrite.Location = new System.Drawing.Point(200, 320);
            this.buttonWrite.Name = "buttonWrite";
            this.buttonWrite.Size = new System.Drawing.Size(180, 26);
            this.buttonWrite.TabIndex = 11;
            this.buttonWrite.Click += new System.EventHandler(this.buttonWrite_Click);
            // 
            // buttonSave
            // 
            this.buttonSave.Enabled = false;
            this.buttonSave.Location = new System.Drawing.Point(12, 352);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(180, 26);
            this.buttonSave.TabIndex = 13;
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            // 
            // buttonLoad
            // 
            this.buttonLoad.Location = new System.Drawing.Point(200, 352);
            this.buttonLoad.Name = "buttonLoad";
            this.buttonLoad.Size = new System.Drawing.Size(180, 26);
            this.buttonLoad.TabIndex = 14;
            this.buttonLoad.Click += new System.EventHandler(this.buttonLoad_Click);
            // 
            // buttonReset
            // 
            this.buttonReset.Enabled = false;
            this.buttonReset.Location = new System.Drawing.Point(12, 384);
            this.buttonReset.Name = "buttonReset";
            this.buttonReset.Size = new System.Drawing.Size(180, 26);
            this.buttonReset.TabIndex = 15;
            this.buttonReset.Click += new System.EventHandler(this.buttonReset_Click);
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.Enabled = false;
            this.buttonUpdate.Location = new System.Drawing.Point(200, 384);
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new System.Drawing.Size(180, 26);
            this.buttonUpdate.TabIndex = 16;
            this.buttonUpdate.Click += new System.EventHandler(this.buttonUpdate_Click);
            // 
            // buttonUpdateGroup
            // 
            this.buttonUpdateGroup.Location = new System.Drawing.Point(200, 416);
            this.buttonUpdateGroup.Name = "buttonUpdateGroup";
            this.buttonUpdateGroup.Size = new System.Drawing.Size(180, 26);
            this.buttonUpdateGroup.TabIndex = 17;
            this.buttonUpdateGroup.Visible = false;
            this.buttonUpdateGroup.Click += new System.EventHandler(this.buttonUpdate_Click);
            // 
            // tabControlTables
            // 
            this.tabControlTables.Location = new System.Drawing.Point(400, 12);
            this.tabControlTables.Name = "tabControlTables";
            this.tabControlTables.Size = new System.Drawing.Size(572, 556);
            this.tabControlTables.TabIndex = 12;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(984, 600);
            this.Controls.Add(this.buttonUpdateGroup);
            this.Controls.Add(this.buttonUpdate);
            this.Controls.Add(this.buttonReset);
            this.Controls.Add(this.buttonLoad);
            this.Controls.Add(this.buttonSave);
            this.Controls.Add(this.tabControlTables);
            this.Controls.Add(this.buttonWrite);
            this.Controls.Add(this.buttonRead);
            this.Controls.Add(this.numericPorogMin);
            this.Controls.Add(this.labelPorogMin);
            this.Controls.Add(this.numericPorogMax);
            this.Controls.Add(this.labelPorogMax);
            this.Controls.Add(this.comboBoxUnits);
            this.Controls.Add(this.labelValue);
            this.Controls.Add(this.labelValueNames);
            this.Controls.Add(this.labelInfo);
            this.Controls.Add(this.labelInfoNames);
            this.Controls.Add(this.statusStrip);
            this.Name = "MainForm";
            this.Text = "DPS CAN Configurator";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.numericPorogMax)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericPorogMin)).EndInit();
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripProgressBar toolStripProgressBar;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel;
        private System.Windows.Forms.Label labelInfoNames;
        private System.Windows.Forms.Label labelInfo;
        private System.Windows.Forms.Label labelValueNames;
        private System.Windows.Forms.Label labelValue;
        private System.Windows.Forms.ComboBox comboBoxUnits;
        private System.Windows.Forms.Label labelPorogMax;
        private System.Windows.Forms.NumericUpDown numericPorogMax;
        private System.Windows.Forms.Label labelPorogMin;
        private System.Windows.Forms.NumericUpDown numericPorogMin;
        private System.Windows.Forms.Button buttonRead;
        private System.Windows.Forms.Button buttonWrite;
        private System.Windows.Forms.TabControl tabControlTables;
        private System.Windows.Forms.Button buttonSave;
        private System.Windows.Forms.Button buttonLoad;
        private System.Windows.Forms.Button buttonReset;
        private System.Windows.Forms.Button buttonUpdate;
        private System.Windows.Forms.Button buttonUpdateGroup;
    }
}

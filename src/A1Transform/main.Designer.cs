namespace A1Transform {
    using System.ComponentModel;
    using System.Windows.Forms;


    partial class MainForm {

        private IContainer components = null;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.HardwareUIBlock = new System.Windows.Forms.GroupBox();
            this.IPTextBox = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.BusAddressUpDown = new System.Windows.Forms.NumericUpDown();
            this.label2 = new System.Windows.Forms.Label();
            this.button2 = new System.Windows.Forms.Button();
            this.ReanimateCheckBox = new System.Windows.Forms.CheckBox();
            this.ProgressUIBlock = new System.Windows.Forms.GroupBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.PB = new System.Windows.Forms.ProgressBar();
            this.FD = new System.Windows.Forms.OpenFileDialog();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.button1 = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.ProgramUIBlock = new System.Windows.Forms.GroupBox();
            this.HardwareUIBlock.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.BusAddressUpDown)).BeginInit();
            this.ProgressUIBlock.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.ProgramUIBlock.SuspendLayout();
            this.SuspendLayout();
            // 
            // HardwareUIBlock
            // 
            this.HardwareUIBlock.Controls.Add(this.IPTextBox);
            this.HardwareUIBlock.Controls.Add(this.label3);
            this.HardwareUIBlock.Controls.Add(this.BusAddressUpDown);
            this.HardwareUIBlock.Controls.Add(this.label2);
            this.HardwareUIBlock.Controls.Add(this.button2);
            this.HardwareUIBlock.Controls.Add(this.ReanimateCheckBox);
            resources.ApplyResources(this.HardwareUIBlock, "HardwareUIBlock");
            this.HardwareUIBlock.Name = "HardwareUIBlock";
            this.HardwareUIBlock.TabStop = false;
            // 
            // IPTextBox
            // 
            resources.ApplyResources(this.IPTextBox, "IPTextBox");
            this.IPTextBox.Name = "IPTextBox";
            this.IPTextBox.Leave += new System.EventHandler(this.IPTextBox_Leave);
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // BusAddressUpDown
            // 
            resources.ApplyResources(this.BusAddressUpDown, "BusAddressUpDown");
            this.BusAddressUpDown.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
            this.BusAddressUpDown.Name = "BusAddressUpDown";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // button2
            // 
            resources.ApplyResources(this.button2, "button2");
            this.button2.Name = "button2";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // ReanimateCheckBox
            // 
            resources.ApplyResources(this.ReanimateCheckBox, "ReanimateCheckBox");
            this.ReanimateCheckBox.Name = "ReanimateCheckBox";
            this.ReanimateCheckBox.UseVisualStyleBackColor = true;
            this.ReanimateCheckBox.CheckedChanged += new System.EventHandler(this.ReanimateCheckBox_CheckedChanged);
            // 
            // ProgressUIBlock
            // 
            this.ProgressUIBlock.Controls.Add(this.label5);
            this.ProgressUIBlock.Controls.Add(this.label4);
            this.ProgressUIBlock.Controls.Add(this.PB);
            resources.ApplyResources(this.ProgressUIBlock, "ProgressUIBlock");
            this.ProgressUIBlock.Name = "ProgressUIBlock";
            this.ProgressUIBlock.TabStop = false;
            this.ProgressUIBlock.EnabledChanged += new System.EventHandler(this.ProgressUIBlock_EnabledChanged);
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // label4
            // 
            this.label4.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // PB
            // 
            resources.ApplyResources(this.PB, "PB");
            this.PB.Name = "PB";
            this.PB.Step = 64;
            // 
            // FD
            // 
            resources.ApplyResources(this.FD, "FD");
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
            resources.ApplyResources(this.statusStrip1, "statusStrip1");
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.SizingGrip = false;
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            resources.ApplyResources(this.toolStripStatusLabel1, "toolStripStatusLabel1");
            // 
            // button1
            // 
            resources.ApplyResources(this.button1, "button1");
            this.button1.Name = "button1";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // textBox2
            // 
            resources.ApplyResources(this.textBox2, "textBox2");
            this.textBox2.Name = "textBox2";
            this.textBox2.ReadOnly = true;
            // 
            // ProgramUIBlock
            // 
            this.ProgramUIBlock.Controls.Add(this.textBox2);
            this.ProgramUIBlock.Controls.Add(this.label1);
            this.ProgramUIBlock.Controls.Add(this.button1);
            resources.ApplyResources(this.ProgramUIBlock, "ProgramUIBlock");
            this.ProgramUIBlock.Name = "ProgramUIBlock";
            this.ProgramUIBlock.TabStop = false;
            // 
            // MainForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.ProgressUIBlock);
            this.Controls.Add(this.HardwareUIBlock);
            this.Controls.Add(this.ProgramUIBlock);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyDown);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyUp);
            this.HardwareUIBlock.ResumeLayout(false);
            this.HardwareUIBlock.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.BusAddressUpDown)).EndInit();
            this.ProgressUIBlock.ResumeLayout(false);
            this.ProgressUIBlock.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ProgramUIBlock.ResumeLayout(false);
            this.ProgramUIBlock.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private GroupBox HardwareUIBlock;
        private GroupBox ProgressUIBlock;
        private Button button2;
        private ProgressBar PB;
        private Label label3;
        private NumericUpDown BusAddressUpDown;
        private Label label2;
        private Label label4;
        private OpenFileDialog FD;
        private Label label5;
        private TextBox IPTextBox;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private CheckBox ReanimateCheckBox;
        private Button button1;
        private Label label1;
        private TextBox textBox2;
        private GroupBox ProgramUIBlock;
    }
}

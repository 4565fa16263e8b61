using System.Windows.Forms;

namespace Tallavel.Agent.Tray
{
    partial class ConfigPanel
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serverLabel = new Label();
            this.serverTextBox = new TextBox();
            this.httpsPortLabel = new Label();
            this.httpsPortTextBox = new TextBox();
            this.trayClickLabelLabel = new Label();
            this.trayClickLabelTextBox = new TextBox();
            this.trayClickUrlLabel = new Label();
            this.trayClickUrlTextBox = new TextBox();
            this.statusLabel = new Label();
            this.saveButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            // 
            // serverLabel
            // 
            this.serverLabel.AutoSize = true;
            this.serverLabel.Location = new System.Drawing.Point(12, 18);
            this.serverLabel.Name = "serverLabel";
            this.serverLabel.Text = "Server";
            // 
            // serverTextBox
            // 
            this.serverTextBox.Location = new System.Drawing.Point(130, 15);
            this.serverTextBox.Name = "serverTextBox";
            this.serverTextBox.Size = new System.Drawing.Size(242, 20);
            // 
            // httpsPortLabel
            // 
            this.httpsPortLabel.AutoSize = true;
            this.httpsPortLabel.Location = new System.Drawing.Point(12, 46);
            this.httpsPortLabel.Name = "httpsPortLabel";
            this.httpsPortLabel.Text = "HTTPS port";
            // 
            // httpsPortTextBox
            // 
            this.httpsPortTextBox.Location = new System.Drawing.Point(130, 43);
            this.httpsPortTextBox.Name = "httpsPortTextBox";
            this.httpsPortTextBox.Size = new System.Drawing.Size(242, 20);
            // 
            // trayClickLabelLabel
            // 
            this.trayClickLabelLabel.AutoSize = true;
            this.trayClickLabelLabel.Location = new System.Drawing.Point(12, 74);
            this.trayClickLabelLabel.Name = "trayClickLabelLabel";
            this.trayClickLabelLabel.Text = "HelpDesk menu label";
            // 
            // trayClickLabelTextBox
            // 
            this.trayClickLabelTextBox.Location = new System.Drawing.Point(130, 71);
            this.trayClickLabelTextBox.Name = "trayClickLabelTextBox";
            this.trayClickLabelTextBox.Size = new System.Drawing.Size(242, 20);
            // 
            // trayClickUrlLabel
            // 
            this.trayClickUrlLabel.AutoSize = true;
            this.trayClickUrlLabel.Location = new System.Drawing.Point(12, 102);
            this.trayClickUrlLabel.Name = "trayClickUrlLabel";
            this.trayClickUrlLabel.Text = "HelpDesk link";
            // 
            // trayClickUrlTextBox
            // 
            this.trayClickUrlTextBox.Location = new System.Drawing.Point(130, 99);
            this.trayClickUrlTextBox.Name = "trayClickUrlTextBox";
            this.trayClickUrlTextBox.Size = new System.Drawing.Size(242, 20);
            // 
            // statusLabel
            // 
            this.statusLabel.Location = new System.Drawing.Point(12, 127);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(360, 32);
            // 
            // saveButton
            // 
            this.saveButton.Location = new System.Drawing.Point(216, 166);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(75, 23);
            this.saveButton.Text = "Save";
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(297, 166);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.Text = "Close";
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // ConfigPanel
            // 
            this.AcceptButton = this.saveButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(384, 201);
            this.Controls.Add(this.serverLabel);
            this.Controls.Add(this.serverTextBox);
            this.Controls.Add(this.httpsPortLabel);
            this.Controls.Add(this.httpsPortTextBox);
            this.Controls.Add(this.trayClickLabelLabel);
            this.Controls.Add(this.trayClickLabelTextBox);
            this.Controls.Add(this.trayClickUrlLabel);
            this.Controls.Add(this.trayClickUrlTextBox);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.saveButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfigPanel";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Configuration";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private Label serverLabel;
        private TextBox serverTextBox;
        private Label httpsPortLabel;
        private TextBox httpsPortTextBox;
        private Label trayClickLabelLabel;
        private TextBox trayClickLabelTextBox;
        private Label trayClickUrlLabel;
        private TextBox trayClickUrlTextBox;
        private Label statusLabel;
        private Button saveButton;
        private Button cancelButton;
    }
}

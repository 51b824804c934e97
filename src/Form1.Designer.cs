namespace WindowsFormsApplication31
{
    partial class Form1
    {
        /// <summary>
        /// Releases the components and the form's resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.closeButton = new System.Windows.Forms.Button();
            this.minimizeButton = new System.Windows.Forms.Button();
            this.playButton = new System.Windows.Forms.Button();
            this.forumButton = new System.Windows.Forms.Button();
            this.registerButton = new System.Windows.Forms.Button();
            this.accountButton = new System.Windows.Forms.Button();
            this.updateButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // closeButton
            // 
            this.closeButton.BackColor = System.Drawing.Color.Transparent;
            this.closeButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.closeButton.FlatAppearance.BorderSize = 0;
            this.closeButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.closeButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.closeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.closeButton.Name = "closeButton";
            this.closeButton.TabStop = false;
            this.closeButton.UseVisualStyleBackColor = false;
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            this.closeButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.closeButton_MouseDown);
            this.closeButton.MouseEnter += new System.EventHandler(this.closeButton_MouseEnter);
            this.closeButton.MouseHover += new System.EventHandler(this.closeButton_MouseHover);
            this.closeButton.MouseLeave += new System.EventHandler(this.closeButton_MouseLeave);
            // 
            // minimizeButton
            // 
            this.minimizeButton.BackColor = System.Drawing.Color.Transparent;
            this.minimizeButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.minimizeButton.FlatAppearance.BorderSize = 0;
            this.minimizeButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.minimizeButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.minimizeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.minimizeButton.Name = "minimizeButton";
            this.minimizeButton.TabStop = false;
            this.minimizeButton.UseVisualStyleBackColor = false;
            this.minimizeButton.Click += new System.EventHandler(this.minimizeButton_Click);
            this.minimizeButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.minimizeButton_MouseDown);
            this.minimizeButton.MouseEnter += new System.EventHandler(this.minimizeButton_MouseEnter);
            this.minimizeButton.MouseHover += new System.EventHandler(this.minimizeButton_MouseHover);
            this.minimizeButton.MouseLeave += new System.EventHandler(this.minimizeButton_MouseLeave);
            // 
            // playButton
            // 
            this.playButton.BackColor = System.Drawing.Color.Transparent;
            this.playButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.playButton.FlatAppearance.BorderSize = 0;
            this.playButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.playButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.playButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.playButton.Name = "playButton";
            this.playButton.TabStop = false;
            this.playButton.UseVisualStyleBackColor = false;
            this.playButton.Click += new System.EventHandler(this.playButton_Click);
            this.playButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.playButton_MouseDown);
            this.playButton.MouseEnter += new System.EventHandler(this.playButton_MouseEnter);
            this.playButton.MouseHover += new System.EventHandler(this.playButton_MouseHover);
            this.playButton.MouseLeave += new System.EventHandler(this.playButton_MouseLeave);
            // 
            // forumButton
            // 
            this.forumButton.BackColor = System.Drawing.Color.Transparent;
            this.forumButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.forumButton.FlatAppearance.BorderSize = 0;
            this.forumButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.forumButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.forumButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.forumButton.Name = "forumButton";
            this.forumButton.TabStop = false;
            this.forumButton.UseVisualStyleBackColor = false;
            this.forumButton.Click += new System.EventHandler(this.forumButton_Click);
            this.forumButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.forumButton_MouseDown);
            this.forumButton.MouseEnter += new System.EventHandler(this.forumButton_MouseEnter);
            this.forumButton.MouseHover += new System.EventHandler(this.forumButton_MouseHover);
            this.forumButton.MouseLeave += new System.EventHandler(this.forumButton_MouseLeave);
            // 
            // registerButton
            // 
            this.registerButton.BackColor = System.Drawing.Color.Transparent;
            this.registerButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.registerButton.FlatAppearance.BorderSize = 0;
            this.registerButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.registerButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.registerButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.registerButton.Name = "registerButton";
            this.registerButton.TabStop = false;
            this.registerButton.UseVisualStyleBackColor = false;
            this.registerButton.Click += new System.EventHandler(this.registerButton_Click);
            this.registerButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.registerButton_MouseDown);
            this.registerButton.MouseEnter += new System.EventHandler(this.registerButton_MouseEnter);
            this.registerButton.MouseHover += new System.EventHandler(this.registerButton_MouseHover);
            this.registerButton.MouseLeave += new System.EventHandler(this.registerButton_MouseLeave);
            // 
            // accountButton
            // 
            this.accountButton.BackColor = System.Drawing.Color.Transparent;
            this.accountButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.accountButton.FlatAppearance.BorderSize = 0;
            this.accountButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.accountButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.accountButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.accountButton.Name = "accountButton";
            this.accountButton.TabStop = false;
            this.accountButton.UseVisualStyleBackColor = false;
            this.accountButton.Click += new System.EventHandler(this.accountButton_Click);
            this.accountButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.accountButton_MouseDown);
            this.accountButton.MouseEnter += new System.EventHandler(this.accountButton_MouseEnter);
            this.accountButton.MouseHover += new System.EventHandler(this.accountButton_MouseHover);
            this.accountButton.MouseLeave += new System.EventHandler(this.accountButton_MouseLeave);
            // 
            // updateButton
            // 
            this.updateButton.BackColor = System.Drawing.Color.Transparent;
            this.updateButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.updateButton.FlatAppearance.BorderSize = 0;
            this.updateButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.updateButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.updateButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.updateButton.Name = "updateButton";
            this.updateButton.TabStop = false;
            this.updateButton.UseVisualStyleBackColor = false;
            this.updateButton.Click += new System.EventHandler(this.updateButton_Click);
            this.updateButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.updateButton_MouseDown);
            this.updateButton.MouseEnter += new System.EventHandler(this.updateButton_MouseEnter);
            this.updateButton.MouseHover += new System.EventHandler(this.updateButton_MouseHover);
            this.updateButton.MouseLeave += new System.EventHandler(this.updateButton_MouseLeave);
            // 
            // Form1
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.FromArgb(10, 20, 16);
            this.ClientSize = new System.Drawing.Size(748, 600);
            this.Controls.Add(this.closeButton);
            this.Controls.Add(this.minimizeButton);
            this.Controls.Add(this.playButton);
            this.Controls.Add(this.forumButton);
            this.Controls.Add(this.registerButton);
            this.Controls.Add(this.accountButton);
            this.Controls.Add(this.updateButton);
            this.ForeColor = System.Drawing.Color.FromArgb(232, 200, 90);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Load += new System.EventHandler(this.Form1_Load);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseMove);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseUp);
            this.ResumeLayout(false);
        }
    }
}

namespace WindowsFormsApplication1
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.Windows.Forms.Button button_close;
        private System.Windows.Forms.Button button_chain;
        private System.Windows.Forms.Button button_choose;
        private System.Windows.Forms.TextBox textBox_CERT;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.button_close = new System.Windows.Forms.Button();
            this.button_chain = new System.Windows.Forms.Button();
            this.button_choose = new System.Windows.Forms.Button();
            this.textBox_CERT = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // button_close
            // 
            this.button_close.Location = new System.Drawing.Point(463, 69);
            this.button_close.Name = "button_close";
            this.button_close.Size = new System.Drawing.Size(75, 23);
            this.button_close.TabIndex = 1;
            this.button_close.Text = "Закрыть";
            this.button_close.UseVisualStyleBackColor = true;
            this.button_close.Click += new System.EventHandler(this.button_close_Click);
            // 
            // button_chain
            // 
            this.button_chain.Location = new System.Drawing.Point(12, 40);
            this.button_chain.Name = "button_chain";
            this.button_chain.Size = new System.Drawing.Size(526, 23);
            this.button_chain.TabIndex = 3;
            this.button_chain.Text = "Установить цепочку сертификации до Головного УЦ";
            this.button_chain.UseVisualStyleBackColor = true;
            this.button_chain.Click += new System.EventHandler(this.button_chain_Click);
            // 
            // button_choose
            // 
            this.button_choose.Location = new System.Drawing.Point(12, 12);
            this.button_choose.Name = "button_choose";
            this.button_choose.Size = new System.Drawing.Size(142, 23);
            this.button_choose.TabIndex = 5;
            this.button_choose.Text = "Выбрать сертификат";
            this.button_choose.UseVisualStyleBackColor = true;
            this.button_choose.Click += new System.EventHandler(this.button_choose_Click);
            // 
            // textBox_CERT
            // 
            this.textBox_CERT.Location = new System.Drawing.Point(160, 14);
            this.textBox_CERT.Name = "textBox_CERT";
            this.textBox_CERT.ReadOnly = true;
            this.textBox_CERT.Size = new System.Drawing.Size(378, 20);
            this.textBox_CERT.TabIndex = 6;
            this.textBox_CERT.TextChanged += new System.EventHandler(this.textBox_CERT_TextChanged);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(550, 106);
            this.Controls.Add(this.textBox_CERT);
            this.Controls.Add(this.button_choose);
            this.Controls.Add(this.button_chain);
            this.Controls.Add(this.button_close);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.Text = "Установка цепочек сертификации удостоверяющего центра ООО \"Teltelor\"";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}

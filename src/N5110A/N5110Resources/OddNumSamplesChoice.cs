/*
 * Tells the user that the chosen file has an odd number of samples and offers two remedies:
 * truncate the last sample or pad with zeros. Each button's click handler records the choice in
 * IsDataChoicePad, and the button's DialogResult then closes the form, so the caller reads the
 * field after the dialog returns.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Agilent.BasebandStudio.N5110A.Resources
{
	/// <summary>
	/// This class implements a message box to request user input when attempting
	/// to play back a cut off file
	/// </summary>
	internal class OddNumSamplesChoice : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.TextBox textBox1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Stays false unless the pad button is pressed, so closing the window without choosing
		/// reads as truncate.
		/// </summary>
		public bool IsDataChoicePad;

		public OddNumSamplesChoice()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			button1.Focus();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(OddNumSamplesChoice));
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button1.Location = new System.Drawing.Point(56, 96);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(136, 23);
			this.button1.TabIndex = 1;
			this.button1.Text = "Truncate Last Sample";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button2.Location = new System.Drawing.Point(56, 128);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(136, 23);
			this.button2.TabIndex = 2;
			this.button2.Text = "Pad Samples With Zeros";
			this.button2.Click += new System.EventHandler(this.button2_Click);
			this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBox1.Location = new System.Drawing.Point(32, 24);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.ReadOnly = true;
			this.textBox1.Size = new System.Drawing.Size(184, 56);
			this.textBox1.TabIndex = 3;
			this.textBox1.Text = "The file you have selected has\r\nan odd number of samples. This\r\nis not supporte" +
				"d. Please select \r\nfrom the two possible solutions.";
			this.textBox1.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(256, 165);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.textBox1,
																		  this.button2,
																		  this.button1});
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "OddNumSamplesChoice";
			this.Text = "Invalide File Length";
			this.ResumeLayout(false);

		}
		#endregion

		private void button1_Click(object sender, System.EventArgs e)
		{
			IsDataChoicePad = false;
		}

		/// <summary>
		/// Padding closes the form with DialogResult.Cancel, so a caller must check IsDataChoicePad
		/// rather than treat Cancel as a dismissal.
		/// </summary>
		private void button2_Click(object sender, System.EventArgs e)
		{
			IsDataChoicePad = true;
		}
	}
}

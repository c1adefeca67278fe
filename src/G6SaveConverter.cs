/*
 * Converts a save file of one of several formats into a plain save image through a single form.
 * Choosing a file fills the input path, which sets FileExt from its last three characters; for
 * some formats that also locks the save-type choice. The output name is the input path minus its
 * last four characters plus the chosen output extension. Convert then copies the input from a
 * format-specific offset into an output sized by fileSize. FileExt, fileSize and the two stream
 * fields are shared by all the handlers.
 */
namespace g6converter {
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Text;
    using System.Windows.Forms;
    using System.IO;
	

	public class G6SaveConverter : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.TextBox textInputBox;

		private System.Windows.Forms.TextBox textOutBox;

		private System.Windows.Forms.Label labelInput;

		private System.Windows.Forms.Label labelOut;

		private System.Windows.Forms.Button buttonInBrowse;

		private System.Windows.Forms.Button buttonOutFile;

		private System.Windows.Forms.RadioButton radioNDSMode;

		private System.Windows.Forms.RadioButton radioGBAMode;

		private System.Windows.Forms.GroupBox groupSaveType;

		private System.Windows.Forms.GroupBox groupOutput;

		private System.Windows.Forms.RadioButton radio2;

		private System.Windows.Forms.RadioButton radio1;

		private System.Windows.Forms.RadioButton radio0;

		private System.Windows.Forms.RadioButton radioSav;

		private System.Windows.Forms.OpenFileDialog openInputFile;

		private System.Windows.Forms.TextBox textInputType;

		private System.Windows.Forms.Label labelInputType;

		private System.Windows.Forms.TextBox textCredits;

		/// <summary>
		/// Starts at the NDS size because radioNDSMode is checked by default. buttonOutFile_Click
		/// uses it as the minimum output length.
		/// </summary>
		private int fileSize = ndsSaveSize;

		private const int ndsSaveSize = 262144;

		private const int gbaSaveSize = 131072;

		/// <summary>
		/// Number of bytes skipped at the start of .dss and .duc inputs before the copy.
		/// </summary>
		private const int ducOffset = 500;

		/// <summary>
		/// Number of bytes skipped at the start of .dst inputs before the copy.
		/// </summary>
		private const int dstOffset = 517;

		private string FileExt;

		private Stream InputFile;

		private Stream OutputFile;

		/// <summary>
		/// Nine-byte sequence searched for in .sps input. The copied data begins right after its
		/// last byte.
		/// </summary>
		private byte[] spsMarker = new byte[]
		{
			48,
			1,
			0,
			0,
			0,
			0,
			0,
			0,
			0
		};

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(G6SaveConverter));
			this.textInputBox = new TextBox();
			this.textOutBox = new TextBox();
			this.labelInput = new Label();
			this.labelOut = new Label();
			this.buttonInBrowse = new Button();
			this.buttonOutFile = new Button();
			this.radioNDSMode = new RadioButton();
			this.radioGBAMode = new RadioButton();
			this.groupSaveType = new GroupBox();
			this.groupOutput = new GroupBox();
			this.radio2 = new RadioButton();
			this.radio1 = new RadioButton();
			this.radio0 = new RadioButton();
			this.radioSav = new RadioButton();
			this.textInputType = new TextBox();
			this.labelInputType = new Label();
			this.textCredits = new TextBox();
			this.openInputFile = new OpenFileDialog();
			this.groupSaveType.SuspendLayout();
			this.groupOutput.SuspendLayout();
			base.SuspendLayout();
			this.textInputBox.BackColor = System.Drawing.SystemColors.Control;
			this.textInputBox.Location = new Point(89, 12);
			this.textInputBox.Name = "textInputBox";
			this.textInputBox.ReadOnly = true;
			this.textInputBox.Size = new Size(279, 20);
			this.textInputBox.TabIndex = 0;
			this.textInputBox.TextChanged += new EventHandler(this.textInputBox_TextChanged);
			this.textOutBox.BackColor = System.Drawing.SystemColors.Control;
			this.textOutBox.Location = new Point(89, 64);
			this.textOutBox.Name = "textOutBox";
			this.textOutBox.ReadOnly = true;
			this.textOutBox.Size = new Size(279, 20);
			this.textOutBox.TabIndex = 2;
			this.textOutBox.TextChanged += new EventHandler(this.textOutBox_TextChanged);
			this.labelInput.AutoSize = true;
			this.labelInput.Location = new Point(9, 15);
			this.labelInput.Name = "labelInput";
			this.labelInput.Size = new Size(62, 13);
			this.labelInput.TabIndex = 2;
			this.labelInput.Text = "Input Save:";
			this.labelOut.AutoSize = true;
			this.labelOut.Location = new Point(9, 68);
			this.labelOut.Name = "labelOut";
			this.labelOut.Size = new Size(70, 13);
			this.labelOut.TabIndex = 3;
			this.labelOut.Text = "Output Save:";
			this.buttonInBrowse.Location = new Point(379, 12);
			this.buttonInBrowse.Name = "buttonInBrowse";
			this.buttonInBrowse.Size = new Size(75, 20);
			this.buttonInBrowse.TabIndex = 1;
			this.buttonInBrowse.Text = "Browse...";
			this.buttonInBrowse.UseVisualStyleBackColor = true;
			this.buttonInBrowse.Click += new EventHandler(this.buttonInBrowse_Click);
			this.buttonOutFile.Location = new Point(379, 64);
			this.buttonOutFile.Name = "buttonOutFile";
			this.buttonOutFile.Size = new Size(75, 20);
			this.buttonOutFile.TabIndex = 3;
			this.buttonOutFile.Text = "Convert";
			this.buttonOutFile.UseVisualStyleBackColor = true;
			this.buttonOutFile.Click += new EventHandler(this.buttonOutFile_Click);
			this.radioNDSMode.AutoSize = true;
			this.radioNDSMode.Checked = true;
			this.radioNDSMode.Location = new Point(7, 20);
			this.radioNDSMode.Name = "radioNDSMode";
			this.radioNDSMode.Size = new Size(76, 17);
			this.radioNDSMode.TabIndex = 4;
			this.radioNDSMode.TabStop = true;
			this.radioNDSMode.Text = "NDS Save";
			this.radioNDSMode.UseVisualStyleBackColor = true;
			this.radioNDSMode.CheckedChanged += new EventHandler(this.radioNDSMode_CheckedChanged);
			this.radioGBAMode.AutoSize = true;
			this.radioGBAMode.Location = new Point(7, 44);
			this.radioGBAMode.Name = "radioGBAMode";
			this.radioGBAMode.Size = new Size(75, 17);
			this.radioGBAMode.TabIndex = 5;
			this.radioGBAMode.Text = "GBA Save";
			this.radioGBAMode.UseVisualStyleBackColor = true;
			this.radioGBAMode.CheckedChanged += new EventHandler(this.radioGBAMode_CheckedChanged);
			this.groupSaveType.Controls.Add(this.radioGBAMode);
			this.groupSaveType.Controls.Add(this.radioNDSMode);
			this.groupSaveType.Location = new Point(12, 90);
			this.groupSaveType.Name = "groupSaveType";
			this.groupSaveType.Size = new Size(87, 71);
			this.groupSaveType.TabIndex = 8;
			this.groupSaveType.TabStop = false;
			this.groupSaveType.Text = "Save Type";
			this.groupOutput.Controls.Add(this.radio2);
			this.groupOutput.Controls.Add(this.radio1);
			this.groupOutput.Controls.Add(this.radio0);
			this.groupOutput.Controls.Add(this.radioSav);
			this.groupOutput.Location = new Point(105, 90);
			this.groupOutput.Name = "groupOutput";
			this.groupOutput.Size = new Size(100, 71);
			this.groupOutput.TabIndex = 9;
			this.groupOutput.TabStop = false;
			this.groupOutput.Text = "Output Type";
			this.radio2.AutoSize = true;
			this.radio2.Location = new Point(46, 19);
			this.radio2.Name = "radio2";
			this.radio2.Size = new Size(34, 17);
			this.radio2.TabIndex = 8;
			this.radio2.Text = ".2";
			this.radio2.UseVisualStyleBackColor = true;
			this.radio2.CheckedChanged += new EventHandler(this.radio2_CheckedChanged);
			this.radio1.AutoSize = true;
			this.radio1.Location = new Point(6, 42);
			this.radio1.Name = "radio1";
			this.radio1.Size = new Size(34, 17);
			this.radio1.TabIndex = 7;
			this.radio1.Text = ".1";
			this.radio1.UseVisualStyleBackColor = true;
			this.radio1.CheckedChanged += new EventHandler(this.radio1_CheckedChanged);
			this.radio0.AutoSize = true;
			this.radio0.Checked = true;
			this.radio0.Location = new Point(6, 19);
			this.radio0.Name = "radio0";
			this.radio0.Size = new Size(34, 17);
			this.radio0.TabIndex = 6;
			this.radio0.TabStop = true;
			this.radio0.Text = ".0";
			this.radio0.UseVisualStyleBackColor = true;
			this.radio0.CheckedChanged += new EventHandler(this.radio0_CheckedChanged);
			this.radioSav.AutoSize = true;
			this.radioSav.Location = new Point(46, 42);
			this.radioSav.Name = "radioSav";
			this.radioSav.Size = new Size(45, 17);
			this.radioSav.TabIndex = 9;
			this.radioSav.Text = ".sav";
			this.radioSav.UseVisualStyleBackColor = true;
			this.radioSav.CheckedChanged += new EventHandler(this.radioSav_CheckedChanged);
			this.textInputType.BackColor = System.Drawing.SystemColors.Control;
			this.textInputType.Location = new Point(89, 38);
			this.textInputType.Name = "textInputType";
			this.textInputType.ReadOnly = true;
			this.textInputType.Size = new Size(279, 20);
			this.textInputType.TabIndex = 10;
			this.textInputType.TextChanged += new EventHandler(this.textInputType_TextChanged);
			this.labelInputType.AutoSize = true;
			this.labelInputType.Location = new Point(9, 41);
			this.labelInputType.Name = "labelInputType";
			this.labelInputType.Size = new Size(62, 13);
			this.labelInputType.TabIndex = 11;
			this.labelInputType.Text = "Save Type:";
			this.textCredits.BackColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.textCredits.BorderStyle = BorderStyle.None;
			this.textCredits.Cursor = Cursors.Default;
			this.textCredits.Location = new Point(211, 131);
			this.textCredits.Multiline = true;
			this.textCredits.Name = "textCredits";
			this.textCredits.Size = new Size(243, 27);
			this.textCredits.TabIndex = 12;
			this.textCredits.Text = "G6 Save Converter\r\nby obrinia";
			this.textCredits.TextAlign = HorizontalAlignment.Right;
			this.openInputFile.FileName = "Select save file";
			this.openInputFile.Filter = componentResourceManager.GetString("openInputFile.Filter");
			this.openInputFile.FilterIndex = 5;
			base.AutoScaleDimensions = new SizeF(6f, 13f);
			base.AutoScaleMode = AutoScaleMode.Font;
			base.ClientSize = new Size(466, 170);
			base.Controls.Add(this.textCredits);
			base.Controls.Add(this.labelInputType);
			base.Controls.Add(this.textInputType);
			base.Controls.Add(this.groupOutput);
			base.Controls.Add(this.groupSaveType);
			base.Controls.Add(this.buttonOutFile);
			base.Controls.Add(this.buttonInBrowse);
			base.Controls.Add(this.labelOut);
			base.Controls.Add(this.labelInput);
			base.Controls.Add(this.textOutBox);
			base.Controls.Add(this.textInputBox);
			base.FormBorderStyle = FormBorderStyle.FixedSingle;
			base.Icon = (Icon)componentResourceManager.GetObject("$this.Icon");
			base.MaximizeBox = false;
			base.Name = "G6SaveConverter";
			base.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "G6 Save Converter v0.33";
			this.groupSaveType.ResumeLayout(false);
			this.groupSaveType.PerformLayout();
			this.groupOutput.ResumeLayout(false);
			this.groupOutput.PerformLayout();
			base.ResumeLayout(false);
			base.PerformLayout();
		}

		public G6SaveConverter()
		{
			this.InitializeComponent();
		}

		private void radioNDSMode_CheckedChanged(object sender, EventArgs e)
		{
			// Picks 262144 bytes (256 KiB) as the output length. The GBA handler below picks
			// 131072 (128 KiB).
			this.fileSize = ndsSaveSize;
		}

		private void radioGBAMode_CheckedChanged(object sender, EventArgs e)
		{
			this.fileSize = gbaSaveSize;
		}

		private void textInputBox_TextChanged(object sender, EventArgs e)
		{
			// Takes the last three characters, lowercased, so "B.DUC" gives "duc". The same value
			// later picks the branch in buttonOutFile_Click.
			this.FileExt = this.textInputBox.Text.Substring(this.textInputBox.Text.Length - 3, 3).ToLowerInvariant();
			// Both radios are re-enabled first so that a lock left from a previous file does not
			// carry over. The branches below may then disable one of them again.
			this.radioGBAMode.Enabled = true;
			this.radioNDSMode.Enabled = true;
			if (this.FileExt != null)
			{
				if (this.FileExt != "dat")
				{
					if (this.FileExt == "sps")
					{
						this.textInputType.Text = "Gameshark GBA snapshot";
						this.radioGBAMode.Checked = true;
						this.radioNDSMode.Enabled = false;
						return;
					}
					if (this.FileExt != "dss" && this.FileExt != "duc")
					{
						if (this.FileExt == "dst")
						{
							this.textInputType.Text = "Action Replay Max DS save file (currently broken)";
							this.radioNDSMode.Checked = true;
							this.radioGBAMode.Enabled = false;
							return;
						}
						if (this.FileExt == "sav")
						{
							this.textInputType.Text = "Standard flash cart/VBA save file";
							return;
						}
						this.textInputType.Text = "Unrecognized format.";
						return;
					}
					else
					{
						this.textInputType.Text = "Action Replay Max DS save file";
						this.radioNDSMode.Checked = true;
						this.radioGBAMode.Enabled = false;
						return;
					}
				}
				this.textInputType.Text = "M3 NDS/GBA save file";
				// A .dat file is opened only to measure its length. Lengths other than the three
				// listed keep the generic label and leave both radios enabled.
				this.InputFile = File.OpenRead(this.textInputBox.Text);
				// 263168 is 1024 bytes more than ndsSaveSize, and 132096 is 1024 more than
				// gbaSaveSize.
				if (this.InputFile.Length == 263168L)
				{
					this.radioNDSMode.Checked = true;
					this.radioGBAMode.Enabled = false;
					this.textInputType.Text = "M3 NDS save file";
				}
				else
				{
					if (this.InputFile.Length == 132096L || this.InputFile.Length == 1048576L)
					{
						this.radioGBAMode.Checked = true;
						this.radioNDSMode.Enabled = false;
						this.textInputType.Text = "M3 GBA save file";
					}
				}
				this.InputFile.Close();
			}
		}

		private void textOutBox_TextChanged(object sender, EventArgs e)
		{
		}

		private void buttonInBrowse_Click(object sender, EventArgs e)
		{
			if (this.openInputFile.ShowDialog() == DialogResult.OK)
			{
				try
				{
					// The dialog's stream is disposed at the end of the using block. Reading
					// happens later from the path, not from this stream.
					if ((this.InputFile = this.openInputFile.OpenFile()) != null)
					{
						using (this.InputFile)
						{
							this.textInputBox.Text = this.openInputFile.FileName;
							// Drops four characters, a dot and a three-letter extension, so
							// "game.dat" becomes "game" before the output extension is appended.
							this.textOutBox.Text = this.textInputBox.Text.Substring(0, this.textInputBox.Text.Length - 4);
							if (this.radio0.Checked)
							{
								this.textOutBox.Text += this.radio0.Text;
							}
							else if (this.radio1.Checked)
							{
								this.textOutBox.Text += this.radio1.Text;
							}
							else if (this.radio2.Checked)
							{
								this.textOutBox.Text += this.radio2.Text;
							}
							else if (this.radioSav.Checked)
							{
								this.textOutBox.Text += this.radioSav.Text;
							}
							// If the output name would equal the input name, a 2 goes before the
							// extension, so "x.sav" becomes "x2.sav".
							if (this.textInputBox.Text == this.textOutBox.Text)
							{
								this.textOutBox.Text = this.textOutBox.Text.Substring(0, this.textInputBox.Text.Length - 4) + 2 + this.textOutBox.Text.Substring(this.textInputBox.Text.Length - 4, 4);
							}
						}
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show("File could not be read (" + ex.Message + ")");
				}
			}
		}

		private void radio0_CheckedChanged(object sender, EventArgs e)
		{
			if (this.textInputBox.Text.Length > 0)
			{
				this.textOutBox.Text = this.textInputBox.Text.Substring(0, this.textInputBox.Text.Length - 4) + this.radio0.Text;
			}
		}

		private void radio1_CheckedChanged(object sender, EventArgs e)
		{
			if (this.textInputBox.Text.Length > 0)
			{
				this.textOutBox.Text = this.textInputBox.Text.Substring(0, this.textInputBox.Text.Length - 4) + this.radio1.Text;
			}
		}

		private void radio2_CheckedChanged(object sender, EventArgs e)
		{
			if (this.textInputBox.Text.Length > 0)
			{
				this.textOutBox.Text = this.textInputBox.Text.Substring(0, this.textInputBox.Text.Length - 4) + this.radio2.Text;
			}
		}

		private void radioSav_CheckedChanged(object sender, EventArgs e)
		{
			if (this.textInputBox.Text.Length > 0)
			{
				this.textOutBox.Text = this.textInputBox.Text.Substring(0, this.textInputBox.Text.Length - 4) + this.radioSav.Text;
				// Unlike the other output radios, .sav also renames when the target file already
				// exists.
				if (this.textInputBox.Text == this.textOutBox.Text || File.Exists(this.textOutBox.Text))
				{
					this.textOutBox.Text = this.textOutBox.Text.Substring(0, this.textInputBox.Text.Length - 4) + 2 + this.textOutBox.Text.Substring(this.textInputBox.Text.Length - 4, 4);
				}
			}
		}

		private void buttonOutFile_Click(object sender, EventArgs e)
		{
			this.InputFile = File.OpenRead(this.textInputBox.Text);
			this.OutputFile = File.Create(this.textOutBox.Text);
			// The output is sized before writing, so it is at least fileSize bytes long even when
			// fewer bytes are copied.
			this.OutputFile.SetLength(this.fileSize);
			byte[] buffer = new byte[this.InputFile.Length];
			// The whole input is read into memory with one Read call.
			this.InputFile.Read(buffer, 0, (int)this.InputFile.Length);
			switch (this.FileExt)
			{
				case "dat":
					// Copies only the first fileSize bytes. For example, a 263168-byte input in
					// NDS mode keeps its first 262144 bytes.
					this.OutputFile.Write(buffer, 0, this.fileSize);
					break;
				case "dst":
					this.OutputFile.Write(buffer, dstOffset, (int)this.InputFile.Length - dstOffset);
					MessageBox.Show("Conversion completed.\n.dst files might not work", "G6 Save Converter", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					// This branch closes both streams and returns early so it can show its own
					// completion message.
					this.InputFile.Close();
					this.OutputFile.Close();
					return;
				case "dss":
				case "duc":
					this.OutputFile.Write(buffer, ducOffset, (int)this.InputFile.Length - ducOffset);
					break;
				case "sps":
					bool markerFound = false;
					int matchCount = 0;
					int index = 0;
					// matchCount counts consecutive bytes equal to spsMarker. On any mismatch it
					// resets to zero.
					do
					{
						if (buffer[index] == this.spsMarker[matchCount])
						{
							matchCount++;
						}
						else
						{
							matchCount = 0;
						}
						index++;
						// This is true only after nine consecutive matches. Because index was
						// already incremented, it then points at the byte just after the marker.
						if (matchCount > 8)
						{
							markerFound = true;
						}
					}
					while (!markerFound && index < buffer.Length);
					if (!markerFound)
					{
						this.InputFile.Close();
						this.OutputFile.Close();
						// The output created above is deleted so that no empty file is left behind
						// when the marker is missing.
						File.Delete(this.textOutBox.Text);
						MessageBox.Show("Conversion failed.\n.sps could not be read", "G6 Save Converter", MessageBoxButtons.OK, MessageBoxIcon.Hand);
						return;
					}
					this.OutputFile.Write(buffer, index, (int)this.InputFile.Length - index);
					break;
				case "sav":
					// .sav input is copied unchanged. The earlier SetLength still applies, so a
					// shorter input yields a file of fileSize bytes.
					this.OutputFile.Write(buffer, 0, (int)this.InputFile.Length);
					break;
				default:
					this.InputFile.Close();
					this.OutputFile.Close();
					// As with the .sps failure, the pre-created output is deleted before
					// reporting.
					File.Delete(this.textOutBox.Text);
					MessageBox.Show("Unrecognized save format.\nNo file generated.", "G6 Save Converter", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return;
			}
			MessageBox.Show("Conversion completed.", "G6 Save Converter", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			this.InputFile.Close();
			this.OutputFile.Close();
		}

		private void textInputType_TextChanged(object sender, EventArgs e)
		{
		}
	}
}

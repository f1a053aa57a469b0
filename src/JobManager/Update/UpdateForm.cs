/*
 * Runs a window that either installs selected zip files found beside the application or downloads
 * selected zip files from the web, and reports progress in a text box, a label and a progress bar.
 * A button click gathers the checked list items into a ZipFiles_cls, gives the Main object kept in
 * Shared_cls this form's methods as callbacks, and starts a worker thread on it. Those callbacks
 * can arrive on worker threads, so each one that changes a control first hands the call to the
 * form thread through InvokeOnFormThread. The thread and downloader references stored in
 * Shared_cls are what the cancel buttons and form closing use to stop work. The start and
 * after-run button methods disable the other mode's radio button while a run is in progress.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;
using System.Runtime.CompilerServices;

namespace JobManager.Update
{
	/// <summary>
	/// Form with two lists of zip files side by side, web on the left and local on the right, a
	/// shared output box below them, and a progress label and bar at the bottom.
	/// </summary>
	[DesignerGenerated()]
	public class UpdateForm : System.Windows.Forms.Form
	{
		//Form overrides dispose to clean up the component list.
		[DebuggerNonUserCode()]
		protected override void Dispose(bool disposing)
		{
			// base.Dispose sits in finally, so the form is torn down even if disposing the
			// component container throws.
			try {
				if (disposing && components != null) {
					components.Dispose();
				}
			} finally {
				base.Dispose(disposing);
			}
		}

		//Required by the Windows Form Designer
		private System.ComponentModel.IContainer components;

		//NOTE: The following procedure is required by the Windows Form Designer

		//It can be modified using the Windows Form Designer.

		//Do not modify it using the code editor.

		[DebuggerStepThrough()]
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateForm));
			this.ProgressLabel = new System.Windows.Forms.Label();
			this.localRadioButton = new System.Windows.Forms.RadioButton();
			this.httpCheckedListBox = new System.Windows.Forms.CheckedListBox();
			this.outputTextBox = new System.Windows.Forms.RichTextBox();
			this.UpdateButton = new System.Windows.Forms.Button();
			this.localCheckedListBox = new System.Windows.Forms.CheckedListBox();
			this.TableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
			this.ProgressBar = new Infragistics.Win.UltraWinProgressBar.UltraProgressBar();
			this.TableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
			this.CancelButton1 = new System.Windows.Forms.Button();
			this.TableLayoutPanel3 = new System.Windows.Forms.TableLayoutPanel();
			this.DownloadButton = new System.Windows.Forms.Button();
			this.CancleDownloadButton = new System.Windows.Forms.Button();
			this.TableLayoutPanel4 = new System.Windows.Forms.TableLayoutPanel();
			this.httpRadioButton = new System.Windows.Forms.RadioButton();
			this.TableLayoutPanel5 = new System.Windows.Forms.TableLayoutPanel();
			this.ListFilesButton = new System.Windows.Forms.Button();
			this.linkToWeb = new System.Windows.Forms.LinkLabel();
			this.httpSelectDeselectCheckBox = new System.Windows.Forms.CheckBox();
			this.TableLayoutPanel6 = new System.Windows.Forms.TableLayoutPanel();
			this.localSelectDeselectCheckBox = new System.Windows.Forms.CheckBox();
			this.TableLayoutPanel1.SuspendLayout();
			this.TableLayoutPanel2.SuspendLayout();
			this.TableLayoutPanel3.SuspendLayout();
			this.TableLayoutPanel4.SuspendLayout();
			this.TableLayoutPanel5.SuspendLayout();
			this.TableLayoutPanel6.SuspendLayout();
			this.SuspendLayout();
			//
			//ProgressLabel
			//
			this.ProgressLabel.AutoSize = true;
			this.ProgressLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ProgressLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, System.Convert.ToByte(0));
			this.ProgressLabel.Location = new System.Drawing.Point(3, 639);
			this.ProgressLabel.Name = "ProgressLabel";
			this.ProgressLabel.Size = new System.Drawing.Size(569, 20);
			this.ProgressLabel.TabIndex = 7;
			this.ProgressLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			//
			//localRadioButton
			//
			this.localRadioButton.AutoSize = true;
			this.localRadioButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.localRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, System.Convert.ToByte(0));
			this.localRadioButton.Location = new System.Drawing.Point(3, 3);
			this.localRadioButton.Name = "localRadioButton";
			this.localRadioButton.Padding = new System.Windows.Forms.Padding(3, 0, 0, 0);
			this.localRadioButton.Size = new System.Drawing.Size(281, 24);
			this.localRadioButton.TabIndex = 4;
			this.localRadioButton.TabStop = true;
			this.localRadioButton.Text = "update from local zip files";
			this.localRadioButton.UseVisualStyleBackColor = true;
			//
			//httpCheckedListBox
			//
			this.httpCheckedListBox.CheckOnClick = true;
			this.httpCheckedListBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, System.Convert.ToByte(0));
			this.httpCheckedListBox.FormattingEnabled = true;
			this.httpCheckedListBox.Location = new System.Drawing.Point(3, 58);
			this.httpCheckedListBox.Name = "httpCheckedListBox";
			this.httpCheckedListBox.Size = new System.Drawing.Size(569, 194);
			this.httpCheckedListBox.TabIndex = 3;
			//
			//outputTextBox
			//
			this.outputTextBox.BackColor = System.Drawing.Color.LemonChiffon;
			this.outputTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.TableLayoutPanel1.SetColumnSpan(this.outputTextBox, 2);
			this.outputTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.outputTextBox.Font = new System.Drawing.Font("Courier New", 11.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, System.Convert.ToByte(0));
			this.outputTextBox.Location = new System.Drawing.Point(3, 288);
			this.outputTextBox.Name = "outputTextBox";
			this.outputTextBox.Size = new System.Drawing.Size(1144, 348);
			this.outputTextBox.TabIndex = 1;
			this.outputTextBox.Text = "";
			//
			//UpdateButton
			//
            this.UpdateButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, System.Convert.ToByte(0));
			this.UpdateButton.Location = new System.Drawing.Point(3, 3);
			this.UpdateButton.Name = "UpdateButton";
			this.UpdateButton.Size = new System.Drawing.Size(281, 24);
			this.UpdateButton.TabIndex = 2;
			this.UpdateButton.Text = "Update";
			this.UpdateButton.UseVisualStyleBackColor = true;
			//
			//localCheckedListBox
			//
			this.localCheckedListBox.CheckOnClick = true;
			this.localCheckedListBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, System.Convert.ToByte(0));
			this.localCheckedListBox.FormattingEnabled = true;
			this.localCheckedListBox.Location = new System.Drawing.Point(578, 58);
			this.localCheckedListBox.Name = "localCheckedListBox";
			this.localCheckedListBox.Size = new System.Drawing.Size(569, 194);
			this.localCheckedListBox.TabIndex = 1;
			//
			//TableLayoutPanel1
			//
			this.TableLayoutPanel1.ColumnCount = 2;
			this.TableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50.0f));
			this.TableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50.0f));
			this.TableLayoutPanel1.Controls.Add(this.outputTextBox, 0, 3);
			this.TableLayoutPanel1.Controls.Add(this.ProgressLabel, 0, 4);
			this.TableLayoutPanel1.Controls.Add(this.ProgressBar, 1, 4);
			this.TableLayoutPanel1.Controls.Add(this.httpCheckedListBox, 0, 1);
			this.TableLayoutPanel1.Controls.Add(this.localCheckedListBox, 1, 1);
			this.TableLayoutPanel1.Controls.Add(this.TableLayoutPanel2, 1, 2);
			this.TableLayoutPanel1.Controls.Add(this.TableLayoutPanel3, 0, 2);
			this.TableLayoutPanel1.Controls.Add(this.TableLayoutPanel4, 0, 0);
			this.TableLayoutPanel1.Controls.Add(this.TableLayoutPanel6, 1, 0);
			this.TableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.TableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
			this.TableLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
			this.TableLayoutPanel1.Name = "TableLayoutPanel1";
			this.TableLayoutPanel1.RowCount = 5;
			this.TableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 55.0f));
			this.TableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 200.0f));
			this.TableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30.0f));
			this.TableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100.0f));
			this.TableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20.0f));
			this.TableLayoutPanel1.Size = new System.Drawing.Size(1150, 659);
			this.TableLayoutPanel1.TabIndex = 0;
			//
			//ProgressBar
			//
			this.ProgressBar.Dock = System.Windows.Forms.DockStyle.Fill;
			this.ProgressBar.Location = new System.Drawing.Point(578, 642);
			this.ProgressBar.Name = "ProgressBar";
			this.ProgressBar.Size = new System.Drawing.Size(569, 14);
			this.ProgressBar.TabIndex = 8;
			this.ProgressBar.Text = "[Formatted]";
			//
			//TableLayoutPanel2
			//
			this.TableLayoutPanel2.ColumnCount = 2;
			this.TableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50.0f));
			this.TableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50.0f));
			this.TableLayoutPanel2.Controls.Add(this.UpdateButton, 0, 0);
			this.TableLayoutPanel2.Controls.Add(this.CancelButton1, 1, 0);
			this.TableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.TableLayoutPanel2.Location = new System.Drawing.Point(575, 255);
			this.TableLayoutPanel2.Margin = new System.Windows.Forms.Padding(0);
			this.TableLayoutPanel2.Name = "TableLayoutPanel2";
			this.TableLayoutPanel2.RowCount = 1;
			this.TableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100.0f));
			this.TableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30.0f));
			this.TableLayoutPanel2.Size = new System.Drawing.Size(575, 30);
			this.TableLayoutPanel2.TabIndex = 9;
			//
			//CancelButton1
			//
			this.CancelButton1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.CancelButton1.Enabled = false;
            this.CancelButton1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, System.Convert.ToByte(0));
			this.CancelButton1.Location = new System.Drawing.Point(290, 3);
			this.CancelButton1.Name = "CancelButton1";
			this.CancelButton1.Size = new System.Drawing.Size(282, 24);
			this.CancelButton1.TabIndex = 10;
			this.CancelButton1.Tag = "";
			this.CancelButton1.Text = "Cancel";
			this.CancelButton1.UseVisualStyleBackColor = true;
			//
			//TableLayoutPanel3
			//
			this.TableLayoutPanel3.ColumnCount = 2;
			this.TableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50.0f));
			this.TableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50.0f));
			this.TableLayoutPanel3.Controls.Add(this.DownloadButton, 0, 0);
			this.TableLayoutPanel3.Controls.Add(this.CancleDownloadButton, 1, 0);
			this.TableLayoutPanel3.Dock = System.Windows.Forms.DockStyle.Fill;
			this.TableLayoutPanel3.Location = new System.Drawing.Point(0, 255);
			this.TableLayoutPanel3.Margin = new System.Windows.Forms.Padding(0);
			this.TableLayoutPanel3.Name = "TableLayoutPanel3";
			this.TableLayoutPanel3.RowCount = 1;
			this.TableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100.0f));
			this.TableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30.0f));
			this.TableLayoutPanel3.Size = new System.Drawing.Size(575, 30);
			this.TableLayoutPanel3.TabIndex = 10;
			//
			//DownloadButton
			//
			this.DownloadButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DownloadButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, System.Convert.ToByte(0));
			this.DownloadButton.Location = new System.Drawing.Point(3, 3);
			this.DownloadButton.Name = "DownloadButton";
			this.DownloadButton.Size = new System.Drawing.Size(281, 24);
			this.DownloadButton.TabIndex = 0;
			this.DownloadButton.Text = "Start Download";
			this.DownloadButton.UseVisualStyleBackColor = true;
			//
			//CancleDownloadButton
			//
			this.CancleDownloadButton.Dock = System.Windows.Forms.DockStyle.Fill;
			this.CancleDownloadButton.Enabled = false;
            this.CancleDownloadButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, System.Convert.ToByte(0));
			this.CancleDownloadButton.Location = new System.Drawing.Point(290, 3);
			this.CancleDownloadButton.Name = "CancleDownloadButton";
			this.CancleDownloadButton.Size = new System.Drawing.Size(282, 24);
			this.CancleDownloadButton.TabIndex = 1;
			this.CancleDownloadButton.Text = "Stop Download";
			this.CancleDownloadButton.UseVisualStyleBackColor = true;
			//
			//TableLayoutPanel4
			//
			this.TableLayoutPanel4.ColumnCount = 2;
			this.TableLayoutPanel4.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 46.66667f));
			this.TableLayoutPanel4.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 53.33333f));
			this.TableLayoutPanel4.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20.0f));
			this.TableLayoutPanel4.Controls.Add(this.httpRadioButton, 0, 0);
			this.TableLayoutPanel4.Controls.Add(this.TableLayoutPanel5, 1, 0);
			this.TableLayoutPanel4.Controls.Add(this.httpSelectDeselectCheckBox, 0, 1);
			this.TableLayoutPanel4.Dock = System.Windows.Forms.DockStyle.Fill;
			this.TableLayoutPanel4.Location = new System.Drawing.Point(0, 0);
			this.TableLayoutPanel4.Margin = new System.Windows.Forms.Padding(0);
			this.TableLayoutPanel4.Name = "TableLayoutPanel4";
			this.TableLayoutPanel4.RowCount = 2;
			this.TableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100.0f));
			this.TableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25.0f));
			this.TableLayoutPanel4.Size = new System.Drawing.Size(575, 55);
			this.TableLayoutPanel4.TabIndex = 11;
			//
			//httpRadioButton
			//
			this.httpRadioButton.AutoSize = true;
			this.httpRadioButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.httpRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, System.Convert.ToByte(0));
			this.httpRadioButton.Location = new System.Drawing.Point(3, 3);
			this.httpRadioButton.Name = "httpRadioButton";
			this.httpRadioButton.Padding = new System.Windows.Forms.Padding(3, 0, 0, 0);
			this.httpRadioButton.Size = new System.Drawing.Size(262, 24);
			this.httpRadioButton.TabIndex = 0;
			this.httpRadioButton.TabStop = true;
			this.httpRadioButton.Text = "download zip from web";
			this.httpRadioButton.UseVisualStyleBackColor = true;
			//
			//TableLayoutPanel5
			//
			this.TableLayoutPanel5.ColumnCount = 2;
			this.TableLayoutPanel5.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50.0f));
			this.TableLayoutPanel5.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50.0f));
			this.TableLayoutPanel5.Controls.Add(this.ListFilesButton, 0, 0);
			this.TableLayoutPanel5.Controls.Add(this.linkToWeb, 1, 0);
			this.TableLayoutPanel5.Dock = System.Windows.Forms.DockStyle.Fill;
			this.TableLayoutPanel5.Location = new System.Drawing.Point(268, 0);
			this.TableLayoutPanel5.Margin = new System.Windows.Forms.Padding(0);
			this.TableLayoutPanel5.Name = "TableLayoutPanel5";
			this.TableLayoutPanel5.RowCount = 1;
			this.TableLayoutPanel5.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100.0f));
			this.TableLayoutPanel5.Size = new System.Drawing.Size(307, 30);
			this.TableLayoutPanel5.TabIndex = 1;
			//
			//ListFilesButton
			//
			this.ListFilesButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ListFilesButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, System.Convert.ToByte(0));
			this.ListFilesButton.Location = new System.Drawing.Point(-1, 3);
			this.ListFilesButton.Name = "ListFilesButton";
			this.ListFilesButton.Size = new System.Drawing.Size(110, 24);
			this.ListFilesButton.TabIndex = 0;
			this.ListFilesButton.Text = "List Files";
			this.ListFilesButton.UseVisualStyleBackColor = true;
			//
			//linkToWeb
			//
			this.linkToWeb.AutoSize = true;
			this.linkToWeb.Dock = System.Windows.Forms.DockStyle.Fill;
            this.linkToWeb.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, System.Convert.ToByte(0));
			this.linkToWeb.Location = new System.Drawing.Point(119, 7);
			this.linkToWeb.Name = "linkToWeb";
			this.linkToWeb.Size = new System.Drawing.Size(109, 30);
			this.linkToWeb.TabIndex = 1;
            this.linkToWeb.TabStop = true;
            
			this.linkToWeb.Text = "Open Web";
			this.linkToWeb.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			//
			//httpSelectDeselectCheckBox
			//
			this.httpSelectDeselectCheckBox.AutoSize = true;
			this.httpSelectDeselectCheckBox.Checked = true;
			this.httpSelectDeselectCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.httpSelectDeselectCheckBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.httpSelectDeselectCheckBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, System.Convert.ToByte(0));
			this.httpSelectDeselectCheckBox.Location = new System.Drawing.Point(3, 33);
			this.httpSelectDeselectCheckBox.Name = "httpSelectDeselectCheckBox";
			this.httpSelectDeselectCheckBox.Padding = new System.Windows.Forms.Padding(3, 0, 0, 0);
			this.httpSelectDeselectCheckBox.Size = new System.Drawing.Size(262, 19);
			this.httpSelectDeselectCheckBox.TabIndex = 2;
			this.httpSelectDeselectCheckBox.Text = "select / deselect";
			this.httpSelectDeselectCheckBox.UseVisualStyleBackColor = true;
			//
			//TableLayoutPanel6
			//
			this.TableLayoutPanel6.ColumnCount = 2;
			this.TableLayoutPanel6.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50.0f));
			this.TableLayoutPanel6.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50.0f));
			this.TableLayoutPanel6.Controls.Add(this.localRadioButton, 0, 0);
			this.TableLayoutPanel6.Controls.Add(this.localSelectDeselectCheckBox, 0, 1);
			this.TableLayoutPanel6.Dock = System.Windows.Forms.DockStyle.Fill;
			this.TableLayoutPanel6.Location = new System.Drawing.Point(575, 0);
			this.TableLayoutPanel6.Margin = new System.Windows.Forms.Padding(0);
			this.TableLayoutPanel6.Name = "TableLayoutPanel6";
			this.TableLayoutPanel6.RowCount = 2;
			this.TableLayoutPanel6.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30.0f));
			this.TableLayoutPanel6.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25.0f));
			this.TableLayoutPanel6.Size = new System.Drawing.Size(575, 55);
			this.TableLayoutPanel6.TabIndex = 14;
			//
			//localSelectDeselectCheckBox
			//
			this.localSelectDeselectCheckBox.AutoSize = true;
			this.localSelectDeselectCheckBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.localSelectDeselectCheckBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, System.Convert.ToByte(0));
			this.localSelectDeselectCheckBox.Location = new System.Drawing.Point(3, 33);
			this.localSelectDeselectCheckBox.Name = "localSelectDeselectCheckBox";
			this.localSelectDeselectCheckBox.Padding = new System.Windows.Forms.Padding(3, 0, 0, 0);
			this.localSelectDeselectCheckBox.Size = new System.Drawing.Size(281, 19);
			this.localSelectDeselectCheckBox.TabIndex = 5;
			this.localSelectDeselectCheckBox.Text = "select / deselect";
			this.localSelectDeselectCheckBox.UseVisualStyleBackColor = true;
			//
			//UpdateForm
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6.0f, 13.0f);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(1150, 659);
			this.Controls.Add(this.TableLayoutPanel1);
			this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
			this.Name = "UpdateForm";
			this.Text = "JobManager Update";
			this.TableLayoutPanel1.ResumeLayout(false);
			this.TableLayoutPanel1.PerformLayout();
			this.TableLayoutPanel2.ResumeLayout(false);
			this.TableLayoutPanel3.ResumeLayout(false);
			this.TableLayoutPanel4.ResumeLayout(false);
			this.TableLayoutPanel4.PerformLayout();
			this.TableLayoutPanel5.ResumeLayout(false);
			this.TableLayoutPanel5.PerformLayout();
			this.TableLayoutPanel6.ResumeLayout(false);
			this.TableLayoutPanel6.PerformLayout();
			this.ResumeLayout(false);
		}
		/// <summary>
		/// Each control is kept in a private field behind a property. Where the form handles one of
		/// the control's events, the setter unhooks the handler from the old control and hooks it
		/// to the new one, so the assignment in InitializeComponent is what connects that event.
		/// Synchronized makes each setter lock on the form instance while it swaps.
		/// </summary>
		[AccessedThroughProperty("ProgressLabel")]
		private System.Windows.Forms.Label _ProgressLabel;

		internal virtual System.Windows.Forms.Label ProgressLabel {
			get { return _ProgressLabel; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				EventHandler obj = this.ProgressLabel_TextChanged;
				if (_ProgressLabel != null) {
					_ProgressLabel.TextChanged -= obj;
				}
				_ProgressLabel = value;
				if (_ProgressLabel != null) {
					_ProgressLabel.TextChanged += obj;
				}
			}
		}

		[AccessedThroughProperty("localRadioButton")]
		private System.Windows.Forms.RadioButton _localRadioButton;

		internal virtual System.Windows.Forms.RadioButton localRadioButton {
			get { return _localRadioButton; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				EventHandler obj = this.localRadioButton_CheckedChanged;
				if (_localRadioButton != null) {
					_localRadioButton.CheckedChanged -= obj;
				}
				_localRadioButton = value;
				if (_localRadioButton != null) {
					_localRadioButton.CheckedChanged += obj;
				}
			}
		}

		[AccessedThroughProperty("httpCheckedListBox")]
		private System.Windows.Forms.CheckedListBox _httpCheckedListBox;

		/// <summary>
		/// This list has no handled events, so its setter only stores the control; the same holds
		/// for the other setters that have no handler.
		/// </summary>
		internal virtual System.Windows.Forms.CheckedListBox httpCheckedListBox {
			get { return _httpCheckedListBox; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				_httpCheckedListBox = value;
			}
		}

		[AccessedThroughProperty("outputTextBox")]
		private System.Windows.Forms.RichTextBox _outputTextBox;

		internal virtual System.Windows.Forms.RichTextBox outputTextBox {
			get { return _outputTextBox; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				EventHandler obj = this.outputTextBox_TextChanged;
				if (_outputTextBox != null) {
					_outputTextBox.TextChanged -= obj;
				}
				_outputTextBox = value;
				if (_outputTextBox != null) {
					_outputTextBox.TextChanged += obj;
				}
			}
		}

		[AccessedThroughProperty("TableLayoutPanel1")]
		private System.Windows.Forms.TableLayoutPanel _TableLayoutPanel1;

		internal virtual System.Windows.Forms.TableLayoutPanel TableLayoutPanel1 {
			get { return _TableLayoutPanel1; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				_TableLayoutPanel1 = value;
			}
		}

		[AccessedThroughProperty("localCheckedListBox")]
		private System.Windows.Forms.CheckedListBox _localCheckedListBox;

		internal virtual System.Windows.Forms.CheckedListBox localCheckedListBox {
			get { return _localCheckedListBox; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				_localCheckedListBox = value;
			}
		}

		[AccessedThroughProperty("UpdateButton")]
		private System.Windows.Forms.Button _UpdateButton;

		internal virtual System.Windows.Forms.Button UpdateButton {
			get { return _UpdateButton; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				EventHandler obj = this.UpdateButton_Click;
				if (_UpdateButton != null) {
					_UpdateButton.Click -= obj;
				}
				_UpdateButton = value;
				if (_UpdateButton != null) {
					_UpdateButton.Click += obj;
				}
			}
		}

		[AccessedThroughProperty("ProgressBar")]
		private Infragistics.Win.UltraWinProgressBar.UltraProgressBar _ProgressBar;

		internal virtual Infragistics.Win.UltraWinProgressBar.UltraProgressBar ProgressBar {
			get { return _ProgressBar; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				_ProgressBar = value;
			}
		}

		[AccessedThroughProperty("TableLayoutPanel2")]
		private System.Windows.Forms.TableLayoutPanel _TableLayoutPanel2;

		internal virtual System.Windows.Forms.TableLayoutPanel TableLayoutPanel2 {
			get { return _TableLayoutPanel2; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				_TableLayoutPanel2 = value;
			}
		}

		[AccessedThroughProperty("CancelButton1")]
		private System.Windows.Forms.Button _CancelButton1;

		internal virtual System.Windows.Forms.Button CancelButton1 {
			get { return _CancelButton1; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				EventHandler obj = this.CancelButton1_Click;
				if (_CancelButton1 != null) {
					_CancelButton1.Click -= obj;
				}
				_CancelButton1 = value;
				if (_CancelButton1 != null) {
					_CancelButton1.Click += obj;
				}
			}
		}

		[AccessedThroughProperty("TableLayoutPanel3")]
		private System.Windows.Forms.TableLayoutPanel _TableLayoutPanel3;

		internal virtual System.Windows.Forms.TableLayoutPanel TableLayoutPanel3 {
			get { return _TableLayoutPanel3; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				_TableLayoutPanel3 = value;
			}
		}

		[AccessedThroughProperty("DownloadButton")]
		private System.Windows.Forms.Button _DownloadButton;

		internal virtual System.Windows.Forms.Button DownloadButton {
			get { return _DownloadButton; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				EventHandler obj = this.DownloadButton_Click;
				if (_DownloadButton != null) {
					_DownloadButton.Click -= obj;
				}
				_DownloadButton = value;
				if (_DownloadButton != null) {
					_DownloadButton.Click += obj;
				}
			}
		}

		[AccessedThroughProperty("CancleDownloadButton")]
		private System.Windows.Forms.Button _CancleDownloadButton;

		internal virtual System.Windows.Forms.Button CancleDownloadButton {
			get { return _CancleDownloadButton; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				EventHandler obj = this.CancleDownloadButton_Click;
				if (_CancleDownloadButton != null) {
					_CancleDownloadButton.Click -= obj;
				}
				_CancleDownloadButton = value;
				if (_CancleDownloadButton != null) {
					_CancleDownloadButton.Click += obj;
				}
			}
		}

		[AccessedThroughProperty("TableLayoutPanel4")]
		private System.Windows.Forms.TableLayoutPanel _TableLayoutPanel4;

		internal virtual System.Windows.Forms.TableLayoutPanel TableLayoutPanel4 {
			get { return _TableLayoutPanel4; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				_TableLayoutPanel4 = value;
			}
		}

		[AccessedThroughProperty("httpRadioButton")]
		private System.Windows.Forms.RadioButton _httpRadioButton;

		internal virtual System.Windows.Forms.RadioButton httpRadioButton {
			get { return _httpRadioButton; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				EventHandler obj = this.httpRadioButton_CheckedChanged;
				if (_httpRadioButton != null) {
					_httpRadioButton.CheckedChanged -= obj;
				}
				_httpRadioButton = value;
				if (_httpRadioButton != null) {
					_httpRadioButton.CheckedChanged += obj;
				}
			}
		}

		[AccessedThroughProperty("TableLayoutPanel5")]
		private System.Windows.Forms.TableLayoutPanel _TableLayoutPanel5;

		internal virtual System.Windows.Forms.TableLayoutPanel TableLayoutPanel5 {
			get { return _TableLayoutPanel5; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				_TableLayoutPanel5 = value;
			}
		}

		[AccessedThroughProperty("ListFilesButton")]
		private System.Windows.Forms.Button _ListFilesButton;

		internal virtual System.Windows.Forms.Button ListFilesButton {
			get { return _ListFilesButton; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				EventHandler obj = this.ListFilesButton_Click;
				if (_ListFilesButton != null) {
					_ListFilesButton.Click -= obj;
				}
				_ListFilesButton = value;
				if (_ListFilesButton != null) {
					_ListFilesButton.Click += obj;
				}
			}
		}

		[AccessedThroughProperty("linkToWeb")]
		private System.Windows.Forms.LinkLabel _linkToWeb;

		internal virtual System.Windows.Forms.LinkLabel linkToWeb {
			get { return _linkToWeb; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				LinkLabelLinkClickedEventHandler obj = this.linkToWeb_LinkClicked;
				if (_linkToWeb != null) {
					_linkToWeb.LinkClicked -= obj;
				}
				_linkToWeb = value;
				if (_linkToWeb != null) {
					_linkToWeb.LinkClicked += obj;
				}
			}
		}

		[AccessedThroughProperty("httpSelectDeselectCheckBox")]
		private System.Windows.Forms.CheckBox _httpSelectDeselectCheckBox;

		internal virtual System.Windows.Forms.CheckBox httpSelectDeselectCheckBox {
			get { return _httpSelectDeselectCheckBox; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				EventHandler obj = this.httpSelectDeselectCheckBox_CheckedChanged;
				if (_httpSelectDeselectCheckBox != null) {
					_httpSelectDeselectCheckBox.CheckedChanged -= obj;
				}
				_httpSelectDeselectCheckBox = value;
				if (_httpSelectDeselectCheckBox != null) {
					_httpSelectDeselectCheckBox.CheckedChanged += obj;
				}
			}
		}

		[AccessedThroughProperty("TableLayoutPanel6")]
		private System.Windows.Forms.TableLayoutPanel _TableLayoutPanel6;

		internal virtual System.Windows.Forms.TableLayoutPanel TableLayoutPanel6 {
			get { return _TableLayoutPanel6; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				_TableLayoutPanel6 = value;
			}
		}

		[AccessedThroughProperty("localSelectDeselectCheckBox")]
		private System.Windows.Forms.CheckBox _localSelectDeselectCheckBox;

		internal virtual System.Windows.Forms.CheckBox localSelectDeselectCheckBox {
			get { return _localSelectDeselectCheckBox; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				EventHandler obj = this.localSelectDeselectCheckBox_CheckedChanged;
				if (_localSelectDeselectCheckBox != null) {
					_localSelectDeselectCheckBox.CheckedChanged -= obj;
				}
				_localSelectDeselectCheckBox = value;
				if (_localSelectDeselectCheckBox != null) {
					_localSelectDeselectCheckBox.CheckedChanged += obj;
				}
			}
		}

		/// <summary>
		/// The form's own events are hooked here. Control events are hooked when
		/// InitializeComponent assigns each control through its property.
		/// </summary>
		public UpdateForm()
		{
			this.FormClosing += UpdateForm_FormClosing;
			this.Shown += UpdateForm_Shown;

			// This call is required by the designer.
			InitializeComponent();
		}

		/// <summary>
		/// Fills or clears one of the two lists and can be called from any thread. Clearing comes
		/// before adding, so one call with clearList_p true and a non-null item replaces the list
		/// with that single item. A call with a null item and clearList_p true only empties the
		/// list. An UpdateType other than local or web changes nothing.
		/// </summary>
		public void UpdateCheckedListBox(UpdateType checkedListBox_p, object item_p, bool checked_p, bool clearList_p)
		{
			// If the caller is not on the form thread, the same arguments are run there and this
			// call ends. The form thread then re-enters and does the work.
			if (InvokeOnFormThread(new Main.UpdateCheckedListBox(UpdateCheckedListBox), checkedListBox_p, item_p, checked_p, clearList_p)) {
				return;
			}
			try {
				if (checkedListBox_p == UpdateType.local) {
					if (clearList_p) {
						this.localCheckedListBox.Items.Clear();
					}
					if (item_p != null) {
						this.localCheckedListBox.Items.Add(item_p, checked_p);
					}
					this.localCheckedListBox.Refresh();
				} else if (checkedListBox_p == UpdateType.web) {
					if (clearList_p) {
						this.httpCheckedListBox.Items.Clear();
					}
					if (item_p != null) {
						this.httpCheckedListBox.Items.Add(item_p, checked_p);
					}
					this.httpCheckedListBox.Refresh();
				}
			} catch (Exception) {
				// Errors are dropped.
			}
		}

		/// <summary>
		/// There is no thread hand-off here, so this must be called on the form thread. Setting
		/// Checked raises CheckedChanged, and the radio handlers then switch the buttons; for local
		/// they also fill the local list.
		/// </summary>
		public void SetRadioButton(UpdateType radioButtonType)
		{
			if (radioButtonType == UpdateType.local) {
				this.localRadioButton.Checked = true;
			} else if (radioButtonType == UpdateType.web) {
				this.httpRadioButton.Checked = true;
			}
		}

		/// <summary>
		/// Runs once the window is visible. It uses its own Main, not the one in Shared_cls, and
		/// gives it only the display callbacks. The button-reset and download callbacks are not set
		/// on it.
		/// </summary>
		private void UpdateForm_Shown(object sender, EventArgs e)
		{
			Main mainObj = new Main();

			mainObj.UpdateCheckedListBoxHandler = UpdateCheckedListBox;
			mainObj.SetRadioButtonHandler = SetRadioButton;
			mainObj.UpdateOutputTextBoxHandler = SetTextToOutputTextbox;
			mainObj.UpdateProgressBarTextHandler = SetProgressBarText;
			mainObj.UpdateProgressBarValueHandler = SetValueToProgressBar;
			mainObj.UpdateProgressLabelHandler = SetProgressLabelText;
			mainObj.UpdateOutputTextBoxBackgroundColorHandler = SetOutputTextBoxBackColor;
			
			mainObj.ChooseInitialUpdateType();
		}

		/// <summary>
		/// Every text change, including each appended line, moves the view to the last line.
		/// Refresh repaints at once instead of waiting for the message loop.
		/// </summary>
		private void outputTextBox_TextChanged(object sender, EventArgs e)
		{
			outputTextBox_scrollToEnd();
			this.outputTextBox.Refresh();
		}

		private void outputTextBox_scrollToEnd()
		{
            // Placing the caret after the last character and scrolling to it brings the newest
            // output into view.
            this.outputTextBox.SelectionStart = this.outputTextBox.Text.Length;
            this.outputTextBox.ScrollToCaret();
		}

		/// <summary>
		/// Nothing happens unless local mode is selected.
		/// </summary>
		private void UpdateButton_Click(object sender, System.EventArgs e)
		{
			if (this.localRadioButton.Checked)
			{
				UpdateFilesThread(this.localCheckedListBox);
			}
		}

		/// <summary>
		/// Nothing happens unless web mode is selected.
		/// </summary>
		private void DownloadButton_Click(object sender, EventArgs e)
		{
			if (this.httpRadioButton.Checked)
			{
				DownloadFilesThread(this.httpCheckedListBox);
			}
		}

		/// <summary>
		/// Runs on the form thread and starts a local update in the background.
		/// </summary>
		private void UpdateFilesThread(CheckedListBox checkedListBox)
		{
			// The stored default colour is put back before each run, so red left by an earlier
			// failure clears. With no stored default, default(Color), which is Color.Empty, is
			// used.
			if (Shared_cls.GetSharedObj().outputTextBoxDefaultBackColor == null) {
				SetOutputTextBoxBackColor(default(System.Drawing.Color));
			} else {
                SetOutputTextBoxBackColor((Color)Shared_cls.GetSharedObj().outputTextBoxDefaultBackColor);
			}
			// This disables Update and the web radio button and enables Cancel until
			// SetButtonAfterUpdate runs.
			SetButtonUpdateStart();
			List<ZipFile_cls> list = new List<ZipFile_cls>();
			// Only checked items are taken, in list order. Each must be a ZipFile_cls or the cast
			// throws. With nothing checked, an empty list is passed on.
			foreach (object item in checkedListBox.CheckedItems) {
				list.Add((ZipFile_cls)item);
			}
            ZipFiles_cls zipFile_list = new ZipFiles_cls(list);
			// One Main is shared through Shared_cls and created on first use. Its callbacks are
			// set again on every run, so they always point at this form.
			if (Shared_cls.GetSharedObj().threadMainObj == null) {
                Shared_cls.GetSharedObj().threadMainObj = new Main();
			}
            Shared_cls.GetSharedObj().threadMainObj.UpdateCheckedListBoxHandler = this.UpdateCheckedListBox;
            Shared_cls.GetSharedObj().threadMainObj.SetRadioButtonHandler = this.SetRadioButton;
            Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler = this.SetTextToOutputTextbox;
            Shared_cls.GetSharedObj().threadMainObj.UpdateProgressBarTextHandler = this.SetProgressBarText;
            Shared_cls.GetSharedObj().threadMainObj.UpdateProgressBarValueHandler = this.SetValueToProgressBar;
            Shared_cls.GetSharedObj().threadMainObj.UpdateProgressLabelHandler = this.SetProgressLabelText;
            Shared_cls.GetSharedObj().threadMainObj.SetButtonAfterUpdateHandler = this.SetButtonAfterUpdate;
            Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler = this.SetOutputTextBoxBackColor;

            // The lambda reads threadMainObj when the thread runs and captures this run's file
            // list. The thread is stored so CancleThreads can abort it.
            Shared_cls.GetSharedObj().updateThread = new Thread(() => Shared_cls.GetSharedObj().threadMainObj.PerformUpdate(zipFile_list));
            Shared_cls.GetSharedObj().updateThread.Start();
		}

		/// <summary>
		/// Web counterpart of UpdateFilesThread. It also gives Main DownloadZipFromHttpToTempDir,
		/// which Main calls to fetch each file, and stores the thread as mainDownloadThread.
		/// </summary>
		private void DownloadFilesThread(CheckedListBox checkedListBox)
		{
            if (Shared_cls.GetSharedObj().outputTextBoxDefaultBackColor == null) {
				SetOutputTextBoxBackColor(default(System.Drawing.Color));
			} else {
                SetOutputTextBoxBackColor((Color)Shared_cls.GetSharedObj().outputTextBoxDefaultBackColor);
			}
			// This disables Start Download and the local radio button and enables Stop Download
			// until SetButtonAfterDownload runs.
			SetButtonDownloadStart();
			List<ZipFile_cls> list = new List<ZipFile_cls>();
			foreach (object item in checkedListBox.CheckedItems) {
				list.Add((ZipFile_cls)item);
			}
            ZipFiles_cls zipFile_list = new ZipFiles_cls(list);
            if (Shared_cls.GetSharedObj().threadMainObj == null) {
                Shared_cls.GetSharedObj().threadMainObj = new Main();
			}
            Shared_cls.GetSharedObj().threadMainObj.UpdateCheckedListBoxHandler = this.UpdateCheckedListBox;
            Shared_cls.GetSharedObj().threadMainObj.SetRadioButtonHandler = this.SetRadioButton;
            Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler = this.SetTextToOutputTextbox;
            Shared_cls.GetSharedObj().threadMainObj.UpdateProgressBarTextHandler = this.SetProgressBarText;
            Shared_cls.GetSharedObj().threadMainObj.UpdateProgressBarValueHandler = this.SetValueToProgressBar;
            Shared_cls.GetSharedObj().threadMainObj.UpdateProgressLabelHandler = this.SetProgressLabelText;
            Shared_cls.GetSharedObj().threadMainObj.DownloadZipFileHandler = this.DownloadZipFromHttpToTempDir;
            Shared_cls.GetSharedObj().threadMainObj.SetButtonAfterDownloadHandler = this.SetButtonAfterDownload;
            Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler = this.SetOutputTextBoxBackColor;

            Shared_cls.GetSharedObj().mainDownloadThread = new Thread(() => Shared_cls.GetSharedObj().threadMainObj.DownloadZipFiles(zipFile_list));
            Shared_cls.GetSharedObj().mainDownloadThread.Start();
		}

		/// <summary>
		/// The update and download threads report through the methods below. A control may only
		/// be changed on the form's own thread, so a call from another thread is run there and
		/// true is returned; on the form's thread it returns false and the caller goes on.
		/// </summary>
		private bool InvokeOnFormThread(Delegate method, params object[] args)
		{
			// InvokeRequired is false on the thread that created the form's handle.
			if (!this.InvokeRequired) {
				return false;
			}
			// Invoke waits until the form thread has run the delegate, so the worker thread is
			// held until the control has changed.
			this.Invoke(method, args);
			return true;
		}

		/// <summary>
		/// Any thread can call this. Each message becomes one line in the output box and in the
		/// activity log file.
		/// </summary>
		public void SetTextToOutputTextbox(string str)
		{
			if (InvokeOnFormThread(new Main.UpdateOutputTextBox(SetTextToOutputTextbox), str)) {
				return;
			}
            str = str + Environment.NewLine;
			// Appending raises TextChanged, which scrolls the box to the end.
			this.outputTextBox.Text += str;
			// The log is written from the form thread, after the text box has been updated.
			SetTextToActLogFile(str);
		}

		/// <summary>
		/// Every step swallows its own errors, so a log that cannot be written never stops the
		/// update or download.
		/// </summary>
		public void SetTextToActLogFile(string str)
		{
			// The directory part of ActLog_DPNE is made first, so that creating the file can
			// succeed.
			if (!System.IO.Directory.Exists(VALSALOR.Tools.JF_ToolsFile.ParsePath_DP(Shared_cls.GetSharedObj().ActLog_DPNE))) {
                //Create
				try {
					System.IO.Directory.CreateDirectory(VALSALOR.Tools.JF_ToolsFile.ParsePath_DP(Shared_cls.GetSharedObj().ActLog_DPNE));
				} catch (Exception) {
                }
			}
			if (!System.IO.File.Exists(Shared_cls.GetSharedObj().ActLog_DPNE)) {
                //Create
                try {
                    // File.Create returns an open stream. Disposing it at once releases the file
                    // so AppendAllText can open it.
                    System.IO.File.Create(Shared_cls.GetSharedObj().ActLog_DPNE).Dispose();
				} catch (Exception) {
                }
			}
            try {
                System.IO.File.AppendAllText(Shared_cls.GetSharedObj().ActLog_DPNE, str);
            } catch (Exception) {
            }
		}

		//event from websites
		public void DownloadSuccessfullyDone(object sender, AsyncCompletedEventArgs e)
		{
			// Download completion is passed on to Shared_cls as is.
			Shared_cls.DownloadSuccessfullyDone();
		}
		/// <summary>
		/// Called with the downloader's progress events. It shows megabytes received of total on
		/// the bar and sets the bar to the whole percentage.
		/// </summary>
		public void UpdateProgressbar(object sender, System.Net.DownloadProgressChangedEventArgs e)
		{
			if (InvokeOnFormThread(new DownloadThread_cls.DownloadProgressChanged(UpdateProgressbar), sender, e)) {
				return;
			}
			// The bar's value is a percentage, so the maximum must be 100.
			this.ProgressBar.Maximum = 100; //must have!!! calculated return value in value
			// The byte counts are turned into doubles, so the division that follows is not integer
			// division.
			double recieve = double.Parse(e.BytesReceived.ToString());
			double total = double.Parse(e.TotalBytesToReceive.ToString());
			//real percentage; 0 while the server gives no length (-1)
			double percentage = total > 0 ? recieve / total * 100 : 0;
			// Example: 5,242,880 of 20,971,520 bytes gives 5.00 and 20.00 MB, and 25 percent.
			double recieveMB = recieve / 1024 / 1024;
			double totalMB = total / 1024 / 1024;

            this.ProgressBar.Text = recieveMB.ToString("F") + " / " + totalMB.ToString("F") + " mb";
            // Truncation drops the fraction before parsing. For example, 37.9 becomes "37" and
            // then 37, so the value stays in the range 0 to 100 when the total is known.
            SetValueToProgressBar(int.Parse((Math.Truncate(percentage)).ToString()));
		}

		/// <summary>
		/// Sets the bar value on the form thread. Refresh repaints at once.
		/// </summary>
		public void SetValueToProgressBar(int value_p)
		{
			if (InvokeOnFormThread(new Main.UpdateProgressBarValue(SetValueToProgressBar), value_p)) {
				return;
			}
            this.ProgressBar.Value = value_p;
            this.ProgressBar.Refresh();
		}

		/// <summary>
		/// Sets the bar's text on the form thread.
		/// </summary>
		public void SetProgressBarText(string str_p)
		{
			if (InvokeOnFormThread(new Main.UpdateProgressBarText(SetProgressBarText), str_p)) {
				return;
			}
            this.ProgressBar.Text = str_p;
		}

		/// <summary>
		/// Sets the label text on the form thread. Its TextChanged handler repaints the label.
		/// </summary>
		public void SetProgressLabelText(string str_p)
		{
			if (InvokeOnFormThread(new Main.UpdateProgressLabel(SetProgressLabelText), str_p)) {
				return;
			}
            this.ProgressLabel.Text = str_p;
		}

		/// <summary>
		/// Sets the output box colour on the form thread. Red marks a failure and the stored
		/// default clears it.
		/// </summary>
		public void SetOutputTextBoxBackColor(System.Drawing.Color color_p)
		{
			if (InvokeOnFormThread(new Main.UpdateOutputTextBoxBackgroundColor(SetOutputTextBoxBackColor), color_p)) {
				return;
			}
            this.outputTextBox.BackColor = color_p;
		}

		private void ProgressLabel_TextChanged(object sender, EventArgs e)
		{
            // The label repaints immediately instead of at the next idle paint.
            this.ProgressLabel.Refresh();
		}

		/// <summary>
		/// Closing the window stops every running update or download first.
		/// </summary>
		private void UpdateForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			CancleThreads();
		}

		/// <summary>
		/// Cancelling an update also puts the update buttons back, because the aborted thread may
		/// not get to do it.
		/// </summary>
		private void CancelButton1_Click(object sender, EventArgs e)
		{
			CancleThreads();
			SetButtonAfterUpdate();
		}

		/// <summary>
		/// Cancelling a download also puts the download buttons back.
		/// </summary>
		private void CancleDownloadButton_Click(object sender, EventArgs e)
		{
			CancleThreads();
			SetButtonAfterDownload();
		}

		/// <summary>
		/// This is shared by both cancel buttons and form closing. It stops the update thread, then
		/// the main download thread, then the web client's current transfer, then the per-file
		/// download thread. Each step writes a line to the output first.
		/// </summary>
		private void CancleThreads()
		{
			// The update and main download threads are aborted only if they were started and are
			// still alive.
			if (Shared_cls.GetSharedObj().updateThread != null) {
				if (Shared_cls.GetSharedObj().updateThread.IsAlive) {
					SetTextToOutputTextbox("CANCEL UPDATE THREAD");
					Shared_cls.GetSharedObj().updateThread.Abort();
				}
			}
			if (Shared_cls.GetSharedObj().mainDownloadThread != null) {
				if (Shared_cls.GetSharedObj().mainDownloadThread.IsAlive) {
					SetTextToOutputTextbox("CANCEL MAIN DOWNLOAD THREAD");
					Shared_cls.GetSharedObj().mainDownloadThread.Abort();
				}
			}
			// CancelAsync asks the web client to stop its asynchronous transfer.
			if (Shared_cls.GetSharedObj().threadDownloadObj != null) {
				if (Shared_cls.GetSharedObj().threadDownloadObj.downloadWebClient != null) {
					SetTextToOutputTextbox("CANCEL DOWNLOAD");
					Shared_cls.GetSharedObj().threadDownloadObj.downloadWebClient.CancelAsync();
				}
			}
			// The per-file download thread is checked only for null, not for IsAlive.
			if (Shared_cls.GetSharedObj().downloadThread != null) {
				SetTextToOutputTextbox("CANCEL DOWNLOAD THREAD");
				Shared_cls.GetSharedObj().downloadThread.Abort();
			}
		}

		//event handler
		public void DownloadZipFromHttpToTempDir(ZipFile_cls zipFile_p)
		{
			try {
				SetProgressBarText("");
				SetValueToProgressBar(0);
				// A fresh downloader is stored in Shared_cls so that CancleThreads can reach its
				// web client.
				Shared_cls.GetSharedObj().threadDownloadObj = new DownloadThread_cls();
				Shared_cls.GetSharedObj().threadDownloadObj.DownloadFileCompletedHandler = DownloadSuccessfullyDone;
				Shared_cls.GetSharedObj().threadDownloadObj.DownloadProgressChangedHandler = UpdateProgressbar;
				Shared_cls.GetSharedObj().threadDownloadObj.UpdateOutputTextBoxHandler = SetTextToOutputTextbox;
                // Like the other worker lambdas, this one reads threadDownloadObj from Shared_cls
                // when the thread runs.
                Shared_cls.GetSharedObj().downloadThread = new Thread(() => Shared_cls.GetSharedObj().threadDownloadObj.DownloadZipFile(zipFile_p));
                Shared_cls.GetSharedObj().downloadThread.Start();
			} catch (Exception ex) {
				// If the download cannot start, the output box turns red and the error is written
				// behind a "Result" label padded by StringFillToLengthR.
				SetOutputTextBoxBackColor(System.Drawing.Color.Red);
				SetTextToOutputTextbox(VALSALOR.Tools.JF_ToolsString.StringFillToLengthR("Result", 11, ".", ": ") + "ERR Msg: " + ex.Message);
				// This flag is set in Shared_cls so the error can be seen after this method
				// returns.
				Shared_cls.GetSharedObj().errorOnUpdate = true;
				// The calling thread pauses half a second so the red shows before the colour is
				// reset.
				System.Threading.Thread.Sleep(500);
				if (Shared_cls.GetSharedObj().outputTextBoxDefaultBackColor == null) {
					SetOutputTextBoxBackColor(default(System.Drawing.Color));
				} else {
                    SetOutputTextBoxBackColor((Color)Shared_cls.GetSharedObj().outputTextBoxDefaultBackColor);
				}
                // Setting the wait handle releases any thread waiting for the download to finish,
                // so it does not block on a download that never started.
                Shared_cls._WaitHandle_DownloadSuccessfully.Set();
			}
		}

		/// <summary>
		/// Called from the update thread when it ends, and from Cancel. It re-enables Update and
		/// the web radio button and disables Cancel.
		/// </summary>
		public void SetButtonAfterUpdate()
		{
			if (InvokeOnFormThread(new Main.SetButtonAfterUpdate(SetButtonAfterUpdate))) {
				return;
			}
			EnableUpdateButton();
			DisableCancelButton();
			this.httpRadioButton.Enabled = true;
		}

		/// <summary>
		/// No thread hand-off, so this is called only from the form thread, in UpdateFilesThread.
		/// </summary>
		public void SetButtonUpdateStart()
		{
			DisableUpdateButton();
			EnableCancelButton();
			this.httpRadioButton.Enabled = false;
		}

		/// <summary>
		/// Called from the download thread when it ends, and from Stop Download. It re-enables
		/// Start Download and the local radio button and disables Stop Download.
		/// </summary>
		public void SetButtonAfterDownload()
		{
			if (InvokeOnFormThread(new Main.SetButtonAfterDownload(SetButtonAfterDownload))) {
				return;
			}
			this.DownloadButton.Enabled = true;
			this.CancleDownloadButton.Enabled = false;
			this.localRadioButton.Enabled = true;
		}

		/// <summary>
		/// No thread hand-off, so this is called only from the form thread, in DownloadFilesThread.
		/// </summary>
		public void SetButtonDownloadStart()
		{
			this.DownloadButton.Enabled = false;
			this.CancleDownloadButton.Enabled = true;
			this.localRadioButton.Enabled = false;
		}

		public void EnableUpdateButton()
		{
            this.UpdateButton.Enabled = true;
		}

		public void DisableUpdateButton()
		{
            this.UpdateButton.Enabled = false;
		}

		public void EnableCancelButton()
		{
            this.CancelButton1.Enabled = true;
		}

		public void DisableCancelButton()
		{
            this.CancelButton1.Enabled = false;
		}

		/// <summary>
		/// The two radio buttons sit in different layout panels, so Windows Forms does not make
		/// them exclusive. Each handler clears the other one itself and switches the two action
		/// buttons.
		/// </summary>
		private void localRadioButton_CheckedChanged(object sender, EventArgs e)
		{
			if (this.localRadioButton.Checked) {
				this.httpRadioButton.Checked = false;
				this.UpdateButton.Enabled = true;
				this.DownloadButton.Enabled = false;
                // Entering local mode fills the local list with the zip files that
                // GetZipFileListFromApplicationPath finds, through the shared Main and its
                // callbacks.
                ZipFiles_cls zipFiles = new ZipFiles_cls();
                if (Shared_cls.GetSharedObj().threadMainObj == null) {
                    Shared_cls.GetSharedObj().threadMainObj = new Main();
				}
                Shared_cls.GetSharedObj().threadMainObj.UpdateCheckedListBoxHandler = this.UpdateCheckedListBox;
                Shared_cls.GetSharedObj().threadMainObj.SetRadioButtonHandler = this.SetRadioButton;
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxHandler = this.SetTextToOutputTextbox;
                Shared_cls.GetSharedObj().threadMainObj.UpdateProgressBarTextHandler = this.SetProgressBarText;
                Shared_cls.GetSharedObj().threadMainObj.UpdateProgressBarValueHandler = this.SetValueToProgressBar;
                Shared_cls.GetSharedObj().threadMainObj.UpdateProgressLabelHandler = this.SetProgressLabelText;
                Shared_cls.GetSharedObj().threadMainObj.SetButtonAfterUpdateHandler = this.SetButtonAfterUpdate;
                Shared_cls.GetSharedObj().threadMainObj.UpdateOutputTextBoxBackgroundColorHandler = this.SetOutputTextBoxBackColor;
                Shared_cls.GetSharedObj().threadMainObj.SetZipFilesToLocalCheckBoxList(zipFiles.GetZipFileListFromApplicationPath());
            } else {
				this.UpdateButton.Enabled = false;
				this.DownloadButton.Enabled = true;
			}
		}

		/// <summary>
		/// Opens the fixed download page with the system's default handler. Failures are ignored.
		/// </summary>
		private void linkToWeb_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			try {
				Process.Start("http://downloads.example/V2-0001-LatestVersion/");
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Lists the files available on the web. The handlers it sets match UpdateForm_Shown, and
		/// errors are dropped.
		/// </summary>
		private void ListFilesButton_Click(object sender, EventArgs e)
		{
			try {
				Main mainObj = new Main();
				mainObj.UpdateCheckedListBoxHandler = UpdateCheckedListBox;
				mainObj.SetRadioButtonHandler = SetRadioButton;
				mainObj.UpdateOutputTextBoxHandler = SetTextToOutputTextbox;
                mainObj.UpdateProgressBarTextHandler = SetProgressBarText;
                mainObj.UpdateProgressBarValueHandler = SetValueToProgressBar;
                mainObj.UpdateProgressLabelHandler = SetProgressLabelText;
                mainObj.UpdateOutputTextBoxBackgroundColorHandler = SetOutputTextBoxBackColor;
                // The listing reports its errors through the shared object, which has no Main yet
                // when the program started in web mode.
                if (Shared_cls.GetSharedObj().threadMainObj == null) {
                    Shared_cls.GetSharedObj().threadMainObj = mainObj;
                }
                mainObj.SetZipFilesToCheckBoxListThreadStart();
            } catch (Exception) {
			}
		}

		/// <summary>
		/// Web mode only switches the buttons. The web list is filled by List Files.
		/// </summary>
		private void httpRadioButton_CheckedChanged(object sender, EventArgs e)
		{
			if (this.httpRadioButton.Checked) {
				this.localRadioButton.Checked = false;
				this.DownloadButton.Enabled = true;
				this.UpdateButton.Enabled = false;
			} else {
                this.DownloadButton.Enabled = false;
                this.UpdateButton.Enabled = true;
            }
		}

		/// <summary>
		/// Checking the box unchecks every web item and unchecking it checks them all.
		/// 92-Update.zip, compared case-insensitively, is unchecked either way. For example, with
		/// A.zip, 92-update.zip and B.zip and the box just cleared, the states are true, false,
		/// true.
		/// </summary>
		private void httpSelectDeselectCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			int i = 0;
			// The state for every index is collected first and applied in a second loop.
			Dictionary<int, bool> dicList_Checked = new Dictionary<int, bool>();
			foreach (ZipFile_cls item in this.httpCheckedListBox.Items) {
				if ((item.zipFileName_NE.ToUpper().Equals("92-Update.zip".ToUpper()))) {
                    dicList_Checked.Add(i, false);
				} else {
					if (httpSelectDeselectCheckBox.Checked) {
						dicList_Checked.Add(i, false);
					} else {
						dicList_Checked.Add(i, true);
					}
				}
				i += 1;
			}
			foreach (KeyValuePair<int, bool> kvp in dicList_Checked) {
				this.httpCheckedListBox.SetItemChecked(kvp.Key, kvp.Value);
			}
		}

		/// <summary>
		/// Same toggle as the web list, with no excluded file. Checking the box unchecks every
		/// local item and clearing it checks them all.
		/// </summary>
		private void localSelectDeselectCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			int i = 0;
			Dictionary<int, bool> dicList_Checked = new Dictionary<int, bool>();
			// Each item is cast to ZipFile_cls, so the list is expected to hold only that type.
			foreach (ZipFile_cls item in this.localCheckedListBox.Items) {
				if (localSelectDeselectCheckBox.Checked) {
					dicList_Checked.Add(i, false);
				} else {
					dicList_Checked.Add(i, true);
				}
				i += 1;
			}
			foreach (KeyValuePair<int, bool> kvp in dicList_Checked) {
				this.localCheckedListBox.SetItemChecked(kvp.Key, kvp.Value);
			}
		}
	}

}

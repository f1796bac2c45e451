/*
 * A Windows Forms tool that gathers dropped WAV file paths into a list and passes each one, with
 * the option values set on the form, to a native conversion routine. The drag handlers accept only
 * file drops and use a hashtable so a path is listed once. The create button converts every listed
 * path, shows the native message text for any nonzero result code, and removes only the paths that
 * succeeded. The checkbox and numeric settings are read from appSettings when the form is built
 * and are written back to the same config file when it closes.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Configuration;
using System.Xml;
using System.Runtime.InteropServices;
using System.Text;

namespace MZTapeLoad
{
	public class MZTape
	{
		public const int BitLow = 0;
		public const int BitHi = 1;
		/// <summary>
		/// These two match the hints in the wait label: 4 for the 80B/2000 group and 7 for the
		/// 80K/C/1200 group.
		/// </summary>
		public const int MZ1200Wait = 7;
		public const int MZ2000Wait = 4;
		public const int DefaultHold = 0;
		public const int DefaultWait = 4;
		public const int DefaultThreshold = 32;
		/// <summary>
		/// The caller treats a return of 0 as success and passes any other value to
		/// GetMessageString. The file name is marshalled as an ANSI C string.
		/// </summary>
		[DllImport("mztape.dll",CharSet=CharSet.Ansi)]
		public static extern int LoadMzTape(
			[MarshalAs(UnmanagedType.LPStr)]string fileName,
			bool auto,
			bool reverse,
			bool bitSave,
			bool datFile,
			int hold,
			int wait,
			int threshold
		);
		/// <summary>
		/// Fills the caller's buffer with the text for a result code, and size gives the buffer's
		/// capacity.
		/// </summary>
		[DllImport("mztape.dll",CharSet=CharSet.Ansi)]
		public static extern void GetMessageString(int code,StringBuilder message,int size);
	}


	public class MZTapeLoad : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnCreateMZT;
		private System.Windows.Forms.Button btnDelete;
		private System.Windows.Forms.Button btnQuit;
		private System.Windows.Forms.Label lbListBox;
		private System.Windows.Forms.Label lbBitHold;
		private System.Windows.Forms.Label lbWait;
		private System.Windows.Forms.Label lbThreshold;
		private System.Windows.Forms.CheckBox chkAuto;
		private System.Windows.Forms.CheckBox chkReverse;
		private System.Windows.Forms.CheckBox chkBitSave;
		private System.Windows.Forms.CheckBox chkDatFile;
		private System.Windows.Forms.NumericUpDown numBitHold;
		private System.Windows.Forms.NumericUpDown numWait;
		private System.Windows.Forms.NumericUpDown numThreshold;
		private System.Windows.Forms.ListBox lboxFileList;

		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Keyed by file path. A non-null value means the path is in the list box. Removing a path
		/// sets its value to null instead of deleting the key, so the null check in the drop
		/// handler treats it as absent again.
		/// </summary>
		private Hashtable htFileList;

		public MZTapeLoad()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			htFileList = new Hashtable();

			DragDrop += new DragEventHandler(MZTapeLoad_DragDrop);
			DragEnter += new DragEventHandler(MZTapeLoad_DragEnter);
			// The list box fills the bottom of the form, so it needs its own handlers to take
			// drops that land on it.
			lboxFileList.DragDrop += new DragEventHandler(MZTapeLoad_DragDrop);
			lboxFileList.DragEnter += new DragEventHandler(MZTapeLoad_DragEnter);

			// In InitializeComponent, Checked is set before CheckedChanged is attached. This call
			// sets the enabled states to match the loaded values.
			chkAuto_CheckedChanged(null,null);
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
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

		#region Windows フォーム デザイナで生成されたコード 
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			System.Configuration.AppSettingsReader configurationAppSettings = new System.Configuration.AppSettingsReader();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MZTapeLoad));
			this.btnCreateMZT = new System.Windows.Forms.Button();
			this.lboxFileList = new System.Windows.Forms.ListBox();
			this.btnDelete = new System.Windows.Forms.Button();
			this.lbListBox = new System.Windows.Forms.Label();
			this.btnQuit = new System.Windows.Forms.Button();
			this.chkAuto = new System.Windows.Forms.CheckBox();
			this.chkReverse = new System.Windows.Forms.CheckBox();
			this.chkBitSave = new System.Windows.Forms.CheckBox();
			this.chkDatFile = new System.Windows.Forms.CheckBox();
			this.lbBitHold = new System.Windows.Forms.Label();
			this.numWait = new System.Windows.Forms.NumericUpDown();
			this.lbWait = new System.Windows.Forms.Label();
			this.lbThreshold = new System.Windows.Forms.Label();
			this.numThreshold = new System.Windows.Forms.NumericUpDown();
			this.numBitHold = new System.Windows.Forms.NumericUpDown();
			((System.ComponentModel.ISupportInitialize)(this.numWait)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numThreshold)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numBitHold)).BeginInit();
			this.SuspendLayout();
			// 
			// btnCreateMZT
			// 
			this.btnCreateMZT.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.btnCreateMZT.Location = new System.Drawing.Point(8, 8);
			this.btnCreateMZT.Name = "btnCreateMZT";
			this.btnCreateMZT.Size = new System.Drawing.Size(192, 23);
			this.btnCreateMZT.TabIndex = 0;
			this.btnCreateMZT.Text = "WAVからMZTを生成する(&C)";
			this.btnCreateMZT.Click += new System.EventHandler(this.btnCreateMZT_Click);
			// 
			// lboxFileList
			// 
			this.lboxFileList.AllowDrop = true;
			this.lboxFileList.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.lboxFileList.HorizontalScrollbar = true;
			this.lboxFileList.ItemHeight = 12;
			this.lboxFileList.Location = new System.Drawing.Point(0, 168);
			this.lboxFileList.Name = "lboxFileList";
			this.lboxFileList.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
			this.lboxFileList.Size = new System.Drawing.Size(474, 112);
			this.lboxFileList.TabIndex = 10;
			// 
			// btnDelete
			// 
			this.btnDelete.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnDelete.Location = new System.Drawing.Point(208, 8);
			this.btnDelete.Name = "btnDelete";
			this.btnDelete.Size = new System.Drawing.Size(176, 23);
			this.btnDelete.TabIndex = 1;
			this.btnDelete.Text = "選択ファイルを一覧から削除(&D)";
			this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
			// 
			// lbListBox
			// 
			this.lbListBox.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.lbListBox.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.lbListBox.Location = new System.Drawing.Point(12, 152);
			this.lbListBox.Name = "lbListBox";
			this.lbListBox.Size = new System.Drawing.Size(448, 16);
			this.lbListBox.TabIndex = 0;
			this.lbListBox.Text = "※22050Hz,8bit,モノラルで録音されたWAVファイルをドラッグアンドドロップで指定してください。";
			// 
			// btnQuit
			// 
			this.btnQuit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnQuit.Location = new System.Drawing.Point(392, 8);
			this.btnQuit.Name = "btnQuit";
			this.btnQuit.Size = new System.Drawing.Size(72, 23);
			this.btnQuit.TabIndex = 2;
			this.btnQuit.Text = "終了(&Q)";
			this.btnQuit.Click += new System.EventHandler(this.btnQuit_Click);
			// 
			// chkAuto
			// 
			this.chkAuto.Checked = ((bool)(configurationAppSettings.GetValue("Auto.Checked", typeof(System.Boolean))));
			this.chkAuto.Location = new System.Drawing.Point(16, 40);
			this.chkAuto.Name = "chkAuto";
			this.chkAuto.Size = new System.Drawing.Size(216, 24);
			this.chkAuto.TabIndex = 3;
			this.chkAuto.Text = "自動モード(モードの組み合わせを試す)";
			this.chkAuto.CheckedChanged += new System.EventHandler(this.chkAuto_CheckedChanged);
			// 
			// chkReverse
			// 
			this.chkReverse.Checked = ((bool)(configurationAppSettings.GetValue("Reverse.Checked", typeof(System.Boolean))));
			this.chkReverse.Location = new System.Drawing.Point(24, 64);
			this.chkReverse.Name = "chkReverse";
			this.chkReverse.Size = new System.Drawing.Size(216, 24);
			this.chkReverse.TabIndex = 4;
			this.chkReverse.Text = "音声データの位相を反転して解釈する";
			// 
			// chkBitSave
			// 
			this.chkBitSave.Checked = ((bool)(configurationAppSettings.GetValue("BitSave.Checked", typeof(System.Boolean))));
			this.chkBitSave.Location = new System.Drawing.Point(24, 88);
			this.chkBitSave.Name = "chkBitSave";
			this.chkBitSave.Size = new System.Drawing.Size(192, 32);
			this.chkBitSave.TabIndex = 5;
			this.chkBitSave.Text = "不定ビットは前回の値を利用する(tapeload.exe互換)";
			this.chkBitSave.CheckedChanged += new System.EventHandler(this.chkBitSave_CheckedChanged);
			// 
			// chkDatFile
			// 
			this.chkDatFile.Checked = ((bool)(configurationAppSettings.GetValue("DatFile.Checked", typeof(System.Boolean))));
			this.chkDatFile.Location = new System.Drawing.Point(256, 112);
			this.chkDatFile.Name = "chkDatFile";
			this.chkDatFile.Size = new System.Drawing.Size(208, 24);
			this.chkDatFile.TabIndex = 9;
			this.chkDatFile.Text = "ヘッダと本体を個別ファイルに出力する";
			// 
			// lbBitHold
			// 
			this.lbBitHold.Location = new System.Drawing.Point(40, 120);
			this.lbBitHold.Name = "lbBitHold";
			this.lbBitHold.Size = new System.Drawing.Size(152, 16);
			this.lbBitHold.TabIndex = 12;
			this.lbBitHold.Text = "不定ビットを0または1とみなす";
			// 
			// numWait
			// 
			this.numWait.Location = new System.Drawing.Point(408, 48);
			this.numWait.Maximum = new System.Decimal(new int[] {
																	16,
																	0,
																	0,
																	0});
			this.numWait.Minimum = new System.Decimal(new int[] {
																	1,
																	0,
																	0,
																	0});
			this.numWait.Name = "numWait";
			this.numWait.Size = new System.Drawing.Size(48, 19);
			this.numWait.TabIndex = 7;
			this.numWait.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.numWait.Value = ((System.Decimal)(configurationAppSettings.GetValue("Wait.Value", typeof(System.Decimal))));
			// 
			// lbWait
			// 
			this.lbWait.Location = new System.Drawing.Point(248, 48);
			this.lbWait.Name = "lbWait";
			this.lbWait.Size = new System.Drawing.Size(152, 24);
			this.lbWait.TabIndex = 13;
			this.lbWait.Text = "データ読み取り単位時間(80B/2000:4, 80K/C/1200:7)";
			// 
			// lbThreshold
			// 
			this.lbThreshold.Location = new System.Drawing.Point(248, 80);
			this.lbThreshold.Name = "lbThreshold";
			this.lbThreshold.Size = new System.Drawing.Size(120, 16);
			this.lbThreshold.TabIndex = 14;
			this.lbThreshold.Text = "無音とみなすしきい値";
			// 
			// numThreshold
			// 
			this.numThreshold.Location = new System.Drawing.Point(408, 80);
			this.numThreshold.Maximum = new System.Decimal(new int[] {
																		 127,
																		 0,
																		 0,
																		 0});
			this.numThreshold.Minimum = new System.Decimal(new int[] {
																		 1,
																		 0,
																		 0,
																		 0});
			this.numThreshold.Name = "numThreshold";
			this.numThreshold.Size = new System.Drawing.Size(48, 19);
			this.numThreshold.TabIndex = 8;
			this.numThreshold.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.numThreshold.Value = ((System.Decimal)(configurationAppSettings.GetValue("Threshold.Value", typeof(System.Decimal))));
			// 
			// numBitHold
			// 
			this.numBitHold.Location = new System.Drawing.Point(192, 120);
			this.numBitHold.Maximum = new System.Decimal(new int[] {
																	   1,
																	   0,
																	   0,
																	   0});
			this.numBitHold.Name = "numBitHold";
			this.numBitHold.Size = new System.Drawing.Size(40, 19);
			this.numBitHold.TabIndex = 6;
			this.numBitHold.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.numBitHold.Value = ((System.Decimal)(configurationAppSettings.GetValue("BitHold.Value", typeof(System.Decimal))));
			// 
			// MZTapeLoad
			// 
			this.AllowDrop = true;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(474, 280);
			this.Controls.Add(this.numBitHold);
			this.Controls.Add(this.numThreshold);
			this.Controls.Add(this.lbThreshold);
			this.Controls.Add(this.lbWait);
			this.Controls.Add(this.numWait);
			this.Controls.Add(this.lbBitHold);
			this.Controls.Add(this.chkDatFile);
			this.Controls.Add(this.chkBitSave);
			this.Controls.Add(this.chkReverse);
			this.Controls.Add(this.chkAuto);
			this.Controls.Add(this.btnQuit);
			this.Controls.Add(this.lbListBox);
			this.Controls.Add(this.btnDelete);
			this.Controls.Add(this.lboxFileList);
			this.Controls.Add(this.btnCreateMZT);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "MZTapeLoad";
			this.Text = "MZTapeLoad";
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.MZTapeLoad_DragDrop);
			this.Closed += new System.EventHandler(this.MZTapeLoad_Closed);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.MZTapeLoad_DragEnter);
			((System.ComponentModel.ISupportInitialize)(this.numWait)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numThreshold)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numBitHold)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new MZTapeLoad());
		}

		private void MZTapeLoad_DragEnter(object sender, DragEventArgs e)
		{
			if ( e.Data.GetDataPresent(DataFormats.FileDrop) )
			{
				e.Effect = DragDropEffects.All;
			}else{
				e.Effect = DragDropEffects.None;
			}
		}

		private void MZTapeLoad_DragDrop(object sender, DragEventArgs e)
		{
			string[] strFiles;

			// ドロップされたすべてのファイル名を配列に取得
			strFiles = (string[])e.Data.GetData(DataFormats.FileDrop,false);

			// ドロップされたすべてのファイル名を処理
			foreach( string file in strFiles )
			{
				// If a.wav is dropped twice, it is listed only once.
				if( htFileList[file] == null )
				{
					htFileList[file] = string.Empty;
					lboxFileList.Items.Add(file);
				}
			}
		}

		private void chkAuto_CheckedChanged(object sender, System.EventArgs e)
		{
			chkReverse.Enabled = ! chkAuto.Checked;
			chkBitSave.Enabled = ! chkAuto.Checked;
			// For example, with auto off and bit-save on, the hold inputs stay disabled because a
			// held bit replaces the fixed value.
			lbBitHold.Enabled = ( !chkAuto.Checked && !chkBitSave.Checked );
			numBitHold.Enabled = ( !chkAuto.Checked && !chkBitSave.Checked );
		}

		private void chkBitSave_CheckedChanged(object sender, System.EventArgs e)
		{
			// Auto mode needs no check here because chkBitSave is disabled while auto is on.
			lbBitHold.Enabled = ! chkBitSave.Checked;
			numBitHold.Enabled = ! chkBitSave.Checked;
		}

		private void MZTapeLoad_Closed(object sender, System.EventArgs e)
		{
			string root = "/configuration/appSettings/add[@key='{0}']";
			// The settings are written back into the config file that they were read from, beside
			// the executable, whatever the current directory is.
			string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			XmlDocument doc = new XmlDataDocument();
			// With no resolver, loading does not fetch external DTDs or entities.
			doc.XmlResolver = null;
			doc.Load(configFile);

			XmlNodeList nodeList;
			nodeList = doc.SelectNodes(string.Format(root,"DatFile.Checked"));
			// Each key must already exist in appSettings with a value attribute. If one is
			// missing, Item(0) is null and the close handler throws.
			nodeList.Item(0).SelectSingleNode("@value").Value = chkDatFile.Checked.ToString();
			nodeList = doc.SelectNodes(string.Format(root,"Auto.Checked"));
			nodeList.Item(0).SelectSingleNode("@value").Value = chkAuto.Checked.ToString();
			nodeList = doc.SelectNodes(string.Format(root,"Reverse.Checked"));
			nodeList.Item(0).SelectSingleNode("@value").Value = chkReverse.Checked.ToString();
			nodeList = doc.SelectNodes(string.Format(root,"BitSave.Checked"));
			nodeList.Item(0).SelectSingleNode("@value").Value = chkBitSave.Checked.ToString();
			nodeList = doc.SelectNodes(string.Format(root,"BitHold.Value"));
			// Decimal.ToString writes values such as "4", which AppSettingsReader reads back as a
			// Decimal on the next start.
			nodeList.Item(0).SelectSingleNode("@value").Value = numBitHold.Value.ToString();
			nodeList = doc.SelectNodes(string.Format(root,"Wait.Value"));
			nodeList.Item(0).SelectSingleNode("@value").Value = numWait.Value.ToString();
			nodeList = doc.SelectNodes(string.Format(root,"Threshold.Value"));
			nodeList.Item(0).SelectSingleNode("@value").Value = numThreshold.Value.ToString();

			doc.Save(configFile);
		}

		private void btnCreateMZT_Click(object sender, System.EventArgs e)
		{
			// Successful paths are collected here and removed after the loop, because removing
			// items from Items while enumerating it would break the enumeration.
			Hashtable htFileListDone = new Hashtable();

			if ( lboxFileList.Items.Count == 0 )
			{
				MessageBox.Show("WAVファイルがありません",this.Text);
				return;
			}
			try
			{
				int code;
				StringBuilder message;
				foreach ( object file in lboxFileList.Items )
				{
					// The numeric values are truncated to int within the designer ranges: hold
					// 0–1, wait 1–16 and threshold 1–127.
					code = MZTape.LoadMzTape(
						file.ToString(),
						chkAuto.Checked,
						chkReverse.Checked,
						chkBitSave.Checked,
						chkDatFile.Checked,
						(int)numBitHold.Value,
						(int)numWait.Value,
						(int)numThreshold.Value
					);
					if (code == 0)
					{
						htFileListDone[file] = file;
					}else{
						message = new StringBuilder(256);
						// The 256-character buffer's capacity is passed as the size limit.
						MZTape.GetMessageString(code,message,message.Capacity);
						MessageBox.Show(
							file.ToString() + " の変換に失敗しました。\n"
							+ message + " (終了コードは、" + code + " です。）",
							this.Text,
							MessageBoxButtons.OK,
							MessageBoxIcon.Error
						);
					}
				}

				// 正常終了したものはリストから削除
				foreach ( object key in htFileListDone.Keys )
				{
					lboxFileList.Items.Remove( htFileListDone[key] );
					htFileList[key] = null;
				}
			}catch(Exception exp){
				// An exception, such as a failure to load the native library, ends the loop. Files
				// converted before it stay listed because removal only runs after the loop.
				MessageBox.Show(
					exp.Message,
					this.Text,
					MessageBoxButtons.OK,
					MessageBoxIcon.Error
				);
			}
		}

		private void btnDelete_Click(object sender, System.EventArgs e)
		{
			Hashtable htTemp = new Hashtable();

			if ( lboxFileList.SelectedItems.Count == 0 )
			{
				MessageBox.Show("削除対象ファイルがありません",this.Text);
				return;
			}

			foreach ( object item in lboxFileList.SelectedItems )
			{
				// The selection is copied first, since removing items changes SelectedItems during
				// enumeration.
				htTemp[item] = item;
			}
			foreach ( object key in htTemp.Keys )
			{
				lboxFileList.Items.Remove(htTemp[key]);
				htFileList[key] = null;
			}
		}

		private void btnQuit_Click(object sender, System.EventArgs e)
		{
			Close();
		}
	}
}

/*
 * Loads a hex image into a word array, patches it with a second hex file named per device, and
 * sends it block by block over a serial port. At startup an ini file gives the port, the hex file
 * name, the selected device and the device list. A per-device .def file then sizes the word array
 * and sets the baud rate. A write runs ReadHex, ChangeData and SendData in that order, each
 * working on the shared m_arPromData array, where 0xffff marks an empty word. Only when all three
 * succeed is the hex file name saved back to the ini file.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace PicBooLoader
{
    public class TopDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.OpenFileDialog openHexFileDlg;
		private System.IO.Ports.SerialPort serialPort;
		private GroupBox SerialBox;
		private ComboBox SeriSelCmbBox;
		private Button WriteBtn;
		private ProgressBar progressBar;
		private Button ExitBtn;
		private TextBox MsgtextBox;
		private Button LoadBtn;
		private TextBox FileNameTxtBox;
		private GroupBox DeviceBox;
		private ComboBox DevCmbBox;
		private TextBox SerialSpeedTxtBox;
		private ToolTip toolTipObl;
		private IContainer components;

        /// <summary>
        /// HexFile File Name
        /// </summary>
        private string m_strFileName;

        /// <summary>
        /// Path of the ini file beside the executable; set in TopDlg_Load.
        /// </summary>
        private string m_strIniFileName;
        /// <summary>
        /// Labels and parsed ini values by index: port, hex file, selected device index,
        /// comma-separated device list.
        /// </summary>
        private string[] m_arSetLabel;
        private string[] m_arSetValue;

        private string m_strDevFileName;
        /// <summary>
        /// Labels and .def values by index: ID code, whose first character is compared with the
        /// byte the device sends; top address; start address; block size; second hex file; baud
        /// rate; tooltip text.
        /// </summary>
        private string[] m_arDevSetLabel;
        private string[] m_arDevSetValue;

        /// <summary>
        /// Program image in words, of length m_iStartAdr + m_iBSize and allocated by GetDevPara;
        /// 0xffff marks a word with no data.
        /// </summary>
        int[] m_arPromData;

        /// <summary>
        /// TOP_ADDRESS
        /// </summary>
        int m_iTopAdr;

        /// <summary>
        /// START_ADDRESS
        /// </summary>
        int m_iStartAdr;

        /// <summary>
        /// BSIZE
        /// </summary>
        int m_iBSize;

        /// <summary>
        /// Sum of the bytes sent in the current block; SendData resets it for each block.
        /// </summary>
        int m_iChkSum;
        /// <summary>
        /// Count of the non-empty words below m_iTopAdr that were sent, reported on completion.
        /// </summary>
        int m_iProgSize;

        /// <summary>
        /// 調整用
        /// </summary>
        int m_iProgSizeAjust;

        public
		TopDlg()
		{
            //
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void 
		Dispose( bool disposing )
		{
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
		}

		/// <summary>
		/// Setting 情報をロードする。
		/// </summary>
		 bool
		GetSetting(string fname, string[] label, string[] value) {
			// Each line is tested against every label, using the label text as a regex prefix
			// followed by any spaces. The match is unanchored, so it may hit anywhere in the line,
			// and a later matching line overwrites an earlier one. A label with an empty value
			// keeps its prior entry, which in a fresh array is null.
			StreamReader sr = null;
			string linestr = null;
			Match mc = null;
			string msg = null;
			Regex reg = null;
			bool bOk = true;

			try {
				sr = File.OpenText(fname);

				while( (linestr = sr.ReadLine())!=null ) {
						for(int i = 0;i< label.Length;i++ ) {
							reg = new Regex(label[i] + " *(?<set>.*)");
							mc = reg.Match(linestr);
							if( mc.Success && mc.Groups["set"].Value.Length>0 ) {
								value[i] = mc.Groups["set"].Value;
							}
						}
						
				}
				sr.Close();
			}
			catch(Exception e) {
				// Any failure, not only a missing file, shows a warning, returns false and asks
				// the application to exit, so callers must still check the result.
				msg = "";

				if(e is FileNotFoundException) {
					msg = " doesn't exist";
				}
				else {
					msg = " can't open";
				}
				
				MessageBox.Show(fname+"\n" + msg + ", abort program.",
					Application.ProductName,
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
                bOk = false;
				Application.Exit();

			}

			return bOk;


		}

		/// <summary>
		/// Setting 情報を預ける。
		/// </summary>
		private
		void
		PutSetting() {

			StreamWriter sw = null;
			int index;

			try {
				// Writes each label, a space and its value on one line, the form GetSetting reads
				// back; a write failure is only reported in the message box.
				sw = new StreamWriter(m_strIniFileName);
				for( index = 0; index < m_arSetLabel.Length; index++ ) {
					sw.WriteLine(m_arSetLabel[index] + " " + m_arSetValue[index]);
				}
				sw.Close();
			}
			catch(Exception) {
				MsgtextBox.AppendText("can't write to " + m_strIniFileName + "\r\n");
			}
 
		}

		 void
		GetDevPara() {

			string tmpstr = null;

			tmpstr = "";

			// The device file is the combo box text plus .def in the executable's folder, e.g.
			// selecting abc reads abc.def.
			m_strDevFileName = Application.StartupPath + "\\" + DevCmbBox.Text+".def";


			if(GetSetting(m_strDevFileName, m_arDevSetLabel, m_arDevSetValue )) {
				
				// Addresses and block size must carry a 0x prefix; otherwise Hex4ToBin yields 0.
				m_iTopAdr = Hex4ToBin(m_arDevSetValue[1]);
				m_iStartAdr = Hex4ToBin(m_arDevSetValue[2]);
				m_iBSize = Hex4ToBin(m_arDevSetValue[3]);

				// Covers every word up to the end of the block at m_iStartAdr, e.g. start 0x700
				// and block 0x20 give 0x720 words; ChangeData writes up to m_iTopAdr+3, which must
				// be below this length.
				m_arPromData = new int[m_iStartAdr+m_iBSize];

				tmpstr = m_arDevSetValue[5];

				SerialSpeedTxtBox.Text = tmpstr+" bps";

				// The speed entry must be a plain decimal integer; int.Parse throws otherwise, and
				// nothing here catches it.
				serialPort.BaudRate = int.Parse(tmpstr);

				toolTipObl.SetToolTip(DevCmbBox,m_arDevSetValue[6]);

			}
		}


		 int
		HexToBin(string str) {
			// Accumulates hex digits left to right, ignoring case, and stops at the first non-hex
			// character, e.g. "1A" gives 26 and "7G3" gives 7; an empty string gives 0.
			int retval = 0;
			int index = 0;
			byte ch;

			for(index=0;index < str.Length;index++ ) {
				ch = (byte)str[index];
				if( ch >= 'a' && ch <= 'z') ch-= 'a' - 'A';
				if(ch >= '0' && ch <= '9') {
					retval = (retval << 4)+ch - '0';
				}
				else if (ch >= 'A' && ch <= 'F') {
					retval = (retval << 4) + ch - 'A' + 10;
				}
				else {
					break;
				}
			}
			return retval;

		}

		 int
		Hex4ToBin(string str) {
			// Only strings that start with 0x or 0X are converted, e.g. "0x720" gives 0x720 and
			// "720" gives 0; a lone "0" or an empty string throws IndexOutOfRangeException.
			int retval = 0;

			if( str[0] == '0' ) {
				if( str[1] == 'x' || str[1] == 'X' ) {

					retval = HexToBin(str.Substring(2));
				}
			}

			return retval;


		}

		 void
		DispRemoveMsg(int cnt, int adrs) {
			string msgstr = null;

			msgstr = "";

			// Nothing is printed for a zero count, and a plural s is added above one, e.g. 3 words
			// at 0x7FE print "removed address: 07FE  3 datas".
			if(cnt > 0) {
				msgstr = string.Format("\r\nremoved address:{0,4:X04}  {1} data", adrs, cnt);

				if(cnt > 1 )  msgstr += "s";

				MsgtextBox.AppendText(msgstr);
			}
		
		}

		 bool
		ReadHex(string fname, bool mode) {

			StreamReader sr = null;
			string linestr = null;
			int ic;
			bool bOk = true;

            // With mode true the image is first filled with 0xffff, so only words from this file
            // count as data; with mode false the file is merged into the existing image.
            if (mode == true)
            {

                for (ic = 0; ic < m_arPromData.Length; ic++)
                    m_arPromData[ic] = 0xffff;
            }
			try {
				sr = new StreamReader(fname);


				while(true) {

					if( (linestr = sr.ReadLine())==null ) break;

					// Reading stops at the end-of-file record, where SetHexLine returns false.
					if(!SetHexLine(linestr,mode))break;
				}

				sr.Close();
			}
			catch(Exception) {
				// Any read failure, including a null or missing name, is reported and returns
				// false, which stops the write sequence.
				if(sr != null) sr.Close();
				MsgtextBox.AppendText("\r\ncan't read hex_file(\""+fname+"\")");
				bOk = false;
			}

			return bOk;


		}

		/// <summary>
		/// Parses one Intel HEX record; a line that does not start with a colon is ignored and
		/// returns true.
		/// </summary>
		bool SetHexLine(string hexdata, bool msgflg) {

			int iLength, hexadr, hexbin, i, iWDcnt, iWD1;

            bool bRet = true;

			if(hexdata.Length > 0 && hexdata[0] == ':') {

				// Byte count and byte address are halved to words, e.g. ":10001000" gives 8 words
				// starting at word 8.
				iLength = HexToBin(hexdata.Substring(1,2))>>1;
				hexadr = HexToBin(hexdata.Substring(3,4))>>1;
				hexbin = HexToBin(hexdata.Substring(7,2));

				// Only type 0 carries data, type 1 ends reading, and any other type is skipped.
				if(hexbin == 0) {
					i = 9;
					iWDcnt = 0;
					iWD1 = 0;

					while( iLength != 0 ) {

                        iLength--;

                        // Each word is two bytes with the low byte first, e.g. "8C30" gives
                        // 0x308C.
                        hexbin = HexToBin(hexdata.Substring(i, 2)) + (HexToBin(hexdata.Substring(i + 2, 2)) << 8);

                        if (msgflg == true)
                        {
                            // When the user file is loaded, words at or above m_iTopAdr are
                            // dropped and counted, and the first dropped address is kept for the
                            // message.
                            if (hexadr < m_iTopAdr)
                            {
                                m_arPromData[hexadr] = hexbin;
                            }
                            else
                            {
                                if (iWD1 == 0) iWD1 = hexadr;
                                iWDcnt++;
                            }
                        }
                        else
                        {
                            // When the second file is merged, only words inside the block at
                            // m_iStartAdr are kept; subtraction binds tighter than |, so 0x700 and
                            // 0x20 keep 0x700 to 0x71F.
                            if (hexadr >= m_iStartAdr && (hexadr <= (m_iStartAdr | m_iBSize - 1)))
                            {
                                m_arPromData[hexadr] = hexbin;
                            }
                        }

						i += 4;
						hexadr++;

					}
                    // Runs once per data record, so dropped words are reported record by record.
                    DispRemoveMsg(iWDcnt, iWD1);
				}
                else if (hexbin == 1) {

					bRet = false;
				}


			}
			return bRet;


		}

		bool
		ChangeData() {
			int i, j, k;
			bool bOk = true;

			// Reset on every run so that an adjustment never carries over from an earlier write.
			m_iProgSizeAjust = 0;

			// A non-empty word 0 merges the LOADERFILE hex file in, then moves words 0 and 1 to
			// m_iTopAdr+1 and +2. Fixed values go at m_iTopAdr and m_iTopAdr+3, and words 0 and 1
			// receive fixed values built from m_iStartAdr.
			if(m_arPromData[0] != 0xffff) {
				bOk = ReadHex(Application.StartupPath + "\\" + m_arDevSetValue[4],false);
                if( bOk == true){
						// An empty word 1 is given a value below, so this keeps that word out of
						// the reported size.
						if(m_arPromData[1]== 0xffff) {
							m_iProgSizeAjust = -1;
						}

						// These exact values at words 0 and 1 are cleared to 0 before being moved.
						if( m_arPromData[0] == 0x2801)m_arPromData[0] = 0;
						if( m_arPromData[1] == 0x2802)m_arPromData[1] = 0;

					m_arPromData[m_iTopAdr] = 0x18a;
					m_arPromData[m_iTopAdr+1] = m_arPromData[0];
					m_arPromData[m_iTopAdr+2] = m_arPromData[1];
					m_arPromData[m_iTopAdr+3] = 0x8;
					m_arPromData[0] = 0x38a;
					// Only the low 11 bits of m_iStartAdr are used, e.g. 0x700 gives 0x2700.
					m_arPromData[1] = (m_iStartAdr & 0x7ff) + 0x2000;
				}
			}
			else {
				j = 0;
				i = 0;
				// With word 0 empty nothing is patched, and data in the block holding m_iTopAdr
				// but below it is cleared and reported. The mask rounds down to a block boundary
				// when m_iBSize is a power of two, e.g. top 0x6FC and block 0x20 clear 0x6E0 to
				// 0x6FB.
				for(k=(m_iTopAdr & ~(m_iBSize-1)); k < m_iTopAdr; k++ ) {
					if(m_arPromData[k] != 0xffff) {
						if(i == 0) i = k;
						m_arPromData[k] = 0xffff;
						j++;
					}
				}
				DispRemoveMsg(j,i);

			}

			return bOk;
		}

		void
		SerialSndByte(Stream sr, byte  data) {

			// Every byte is added before it is written, so the checksum covers the address and
			// data bytes of the block.
			m_iChkSum += data;
			sr.WriteByte(data);
		}

		bool
		SendData() {
			bool bResult = true;
			int addr, i, block,prog;
			Stream sm = null;
			byte bprog;

			int j;
			ArrayList aList = null;

			Stopwatch st = null;

			IEnumerator itr = null;

			bool bData = false;

			bool bOk = false;

			aList = new ArrayList();



			addr = 0;
			prog = 0;

			// Collects the start of each block, from 0 through the block at m_iStartAdr, that
			// holds a non-empty word; empty blocks are never sent. When m_iStartAdr is a multiple
			// of m_iBSize, the scan ends exactly at the array length.
			for(block = 0; block <= m_iStartAdr; block += m_iBSize ) {
				bData = false;
				for(i = 0;i < m_iBSize; i++) {
					if(m_arPromData[addr] != 0xffff) bData = true;
					addr++;
				}
				if(bData == true) {
					aList.Add(addr-m_iBSize);
					prog++;
				}
			}

			// The bar counts blocks, so completion is detected by Value reaching this count.
			progressBar.Maximum = prog;
			progressBar.Value = 0;

			try {
				serialPort.Open();
				sm = serialPort.BaseStream;

				try {

					bResult = true;

					MsgtextBox.AppendText("\r\nPlease start PIC within 5 sec.");
					// Up to 10 bytes are read while waiting for the first character of ID_CODE.
					// Each read waits at most the 5000 ms ReadTimeout, and a timeout throws into
					// the inner catch.
					j = 10;
					while(j != 0) {
						bprog = (byte)sm.ReadByte();
						if( (byte)m_arDevSetValue[0][0] == bprog )break;
						j--;
					}

					// j reaches 0 only after ten non-matching bytes.
					if(j == 0) {
						bResult = false;
					}
					else {

						st = new Stopwatch();
						st.Start();

						m_iProgSize = 0;


						itr = aList.GetEnumerator();
						while(itr.MoveNext()) {

							// Each frame is the word address high byte then low byte, m_iBSize
							// words with the low byte first, and one checksum byte.
							m_iChkSum = 0;
							addr = (int)itr.Current;
							SerialSndByte(sm,(byte)(addr>>8));
							SerialSndByte(sm,(byte)(addr & 0xff));

							for(i=0;i < m_iBSize; i++ ) {
								prog = m_arPromData[addr];
								SerialSndByte(sm,(byte)(prog & 0xff));
								SerialSndByte(sm,(byte)(prog >> 8));
                                if (prog != 0xffff && addr < m_iTopAdr)
                                {
									m_iProgSize ++;
								}
								addr++;
							}

							// Makes all frame bytes sum to 0 modulo 256, e.g. a byte sum of 0x1F3
							// sends 0x0D.
							SerialSndByte(sm,(byte)(-m_iChkSum));

							// The device answers each frame with one byte; anything but 'o' aborts
							// the remaining blocks.
							bprog = (byte)sm.ReadByte();

							if(bprog == 'o') {
								progressBar.Value++;
							}
							else {
								bResult = false;
								MsgtextBox.AppendText(string.Format("\r\nACK code  NG[{0:X02}h]",bprog));
								break;
							}
						}
						// Needs every listed block to be acknowledged; an empty list also passes,
						// since a Maximum of 0 equals Value.
						if(progressBar.Value == progressBar.Maximum) {
							bOk = true;
							st.Stop();
							// Integer division by 10 and then division by 100.0 gives seconds with
							// two decimals, e.g. 12345 ms gives 12.34.
							double dtime = st.ElapsedMilliseconds/10/100.0;
							m_iProgSize += m_iProgSizeAjust;
							MsgtextBox.AppendText("\r\n** complete!!  ");
							MsgtextBox.AppendText(m_iProgSize+" words (" +dtime+"sec)");

						}

					}

					// False both when no ID byte arrived and after a bad acknowledgement, so a bad
					// ACK prints both messages.
					if(bResult == false) {
						MsgtextBox.AppendText("\r\nno response");
					}
				}
				catch(Exception e) {
					MsgtextBox.AppendText("\r\n"+e.Message);
				}
				finally {
					// Once opened, the port is closed on every path, so the next write can open it
					// again.
					serialPort.Close();
				}
			}
			catch(Exception e) {
				// Failures to open the port, such as a wrong or busy name, are only reported.
				MsgtextBox.AppendText("\r\n"+e.Message);
			}

			progressBar.Value = 0;
			return bOk;
		}






		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TopDlg));
            this.openHexFileDlg = new System.Windows.Forms.OpenFileDialog();
            this.serialPort = new System.IO.Ports.SerialPort(this.components);
            this.SerialBox = new System.Windows.Forms.GroupBox();
            this.SerialSpeedTxtBox = new System.Windows.Forms.TextBox();
            this.SeriSelCmbBox = new System.Windows.Forms.ComboBox();
            this.WriteBtn = new System.Windows.Forms.Button();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.ExitBtn = new System.Windows.Forms.Button();
            this.MsgtextBox = new System.Windows.Forms.TextBox();
            this.LoadBtn = new System.Windows.Forms.Button();
            this.FileNameTxtBox = new System.Windows.Forms.TextBox();
            this.DeviceBox = new System.Windows.Forms.GroupBox();
            this.DevCmbBox = new System.Windows.Forms.ComboBox();
            this.toolTipObl = new System.Windows.Forms.ToolTip(this.components);
            this.SerialBox.SuspendLayout();
            this.DeviceBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // openHexFileDlg
            // 
            this.openHexFileDlg.DefaultExt = "&Read";
            resources.ApplyResources(this.openHexFileDlg, "openHexFileDlg");
            this.openHexFileDlg.FileOk += new System.ComponentModel.CancelEventHandler(this.openHexFileDlg_FileOk);
            // 
            // serialPort
            // 
            this.serialPort.BaudRate = 19200;
            this.serialPort.DtrEnable = true;
            this.serialPort.ReadBufferSize = 128;
            this.serialPort.ReadTimeout = 5000;
            this.serialPort.RtsEnable = true;
            this.serialPort.WriteBufferSize = 64;
            this.serialPort.WriteTimeout = 3000;
            this.serialPort.ErrorReceived += new System.IO.Ports.SerialErrorReceivedEventHandler(this.serialPort_ErrorReceived);
            // 
            // SerialBox
            // 
            this.SerialBox.Controls.Add(this.SerialSpeedTxtBox);
            this.SerialBox.Controls.Add(this.SeriSelCmbBox);
            resources.ApplyResources(this.SerialBox, "SerialBox");
            this.SerialBox.Name = "SerialBox";
            this.SerialBox.TabStop = false;
            // 
            // SerialSpeedTxtBox
            // 
            this.SerialSpeedTxtBox.BackColor = System.Drawing.SystemColors.ControlLight;
            resources.ApplyResources(this.SerialSpeedTxtBox, "SerialSpeedTxtBox");
            this.SerialSpeedTxtBox.Name = "SerialSpeedTxtBox";
            this.SerialSpeedTxtBox.ReadOnly = true;
            this.SerialSpeedTxtBox.TabStop = false;
            // 
            // SeriSelCmbBox
            // 
            this.SeriSelCmbBox.BackColor = System.Drawing.Color.Aquamarine;
            this.SeriSelCmbBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.SeriSelCmbBox.Items.AddRange(new object[] {
            resources.GetString("SeriSelCmbBox.Items"),
            resources.GetString("SeriSelCmbBox.Items1"),
            resources.GetString("SeriSelCmbBox.Items2"),
            resources.GetString("SeriSelCmbBox.Items3"),
            resources.GetString("SeriSelCmbBox.Items4"),
            resources.GetString("SeriSelCmbBox.Items5"),
            resources.GetString("SeriSelCmbBox.Items6"),
            resources.GetString("SeriSelCmbBox.Items7"),
            resources.GetString("SeriSelCmbBox.Items8"),
            resources.GetString("SeriSelCmbBox.Items9"),
            resources.GetString("SeriSelCmbBox.Items10"),
            resources.GetString("SeriSelCmbBox.Items11")});
            resources.ApplyResources(this.SeriSelCmbBox, "SeriSelCmbBox");
            this.SeriSelCmbBox.Name = "SeriSelCmbBox";
            this.SeriSelCmbBox.SelectedIndexChanged += new System.EventHandler(this.SeriSelCmbBox_SelectedIndexChanged);
            // 
            // WriteBtn
            // 
            this.WriteBtn.BackColor = System.Drawing.SystemColors.ButtonFace;
            resources.ApplyResources(this.WriteBtn, "WriteBtn");
            this.WriteBtn.Name = "WriteBtn";
            this.WriteBtn.UseVisualStyleBackColor = false;
            this.WriteBtn.Click += new System.EventHandler(this.WriteBtn_Click);
            // 
            // progressBar
            // 
            this.progressBar.BackColor = System.Drawing.Color.PaleGreen;
            resources.ApplyResources(this.progressBar, "progressBar");
            this.progressBar.Name = "progressBar";
            this.progressBar.Step = 2;
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // ExitBtn
            // 
            resources.ApplyResources(this.ExitBtn, "ExitBtn");
            this.ExitBtn.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.ExitBtn.Name = "ExitBtn";
            this.ExitBtn.UseVisualStyleBackColor = false;
            this.ExitBtn.Click += new System.EventHandler(this.ExitBtn_Click);
            // 
            // MsgtextBox
            // 
            resources.ApplyResources(this.MsgtextBox, "MsgtextBox");
            this.MsgtextBox.BackColor = System.Drawing.Color.DarkBlue;
            this.MsgtextBox.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.MsgtextBox.Name = "MsgtextBox";
            this.MsgtextBox.ReadOnly = true;
            this.MsgtextBox.TabStop = false;
            this.MsgtextBox.TextChanged += new System.EventHandler(this.MsgtextBox_TextChanged);
            // 
            // LoadBtn
            // 
            resources.ApplyResources(this.LoadBtn, "LoadBtn");
            this.LoadBtn.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.LoadBtn.Name = "LoadBtn";
            this.LoadBtn.UseVisualStyleBackColor = false;
            this.LoadBtn.Click += new System.EventHandler(this.LoadBtn_Click);
            // 
            // FileNameTxtBox
            // 
            resources.ApplyResources(this.FileNameTxtBox, "FileNameTxtBox");
            this.FileNameTxtBox.BackColor = System.Drawing.SystemColors.ControlLight;
            this.FileNameTxtBox.Name = "FileNameTxtBox";
            this.FileNameTxtBox.ReadOnly = true;
            this.FileNameTxtBox.TabStop = false;
            // 
            // DeviceBox
            // 
            this.DeviceBox.Controls.Add(this.DevCmbBox);
            resources.ApplyResources(this.DeviceBox, "DeviceBox");
            this.DeviceBox.Name = "DeviceBox";
            this.DeviceBox.TabStop = false;
            // 
            // DevCmbBox
            // 
            this.DevCmbBox.BackColor = System.Drawing.Color.Aquamarine;
            this.DevCmbBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.DevCmbBox, "DevCmbBox");
            this.DevCmbBox.Name = "DevCmbBox";
            this.DevCmbBox.SelectedIndexChanged += new System.EventHandler(this.DevCmbBox_SelectedIndexChanged);
            // 
            // toolTipObl
            // 
            this.toolTipObl.Popup += new System.Windows.Forms.PopupEventHandler(this.toolTipObl_Popup);
            // 
            // TopDlg
            // 
            this.AllowDrop = true;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Lavender;
            this.CausesValidation = false;
            this.Controls.Add(this.DeviceBox);
            this.Controls.Add(this.SerialBox);
            this.Controls.Add(this.LoadBtn);
            this.Controls.Add(this.WriteBtn);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.FileNameTxtBox);
            this.Controls.Add(this.ExitBtn);
            this.Controls.Add(this.MsgtextBox);
            this.Cursor = System.Windows.Forms.Cursors.Default;
            this.MaximizeBox = false;
            this.Name = "TopDlg";
            this.Load += new System.EventHandler(this.TopDlg_Load);
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.TopDlg_DragDrop);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.TopDlg_DragEnter);
            this.SerialBox.ResumeLayout(false);
            this.SerialBox.PerformLayout();
            this.DeviceBox.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
            
        }
        #endregion

        private void TopDlg_Load(object sender, System.EventArgs e)
        {
            MsgtextBox.AppendText("<<OneBitLoader>> Ver 0.06 2012/07/08\r\n" +
                " copyright(C) J.Doe\r\n" +
                " mailto://jdoe@mail.example\r\n" +
                " http://www.home.example/~jdoe/pic/pictop.html\r\n");

			// Both settings files are looked up in the executable's folder.
			m_strIniFileName = Application.StartupPath+"\\OneBitLoader.ini";

			m_arSetLabel = new string[]{ "COM =","HEXFILE =", "SELECT =", "DEVICES =" };
			m_arSetValue = new string[4];

			if(GetSetting(m_strIniFileName, m_arSetLabel, m_arSetValue) ) {

				serialPort.PortName = m_arSetValue[0];
				// Setting Text on this drop-down list selects a matching item, if there is one,
				// and raises SeriSelCmbBox_SelectedIndexChanged.
				SeriSelCmbBox.Text = m_arSetValue[0];

				m_strFileName = m_arSetValue[1];
				FileNameTxtBox.Text = m_strFileName;

				// The device arrays must exist before SelectedIndex is set, because that raises
				// SelectedIndexChanged, whose handler calls GetDevPara.
				m_arDevSetLabel = new string[] {"ID_CODE =", "TOP_ADDRESS =","START_ADDRESS =",
				"BSIZE =","LOADERFILE =","SPEED =","MSG ="};

				m_arDevSetValue = new string[7];

				DevCmbBox.Items.AddRange(m_arSetValue[3].Split(','));

				// SELECT is a decimal index into the DEVICES list; a value out of range throws.
				DevCmbBox.SelectedIndex = int.Parse(m_arSetValue[2]);

				GetDevPara();		

			}


		}

		private void openHexFileDlg_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// The name is only stored here; the file is read when Write is pressed.
			m_strFileName = openHexFileDlg.FileName;
			FileNameTxtBox.Text = m_strFileName;

		}

		private void LoadBtn_Click(object sender, System.EventArgs e)
		{
			 openHexFileDlg.ShowDialog();
		}


		private void ExitBtn_Click(object sender, System.EventArgs e)
		{
			 Application.Exit();
		}

		private void MsgtextBox_TextChanged(object sender, System.EventArgs e)
		{
		
		}

		private void WriteBtn_Click(object sender, System.EventArgs e)
		{
			// Near MaxLength, the first 5 percent of the log is dropped so that appending can
			// continue, e.g. a MaxLength of 32767 drops 1638 characters.
			if(MsgtextBox.Text.Length > MsgtextBox.MaxLength * 0.99 ) {
				MsgtextBox.Text = MsgtextBox.Text.Substring((int)(MsgtextBox.MaxLength * 0.05));

			}

			MsgtextBox.AppendText("\r\n** start ********************");

			// The steps short-circuit, and each relies on the previous one having filled
			// m_arPromData.
			if(ReadHex(m_strFileName,true) && ChangeData() && SendData()) {
				m_arSetValue[1] = m_strFileName;
				PutSetting();
			}

		}

		private void SeriSpeedBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{

		}

		private void TopLayoutPanel_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{

		}

		private void SeriSelCmbBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			serialPort.PortName = SeriSelCmbBox.Text;
			// The port choice reaches the ini file only after a successful write.
			m_arSetValue[0] = SeriSelCmbBox.Text;

		}

		private void 	DevCmbBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Stored as decimal text, the form that TopDlg_Load parses from SELECT.
			m_arSetValue[2]  = string.Format("{0}",DevCmbBox.SelectedIndex);
			GetDevPara();
		}

		private void serialPort_ErrorReceived(object sender, System.IO.Ports.SerialErrorReceivedEventArgs e)
		{

		}

        private void TopDlg_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted; any other data leaves the effect at none.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.All;

            }
        }

        private void TopDlg_DragDrop(object sender, DragEventArgs e)
        {
            string file = null;

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] filesArray = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Only the first dropped file is used, and it is read when Write is pressed.
                file = filesArray[0];

                if (File.Exists(file))
                {
                    m_strFileName = file;
                    FileNameTxtBox.Text = file;
                }
                else
                {

                    MessageBox.Show(file + " is invarid", "OneBitLoader", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }

        }

        private void toolTipObl_Popup(object sender, PopupEventArgs e)
        {

        }
    }
}

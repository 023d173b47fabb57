// Tests of OneBitLoader: each drives the real TopDlg through its controls and wired events, in a
// folder that holds copies of the built files, with the PIC stand-in (stubs/pic_loader.py) on COM1.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace PicBooLoader
{
    /// <summary>
    /// Static test harness: each test opens a fresh TopDlg, reaches its private fields and handlers
    /// through reflection, and records a pass or failure through Check.
    /// </summary>
    static class Tests
    {
        /// <summary>
        /// The fields and handlers looked up are non-public instance members; a wrong name makes
        /// GetField or GetMethod return null, and the following call then throws instead of failing
        /// a check.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        static readonly string Dir = Application.StartupPath;
        static readonly string Ini = Path.Combine(Dir, "OneBitLoader.ini");
        /// <summary>
        /// The settings text as it was before any test ran, read once in Main. Start writes it back
        /// so that a port, device or file chosen by one test does not carry into the next.
        /// </summary>
        static string s_shippedIni;
        static readonly List<string> s_pic = new List<string>();
        static int s_passed, s_failed;

        static void Check(string name, bool ok, string detail = "")
        {
            // The failure count decides Main's exit code.
            if (ok) s_passed++; else s_failed++;
            Console.WriteLine((ok ? "ok   " : "FAIL ") + name + (ok ? "" : "  " + detail));
        }

        static T Field<T>(TopDlg dlg, string name)
        {
            // A name that isn't a field throws NullReferenceException; a wrong T throws
            // InvalidCastException.
            return (T)typeof(TopDlg).GetField(name, Private).GetValue(dlg);
        }

        static void Raise(object target, string method, EventArgs e)
        {
            // Finds the handler by the exact runtime type of e, for example
            // OnFileOk(CancelEventArgs), and invokes it so the event fires as if the control had
            // raised it, without any dialog or mouse action.
            target.GetType().GetMethod(method, Private, null, new[] { e.GetType() }, null).Invoke(target, new object[] { e });
        }

        static TopDlg Start()
        {
            // The settings file is restored before the form is built, so the new TopDlg reads the
            // shipped settings.
            File.WriteAllText(Ini, s_shippedIni);
            TopDlg dlg = new TopDlg();
            dlg.Show();
            return dlg;
        }

        static string Messages(TopDlg dlg)
        {
            return Field<TextBox>(dlg, "MsgtextBox").Text;
        }

        /// Writes an Intel HEX file with one data record for each (word address, words) pair.
        static string HexFile(string name, params object[] records)
        {
            List<string> lines = new List<string>();
            for (int r = 0; r < records.Length; r += 2) {
                // HEX records address bytes, so the word address is doubled: word 0xFDC becomes
                // byte address 0x1FB8.
                int adr = (int)records[r] * 2;
                int[] words = (int[])records[r + 1];
                // Record header: byte count, address high and low byte, and record type 0 for
                // data.
                List<int> bytes = new List<int> { words.Length * 2, adr >> 8, adr & 0xff, 0 };
                // Each word is stored low byte first: 0x2805 becomes 05 28.
                foreach (int w in words) { bytes.Add(w & 0xff); bytes.Add(w >> 8); }
                // The checksum is the two's complement of the byte sum. For one word 0x2805 at
                // address 0 the sum is 02+00+00+00+05+28 = 0x2F, giving 0xD1.
                bytes.Add(-bytes.Sum() & 0xff);
                lines.Add(":" + string.Concat(bytes.Select(b => b.ToString("X2"))));
            }
            // End-of-file record. With no pairs given, the file holds only this line.
            lines.Add(":00000001FF");
            string path = Path.Combine(Dir, name);
            File.WriteAllLines(path, lines.ToArray());
            return path;
        }

        static void ChooseFile(TopDlg dlg, string path)
        {
            OpenFileDialog ofd = Field<OpenFileDialog>(dlg, "openHexFileDlg");
            ofd.FileName = path;
            // Setting FileName and then raising FileOk lets the form's handler take the path as
            // though the user had picked it.
            Raise(ofd, "OnFileOk", new CancelEventArgs());
        }

        /// Clicks Write and returns what the stand-in printed for it: "started", a line a block, "closed".
        static List<string> Write(TopDlg dlg)
        {
            int seen;
            // The count before the click marks where this write's output starts, so lines from
            // earlier writes are skipped.
            lock (s_pic) seen = s_pic.Count;
            Field<Button>(dlg, "WriteBtn").PerformClick();
            for (int wait = 0; wait < 30; wait++) {
                lock (s_pic) if (s_pic.Skip(seen).Contains("closed")) break;
                Thread.Sleep(100);
            }
            lock (s_pic) return s_pic.Skip(seen).ToList();
        }

        /// The words the stand-in received in the block at the given word address.
        static string[] Block(List<string> received, int adr)
        {
            // Matches a line such as "0FC0: ..." by its four-digit hex word address.
            string line = received.FirstOrDefault(l => l.StartsWith(adr.ToString("X4") + ": "));
            // Skips the six characters of "0FC0: " and drops the last field, such as "ok" or "NG".
            // A missing block gives an empty array, so the length checks fail instead of throwing.
            return line == null ? new string[0] : line.Substring(6, line.LastIndexOf(' ') - 6).Split(' ');
        }

        static void TestStart()
        {
            TopDlg dlg = Start();
            ComboBox dev = Field<ComboBox>(dlg, "DevCmbBox");
            Check("start: port from the settings", Field<SerialPort>(dlg, "serialPort").PortName == "COM1"
                && Field<ComboBox>(dlg, "SeriSelCmbBox").Text == "COM1");
            Check("start: device list and selected device", dev.Items.Count == 2 && dev.Text == "PIC16F88", dev.Text);
            Check("start: the device's speed", Field<TextBox>(dlg, "SerialSpeedTxtBox").Text == "19200 bps"
                && Field<SerialPort>(dlg, "serialPort").BaudRate == 19200);
            Check("start: banner", Messages(dlg).StartsWith("<<OneBitLoader>>"));
            dlg.Dispose();
        }

        static void TestChooseDevice()
        {
            TopDlg dlg = Start();
            ComboBox dev = Field<ComboBox>(dlg, "DevCmbBox");
            // Setting SelectedIndex raises the change event at once, so the handler's results can
            // be checked on the next line.
            dev.SelectedIndex = 1;
            Check("device: speed of PIC16F819", Field<TextBox>(dlg, "SerialSpeedTxtBox").Text == "9600 bps"
                && Field<SerialPort>(dlg, "serialPort").BaudRate == 9600);
            Check("device: addresses of PIC16F819", Field<int>(dlg, "m_iTopAdr") == 0x7DC
                && Field<int>(dlg, "m_iStartAdr") == 0x7E0 && Field<int>(dlg, "m_iBSize") == 0x20);
            Check("device: tooltip", Field<ToolTip>(dlg, "toolTipObl").GetToolTip(dev).StartsWith("PIC16F819"));
            // Slot 2 of the settings values holds the device index as text, and slot 0 holds the
            // port.
            Check("device: kept for the settings", Field<string[]>(dlg, "m_arSetValue")[2] == "1");
            dlg.Dispose();
        }

        static void TestChoosePort()
        {
            TopDlg dlg = Start();
            Field<ComboBox>(dlg, "SeriSelCmbBox").SelectedIndex = 2;
            Check("port: COM3 chosen", Field<SerialPort>(dlg, "serialPort").PortName == "COM3"
                && Field<string[]>(dlg, "m_arSetValue")[0] == "COM3");
            dlg.Dispose();
        }

        static void TestChooseFile()
        {
            TopDlg dlg = Start();
            string chosen = HexFile("chosen.hex"), dropped = HexFile("dropped.hex");
            ChooseFile(dlg, chosen);
            Check("file: chosen in the dialog", Field<TextBox>(dlg, "FileNameTxtBox").Text == chosen
                && Field<string>(dlg, "m_strFileName") == chosen);
            // The same args object goes to both handlers, so the Effect that DragEnter sets can be
            // checked after the drop.
            DragEventArgs drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { dropped }), 0, 0, 0,
                DragDropEffects.All, DragDropEffects.None);
            Raise(dlg, "OnDragEnter", drop);
            Raise(dlg, "OnDragDrop", drop);
            Check("file: dropped on the window", drop.Effect == DragDropEffects.All
                && Field<TextBox>(dlg, "FileNameTxtBox").Text == dropped && Field<string>(dlg, "m_strFileName") == dropped);
            dlg.Dispose();
        }

        static void TestWrite()
        {
            TopDlg dlg = Start();
            // Seven words at word 0, one at 0x40, one at 0xFDC (at TOP_ADDRESS) and one at 0x2007.
            // The last two are expected to be removed, so the count is 7 + 1 = 8.
            string file = HexFile("user.hex", 0, new[] { 0x2805, 0x3000, 0, 0, 0, 0x1683, 0x0085 },
                0x40, new[] { 0x0008 }, 0xFDC, new[] { 0x3FFF }, 0x2007, new[] { 0x3F38 });
            ChooseFile(dlg, file);
            List<string> received = Write(dlg);
            Check("write: complete with the user's word count", Messages(dlg).Contains("** complete!!  8 words ("), Messages(dlg));
            // Four blocks are expected: 0, 0x40, 0xFC0 and the loader at 0xFE0.
            Check("write: every block accepted", received.Count(l => l.EndsWith(" ok")) == 4 && !received.Any(l => l.EndsWith(" NG")),
                string.Join("\n", received));
            string[] first = Block(received, 0);
            // Words 0 and 1 of the first block are expected to be replaced by the loader jump.
            // Words 2 to 6 are kept, and the unused word 7 reads FFFF.
            Check("write: words 0 and 1 jump to the loader", first.Length == 32 && first[0] == "038A" && first[1] == "27E0"
                && first[2] == "0000" && first[5] == "1683" && first[6] == "0085" && first[7] == "FFFF", string.Join(" ", first));
            Check("write: the user's block at 0x40", Block(received, 0x40).FirstOrDefault() == "0008");
            string[] top = Block(received, 0xFC0);
            // The last four words of the block at 0xFC0 (0xFDC to 0xFDF) are expected to hold
            // 018A, the user's old words 0 and 1, and 0008.
            Check("write: old words 0 and 1 moved to TOP_ADDRESS", top.Length == 32
                && string.Join(" ", top.Skip(28)) == "018A 2805 3000 0008", string.Join(" ", top));
            string[] loader = Block(received, 0xFE0);
            Check("write: loader block at START_ADDRESS", loader.Length == 32 && loader[0] == "3400" && loader[31] == "341F");
            Check("write: words at or above TOP_ADDRESS removed", Messages(dlg).Contains("removed address:0FDC  1 data")
                && Messages(dlg).Contains("removed address:2007  1 data"), Messages(dlg));
            dlg.Dispose();
            // Built without Start so the settings file is not reset, and the new form reads what
            // the successful write saved.
            dlg = new TopDlg();
            dlg.Show();
            Check("write: settings saved with the file", Field<TextBox>(dlg, "FileNameTxtBox").Text == file
                && Field<string>(dlg, "m_strFileName") == file, File.ReadAllText(Ini));
            dlg.Dispose();
        }

        static void TestMergeRules()
        {
            TopDlg dlg = Start();
            // Words 0x2801 and 0x2802 at words 0 and 1 are expected to appear as 0000 when moved.
            ChooseFile(dlg, HexFile("goto.hex", 0, new[] { 0x2801, 0x2802, 0x0008 }));
            string[] top = Block(Write(dlg), 0xFC0);
            Check("rules: GOTO 1 and GOTO 2 become 0", string.Join(" ", top.Skip(28)) == "018A 0000 0000 0008", string.Join(" ", top));
            Check("rules: their count", Messages(dlg).Contains("complete!!  3 words"), Messages(dlg));

            // Nothing at word 1: it is expected to read FFFF and to be left out of the count of
            // words 0 and 5.
            ChooseFile(dlg, HexFile("word1.hex", 0, new[] { 0x2805 }, 5, new[] { 0x0008 }));
            top = Block(Write(dlg), 0xFC0);
            Check("rules: an empty word 1 is not counted", Messages(dlg).Contains("complete!!  2 words")
                && string.Join(" ", top.Skip(28)) == "018A 2805 FFFF 0008", Messages(dlg));

            // Nothing at word 0: only the first block is expected to be sent. The word at 0xFC5 is
            // reported removed, with no block at 0xFC0.
            ChooseFile(dlg, HexFile("word0.hex", 5, new[] { 0x0008, 0x0009 }, 0xFC5, new[] { 0x1234 }));
            List<string> received = Write(dlg);
            string[] first = Block(received, 0);
            Check("rules: an empty word 0 merges no loader", first.Length == 32 && first[0] == "FFFF" && first[5] == "0008"
                && received.Count(l => l.EndsWith(" ok")) == 1 && Messages(dlg).Contains("complete!!  2 words"), string.Join("\n", received));
            Check("rules: and clears TOP_ADDRESS's block", Messages(dlg).Contains("removed address:0FC5  1 data"), Messages(dlg));
            dlg.Dispose();
        }

        static void TestWriteErrors()
        {
            TopDlg dlg = Start();
            // A failed write must leave the settings file as it was. This copy is compared after
            // each failure.
            string saved = File.ReadAllText(Ini);
            ChooseFile(dlg, Path.Combine(Dir, "missing.hex"));
            List<string> received = Write(dlg);
            Check("errors: unreadable file", Messages(dlg).Contains("can't read hex_file(") && received.Count == 0
                && File.ReadAllText(Ini) == saved, Messages(dlg));

            string cut = Path.Combine(Dir, "cut.hex");
            // A record cut off inside its address field.
            File.WriteAllText(cut, ":0400\n");
            ChooseFile(dlg, cut);
            received = Write(dlg);
            bool released = true;
            // Opening with FileShare.None throws IOException if the loader still holds the file
            // open.
            try { File.Open(cut, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close(); }
            catch (IOException) { released = false; }
            Check("errors: a cut record stops and releases the file", Messages(dlg).EndsWith("can't read hex_file(\"" + cut + "\")")
                && received.Count == 0 && released, Messages(dlg));

            ChooseFile(dlg, HexFile("good.hex", 0, new[] { 0x2805 }));
            // Index 4 is expected to name a port that cannot be opened.
            Field<ComboBox>(dlg, "SeriSelCmbBox").SelectedIndex = 4;
            received = Write(dlg);
            Check("errors: a port that can't open", !Messages(dlg).Contains("Please start PIC") && !Messages(dlg).Contains("complete")
                && received.Count == 0 && File.ReadAllText(Ini) == saved, Messages(dlg));

            Field<ComboBox>(dlg, "SeriSelCmbBox").SelectedIndex = 0;
            Field<ComboBox>(dlg, "DevCmbBox").SelectedIndex = 1;  // waits for PIC16F819's ID, the stand-in is a PIC16F88
            received = Write(dlg);
            Check("errors: no answer from the PIC", Messages(dlg).Contains("Please start PIC within 5 sec.") && !Messages(dlg).Contains("complete")
                && received.Count(l => l.EndsWith(" ok")) == 0 && File.ReadAllText(Ini) == saved, Messages(dlg));
            dlg.Dispose();
        }

        static void TestExit()
        {
            TopDlg dlg = Start();
            Field<Button>(dlg, "ExitBtn").PerformClick();
            // Either closing or hiding counts, since closing may dispose the form.
            Check("exit: the window closes", dlg.IsDisposed || !dlg.Visible);
        }

        [STAThread]
        static int Main()
        {
            // Read before any test changes the settings.
            s_shippedIni = File.ReadAllText(Ini);
            TestStart();
            TestChooseDevice();
            TestChoosePort();
            TestChooseFile();

            Process pic = new Process();
            pic.StartInfo = new ProcessStartInfo("python3", "../../stubs/pic_loader.py COM1 PIC16F88.def") {
                UseShellExecute = false, RedirectStandardOutput = true };
            // Runs on a worker thread, and a null Data marks the end of the stream.
            pic.OutputDataReceived += (s, e) => { if (e.Data != null) lock (s_pic) s_pic.Add(e.Data); };
            pic.Start();
            pic.BeginOutputReadLine();
            for (int wait = 0; wait < 50 && s_pic.Count == 0; wait++) Thread.Sleep(100);
            try {
                TestWrite();
                TestMergeRules();
                TestWriteErrors();
            }
            finally {
                // Killing it in finally frees COM1 even when a test throws.
                pic.Kill();
            }
            TestExit();
            Console.WriteLine("{0} passed, {1} failed", s_passed, s_failed);
            // A nonzero exit code reports at least one failed check.
            return s_failed == 0 ? 0 : 1;
        }
    }
}

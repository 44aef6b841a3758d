/*
 * Plays back a RAW event recording as 640x480 frames in a WPF window. The Open button reads the
 * file's '%' header lines to choose the EventBase decoder format and pick up the serial and maker
 * strings, then sets bPlaying. The raw thread reads the file in 128 KiB chunks into the decoder,
 * decodes up to a microsecond playback clock that gains 100000 for every 100 ms of wall time, and
 * answers frame requests by filling copiedImage. The view thread runs at the chosen frame rate: it
 * asks for a frame through the bDataRequest/bDataReady handshake and queues the painting onto the
 * UI dispatcher. Stop and end of file both go through bStopping, which only the raw thread acts
 * on, while closing the window sets bClosing to end both loops and saves the frame rate to the ini
 * file.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using C = System.Drawing;

namespace EBPlayer
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// clearView and the view thread's dispatched callback both repaint this bitmap pixel by
        /// pixel and then wrap it in a WPF BitmapSource, so all writes to it run on the UI
        /// dispatcher.
        /// </summary>
        C.Bitmap bmp_view = new C.Bitmap(IMG_VIEW_WIDTH, IMG_VIEW_HEIGHT, C.Imaging.PixelFormat.Format32bppArgb);
        // View rate
        private string[] frameRateStr = { "1 fps", "2 fps", "5 fps", "10 fps", "15 fps" };
        /// <summary>
        /// Milliseconds to sleep after each frame, matched to frameRateStr by index: index 2 ("5
        /// fps") waits 200 ms, and 66 ms gives about 15 fps. A new rate needs an entry at the same
        /// position in both arrays.
        /// </summary>
        private int[] frameRateSleep = { 1000, 500, 200, 100, 66 };
        /// <summary>
        /// Indexes frameRateSleep in the view thread, so it must stay within 0..4;
        /// cb_frameRate_SelectionChanged keeps it in step with the combo box.
        /// </summary>
        private int frameRateIndex = 2;  // "5fps";
        /// <summary>
        /// btn_open_Click creates it and readHeader consumes its header, then thread_raw reads the
        /// remaining bytes and closes it on stop.
        /// </summary>
        FileStream rawFs;

        private const int IMG_VIEW_WIDTH = 640;
        private const int IMG_VIEW_HEIGHT = 480;

        /// <summary>
        /// makerStr and serialNumberStr are set by readHeader to the text after the last space of
        /// their '%' line.
        /// </summary>
        string makerStr;
        string productStr;
        string serialNumberStr;

        /// <summary>
        /// The view thread sets bDataRequest. thread_raw sees the request with bDataReady clear,
        /// fills copiedImage and sets bDataReady. The view thread then clears both flags before it
        /// queues the painting.
        /// </summary>
        bool bDataRequest = false;
        bool bDataReady = false;
        /// <summary>
        /// Indexed [y, x], one byte per pixel. A byte equal to EventBase.ATTR_POSITIVE or
        /// ATTR_NEGATIVE gets its own colour, and any other value paints the background.
        /// </summary>
        byte[,] copiedImage = new byte[IMG_VIEW_HEIGHT, IMG_VIEW_WIDTH];
        /// <summary>
        /// Only the "view"/"frame_rate" key is read and written through it.
        /// </summary>
        IniFile ini = new IniFile("EBPlayer");

        // Threading
        bool bPlaying = false;
        /// <summary>
        /// The Stop button sets it, and so does thread_raw at EOF or when the stream can't be read.
        /// Only thread_raw acts on it, so stopping happens on that thread's next pass.
        /// </summary>
        bool bStopping = false;
        /// <summary>
        /// Both worker loops test this at the top of each pass and return once it is set, which
        /// ends the threads.
        /// </summary>
        bool bClosing = false;
        Thread th_raw;
        Thread th_view;
        /// <summary>
        /// 128 KiB per read. A shorter final read is trimmed before it goes to the decoder.
        /// </summary>
        private const int RAW_PLAY_BUFFER_SIZE = 131072;

        /// <summary>
        /// The playback clock is in microseconds, as getTimeStr shows. readHeader starts it at
        /// 1,000,000 (1 s), and thread_raw adds 100,000 for each 100 ms of wall time.
        /// </summary>
        UInt64 targetTime = 0;
        DateTime dt_curr;

        /// <summary>
        /// Starts in EVT 3.0 mode. readHeader switches it to the format named in the header, and
        /// stopping resets it to EVT 3.0.
        /// </summary>
        EventBase ev = new EventBase(EventBase.FMT_EVT30);

        public MainWindow()
        {
            // InitializeView must fill the frame-rate items before load_inifile searches them. The
            // threads start last, and the constructor spins until both report alive.
            InitializeComponent();
            InitializeView();
            load_inifile();
            th_raw = new Thread(thread_raw);
            th_raw.Priority = ThreadPriority.Normal;
            th_raw.Start();
            th_view = new Thread(thread_view);
            th_view.Priority = ThreadPriority.BelowNormal;
            th_view.Start();
            while (!th_raw.IsAlive);
            while (!th_view.IsAlive);
        }

        /// <summary>
        /// The worker threads are not joined here; they end when their loops next see bClosing.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            bClosing = true;
            save_inifile();
        }

        private void addLog(string s)
        {
            // Any thread may call addLog. The append is queued at Background priority on the UI
            // dispatcher, so log lines appear after the current UI work.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => {
                tb_log.Text += s + "\n";
                tb_log.ScrollToEnd();
            }));
        }

        private void btn_clearLog_Click(object sender, RoutedEventArgs e)
        {
            tb_log.Text = "";
        }

        /// <summary>
        /// Reads '%' lines until getStringFS returns "" or a line contains "end". A line with "end"
        /// still goes through the checks below. Checks are tested in order and the first match
        /// continues the loop, so "% evt 3.0" resets the decoder to FMT_EVT30. The playback clock
        /// is then reset to 1 s and dt_curr to now, so playback time starts when the file is
        /// opened.
        /// </summary>
        private bool readHeader(FileStream fs)
        {
            bool readLoop = true;
            while (readLoop)
            {
                // On "" the stream is left on the first data byte, so thread_raw's first Read
                // begins right after the header.
                string strBuffer = getStringFS(fs);
                addLog(strBuffer);

                // skip if end
                if (strBuffer.Length == 0)
                {
                    readLoop = false;
                    continue;
                }
                if (strBuffer.Contains("end"))
                {
                    readLoop = false;
                }

                // Extract FORMAT SPEC
                if (strBuffer.Contains("evt 3.0"))
                {
                    ev.resetDecoder(EventBase.FMT_EVT30);
                    continue;
                }
                if (strBuffer.Contains("evt 2.1"))
                {
                    ev.resetDecoder(EventBase.FMT_EVT21);
                    continue;
                }
                if (strBuffer.Contains("evt 2.0"))
                {
                    ev.resetDecoder(EventBase.FMT_EVT20);
                    continue;
                }
                if (strBuffer.Contains("serial_number"))
                {
                    serialNumberStr = strBuffer.Substring(strBuffer.LastIndexOf(" ") + 1);
                    continue;
                }
                if (strBuffer.Contains("camera_integrator_name"))
                {
                    makerStr = strBuffer.Substring(strBuffer.LastIndexOf(" ") + 1);
                    continue;
                }
            }

            targetTime = 1000000;
            dt_curr = DateTime.Now;
            return true;
        }

        /// <summary>
        /// Returns one '%' line without its '\n', or "" at EOF or when the next byte is not '%'.
        /// Each byte is cast straight to char, and a '\r' before the '\n' stays in the string.
        /// </summary>
        private string getStringFS(FileStream fs)
        {
            string s = "";
            int c;

            if( (c = fs.ReadByte()) == -1)
            {
                return s;
            }

            // Header lines start with '%'
            if ((char)c != '%')
            {
                // Steps back over the byte that was peeked so it is not lost to the data stream.
                fs.Position--;
                return s;
            }
            else
            {
                s += "%";
                while ((c = fs.ReadByte()) != -1)
                {
                    char p = (char)c;

                    if (p == '\n')
                    {
                        return s;
                    }
                    else
                    {
                        s += p.ToString();
                    }
                }

                return s;
            }
        }

        private void InitializeView()
        {
            // The items come from frameRateStr, so load_inifile's text match and the
            // frameRateSleep indices line up with them.
            for (int i = 0; i < frameRateStr.Length; i++)
            {
                cb_frameRate.Items.Add(frameRateStr[i]);
            }
            cb_frameRate.SelectedIndex = 0;
            clearView();
        }

        private void clearView()
        {
            // Fills the bitmap with opaque white and then publishes it. Format32bppArgb memory is
            // laid out B,G,R,A per pixel, which is why Bgra32 is passed to BitmapSource.Create.
            C.Color bgColor = C.Color.FromArgb(255, 255, 255, 255);
            int x, y;
            for (y = 0; y < IMG_VIEW_HEIGHT; y++)
            {
                for (x = 0; x < IMG_VIEW_WIDTH; x++)
                {
                    bmp_view.SetPixel(x, y, bgColor);
                }
            }

            C.Imaging.BitmapData bmpdata = bmp_view.LockBits(
                new C.Rectangle(0, 0, bmp_view.Width, bmp_view.Height),
                C.Imaging.ImageLockMode.ReadOnly, bmp_view.PixelFormat);

            try
            {
                System.Windows.Media.Imaging.BitmapSource bmpsrc = System.Windows.Media.Imaging.BitmapSource.Create(
                    bmpdata.Width, bmpdata.Height,
                    bmp_view.HorizontalResolution, bmp_view.VerticalResolution,
                    System.Windows.Media.PixelFormats.Bgra32, null,
                    bmpdata.Scan0, bmpdata.Stride * bmpdata.Height, bmpdata.Stride);
                img_view.Source = bmpsrc;
            }
            finally
            {
                // The lock is released in finally even if BitmapSource.Create throws, so later
                // LockBits calls on the same bitmap can succeed.
                bmp_view.UnlockBits(bmpdata);
            }
        }

        private void cb_frameRate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A negative index (no selection) is ignored and the previous rate is kept.
            if(cb_frameRate.SelectedIndex >= 0)
            {
                frameRateIndex = cb_frameRate.SelectedIndex;
            }
        }


        /// <summary>
        /// Each pass requests a frame, waits in 1 ms steps for thread_raw to answer, queues the
        /// painting, and then sleeps for the chosen rate. The real frame interval is therefore the
        /// sleep plus the wait for data.
        /// </summary>
        void thread_view()
        {
            while (bClosing == false)
            {
                if (!bPlaying)
                {
                    continue;
                }
                if (bDataRequest == false)
                {
                    bDataRequest = true;
                    Thread.Sleep(1);
                    continue;
                }
                if (bDataReady == false)
                {
                    Thread.Sleep(1);
                    continue;
                }

                // moveImage
                bDataRequest = false;
                bDataReady = false;
                // Painting runs on the UI dispatcher because img_view belongs to the UI thread.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => {
                    C.Color bgColor = C.Color.FromArgb(255, 255, 255, 255);
                    C.Color onColor = C.Color.FromArgb(255, 30, 37, 52);
                    C.Color offColor = C.Color.FromArgb(255, 64, 126, 200);

                    int x, y;
                    for (y = 0; y < IMG_VIEW_HEIGHT; y++)
                    {
                        for (x = 0; x < IMG_VIEW_WIDTH; x++)
                        {
                            byte pixel = copiedImage[y, x];
                            if (pixel == EventBase.ATTR_POSITIVE)
                            {
                                bmp_view.SetPixel(x, y, onColor);
                            }
                            else
                            {
                                if (pixel == EventBase.ATTR_NEGATIVE)
                                {
                                    bmp_view.SetPixel(x, y, offColor);
                                }
                                else
                                {
                                    bmp_view.SetPixel(x, y, bgColor);
                                }
                            }
                        }
                    }

                    System.Drawing.Imaging.BitmapData bmpdata = bmp_view.LockBits(
                        new C.Rectangle(0, 0, bmp_view.Width, bmp_view.Height),
                        C.Imaging.ImageLockMode.ReadOnly, bmp_view.PixelFormat);

                    try
                    {
                        System.Windows.Media.Imaging.BitmapSource bmpsrc = System.Windows.Media.Imaging.BitmapSource.Create(
                            bmpdata.Width, bmpdata.Height,
                            bmp_view.HorizontalResolution, bmp_view.VerticalResolution,
                            System.Windows.Media.PixelFormats.Bgra32, null,
                            bmpdata.Scan0, bmpdata.Stride * bmpdata.Height, bmpdata.Stride);
                        img_view.Source = bmpsrc;
                    }
                    finally
                    {
                        bmp_view.UnlockBits(bmpdata);
                    }
                }));
                // frameRateIndex is read on every pass, so a new combo box choice takes effect
                // after the current frame.
                Thread.Sleep(frameRateSleep[frameRateIndex]);
            }
        }


        private void tb_inhibit_all_keys(object sender, KeyEventArgs e)
        {
            // Every key event is marked handled, so typed input has no effect on the control that
            // routes keys here.
            e.Handled = true;
        }

        /// <summary>
        /// Formats microseconds. For example, 1,234,567 gives "1s 234ms 567us", 2,500 gives "2ms
        /// 500us", and 1,000 gives "1000us". The tests are strict, so exactly 1,000,000 gives
        /// "1000ms 000us". Lower units are padded to three digits only after a higher unit has been
        /// printed.
        /// </summary>
        private string getTimeStr(UInt64 t)
        {
            string s = "";

            int s_int = 0;
            int ms_int = 0;

            if (t > 1000000)
            {
                s_int = (Int32)(t / 1000000);
                s = s_int.ToString() + "s ";
                t = t - (UInt64)s_int * 1000000;
            }
            if (t > 1000)
            {
                ms_int = (Int32)(t / 1000);
                if (s_int > 0)
                {
                    s += string.Format("{0:D3}", ms_int) + "ms ";
                }
                else
                {
                    s += ms_int.ToString() + "ms ";
                }
                t = t - (UInt64)ms_int * 1000;
            }
            if (s_int > 0 || ms_int > 0)
            {
                s += string.Format("{0:D3}", t) + "us";
            }
            else
            {
                s += t.ToString() + "us";
            }
            return s;
        }



        private void btn_open_Click(object sender, RoutedEventArgs e)
        {

            // On Cancel, or if the file can't be opened, the method returns and no playback state
            // changes.
            System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog();

            // Read RAW file
            openFileDialog1.FileName = "";
            openFileDialog1.Title = "RAWファイルを指定してください";
            openFileDialog1.Filter = "RAW (*.raw)|*.raw";
            openFileDialog1.RestoreDirectory = true;
            openFileDialog1.CheckFileExists = true;

            if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    rawFs = new FileStream(openFileDialog1.FileName, FileMode.Open);
                }
                catch (System.Exception)
                {
                    return;
                }
            }
            else
            {
                return;
            }

            if (readHeader(rawFs) == false)
            {
                return;
            }

            btn_open.IsEnabled = false;
            btn_stop.IsEnabled = true;
            // Set last, so the polling threads begin only after the stream, clock and decoder
            // format are prepared.
            bPlaying = true;
        }


        private void btn_stop_Click(object sender, RoutedEventArgs e)
        {
            btn_stop.IsEnabled = false;
            // Only requests the stop. thread_raw closes the stream, resets the decoder and
            // re-enables Open through the dispatcher.
            bStopping = true;
            Thread.Sleep(100);
        }

        /// <summary>
        /// Each pass polls every 1 s while idle, handles a stop, advances the clock, refills the
        /// decoder when it is empty, decodes up to targetTime, and answers a pending frame request.
        /// </summary>
        private void thread_raw()
        {
            int ret_size = 0;
            while (bClosing == false)
            {
                if (!bPlaying)
                {
                    Thread.Sleep(1000);
                    continue;
                }

                if (bStopping)
                {
                    // The decoder goes back to the EVT 3.0 default used at startup. The button
                    // changes are marshalled to the UI thread because this runs on a worker
                    // thread.
                    rawFs.Close();
                    ev.resetDecoder(EventBase.FMT_EVT30);
                    bPlaying = false;
                    bStopping = false;
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => {
                        btn_open.IsEnabled = true;
                        btn_stop.IsEnabled = false;
                    }));
                    continue;
                }

                // Advance the playback time every 100ms
                DateTime now = DateTime.Now;
                // dt_curr moves by fixed 100 ms steps rather than being reset to now. If 250 ms
                // have passed, each following pass adds another step until the clock catches up,
                // so no time is lost.
                if ((now - dt_curr).TotalSeconds >= 0.1)
                {
                    dt_curr += new TimeSpan(0, 0, 0, 0, 100); // Add 100ms
                    targetTime += 100000;
                    // Runs when the decoder's time is more than 100 ms ahead of the target. For
                    // example, with target 1,500,000 and decoder time 1,700,000, the status shows
                    // "1s 500ms 000us*".
                    if (targetTime < ev.currTime - 100000)
                    {
                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => {
                            tb_status.Text = getTimeStr(targetTime) + "*";
                        }));
                    }
                }

                // Refills only when the decoder has nothing left. A 0-byte read means EOF and sets
                // bStopping, which the next pass handles.
                if (!ev.isDataAvail())
                {
                    if (rawFs.CanRead)
                    {
                        byte[] bs = new byte[RAW_PLAY_BUFFER_SIZE];

                        ret_size = rawFs.Read(bs, 0, bs.Length);

                        if (ret_size == 0)
                        {
                            // Reaching EOF
                            bStopping = true;
                        }
                        else
                        {
                            if (bs.Length != ret_size)
                            {
                                // Passes only the bytes actually read: a 5,000-byte tail becomes a
                                // 5,000-byte array.
                                Array.Resize(ref bs, ret_size);
                            }
                            ev.addRawData(bs);
                        }
                    }
                    else
                    {
                        // Cannot Read - Error or Closed
                        bStopping = true;
                    }
                }

                if (ev.isDataAvail())
                {
                    if (ev.decodeUntilTime(targetTime, EventBase.POL_BOTH))
                    {
                        // When decodeUntilTime returns true, the thread pauses 50 ms before its
                        // next pass.
                        Thread.Sleep(50);
                    }
                }
                // moveImage & purgeEvent
                if (bDataRequest && !bDataReady)
                {
                    // The image is copied before purgeEvent runs, and bDataReady is set only after
                    // both calls, so the view thread sees a filled copiedImage.
                    ev.moveImage(copiedImage);
                    ev.purgeEvent();
                    bDataReady = true;

                    if (ev.currTime < targetTime + 100000)
                    {
                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => {
                            tb_status.Text = getTimeStr(ev.currTime);
                        }));
                    }
                }
            }
        }



        #region ini file read/write


        /// <summary>
        /// Restores the rate by exact text match, so "10 fps" selects index 3. An empty or unknown
        /// value leaves the current selection.
        /// </summary>
        void load_inifile()
        {
            string viewStr;

            viewStr = ini.getValueString("view", "frame_rate");
            if (viewStr.Length > 0)
            {
                for (int i = 0; i < cb_frameRate.Items.Count; i++)
                {
                    if (viewStr.Equals(cb_frameRate.Items[i].ToString()))
                    {
                        cb_frameRate.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        void save_inifile()
        {
            // Saves the item text rather than its index, which is the form load_inifile matches
            // against.
            ini.setValueString("view", "frame_rate", cb_frameRate.SelectedItem.ToString());
        }


        #endregion
    }
}

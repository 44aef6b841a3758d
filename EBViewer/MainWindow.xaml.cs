/*
 * Runs a viewer for an event camera on two worker threads plus the UI thread. The data thread
 * opens and connects the USB device through evc, retrying every second until it succeeds. While
 * running, it reads raw byte blocks, optionally appends them to a .raw file, feeds them to the
 * decoder and decodes up to a target time that grows by 100000 per 0.1 s of wall time. The view
 * thread asks for a frame through bDataRequest; the data thread fills copiedImage and sets
 * bDataReady; the view thread then repaints on the dispatcher and sleeps for the chosen frame
 * rate. Button clicks mostly set flags that the threads act on, and settings are loaded at
 * construction and saved on close.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.IO;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.Collections.Concurrent;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Drawing;

namespace EBViewer
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Open only while saving: createRawFile creates it, and closeRawFile or a failed write
        /// closes it.
        /// </summary>
        FileStream rawfs = null;

        /// <summary>
        /// Taken from the checkbox at Start, so toggling the checkbox mid-run does not change the
        /// current recording.
        /// </summary>
        bool bSaveToRaw = false;

        /// <summary>
        /// One 640x480 bitmap is reused for every repaint; it is touched only in code that runs on
        /// the UI thread.
        /// </summary>
        Bitmap bmp_view = new Bitmap(IMG_VIEW_WIDTH, IMG_VIEW_HEIGHT);

        const int IMG_VIEW_WIDTH = 640;   //表示領域の幅
        const int IMG_VIEW_HEIGHT = 480;  //表示領域の高さ

        /// <summary>
        /// frameRateStr and frameRateSleep are parallel: the label at index i goes with a sleep of
        /// frameRateSleep[i] ms, e.g. "10 fps" at index 3 sleeps 100 ms and "15 fps" sleeps 66 ms.
        /// </summary>
        string[] frameRateStr = { "1 fps", "2 fps", "5 fps", "10 fps", "15 fps" };
        int[] frameRateSleep = { 1000, 500, 200, 100, 66 };
        int frameRateIndex = 2;

        /// <summary>
        /// Filled by open_camera and later written into the raw file header.
        /// </summary>
        string makerStr = "";
        string productStr = "";
        string serialNumberStr = "";

        //C#の参照渡しを使ったデータの授受バッファ
        byte[,] copiedImage = new byte[IMG_VIEW_HEIGHT, IMG_VIEW_WIDTH];
        /// <summary>
        /// Handshake flags for copiedImage: the view thread sets bDataRequest, the data thread sets
        /// bDataReady after filling the buffer, and the view thread clears both when it takes a
        /// frame.
        /// </summary>
        bool bDataRequest = false;
        bool bDataReady = false;

        IniFile ini = new IniFile("EBViewer");

        Thread th_data;
        Thread th_view;

        /// <summary>
        /// bOpened is set by the data thread after a successful open_camera and cleared whenever
        /// the camera is closed, which makes that thread reopen it.
        /// </summary>
        EVC evc = new EVC();
        bool bOpened = false;

        /// <summary>
        /// bRunning gates reading and decoding, bStopping asks the data thread to finish a run, and
        /// bClosing ends both worker loops.
        /// </summary>
        bool bRunning = false;
        bool bStopping = false;
        bool bClosing = false;

        EventBase ev = new EventBase(EventBase.FMT_EVT30);

        /// <summary>
        /// dt_curr is the wall-clock mark of the last 0.1 s step, and targetTime is the decode
        /// limit that advances with it.
        /// </summary>
        DateTime dt_curr = DateTime.Now;
        ulong targetTime = 0;

        /// <summary>
        /// InitializeView runs before load_inifile so the combo box already holds the labels that
        /// the saved frame rate is matched against. The constructor then starts both threads and
        /// spins until each reports alive.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            InitializeView();

            load_inifile();

            th_data = new Thread(thread_data);
            th_data.Priority = ThreadPriority.Normal;
            th_data.Start();

            th_view = new Thread(thread_view);
            th_view.Priority = ThreadPriority.BelowNormal;
            th_view.Start();

            while (!th_data.IsAlive) ;
            while (!th_view.IsAlive) ;

        }

        /// <summary>
        /// Setting bClosing lets both worker loops exit after their current pass or sleep.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            bClosing = true;

            save_inifile();
        }

        /// <summary>
        /// Posts the append at Background priority through the dispatcher, so worker threads can
        /// log without touching the text box directly.
        /// </summary>
        void addLog(string s)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => { tb_log.Text += s + "\n"; tb_log.ScrollToEnd(); }));
        }

        private void btn_clearLog_Click(object sender, RoutedEventArgs e)
        {
            tb_log.Text = "";
        }

        /// <summary>
        /// Opens at the current folder; on OK the caret goes to the end of the text so the tail of
        /// a long path stays in view.
        /// </summary>
        private void btn_saveFolder_Click(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog d = new System.Windows.Forms.FolderBrowserDialog();
            d.Description = "RAWファイルを保存するフォルダを指定して下さい";
            d.SelectedPath = tb_saveFolder.Text;

            if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                tb_saveFolder.Text = d.SelectedPath;
                tb_saveFolder.Select(tb_saveFolder.Text.Length, 0);
            }
        }

        /// <summary>
        /// The raw-save choice is read before createRawFile, and the decoder and clock are reset
        /// before bRunning is set, so the data thread begins each run from time zero.
        /// </summary>
        private void btn_start_Click(object sender, RoutedEventArgs e)
        {
            bSaveToRaw = cb_saveToRaw.IsChecked == true;

            if (!evc.Start()) {
                addLog("-E- Start failed");
            }
            else {
                addLog("-I- Start");
                ev.resetDecoder(EventBase.FMT_EVT30);

                if (bSaveToRaw) {
                    createRawFile();
                }

                dt_curr = DateTime.Now; //0.1sec step
                targetTime = 0;

                btn_start.IsEnabled = false;
                btn_stop.IsEnabled = true;

                bRunning = true;
            }
        }

        /// <summary>
        /// Sets bStopping for the data thread, which clears bRunning and closes the raw file on its
        /// next running pass. After a 100 ms pause the camera is stopped; on success it is closed
        /// and bOpened cleared, so the data thread reopens it.
        /// </summary>
        private void btn_stop_Click(object sender, RoutedEventArgs e)
        {
            btn_stop.IsEnabled = false;
            bStopping = true;

            Thread.Sleep(100);

            if (!evc.Stop()) {
                addLog("-E- Stop() failed");
            }
            else {
                addLog("-I- Stop()");

                close_camera();
                bOpened = false;
            }
        }

        /// <summary>
        /// Marks every key event handled, so the text box this handler is attached to cannot be
        /// edited from the keyboard.
        /// </summary>
        private void tb_inhibit_all_keys(object sender, System.Windows.Input.KeyEventArgs e)
        {
            e.Handled = true;
        }

        //-------------------------

        private static void AddText(FileStream fs, string s)
        {
            // GetBytes returns only the encoded text; the preamble flag in the constructor adds no
            // BOM here.
            byte[] data = new UTF8Encoding(true).GetBytes(s);
            fs.Write(data, 0, data.Length);
        }

        /// <summary>
        /// The name uses month, day, hour and minute. If that .raw file exists, _1, _2 and so on
        /// are appended until the name is free. An empty folder box falls back to the user's
        /// Personal folder.
        /// </summary>
        private void createRawFile()
        {
            bSaveToRaw = cb_saveToRaw.IsChecked == true;
            if (!bSaveToRaw) return;

            string dstr;
            if (tb_saveFolder.Text.Length == 0) {
                dstr = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\";
            }
            else {
                dstr = tb_saveFolder.Text + "\\";
            }

            DateTime dt = DateTime.Now;
            string filename = dt.ToString("MMdd-HHmm") + ".raw";
            for (int i = 1; File.Exists(dstr + filename); i++) {
                filename = dt.ToString("MMdd-HHmm") + String.Format("_{0}.raw", i);
            }

            tb_saveFileName.Text = filename;
            rawfs = new FileStream(dstr + filename, FileMode.Create);

            // The text header ends with "% end"; writeRawFile then appends the binary blocks
            // directly after it.
            AddText(rawfs, "% camera_integrator_name " + makerStr + "\n");
            AddText(rawfs, "% date " + dt.ToString("yyyy-MM-dd HH:mm:ss") + "\n");
            AddText(rawfs, "% evt 3.0\n");
            AddText(rawfs, "% format EVT3; height = 480; width = 640\n");
            AddText(rawfs, "% generation 3.1\n");
            AddText(rawfs, "% geometry 640x480\n");
            AddText(rawfs, "% integrator_name " + makerStr + "\n");
            AddText(rawfs, "% plugin_integrator_name SyteRa\n");
            AddText(rawfs, "% plugin_name evc.dll\n");
            AddText(rawfs, "% sensor_generation 3.1\n");
            AddText(rawfs, "% serial_number " + serialNumberStr + "\n");
            AddText(rawfs, "% system_ID 40\n");
            AddText(rawfs, "% end\n");
        }

        /// <summary>
        /// Writes only when saving and the stream is writable. On any exception the stream is
        /// closed, so CanWrite becomes false and later blocks are skipped silently.
        /// </summary>
        private void writeRawFile(byte[] data)
        {
            try {
                if (bSaveToRaw && rawfs.CanWrite) {
                    rawfs.Write(data, 0, data.Length);
                }
            }
            catch (Exception) {
                rawfs.Close();
            }
        }

        private void closeRawFile()
        {
            if (bSaveToRaw) {
                rawfs.Close();
            }
        }

        //------------------

        private bool open_camera()
        {
            // Steps run in a fixed order: open, device info, speed, serial number, connect. The
            // first failure returns false, and thread_data retries the whole sequence after 1 s.
            if (!evc.UsbOpen()) return false;
            addLog("-I- Usb_Open()");

            if (!evc.GetDeviceInfo(out makerStr, out productStr)) {
                addLog("-I- Get_DeviceInfo() failed");
                return false;
            }
            addLog("-I- Get_DeviceInfo()");
            addLog("maker   : " + makerStr);
            addLog("product : " + productStr);

            int speed;
            if (!evc.GetSpeed(out speed)) {
                addLog("-I- Get_Speed() failed");
                return false;
            }
            addLog("-I- Get_Speed()");
            // A speed value outside the three constants logs nothing.
            switch (speed) {
            case EVC.LOW_SPEED: addLog("Device connected in Low-Speed"); break;
            case EVC.FULL_SPEED: addLog("Device connected in Full-Speed"); break;
            case EVC.HIGH_SPEED: addLog("Device connected in High-Speed"); break;
            }

            if (!evc.GetSerialNumber(out serialNumberStr)) {
                addLog("-I- GetSerialNumber() failed");
                return false;
            }
            addLog("-I- GetSerialNumber()");
            addLog("SerialNumber : " + serialNumberStr);

            if (!evc.Connect()) {
                addLog("-I- Connect() failed");
                return false;
            }
            addLog("-I- Connect()");

            // This runs on the data thread, so the buttons are enabled through the dispatcher.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                btn_start.IsEnabled = true;
                btn_stop.IsEnabled = true;
            }));

            return true;
        }

        private void close_camera()
        {
            // Also called from the data thread; the button changes are posted to the dispatcher
            // for the same reason.
            evc.UsbClose();
            addLog("-I- Close()");

            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                btn_start.IsEnabled = false;
                btn_stop.IsEnabled = false;
            }));
        }

        //---------

        private void InitializeView()
        {
            // Items are added in array order, so a combo index is also a valid index into
            // frameRateSleep.
            for (int i = 0; i < frameRateStr.Length; i++) {
                cb_frameRate.Items.Add(frameRateStr[i]);
            }
            cb_frameRate.SelectedIndex = 0;

            clearView();
        }

        private void clearView()
        {
            // The bitmap is filled white pixel by pixel and then wrapped into a WPF source. The
            // new Bitmap defaults to 32bpp ARGB, whose byte order matches Bgra32.
            // BitmapSource.Create copies the locked pixels, so unlocking afterwards leaves the
            // shown image intact.
            System.Drawing.Color col = System.Drawing.Color.FromArgb(255, 255, 255, 255);
            for (int i = 0; i < MainWindow.IMG_VIEW_HEIGHT; i++) {
                for (int j = 0; j < MainWindow.IMG_VIEW_WIDTH; j++) {
                    bmp_view.SetPixel(j, i, col);
                }
            }

            var bitmapData = bmp_view.LockBits(
                new System.Drawing.Rectangle(0, 0, bmp_view.Width, bmp_view.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, bmp_view.PixelFormat);
            try {
                BitmapSource bs = BitmapSource.Create(
                    bitmapData.Width, bitmapData.Height,
                    bmp_view.HorizontalResolution, bmp_view.VerticalResolution,
                    System.Windows.Media.PixelFormats.Bgra32, null, bitmapData.Scan0,
                    bitmapData.Stride * bitmapData.Height, bitmapData.Stride);
                img_view.Source = bs;
            }
            finally {
                bmp_view.UnlockBits(bitmapData);
            }
        }

        private void cb_frameRate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection gives -1, which would be out of range for frameRateSleep, so it
            // is ignored.
            if (cb_frameRate.SelectedIndex >= 0)
                frameRateIndex = cb_frameRate.SelectedIndex;
        }

        //--------------------

        private void thread_view()  //thread to update view image
        {
            // If no request is pending, it raises one and polls every 1 ms until the data thread
            // marks the data ready. It then clears both flags, posts the repaint and sleeps for
            // the chosen frame time. When not running, it polls every 100 ms.
            while (!bClosing) {
                if (bRunning) {
                    if (bDataRequest) {   //データ処理スレッドからのビュー更新要求
                        if (bDataReady) {
                            bDataRequest = false;
                            bDataReady = false;

                            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                                    new Action(() =>
                            {
                                // ATTR_POSITIVE pixels are drawn dark, ATTR_NEGATIVE pixels blue,
                                // and every other value white.
                                System.Drawing.Color colWhite = System.Drawing.Color.FromArgb(255, 255, 255, 255);
                                System.Drawing.Color colOn = System.Drawing.Color.FromArgb(255, 30, 37, 52);
                                System.Drawing.Color colOff = System.Drawing.Color.FromArgb(255, 64, 126, 200);

                                for (int i = 0; i < MainWindow.IMG_VIEW_HEIGHT; i++) {
                                    for (int j = 0; j < MainWindow.IMG_VIEW_WIDTH; j++) {
                                        // copiedImage is indexed [row, column], while SetPixel
                                        // takes (x, y), hence (j, i).
                                        byte pixel = copiedImage[i, j];
                                        if (pixel == EventBase.ATTR_POSITIVE) {
                                            bmp_view.SetPixel(j, i, colOn);
                                        }
                                        else if (pixel == EventBase.ATTR_NEGATIVE) {
                                            bmp_view.SetPixel(j, i, colOff);
                                        }
                                        else {
                                            bmp_view.SetPixel(j, i, colWhite);
                                        }
                                    }
                                }

                                var bitmapData = bmp_view.LockBits(
                                    new System.Drawing.Rectangle(0, 0, bmp_view.Width, bmp_view.Height),
                                    System.Drawing.Imaging.ImageLockMode.ReadOnly, bmp_view.PixelFormat);
                                try {
                                    BitmapSource bs = BitmapSource.Create(
                                        bitmapData.Width, bitmapData.Height,
                                        bmp_view.HorizontalResolution, bmp_view.VerticalResolution,
                                        System.Windows.Media.PixelFormats.Bgra32, null, bitmapData.Scan0,
                                        bitmapData.Stride * bitmapData.Height, bitmapData.Stride);
                                    img_view.Source = bs;
                                }
                                finally {
                                    bmp_view.UnlockBits(bitmapData);
                                }
                            }));

                            // The sleep uses the frame rate selected at this moment, so a change
                            // takes effect from the next frame.
                            Thread.Sleep(frameRateSleep[frameRateIndex]);
                        }
                        else {
                            Thread.Sleep(1);
                        }
                    }
                    else {
                        bDataRequest = true;
                        Thread.Sleep(1);
                    }
                }
                else {
                    Thread.Sleep(100);
                }
            }
        }

        //--------------------

        string getTimeStr(ulong t)
        {
            // Splits a microsecond count into seconds, milliseconds and microseconds, zero-padding
            // lower parts to three digits once a higher part exists. For example, 2003045 gives
            // "2s 003ms 045us". The tests are strict, so exactly 1000000 gives "1000ms 000us" and
            // 1000 gives "1000us".
            string str = "";
            int ts = 0;
            int tms = 0;
            if (t > 1000000) {
                ts = (int)(t / 1000000);
                str = ts.ToString() + "s ";
                t -= (ulong)ts * 1000000;
            }
            if (t > 1000) {
                tms = (int)(t / 1000);
                if (ts > 0) {
                    str += String.Format("{0:D3}ms ", tms);
                }
                else {
                    str += tms.ToString() + "ms ";
                }
                t -= (ulong)tms * 1000;
            }
            if (ts > 0 || tms > 0) {
                str += String.Format("{0:D3}us", t);
            }
            else {
                str += t.ToString() + "us";
            }
            return str;
        }


        /// <summary>
        /// A loop that opens the camera when it is closed, reads and decodes while running, and
        /// probes the link while idle.
        /// </summary>
        private void thread_data()  //thread to decode data from camera
        {
            while (!bClosing) {
                if (!bOpened) {
                    if (open_camera()) {
                        bOpened = true;
                    }
                    else {
                        Thread.Sleep(1000);
                    }
                }
                else {
                    if (bRunning) {
                        // The mark advances by fixed 100 ms steps rather than jumping to now, so
                        // after a slow pass the target catches up one 100000 step per loop pass.
                        if ((DateTime.Now - dt_curr).TotalSeconds >= 0.1) { //0.1 sec
                            dt_curr = dt_curr + new TimeSpan(0, 0, 0, 0, 100);  //0.1sec step
                            targetTime += 100000;
                        }

                        // A read failure closes the camera and sets bStopping, so the stop block
                        // below ends the run and closes the raw file in this same pass.
                        if (!evc.ReadData(out byte[] data)) {   //error 以外はSleepの可能性。
                            close_camera();
                            bOpened = false;
                            bStopping = true;

                            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                                new Action(() => { addLog("ReadData() failed"); }));
                        }
                        else {
                            // An empty read is not an error; the thread backs off 100 ms.
                            if (data.Length > 0) {
                                writeRawFile(data);     //raw data

                                ev.addRawData(data);    //events data
                            }
                            else {
                                Thread.Sleep(100);
                            }
                        }

                        if (ev.isDataAvail()) { //decode until targetTime
                            ev.decodeUntilTime(targetTime, EventBase.POL_BOTH);
                        }

                        //updateViewMap
                        {
                            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                                new Action(() => { tb_status.Text = getTimeStr(ev.currTime); }));

                            // The buffer is filled only when the view thread asked and has taken
                            // the previous frame. bDataReady is set after moveImage and
                            // purgeEvent, so the view reads copiedImage only once this pass has
                            // finished with it.
                            if (bDataRequest && !bDataReady) {
                                ev.moveImage(copiedImage);

                                ev.purgeEvent();
                                bDataReady = true;

                                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                                    new Action(() => { tb_status.Text = getTimeStr(ev.currTime); }));
                            }
                        }

                        // The run ends here rather than in the click handler: the data thread
                        // clears bRunning, closes the raw file and re-enables Start.
                        if (bStopping) {
                            bRunning = false;
                            bStopping = false;
                            closeRawFile();

                            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                                new Action(() => { btn_start.IsEnabled = true; }));
                            addLog("-I- Stopped");
                        }
                    }
                    else {  //Not Running
                        // While idle, GetSpeed is polled once a second as a link check; a failure
                        // closes the camera so the open loop starts again.
                        if (!evc.GetSpeed(out _)) {
                            close_camera();
                            bOpened = false;
                        }
                        else {
                            Thread.Sleep(1000);
                        }
                    }
                }
            }
        }
        //-------------

        void load_inifile()
        {
            // The saved frame rate is matched by label text. An empty or unmatched value keeps the
            // current selection. saveToRaw is checked only for the exact text "yes".
            string str = ini.getValueString("view", "frame_rate");
            if (str.Length > 0) {
                for (int i = 0; i < cb_frameRate.Items.Count; i++) {
                    if (str.Equals((string)cb_frameRate.Items[i])) {
                        cb_frameRate.SelectedIndex = i;
                        break;
                    }
                }
            }

            str = ini.getValueString("raw", "saveToRaw");
            cb_saveToRaw.IsChecked = str.Equals("yes");

            str = ini.getValueString("raw", "saveFolder");
            tb_saveFolder.Text = str;
        }

        void save_inifile()
        {
            // The frame rate is stored as its label rather than its index, which is why
            // load_inifile matches on text.
            ini.setValueString("view", "frame_rate", cb_frameRate.SelectedItem.ToString());

            ini.setValueString("raw", "saveToRaw", (cb_saveToRaw.IsChecked == true) ? "yes" : "no");

            ini.setValueString("raw", "saveFolder", tb_saveFolder.Text);
        }
    }
}

/*
 * Wraps a native USB capture library. UsbOpen obtains two device handles that every later call
 * passes on, and the command methods query the device or send connect, start and stop requests.
 * ReadData pulls received bytes through one unmanaged buffer that lives as long as the object.
 * Commands are serialized on cmd_lockObject while ReadData uses dat_lockObject, so a read can run
 * alongside a command, but two reads or two commands cannot overlap. Before UsbOpen succeeds, or
 * after UsbClose, the handle passed to the library is 0.
 */
using System;

internal class EVC
{
    private const int MAX_MAKER_STR_LEN = 127;
    private const int MAX_PRODUCT_STR_LEN = 127;

    public const int LOW_SPEED = 1;                 // WinUSB_LowSpeed
    public const int FULL_SPEED = 2;                // WinUSB_FullSpeed
    public const int HIGH_SPEED = 3;                // WinUSB_HighSpeed

    /// <summary>
    /// Held by every command method so command calls from different threads reach the library one
    /// at a time; dat_lockObject does the same for ReadData and pDataBuffer.
    /// </summary>
    public object cmd_lockObject;
    public object dat_lockObject;

    /// <summary>
    /// Byte size of the receive buffer; the constructor allocates 4096 bytes more than this.
    /// </summary>
    public const int MINIMUM_BUFFER_SIZE = 128 * 1024;
    /// <summary>
    /// Allocated in the constructor, freed by the finalizer, and reused by every ReadData call
    /// under dat_lockObject.
    /// </summary>
    private IntPtr pDataBuffer;

    [System.Runtime.InteropServices.DllImport("EVC.dll")]
    public static extern bool EVC_UsbOpen(out ulong pdFoundHandle, out ulong pdWinUSBHandle);

    [System.Runtime.InteropServices.DllImport("EVC.dll")]
    public static extern bool EVC_UsbClose(ulong dFoundHandle, ulong dWinUSBHandle);

    [System.Runtime.InteropServices.DllImport("EVC.dll")]
    public static extern bool EVC_GetDeviceInfo(ulong dFoundHandle, IntPtr pMakerStr, IntPtr pProductStr);

    [System.Runtime.InteropServices.DllImport("EVC.dll")]
    public static extern bool EVC_GetSpeed(ulong dFoundHandle, IntPtr pDeviceSpeed);

    [System.Runtime.InteropServices.DllImport("EVC.dll")]
    public static extern bool EVC_GetSerialNumber(ulong dFoundHandle, IntPtr pSerialStr);

    [System.Runtime.InteropServices.DllImport("EVC.dll")]
    public static extern bool EVC_Connect(ulong dFoundHandle);

    [System.Runtime.InteropServices.DllImport("EVC.dll")]
    public static extern bool EVC_Start(ulong dFoundHandle);

    [System.Runtime.InteropServices.DllImport("EVC.dll")]
    public static extern bool EVC_Stop(ulong dFoundHandle);

    [System.Runtime.InteropServices.DllImport("EVC.dll")]
    public static extern bool EVC_ReadData(ulong dFoundHandle, out int length, IntPtr pData);

    /// <summary>
    /// Set by a successful UsbOpen and zeroed by UsbClose; a nonzero dWinUSBHandle is what UsbOpen
    /// treats as "already open", and it is the handle the command and read methods pass to the
    /// library.
    /// </summary>
    private ulong dFoundHandle = 0;
    private ulong dWinUSBHandle = 0;

    public EVC()
    {
        this.cmd_lockObject = new object();
        this.dat_lockObject = new object();
        this.pDataBuffer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(MINIMUM_BUFFER_SIZE + 4096);
    }

    ~EVC()
    {
        System.Runtime.InteropServices.Marshal.FreeCoTaskMem(this.pDataBuffer);
    }

    public bool UsbOpen()
    {
        // When already open, false is returned without calling the native open, so the existing
        // handles are kept.
        if (this.dWinUSBHandle != 0) {
            return false;
        }
        bool result;
        result = EVC_UsbOpen(out ulong pdFoundHandle, out ulong pdWinUSBHandle);
        if (result) {
            this.dFoundHandle = pdFoundHandle;
            this.dWinUSBHandle = pdWinUSBHandle;
        }
        else {
            // Zeroing on failure leaves the object in the closed state, so UsbOpen can simply be
            // retried.
            this.dFoundHandle = 0;
            this.dWinUSBHandle = 0;
        }
        return result;
    }

    public void UsbClose()
    {
        // The native close is called whatever the current handles are; zeroing them afterwards
        // lets a later UsbOpen proceed.
        EVC_UsbClose(this.dFoundHandle, this.dWinUSBHandle);

        this.dFoundHandle = 0;
        this.dWinUSBHandle = 0;
    }

    /// <summary>
    /// Copies 127 UTF-16 characters (254 bytes) from unmanaged memory and cuts at the first NUL. If
    /// none of those characters is NUL, len stays 0 and an empty string is returned. The same
    /// 127-character limit is used for product strings.
    /// </summary>
    private string IntPtr_to_String(IntPtr s)
    {
        char[] c = new char[MAX_MAKER_STR_LEN];
        int len = 0;
        System.Runtime.InteropServices.Marshal.Copy(s, c, 0, c.Length);
        for (int i = 0; i < c.Length; i++)  {
            if (c[i] == '\0') {
                len = i;
                break;
            }
        }
        string ret = new String(c);
        return ret.Substring(0, len);
    }

    public bool GetDeviceInfo(out string makerStr, out string productStr)
    {
        bool result = false;

        lock (cmd_lockObject)
        {

            IntPtr pMakerStr, pProductStr;

            // Sizes are in bytes at two per UTF-16 character, matching the 127 characters
            // IntPtr_to_String reads from each block.
            pMakerStr = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(MAX_MAKER_STR_LEN*2);
            pProductStr = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(MAX_PRODUCT_STR_LEN*2);

            result = EVC_GetDeviceInfo(this.dWinUSBHandle, pMakerStr, pProductStr);

            if (result) {
                makerStr = IntPtr_to_String(pMakerStr);
                productStr = IntPtr_to_String(pProductStr);
            }
            else {
                makerStr = "";
                productStr = "";
            }
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pMakerStr);
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pProductStr);
        }
        return result;
    }

    public bool GetSpeed(out int speed)
    {
        bool result = false;

        lock (cmd_lockObject)
        {

            IntPtr pDeviceSpeed;

            // The library writes a one-byte speed value here, which is widened to int; on failure
            // speed is 0.
            pDeviceSpeed = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(1);

            result = EVC_GetSpeed(this.dWinUSBHandle, pDeviceSpeed);

            if (result) {
                byte[] temp = new byte[1];
                System.Runtime.InteropServices.Marshal.Copy(pDeviceSpeed, temp, 0, temp.Length);
                speed = temp[0];
            }
            else {
                speed = 0;
            }
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pDeviceSpeed);
        }
        return result;
    }

    public bool GetSerialNumber(out string sSerialNumber)
    {
        bool result = false;

        lock (cmd_lockObject)
        {

            IntPtr pSerial;

            // The library gets a 32-byte block, but only its first 8 bytes are decoded as ASCII.
            // Nothing is trimmed, so zero bytes among those 8 remain in the string as '\0'
            // characters.
            pSerial = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(32);

            result = EVC_GetSerialNumber(this.dWinUSBHandle, pSerial);

            if (result) {
                byte[] bSerial = new byte[8];
                System.Runtime.InteropServices.Marshal.Copy(pSerial, bSerial, 0, bSerial.Length);
                sSerialNumber = System.Text.Encoding.ASCII.GetString(bSerial);
            }
            else {
                sSerialNumber = "";
            }
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pSerial);
        }
        return result;
    }

    public bool Connect()
    {
        bool result = false;

        lock ( this.cmd_lockObject ) {
            result = EVC_Connect( this.dWinUSBHandle );
        }
        return result;
    }

    public bool Start()
    {
        bool result = false;
        lock ( this.cmd_lockObject ) {
            result = EVC_Start(this.dWinUSBHandle);
        }
        return result;
    }

    public bool Stop()
    {
        bool result = true;
        lock ( this.cmd_lockObject ) {
            result = EVC_Stop(this.dWinUSBHandle);
        }
        return result;
    }

    public bool ReadData(out byte[] pData)
    {
        bool result = false;

        int dBytes = 0;

        lock (this.dat_lockObject) {
            // A zero buffer pointer makes ReadData return false with an empty array without
            // calling the library.
            if ( this.pDataBuffer != IntPtr.Zero ) {
                // dBytes is the byte count the library reports. Exactly that many bytes are copied
                // into a new array, so the caller owns the result and the shared buffer can be
                // reused by the next read.
                result = EVC_ReadData(this.dWinUSBHandle, out dBytes, this.pDataBuffer);
                if (result) {
                    pData = new byte[dBytes];
                    System.Runtime.InteropServices.Marshal.Copy( this.pDataBuffer, pData, 0, pData.Length );
                }
                else {
                    // On failure the caller still gets a non-null, empty array.
                    pData = new Byte[0];
                }
            }
            else {
                pData = new Byte[0];
            }
        }
        return result;
    }
    // End of "EVC_Cs.cs"
}

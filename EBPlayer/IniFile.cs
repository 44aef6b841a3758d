/*
 * Stores settings as key values in a per-user .ini file through the Windows profile-string calls
 * of kernel32. The constructor fixes the file path under the local application data folder and
 * creates that folder, and every get and set method then passes that path to one of the three
 * imported functions. Integers are written as decimal text, so setValueInt and getValueInt
 * round-trip through the same key. Reads fall back to an empty string or 0 when the section or key
 * is absent.
 */
using System;

class IniFile
{
    /// <summary>
    /// INIファイルへの読み込み　ValueとKeyの指定
    /// 値をstringで報告する
    /// </summary>
    [System.Runtime.InteropServices.DllImport("KERNEL32.DLL")]
    public static extern uint
       GetPrivateProfileString(string lpAppName,
       string lpKeyName, string lpDefault,
       System.Text.StringBuilder lpReturnedString,
       uint nSize, string lpFileName);


    /// <summary>
    /// INIファイルへの読み込み　ValueとKeyの指定
    /// 値をintで報告する
    /// </summary>
    [System.Runtime.InteropServices.DllImport("KERNEL32.DLL")]
    public static extern
       uint GetPrivateProfileInt(string lpAppName, string lpKeyName,
       int nDefault, string lpFileName);

    /// <summary>
    /// INIファイルへの書き込み
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern int WritePrivateProfileString(string
       lpApplicationName, string lpKeyName,
       string lpstring, string lpFileName);

    private string ini_file_folder;
    private string ini_file_path;

    /// <summary>
    ///　コンストラクタ ini file 
    /// </summary>
    public IniFile(string iniFilename)
    {
        //ここで、コンストラクタの引数を使って、オブジェクトのフィールドを初期化しています
        this.ini_file_folder
            = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            + @"\GroveDesignService";
        // For iniFilename "player" the path ends in \GroveDesignService\player.ini; the extension
        // is always appended, so callers pass the bare name.
        this.ini_file_path = ini_file_folder + @"\" + iniFilename +".ini";

        // The folder is made up front so the write calls have a folder to put the file in.
        if (!System.IO.Directory.Exists(ini_file_folder))
            System.IO.Directory.CreateDirectory(ini_file_folder);
    }

    /// <summary>
    /// 書き込まれた値を文字列で報告する
    /// </summary>
    public string getValueString(string section, string key)
    {
        // The buffer holds at most 1024 characters and its capacity is passed as nSize, so a
        // longer value comes back cut short rather than overrunning the buffer.
        System.Text.StringBuilder temp = new System.Text.StringBuilder(1024);
        GetPrivateProfileString(section, key, "", temp,
                                Convert.ToUInt32(temp.Capacity), ini_file_path);
        // A missing section or key yields the empty default given above.
        return temp.ToString();
    }

    /// <summary>
    /// 書き込まれた値を整数値で報告する
    /// </summary>
    public int getValueInt(string section, string key)
    {
        // A missing key, or text that is not a number, yields the default 0.
        return (int) GetPrivateProfileInt(section, key, 0, ini_file_path);
    }

    /// <summary>
    /// key, valueのパラメータ リストに対し、整数でバリューを設定する
    /// </summary>
    public void setValueInt(string section, string key, int val)
    {
        WritePrivateProfileString(section, key, val.ToString(), this.ini_file_path);
    }

    /// <summary>
    /// key, valueのパラメータ リストに対し、文字列でバリューを設定する
    /// </summary>
    public void setValueString(string section, string key, string val)
    {
        WritePrivateProfileString(section, key, val, this.ini_file_path);
    }
}

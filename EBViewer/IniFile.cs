/*
 * Reads and writes named values in an .ini file kept in a fixed subfolder of the user's local
 * application data folder, through the Win32 private profile functions. The constructor builds the
 * path and creates the folder if missing; each get or set call then goes straight to the file.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO;

class IniFile
{
    private string ini_file_folder;
    private string ini_file_path;

    [System.Runtime.InteropServices.DllImport("KERNEL32.DLL")]
    public static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, System.Text.StringBuilder lpReturnedString, uint nSize, string lpFileName);

    [System.Runtime.InteropServices.DllImport("KERNEL32.DLL")]
    public static extern uint GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern int WritePrivateProfileString(string lpApplicationName, string lpKeyName, string lpstring, string lpFileName);

    public IniFile(string iniFilename)
    {
        // The folder is created once here, so later writes can create the file itself.
        ini_file_folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\SyteRa";
        ini_file_path = ini_file_folder + "\\" + iniFilename + ".ini";

        if( !Directory.Exists(ini_file_folder) ) {
            Directory.CreateDirectory(ini_file_folder);
        }
    }

    public string getValueString(string section, string key)
    {
        StringBuilder temp = new StringBuilder(1024);
        // A missing key yields the empty default. The buffer holds 1024 characters, and longer
        // values come back truncated.
        GetPrivateProfileString(section, key, "", temp, Convert.ToUInt32(temp.Capacity), ini_file_path);
        return temp.ToString();
    }

    public int getValueInt(string section, string key)
    {
        // Returns 0 when the key is missing; the unsigned result is cast back to int.
        return (int)GetPrivateProfileInt(section, key, 0, ini_file_path);
    }

    public void setValueInt(string section, string key, int val)
    {
        // The number is stored as its decimal text and read back by getValueInt.
        WritePrivateProfileString(section, key, val.ToString(), ini_file_path);
    }

    public void setValueString(string section, string key, string val)
    {
        WritePrivateProfileString(section, key, val, ini_file_path);
    }
    // End of "IniFile.cs"
}

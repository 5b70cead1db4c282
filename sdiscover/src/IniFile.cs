using System.Text;
using Microsoft.VisualBasic;
using System.Runtime.InteropServices;

/// <summary>
/// Create a New INI file to store or load data
/// </summary>
public class IniFile
{
	/// <summary>
	/// A path with no directory part is looked up by Windows in its own directory, not the working
	/// directory.
	/// </summary>
	public string path;

	[DllImport("kernel32")]
	private static extern long WritePrivateProfileString(string section,string key,string val,string filePath);

	[DllImport("kernel32")]
	private static extern int GetPrivateProfileString(string section,string key,string def, StringBuilder retVal, int size, string filePath);

	/// <summary>
	/// INIFile Constructor.
	/// </summary>
	/// <PARAM name="INIPath"></PARAM>
	public IniFile(string INIPath)
	{
		path = INIPath;
	}
	/// <summary>
	/// Write Data to the INI File
	/// </summary>
	/// <PARAM name="Section"></PARAM>
	/// Section name
	/// <PARAM name="Key"></PARAM>
	/// Key Name
	/// <PARAM name="Value"></PARAM>
	/// Value Name
	public void IniWriteValue(string Section,string Key,string Value)
	{
		// A null key removes the whole section and a null value removes the key; the result is not
		// checked.
		WritePrivateProfileString(Section,Key,Value,this.path);
	}

	/// <summary>
	/// Read Data Value From the Ini File
	/// </summary>
	/// <PARAM name="Section"></PARAM>
	/// <PARAM name="Key"></PARAM>
	public string IniReadValue(string Section, string Key)
	{
		// Values longer than 254 characters come back cut short; a missing key or file yields the
		// empty default.
		StringBuilder temp = new StringBuilder(255);
		GetPrivateProfileString(Section,Key,"",temp,255, this.path);
		return temp.ToString();

	}
}

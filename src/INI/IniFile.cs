/*
 * Reads and writes keys in one INI file through the Win32 private profile functions, with typed
 * readers built on the string reader.
 */
using System; 
using System.Text; 
using System.Runtime.InteropServices; 

namespace PelnoNor.INI
{
    public class IniFile 
{ 
   	 /// <summary>
   	 /// Passed as the default to the native read, so a result equal to it means the key was absent;
   	 /// a value stored as this exact text is treated the same way.
   	 /// </summary>
   	 private const string INI_DEFAULT = "_DEFAULT";
   	 private const int MAX_SIZE = 1024;
   	  
   	 private string _path;
   	    
   	  
   	 public IniFile(string INIPath) 
   	 { 
   	 	_path = INIPath; 
   	 } 
   	  
   	  
   	 [DllImport("kernel32")]
   	 private static extern long WritePrivateProfileString(string section, string key, string val, string filePath); 
   	 [DllImport("kernel32")] 
   	 private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath); 
   	  
   	 public void IniWriteValue(string Section, string Key, string Value) 
   	 { 
   	 	WritePrivateProfileString(Section, Key, Value, this._path); 
   	 } 
   	  
   	 public string IniReadValue(string Section, string Key, String Def) 
   	 { 
   	 	// Values longer than the MAX_SIZE buffer come back truncated.
   	 	StringBuilder temp = new StringBuilder(MAX_SIZE); 
        GetPrivateProfileString(Section, Key, Def, temp, MAX_SIZE, _path); 
        return temp.ToString(); 
   	 } 
   	    
   	 public EnumType IniReadEnum<EnumType>(string Section, string Key, EnumType Def) 
   	 { 
   	 	String str = IniReadValue(Section, Key, INI_DEFAULT);
   	 	// Enum.Parse matches names case-sensitively and throws ArgumentException for an unknown
   	 	// name.
   	 	if (str.CompareTo(INI_DEFAULT) == 0) return Def;
   	 	else return (EnumType) Enum.Parse(typeof(EnumType), str); 
   	 }
   	    
   	 public ulong IniReadULong(string Section, string Key, ulong Def)
   	 {
   	 	String str = IniReadValue(Section, Key, INI_DEFAULT);
   	 	// A present but non-numeric value makes ulong.Parse throw instead of falling back to Def.
   	 	if (str.CompareTo(INI_DEFAULT) == 0) return Def;
   	 	else return ulong.Parse(str); 
   	 } 
   	     
   	 public bool IniReadBool(string Section, string Key, bool Def)
   	 {
   	 	String str = IniReadValue(Section, Key, INI_DEFAULT);
   	 	// Any stored text other than true in some letter case, an empty value included, returns
   	 	// false.
   	 	if (str.CompareTo(INI_DEFAULT) == 0) return Def;
   	 	else return str.ToLower().CompareTo("true") == 0; 
   	 } 
    }
	    
}

using System;
        
public partial class CApplicationSettings
{  
  /// <summary>
  /// The variable holds the 'don't ask me again' value. If it is set to 0 it mean that dont ask again = false. 
  /// If the value is 1 it means dont ask me again = true
  /// </summary>
  static public bool m_bIsDontAskAgain = false;

  /// <summary>
  /// The variable indicates whether is there some image to save.
  /// </summary>
  public static bool m_bImageIsToSave = false;

	//This is to place the reg setting on the same key as the cappliction settings
	public static bool m_PlaceToLocalMachine = false;
	public static string REGPATH = "Software\\BRAVENEXTemp\\EZConfigScan";

    private CApplicationSettings()
    {
    }
    
	/// <summary>
    /// Read the settings
    /// </summary>
    public static string ReadSetting(string f_path, string f_default_val)
    {
      // A null result falls back to f_default_val; any other stored value is returned as its
      // ToString text.
      Object ret_val = CApplicationSettings.ReadSetting(f_path);
      
      if(ret_val != null)
      {
        return ret_val.ToString();
      }
      else
      {
        return f_default_val;
      }
      
    }
    
	public static string GetTemporaryFileName()
	{
		// This creates an empty file on disk and returns its path, so the caller owns deleting it.
		return System.IO.Path.GetTempFileName();
	}
}

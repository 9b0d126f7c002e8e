/*
 * Holds debug switches and saves them to, or loads them from, a JSON file with a fixed name in a
 * given folder. Save creates the folder when it is missing. Load returns null when no settings
 * could be read.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DaltaDor.Utils
{
  public class DebugFunctions
  {
    public bool EnableDebugLog { get; set; }
    public bool SaveMetaLiveAIImages { get; set; }
    public int AIBenchamarkMilliSec { get; set; }
    private static readonly string DebugFileName = "MetaDebug.json";

    public DebugFunctions()
    {
      EnableDebugLog = false;
      SaveMetaLiveAIImages = false;
      AIBenchamarkMilliSec = 0;
    }

    public void Save(string p_Path)
    {
      // Only the public instance properties are written; the static file name is not part of the
      // JSON.
      var _Json = JsonSerializer.Serialize(this);
      if (!Directory.Exists(p_Path))
      {
        Directory.CreateDirectory(p_Path);
      }
      var _FilePath = Path.Combine(p_Path, DebugFileName);
      File.WriteAllText(_FilePath, _Json);
    }

    public static DebugFunctions Load(string p_Path)
    {
      // Stays null when the file is absent or when reading or parsing throws, because the catch
      // swallows every exception, so callers must handle a null result.
      DebugFunctions _RetVal = null;

      try
      {
        string _FilePath = Path.Combine(p_Path, DebugFileName);
        if (File.Exists(_FilePath))
        {
          var _FileContent = File.ReadAllText(_FilePath);
          _RetVal = JsonSerializer.Deserialize<DebugFunctions>(_FileContent);
        }
      }
      catch (Exception)
      {
      }

      return _RetVal;
    }
  }
}

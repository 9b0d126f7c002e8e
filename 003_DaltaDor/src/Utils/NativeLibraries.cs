using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DaltaDor.Utils
{
  /// <summary>
  /// Resolves the Windows names of FFmpeg's and the C runtime's libraries, as the DllImports of
  /// this assembly give them, to their Linux names. Windows loads the names as they are.
  /// </summary>
  internal static class NativeLibraries
  {
    private static readonly Dictionary<string, string> m_LinuxNames = new Dictionary<string, string>()
    {
      { "swscale-5.dll", "libswscale.so.6" },
      { "avutil-56.dll", "libavutil.so.57" },
      { "msvcrt.dll", "libc.so.6" },
    };

    [ModuleInitializer]
    internal static void Init()
    {
      if (OperatingSystem.IsWindows() == false)
      {
        NativeLibrary.SetDllImportResolver(typeof(NativeLibraries).Assembly, Resolve);
      }
    }

    private static IntPtr Resolve(string p_LibraryName, Assembly p_Assembly, DllImportSearchPath? p_SearchPath)
    {
      if (m_LinuxNames.TryGetValue(p_LibraryName, out var _LinuxName))
      {
        return NativeLibrary.Load(_LinuxName, p_Assembly, p_SearchPath);
      }
      return IntPtr.Zero;
    }
  }
}

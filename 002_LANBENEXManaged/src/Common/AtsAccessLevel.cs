/*
 * Holds one flag per access right that the login request sends to the panel.
 */
namespace LANBENEX.Managed.Common {
  internal struct AtsAccessLevel {
    
    public bool UPLOAD { get; set; }
    public bool DOWNLOAD { get; set; }
    public bool CTRL { get; set; }
    public bool MONITOR { get; set; }
    public bool DIAG { get; set; }
    public bool LOGREAD { get; set; }

  }
}

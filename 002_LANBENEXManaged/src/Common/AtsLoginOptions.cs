/*
 * Connection settings that the login request applies to the panel and to its message.
 */
namespace LANBENEX.Managed.Common {
  internal class AtsLoginOptions  {
    internal int Timeout { get; set; }
    internal int Retries { get; set; }
    internal int HeartBeat { get; set; }
    internal string Pin { get; set; }
  }
}

/*
 * Settings for an Ats connection: host, port, installer and controller PINs, password, a timeout
 * of 30000 and 5 retries.
 */
namespace LANBENEX.Managed.Common.Ats {
    public class AtsConnectionOptions : CommonBase {
        public string Host;
        public string InstallerPin;
        public string ControllerPin;
        public int Port = -1;
        public string Password = "0000000000000000000000000000000000000000000000000000";
        public int Timeout = 30000;
        public int Retries = 5;
    }
}

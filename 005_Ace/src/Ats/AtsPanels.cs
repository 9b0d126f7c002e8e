using System;

namespace Ace.Ats
{
    /// <summary>
    /// A panel of the x500 family, known by a serial number in text.
    /// </summary>
    public class AtsX500Panel : AdvancedControlPanel
    {
        public string SerialNumber { get; set; }
    }

    /// <summary>
    /// A panel of the advanced family, known by a numeric serial number.
    /// </summary>
    public class AtsAdvancedPanel : AdvancedControlPanel
    {
        public long SerialNumber { get; set; }
    }

    /// <summary>
    /// A device on a panel's data bus (DGP), at its bus address.
    /// </summary>
    public class AtsDgpDevice : ISender
    {
        public AtsDgpDevice(AdvancedControlPanel panel, int address)
        {
            this.Panel = panel;
            this.Address = address;
        }

        public AdvancedControlPanel Panel { get; }
        public int Address { get; }
    }

    /// <summary>
    /// How often the panel is pinged (milliseconds), how long each ping waits for its answer, and
    /// how many times it is sent again before the panel counts as offline.
    /// </summary>
    public class PingSettings
    {
        public PingSettings(int period, int timeout, int retries)
        {
            this.Period = period;
            this.Timeout = timeout;
            this.Retries = retries;
        }

        public int Period { get; }
        public int Timeout { get; }
        public int Retries { get; }
    }

    /// <summary>
    /// The panel answered with a fault, or with a reply the caller did not expect. Code is the
    /// panel's fault code, or NoCode when there is none.
    /// </summary>
    public class AtsFaultException : Exception
    {
        public const int NoCode = -1;

        public AtsFaultException(string message) : this(message, NoCode)
        {
        }

        internal AtsFaultException(string message, int code) : base(message)
        {
            this.Code = code;
        }

        public int Code { get; }
    }
}

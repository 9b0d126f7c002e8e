/*
 * Wraps a "return.SYS0" reply, exposing its system settings as int properties that are read from
 * the message on each access.
 */
using Ace;
using LANBENEX.Managed.Common;

namespace LANBENEX.Managed.Ats.Response
{
    internal class Ats_return_SYS0 : AtsResponse
    {
        public Ats_return_SYS0(IMessage response) : base(response, "return.SYS0") { }

        internal int sysPanelLang => GetIntProperty("sysPanelLang");

        /// <summary>
        /// sysPanelCountry is the only nullable value here, read through GetIntPropertyNullable.
        /// </summary>
        internal int? sysPanelCountry => GetIntPropertyNullable("sysPanelCountry");

        internal int sysAuthorization => GetIntProperty("sysAuthorization");

        internal int sysDuress => GetIntProperty("sysDuress");

        internal int sysPinLen => GetIntProperty("sysPinLen");

        /// <summary>
        /// From here on, each C# name is exactly the property name it reads.
        /// </summary>
        internal int SYSM_ENG_POTD_ACTIVE => GetIntProperty("SYSM_ENG_POTD_ACTIVE");

        internal int SYSM_REMOTE_CONFIG => GetIntProperty("SYSM_REMOTE_CONFIG");

        internal int SYSM_NRSCHEME => GetIntProperty("SYSM_NRSCHEME");

        internal int SYSM_ALLOW_REMOTE_PIN_SUPERV => GetIntProperty("SYSM_ALLOW_REMOTE_PIN_SUPERV");

        internal int SYSM_CDC4MODE => GetIntProperty("SYSM_CDC4MODE");

        internal int SYSM_REMOTE_ACCESS => GetIntProperty("SYSM_REMOTE_ACCESS");

        internal int SYSM_MANY_INSTALLERS => GetIntProperty("SYSM_MANY_INSTALLERS");

        internal int SYSM_MGMT_SW => GetIntProperty("SYSM_MGMT_SW");
    }
}

using LANBENEX.Managed.Common.Ats.AlarmCenter;
using LANBENEX.Managed.Ats.Response;
using NAce.Api;
using NAce.Communication.ConnectionCData;
using NAce.Message;
using NAce.Message.Management.ApiRequest;
using Newtonsoft.Json;
using System.Xml.Serialization;
using static LANBENEX.Managed.Common.ExternalAlarmObject;

namespace LANBENEX.Managed.Common.Ats
{
    /// <summary>
    /// Common base of the ATS objects; it adds no members of its own.
    /// </summary>
    public class AtsBase : CommonBase
    {


        public AtsBase()
        {
        }
    }
}

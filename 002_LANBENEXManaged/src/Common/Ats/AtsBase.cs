/*
 * Serves as a common base for the alarm-system object types and adds nothing to CommonBase.
 */
using LANBENEX.Managed.Common.Ats.AlarmCenter;
using LANBENEX.Managed.Ats.Response;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace LANBENEX.Managed.Common.Ats
{
    public class AtsBase : CommonBase
    {


        public AtsBase()
        {
        }
    }
}

/*
 * Drives an area reset session on the panel. Execute walks the panel's pending events one at a
 * time, asking first for the initial event and then for each following one. It confirms every
 * event ID it receives until the panel stops returning one. ProcessResponse turns each reply into
 * a continue flag and an event ID, and logs every session state it meets along the way.
 */
using Ace;
using LANBENEX.Managed.Ats.Panels;
using LANBENEX.Managed.Ats.Response;
using System;

namespace LANBENEX.Managed.Ats.Request
{
    internal class AtsSession_A_RESET : CreateCC
    {
        protected readonly int areaId;

        public AtsSession_A_RESET(AtsPanel atsPanel, int areaId) : base(atsPanel, "A_RESET", null)
        {
            this.areaId = areaId;
        }

        /// <summary>
        /// Skips writing the area flag when the request already reports an Ok status for that key.
        /// </summary>
        override protected void FillCreateSessionRequest(IMessage request)
        {
            if (request.GetPropertyStatus("area." + areaId, 0) != PropertyStatus.Ok)
            {
                request.SetProperty("area." + areaId, 0, true);
            }
        }

        /// <summary>
        /// The first GetEvent call passes getFirst=true (next=false) and later calls pass
        /// next=true. With three pending events, the IDs are fetched and confirmed in the order 1,
        /// 2, 3, and the fourth fetch returning false ends the loop. Confirmation results are
        /// ignored, and the method returns true once the loop ends.
        /// </summary>
        internal bool Execute()
        {
            int eventUniqueID, i = 1;
            while (GetEvent(i == 1, out eventUniqueID))
            {
                ConfEvent(eventUniqueID);
                i++;
            }

            return true;
        }

        /// <summary>
        /// Only a sysevent reply sets eventUniqueID. A void reply returns true with the ID left at
        /// -1, and any unrecognised reply id returns false.
        /// </summary>
        internal static bool ProcessResponse(IMessage response, out int eventUniqueID)
        {
            bool result = false; eventUniqueID = -1;

            if (StringComparer.Ordinal.Equals("return.sysevent", response.Info.Id))
            {
                // The property is read as a 16-bit short and then widened, so the ID falls in the
                // range -32768 to 32767.
                eventUniqueID = (short)response.GetProperty("eventUniqueID", 0, typeof(short));
                result = true;
            }
            else if (StringComparer.Ordinal.Equals("return.void", response.Info.Id))
            {
                result = true;
            }
            else if (StringComparer.Ordinal.Equals("return.statusCC", response.Info.Id))
            {
                AtsResponse_return_statusCC resp = new AtsResponse_return_statusCC(response);
                // Returns true for CC_Ready, CC_CnfEvents, WC_Active, UC_Unset and FC_Setting, and
                // false for every other state. Most states are logged as info, while UC_Ready and
                // unknown states are logged as errors.
                switch (resp.StateID)
                {
                    case StateID.CSMS_DESTROYED:
                        Main.DoInfo("CSMS_DESTROYED");
                        break;

                    case StateID.CSMS_CC_Ready:
                        Main.DoInfo("CSMS_CC_Ready");
                        result = true;
                        break;

                    case StateID.CSMS_CC_CnfEvents:
                        Main.DoInfo("CSMS_CC_CnfEvents");
                        result = true;
                        break;

                    case StateID.CSMS_CC_Confirmed:
                        Main.DoInfo("CSMS_CC_Confirmed");
                        result = false;
                        break;

                    case StateID.CSMS_WC_Active:
                        Main.DoInfo("CSMS_WC_Active");
                        result = true;
                        break;

                    case StateID.CSMS_UC_Ready:
                        Main.DoError(nameof(AtsSession_A_RESET) + ".ProcessResponse", "CSMS_UC_Ready");
                        result = false;
                        break;

                    case StateID.CSMS_UC_Unsetting:
                        Main.DoInfo("CSMS_UC_Unsetting");
                        result = false;
                        break;

                    case StateID.CSMS_UC_Unset:
                        Main.DoInfo("CSMS_UC_Unset");
                        result = true;
                        break;

                    case StateID.CSMS_FC_Faults:
                        Main.DoInfo("CSMS_FC_Faults");
                        break;

                    case StateID.CSMS_FC_ActiveStates:
                        Main.DoInfo("CSMS_FC_ActiveStates");
                        break;

                    case StateID.CSMS_FC_Inhibited:
                        Main.DoInfo("CSMS_FC_Inhibited");
                        break;

                    // This is the only handled state that is not logged.
                    case StateID.CSMS_FC_Setting:
                        result = true;
                        break;

                    case StateID.CSMS_RC_Reset:
                        Main.DoInfo("CSMS_RC_Reset");
                        result = false;
                        break;

                    default:
                        Main.DoError(nameof(AtsSession_A_RESET) + ".ProcessResponse", string.Format("error [stateID={0}]", resp.StateID));
                        result = false;
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Because of the &amp;&amp; operator, the reply is parsed only after a successful send. A
        /// failed send returns false and leaves eventUniqueID at -1.
        /// </summary>
        private bool GetEvent(bool getFirst, out int eventUniqueID)
        {
            eventUniqueID = -1;

            IMessage request = CreateMessage("fnCC.A_RESET_GETEVENT");

            if (getFirst)
            {
                request.SetProperty("next", 0, false);
            }
            else
            {
                request.SetProperty("next", 0, true);
            }

            IMessage response;
            return (SendRequest(request, out response) && ProcessResponse(response, out eventUniqueID));
        }

        /// <summary>
        /// Echoes the ID just fetched back to the panel under the same eventUniqueID key; the
        /// outcome is returned but Execute does not check it.
        /// </summary>
        private bool ConfEvent(int eventUniqueID)
        {
            IMessage request = CreateMessage("fnCC.A_RESET_CONFEVENT");
            request.SetProperty("eventUniqueID", 0, eventUniqueID);

            IMessage response;
            return SendRequest(request, out response);
        }
    }
}

/*
 * Runs one arming session for a single area on a panel and judges each panel reply that arrives
 * while it runs. SetAreaWithZones opens an A_SET session, asks it to set the area, and asks for
 * faults only when setting succeeded. It always destroys the session afterwards. OnCompleted is
 * handed to the session as its completion callback. It maps each reply id and reported session
 * state to a continue-or-stop flag, and for the inhibited state it calls back into the live
 * session. The session field is shared between the two methods and is non-null only while
 * SetAreaWithZones is running.
 */
using Ace;
using LANBENEX.Managed.Ats.Panels;
using LANBENEX.Managed.Ats.Request;
using LANBENEX.Managed.Ats.Response;
using System;

namespace LANBENEX.Managed.Ats.Common.Ats.AlarmCenter.Command
{
    class AtsAlarmCenterAreaCommandUtils
    {
        private readonly AtsPanel atsPanel;
        private readonly int areaId;

        /// <summary>
        /// Holds the session only for the duration of SetAreaWithZones, so that OnCompleted can
        /// query its state or send follow-up requests; it is reset to null on every exit path.
        /// </summary>
        private AtsSession_A_SET session;

        public AtsAlarmCenterAreaCommandUtils(AtsPanel atsPanel, int areaId)
        {
            this.atsPanel = atsPanel;
            this.areaId = areaId;
        }

        /// <summary>
        /// Returns true whenever it finishes without an exception. The results of the set and fault
        /// requests are not passed back to the caller.
        /// </summary>
        internal bool SetAreaWithZones()
        {
            // The callback is bound at construction, so replies to every request sent through this
            // session reach OnCompleted.
            session = new AtsSession_A_SET(atsPanel, areaId, OnCompleted);

            try
            {
                session.CreateSession();

                try
                {
                    // The fault query is sent only after the area was set successfully; a failed
                    // set skips straight to destroying the session.
                    if (session.A_SET_SETAREAS())
                    {
                        session.A_SET_GETFAULT();
                    }
                }

                finally
                {
                    // The inner finally destroys the session even if a request throws. The outer
                    // finally then clears the field, so the panel session and the field are both
                    // released on any exit.
                    session.DestroySession();
                }
            }

            finally
            {
                session = null;
            }

            return true;
        }

        /// <summary>
        /// Returns true to accept a reply and false to reject it. Any exception, including one for
        /// an unrecognised reply id, is routed to the shared handler instead of propagating.
        /// </summary>
        private bool OnCompleted(IMessage response)
        {
            bool result = false;

            try
            {
                // A plain bool reply carries no state, so the current state is fetched from the
                // session and wrapped as if it were a statusCC reply.
                if (StringComparer.Ordinal.Equals("return.bool", response.Info.Id))
                {
                    switch (new AtsResponse_return_statusCC(session.GetSessionState()).StateID)
                    {
                        case StateID.CSMS_DESTROYED:
                            result = true;
                            break;

                        case StateID.CSMS_WC_Active:
                            result = true;
                            break;

                        // The inhibited state triggers a follow-up inhibit query, and that query's
                        // outcome becomes the result of this callback.
                        case StateID.CSMS_FC_Inhibited:
                            result = session.A_SET_GETINHIB();
                            break;

                        case StateID.CSMS_ZIC_Active:
                            result = true;
                            break;

                        case StateID.CSMS_FC_Setting:
                            result = true;
                            break;

                        default:
                            result = false;
                            break;
                    }
                }
                else if (StringComparer.Ordinal.Equals("return.sysevent", response.Info.Id))
                {
                    // System events and void replies are accepted without inspecting their
                    // contents.
                    result = true;
                }
                else if (StringComparer.Ordinal.Equals("return.void", response.Info.Id))
                {
                    result = true;
                }
                else if (StringComparer.Ordinal.Equals("return.statusCC", response.Info.Id))
                {
                    // Here the state comes from the reply itself. DESTROYED, FC_Faults and
                    // FC_ActiveStates leave result at its initial false.
                    switch (new AtsResponse_return_statusCC(response).StateID)
                    {
                        case StateID.CSMS_DESTROYED:
                            break;

                        case StateID.CSMS_FC_Faults:
                            break;

                        case StateID.CSMS_FC_ActiveStates:
                            break;

                        case StateID.CSMS_CC_Ready:
                            result = true;
                            break;

                        case StateID.CSMS_CC_CnfEvents:
                            result = true;
                            break;

                        case StateID.CSMS_CC_Confirmed:
                            result = false;
                            break;

                        case StateID.CSMS_WC_Active:
                            result = true;
                            break;

                        case StateID.CSMS_UC_Ready:
                            result = false;
                            break;

                        case StateID.CSMS_UC_Unsetting:
                            result = false;
                            break;

                        case StateID.CSMS_UC_Unset:
                            result = true;
                            break;

                        case StateID.CSMS_FC_Inhibited:
                            result = session.A_SET_GETINHIB();
                            break;

                        case StateID.CSMS_FC_Setting:
                            result = true;
                            break;

                        default:
                            result = false;
                            break;
                    }
                }
                else
                {
                    // Any reply id outside the four handled ones is treated as an error and goes
                    // through the catch below.
                    throw new Exception("Unexpected response=" + response.Info.Id);
                }
            }
            catch (Exception ex)
            {
                // If this runs after SetAreaWithZones has cleared the session field, the resulting
                // exception also ends up here. Success is then decided only by whether the
                // handler's resultCode is 0.
                return (LANBENEX.Managed.Common.Ats.AlarmCenter.Command.AtsAlarmCenterCommand.HandleException(this, nameof(OnCompleted), ex).resultCode == 0);
            }

            return result;
        }
    }
}

/*
 * Wraps an A_SET session for one area, with an optional completion callback. Each method sends one
 * fnCC command and reports whether it succeeded. The fault, active and inhibit queries also check
 * the reply id and throw AtsFaultException for anything other than sysevent, void or statusCC. The
 * methods call one another, so a fault event leads to an inhibit request, and an inhibit report
 * that lists this area leads to the areas being set again.
 */
using Ace;
using Ace.Ats;
using LANBENEX.Managed.Ats.Panels;
using LANBENEX.Managed.Ats.Response;
using System.Collections.Generic;

namespace LANBENEX.Managed.Ats.Request
{
    internal class AtsSession_A_SET : CreateCC
    {
        protected readonly int areaId;

        /// <summary>
        /// The callback defaults to null, and it is passed on to the base session unchanged.
        /// </summary>
        public AtsSession_A_SET(AtsPanel atsPanel, int areaId, OnCompletedEvent onCompletedEvent = null) : base(atsPanel, "A_SET", onCompletedEvent)
        {
            this.areaId = areaId;
        }

        override protected void FillCreateSessionRequest(IMessage request)
        {
            if (request.GetPropertyStatus("area." + areaId, 0) != PropertyStatus.Ok)
            {
                request.SetProperty("area." + areaId, 0, true);
            }
        }

        internal bool A_SET_SETAREAS()
        {
            IMessage response;
            return SendRequest("fnCC.A_SET_SETAREAS", out response);
        }

        /// <summary>
        /// After a successful send, any reply id other than the three accepted ones throws. A
        /// sysevent reply is answered with A_SET_INHFAULT, and that call's result replaces this
        /// one. Void and statusCC replies return true.
        /// </summary>
        internal bool A_SET_GETFAULT()
        {
            IMessage response;
            bool result = SendRequest("fnCC.A_SET_GETFAULT", out response);
            if (result)
            {
                if (!(System.StringComparer.Ordinal.Equals("return.sysevent", response.Info.Id)
                    || System.StringComparer.Ordinal.Equals("return.void", response.Info.Id)
                    || System.StringComparer.Ordinal.Equals("return.statusCC", response.Info.Id)))
                {
                    throw new AtsFaultException("Unexpected response");
                }

                if (System.StringComparer.Ordinal.Equals("return.sysevent", response.Info.Id))
                {
                    List<int> areaIdList = new List<int>();
                    // Reads the flags area.1 through area.63, since the loop stops before 64.
                    for (int i = 1; i < 64; i++)
                    {
                        if ((bool)response.GetProperty("area." + i, 0, typeof(bool))) { areaIdList.Add(i); }
                    }

                    return A_SET_INHFAULT();
                }
            }

            return result;
        }

        internal bool A_SET_INHFAULT()
        {
            IMessage response;
            return SendRequest("fnCC.A_SET_INHFAULT", out response);
        }

        internal bool A_SET_FORCEDSET()
        {
            IMessage response;
            return SendRequest("fnCC.A_SET_FORCEDSET", out response);
        }

        /// <summary>
        /// A sysevent reply means active states were reported, so the area list is logged and false
        /// is returned. For example, areas 2 and 5 give "GetActive().AreaId list=2,5". Void and
        /// statusCC replies return true.
        /// </summary>
        internal bool A_SET_GETACTIVE()
        {
            IMessage response;
            bool result = SendRequest("fnCC.A_SET_GETACTIVE", out response);

            if (result)
            {
                if (!(System.StringComparer.Ordinal.Equals("return.sysevent", response.Info.Id)
                    || System.StringComparer.Ordinal.Equals("return.void", response.Info.Id)
                    || System.StringComparer.Ordinal.Equals("return.statusCC", response.Info.Id)))
                {
                    throw new AtsFaultException("Unexpected response");
                }

                if (System.StringComparer.Ordinal.Equals("return.sysevent", response.Info.Id))
                {
                    List<int> areaIdList = new List<int>();
                    for (int i = 1; i < 64; i++)
                    {
                        if ((bool)response.GetProperty("area." + i, 0, typeof(bool))) { areaIdList.Add(i); }
                    }
                    Main.DoInfo(string.Format("GetActive().AreaId list={0}", string.Join(",", areaIdList)));
                    return false;
                }
            }

            return result;
        }

        /// <summary>
        /// Sends the eventUniqueID value that is inherited from the base session, since this class
        /// declares none of its own.
        /// </summary>
        internal bool A_SET_INHACTIVE()
        {
            IMessage request = CreateMessage("fnCC.A_SET_INHACTIVE");
            request.SetProperty("eventUniqueID", 0, eventUniqueID);

            IMessage response;
            return SendRequest(request, out response);
        }

        /// <summary>
        /// Sends the inherited session id and next=false to ask for the first inhibit report. If a
        /// sysevent lists this session's area, the areas are set again and that result is returned.
        /// For example, with areaId 3 and area.3 true, A_SET_SETAREAS is sent.
        /// </summary>
        internal bool A_SET_GETINHIB()
        {
            IMessage request = CreateMessage("fnCC.A_SET_GETINHIB");
            request.SetProperty("sessionID", 0, sessionId);
            request.SetProperty("next", 0, false);

            IMessage response;
            bool result = SendRequest(request, out response);
            if (result)
            {
                if (System.StringComparer.Ordinal.Equals("return.sysevent", response.Info.Id))
                {
                    List<int> areaIdList = new List<int>();
                    for (int i = 1; i < 64; i++)
                    {
                        if ((bool)response.GetProperty("area." + i, 0, typeof(bool))) { areaIdList.Add(i); }
                    }

                    // If the area is not listed, the method returns the original send result
                    // rather than re-setting.
                    if (areaIdList.IndexOf(areaId) > -1)
                    {
                        return A_SET_SETAREAS();
                    }
                }
                else if (!(System.StringComparer.Ordinal.Equals("return.void", response.Info.Id) || System.StringComparer.Ordinal.Equals("return.statusCC", response.Info.Id)))
                {
                    throw new AtsFaultException("Unexpected response");
                }
            }

            return result;
        }
    }
}

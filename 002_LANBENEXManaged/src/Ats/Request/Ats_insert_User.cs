/*
 * Builds an insert.User request from an AtsUser, copying its fields into named message properties.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using LANBENEX.Managed.Common.Ats;
    using Ace;

    internal class Ats_insert_User : AtsRequest
    {
        #region Private Variables
        private readonly AtsUser atsUser;
        #endregion

        #region Constructors
        public Ats_insert_User(AtsPanel atsPanel, AtsUser atsUser)
            :
            base(atsPanel, "insert.User")
        {
            this.atsUser = atsUser;
        }
        #endregion

        #region Overrides
        protected override IMessage DoCreateRequest()
        {
            IMessage request = atsPanel.CreateMessage(this.command);
            // Every property is read from atsUser, so a null atsUser fails here, when the request
            // is built, not at construction.
            request.SetProperty("index", atsUser.Index);
            request.SetProperty("userID", atsUser.UserId);
            request.SetProperty("userLanguage", atsUser.UserLanguage);
            // Groups are numbered from one: a list of three groups sets userGroup1, userGroup2 and
            // userGroup3 from elements 0, 1 and 2. An empty list sets none.
            for (int x = 0; x < atsUser.UserGroupList.Count; x++)
            {
                request.SetProperty("userGroup" + (x + 1).ToString(), atsUser.UserGroupList[x]);
            }
            // The USERM_ options are copied under property names identical to the AtsUser member
            // names, in this fixed order, before the name is added.
            request.SetProperty("USERM_USEEXTSHUNT", atsUser.USERM_USEEXTSHUNT);
            request.SetProperty("USERM_SELECTMODEAREAAG", atsUser.USERM_SELECTMODEAREAAG);
            request.SetProperty("USERM_DOORGROUP", atsUser.USERM_DOORGROUP);
            request.SetProperty("USERM_PRIVILEGE_OPT", atsUser.USERM_PRIVILEGE_OPT);
            request.SetProperty("USERM_TRACE_OPT", atsUser.USERM_TRACE_OPT);
            request.SetProperty("USERM_ACCESSTYPE", atsUser.USERM_ACCESSTYPE);
            request.SetProperty("USERM_FLOORGROUP", atsUser.USERM_FLOORGROUP);
            request.SetProperty("name", atsUser.Name);

            return request;
        }
        #endregion
    }
}

/*
 * Holds the identity of an Ats session user (index, ID, name, language) plus six SESSM_ booleans.
 * Instances are built only inside the assembly: the empty constructor leaves zeros, false and a
 * null name, and the other copies each field from an Ats_return_UserInfo response.
 */
using LANBENEX.Managed.Ats.Response;
using System;

namespace LANBENEX.Managed.Common.Ats {
    public class AtsUserInfo : AtsBase {
        public int Index;
        public int UserID;
        public string UserName;
        public int UserLang;
        public bool SESSM_UPLOAD;
        public bool SESSM_DOWNLOAD;
        public bool SESSM_CTRL;
        public bool SESSM_MONITOR;
        public bool SESSM_DIAG;
        public bool SESSM_LOGREAD;

        internal AtsUserInfo() : base() {
        }

        /// <summary>
        /// Straight field-for-field copy; UserName is taken as-is, so it is null whenever the
        /// response's name is null.
        /// </summary>
        internal AtsUserInfo(Ats_return_UserInfo atsResponse_return_UserInfo) : base() {
            this.Index = atsResponse_return_UserInfo.Index;
            this.UserID = atsResponse_return_UserInfo.UserID;
            this.UserName = atsResponse_return_UserInfo.UserName;
            this.UserLang = atsResponse_return_UserInfo.UserLang;
            this.SESSM_UPLOAD = atsResponse_return_UserInfo.SESSM_UPLOAD;
            this.SESSM_DOWNLOAD = atsResponse_return_UserInfo.SESSM_DOWNLOAD;
            this.SESSM_CTRL = atsResponse_return_UserInfo.SESSM_CTRL;
            this.SESSM_MONITOR = atsResponse_return_UserInfo.SESSM_MONITOR;
            this.SESSM_DIAG = atsResponse_return_UserInfo.SESSM_DIAG;
            this.SESSM_LOGREAD = atsResponse_return_UserInfo.SESSM_LOGREAD;
        }
    }
}

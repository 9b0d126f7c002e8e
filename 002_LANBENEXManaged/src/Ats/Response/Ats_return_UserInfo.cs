/*
 * Reads a user info message into an index, user ID, name, language and six SESSM_ session flags.
 * The flags go through GetBoolProperty, so each is true only when the property is Ok, non-null and
 * true. Missing or not-Ok flags read as false, which cannot be told apart from a stored false.
 */
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
   class Ats_return_UserInfo : AtsResponse
   {
      public Ats_return_UserInfo(IMessage response)
         : base(response, "return.UserInfo")
      {
      }

      internal int Index
      {
         get { return GetIntProperty("index"); }
      }

      internal int UserID
      {
         get { return GetIntProperty("userID"); }
      }

      internal string UserName
      {
         get { return GetStringProperty("userName"); }
      }

      internal int UserLang
      {
         get { return GetIntProperty("userLang"); }
      }

      internal bool SESSM_UPLOAD
      {
         get { return GetBoolProperty("SESSM_UPLOAD"); }
      }

      internal bool SESSM_DOWNLOAD
      {
         get { return GetBoolProperty("SESSM_DOWNLOAD"); }
      }

      internal bool SESSM_CTRL
      {
         get { return GetBoolProperty("SESSM_CTRL"); }
      }

      internal bool SESSM_MONITOR
      {
         get { return GetBoolProperty("SESSM_MONITOR"); }
      }

      internal bool SESSM_DIAG
      {
         get { return GetBoolProperty("SESSM_DIAG"); }
      }

      internal bool SESSM_LOGREAD
      {
         get { return GetBoolProperty("SESSM_LOGREAD"); }
      }
   }
}

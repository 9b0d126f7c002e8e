/*
 * Exposes the stateID value of a return.statusCC message as a StateID.
 */
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
   class AtsResponse_return_statusCC : AtsResponse
   {
      public AtsResponse_return_statusCC(IMessage response)
         : base(response, "return.statusCC")
      {
      }

      internal StateID StateID
      {
         // Read with no status check, unlike the typed helpers.
         get { return (StateID) (short) GetProperty("stateID", typeof(short)); }
      }
   }
}

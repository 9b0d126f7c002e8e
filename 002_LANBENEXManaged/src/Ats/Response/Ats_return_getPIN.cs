/*
 * Wraps a "return.getPIN" reply, with index and userID read as ints and userPIN read as a string,
 * each fetched on access.
 */
using Ace;
using LANBENEX.Managed.Common;

namespace LANBENEX.Managed.Ats.Response
{
    internal class Ats_return_getPIN : AtsResponse
    {
        public Ats_return_getPIN(IMessage response) : base(response, "return.getPIN") { }

        internal int index => GetIntProperty("index");

        internal int userID => GetIntProperty("userID");

        internal string userPIN => GetStringProperty("userPIN");
    }
}

/*
 * Wraps a "return.Trigger" reply with its index, its name and a nullable TRIGGER_USERGROUP value,
 * each read from the message when accessed.
 */
using System;
using Ace;
using LANBENEX.Managed.Common;

namespace LANBENEX.Managed.Ats.Response
{
    internal class Ats_return_Trigger : AtsResponse
    {
        public Ats_return_Trigger(IMessage response) : base(response, "return.Trigger") { }

        internal int Index => GetIntProperty("index");

        internal int? TRIGGER_USERGROUP => GetIntPropertyNullable("TRIGGER_USERGROUP");

        internal string Name => GetStringProperty("name");
    }
}

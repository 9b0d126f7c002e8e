/*
 * Wraps one received IMessage and converts its named properties into typed values for the response
 * classes built on it. Most getters first ask the message for the property's status. If the status
 * is not Ok or the value is null, they return a fixed fallback instead of the value: false, -1,
 * null, an empty string or the current local time. Every call to the message passes 0 as its
 * second argument.
 */
using System;
using Ace;
using LANBENEX.Managed.Common.Ats;

namespace LANBENEX.Managed.Ats.Response
{
   internal class AtsResponse : AtsBase
   {
      /// <summary>
      /// The wrapped message. The property getters read from it on each call rather than caching
      /// values.
      /// </summary>
      protected readonly IMessage response;

      internal AtsResponse(IMessage response, string messageType)
      {
         this.response = response;
      }

      /// <summary>
      /// Returns the raw value with no status check, for callers that cast it themselves.
      /// </summary>
      protected object GetProperty(string id, Type aux)
      {
         return response.GetProperty(id, 0, aux);
      }

      /// <summary>
      /// True for any status except Disabled, so a property that exists but is not Ok still counts
      /// as enabled.
      /// </summary>
      public bool IsPropertyEnabled(string name)
      {
         return response.GetPropertyStatus(name, 0) != PropertyStatus.Disabled;
      }

      public bool IsPropertyStatusOk(string name)
      {
         return response.GetPropertyStatus(name, 0) == PropertyStatus.Ok;
      }

      /// <summary>
      /// False when the status is not Ok, when the value is null, or when the value is false; only
      /// an Ok, non-null true gives true.
      /// </summary>
      protected bool GetBoolProperty(string name)
      {
         return IsPropertyStatusOk(name)
            && response.GetProperty(name, 0, typeof(Boolean)) != null
            && (Boolean) response.GetProperty(name, 0, typeof(Boolean));
      }

      protected bool? GetBoolPropertyNullable(string name)
      {
         return response.GetPropertyStatus(name, 0) != PropertyStatus.Ok ||
                response.GetProperty(name, 0, typeof(Boolean)) == null
            ? null
            : (bool?) response.GetProperty(name, 0, typeof(Boolean));
      }

      /// <summary>
      /// -1 doubles as the missing marker, so a stored -1 cannot be told apart from an unavailable
      /// value here; the nullable form returns null instead.
      /// </summary>
      protected int GetIntProperty(string name)
      {
         return response.GetPropertyStatus(name, 0) != PropertyStatus.Ok ||
                response.GetProperty(name, 0, typeof(int)) == null
            ? -1
            : (int) response.GetProperty(name, 0, typeof(int));
      }

      protected int? GetIntPropertyNullable(string name)
      {
         return response.GetPropertyStatus(name, 0) != PropertyStatus.Ok ||
                response.GetProperty(name, 0, typeof(int)) == null
            ? null
            : (int?) response.GetProperty(name, 0, typeof(int));
      }

      /// <summary>
      /// Falls back to DateTime.Now at the moment of the call, so two reads of an unavailable value
      /// can differ.
      /// </summary>
      protected DateTime GetDateTimeProperty(string name)
      {
         return response.GetPropertyStatus(name, 0) != PropertyStatus.Ok
             ? DateTime.Now
             : (DateTime) response.GetProperty(name, 0, typeof(DateTime));
      }

      /// <summary>
      /// Trailing NUL characters are stripped, so a value of "Hall\0\0" comes back as "Hall"; an
      /// unavailable or null value becomes "".
      /// </summary>
      protected string GetStringProperty(string name)
      {
         return response.GetPropertyStatus(name, 0) != PropertyStatus.Ok ||
                (string) response.GetProperty(name, 0, typeof(string)) == null
            ? ""
            : ((string) response.GetProperty(name, 0, typeof(string))).TrimEnd(new char[] {(char) 0x00});
      }

      /// <summary>
      /// Unlike the other helpers, this one applies no status check or fallback.
      /// </summary>
      protected byte[] GetBytesProperty(string name)
      {
         return (byte[]) response.GetProperty(name, 0, typeof(byte[]));
      }
   }
}

/*
 * Exposes the fields of a monitor event message as typed properties, each read from the message on
 * every access rather than stored. Most integer fields return -1 when the property is missing, not
 * Ok or null. Event_source, Area, DetailsSiren, DetailsTamper and DetailsObjClass return null
 * instead, so callers can tell absence from a real -1. The two timestamps fall back to the current
 * local time, and the event text falls back to an empty string.
 */
using System;
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
   internal class Ats_msg_MONITOR : AtsResponse
   {
      public Ats_msg_MONITOR(IMessage response)
         : base(response, "msg.MONITOR")
      {
      }

      /// <summary>
      /// An unavailable timestamp reads as DateTime.Now at the moment of the call, so it looks like
      /// an event that really happened then; IsPropertyStatusOk("timeStamp") tells the two apart.
      /// </summary>
      public DateTime TimeStamp
      {
         get { return GetDateTimeProperty("timeStamp"); }
      }

      /// <summary>
      /// Returns -1 when absent; IsPropertyStatusOk("unique_id") separates that from a stored -1.
      /// </summary>
      public int Unique_id
      {
         get { return GetIntProperty("unique_id"); }
      }

      public int LogType
      {
         get { return GetIntProperty("logType"); }
      }

      public int Event_ID
      {
         get { return GetIntProperty("event_ID"); }
      }

      /// <summary>
      /// Nullable: null when the status is not Ok or the value is null.
      /// </summary>
      public int? Event_source
      {
         get { return GetIntPropertyNullable("event_source"); }
      }

      public int Source_ID
      {
         get { return GetIntProperty("source_ID"); }
      }

      /// <summary>
      /// Nullable like Event_source, so it gives null rather than -1 when unavailable.
      /// </summary>
      public int? Area
      {
         get { return GetIntPropertyNullable("Area"); }
      }

      public int DetailsFuse
      {
         get { return GetIntProperty("detailsFuse"); }
      }

      public int DetailsUserID
      {
         get { return GetIntProperty("detailsUserID"); }
      }

      public int? DetailsSiren
      {
         get { return GetIntPropertyNullable("detailsSiren"); }
      }

      public int? DetailsTamper
      {
         get { return GetIntPropertyNullable("detailsTamper"); }
      }

      public int DetailsCS
      {
         get { return GetIntProperty("detailsCS"); }
      }

      /// <summary>
      /// Same DateTime.Now fallback as TimeStamp, so an unavailable detailsTimestamp and an
      /// unavailable timeStamp read one after the other may differ by a few ticks.
      /// </summary>
      public DateTime DetailsTimestamp
      {
         get { return GetDateTimeProperty("detailsTimestamp"); }
      }

      /// <summary>
      /// From here on the plain int fields return -1 when unavailable; only DetailsObjClass among
      /// them is nullable.
      /// </summary>
      public int DetailsShockGross
      {
         get { return GetIntProperty("detailsShockGross"); }
      }

      public int DetailsShockPulse
      {
         get { return GetIntProperty("detailsShockPulse"); }
      }

      public int DetailsSmsCnt
      {
         get { return GetIntProperty("detailsSmsCnt"); }
      }

      public int SessionType
      {
         get { return GetIntProperty("sessionType"); }
      }

      public int DetailsRAS
      {
         get { return GetIntProperty("detailsRAS"); }
      }

      public int DetailsPictureId
      {
         get { return GetIntProperty("detailsPictureId"); }
      }

      public int DetailsPictureSource
      {
         get { return GetIntProperty("detailsPictureSource"); }
      }

      public int DetailsPictureSourceId
      {
         get { return GetIntProperty("detailsPictureSourceId"); }
      }

      public int DetailsCameraMode
      {
         get { return GetIntProperty("detailsCameraMode"); }
      }

      /// <summary>
      /// Nullable, so an unavailable DetailsObjClass reads as null.
      /// </summary>
      public int? DetailsObjClass
      {
         get { return GetIntPropertyNullable("detailsObjClass"); }
      }

      public int DetailsDlrLogDL
      {
         get { return GetIntProperty("detailsDlrLogDL"); }
      }

      public int DetailsDlrLogRepEV
      {
         get { return GetIntProperty("detailsDlrLogRepEV"); }
      }

      public int DetailsDlrLogPwrSrc
      {
         get { return GetIntProperty("detailsDlrLogPwrSrc"); }
      }

      public int DetailsDlrLogChgSrc
      {
         get { return GetIntProperty("detailsDlrLogChgSrc"); }
      }

      public int DetailsBatteryRes
      {
         get { return GetIntProperty("detailsBatteryRes"); }
      }

      public int DetailsPCConn
      {
         get { return GetIntProperty("detailsPCConn"); }
      }

      public int DetailsInput
      {
         get { return GetIntProperty("detailsInput"); }
      }

      public int DetailsRegion
      {
         get { return GetIntProperty("detailsRegion"); }
      }

      public int DetailsPath
      {
         get { return GetIntProperty("detailsPath"); }
      }

      public int DetailsLocation
      {
         get { return GetIntProperty("detailsLocation"); }
      }

      public int DetailsLift
      {
         get { return GetIntProperty("detailsLift"); }
      }

      public int DetailsBattery
      {
         get { return GetIntProperty("detailsBattery"); }
      }

      public int DetailsCharger
      {
         get { return GetIntProperty("detailsCharger"); }
      }

      public int DetailsWiegandInterface
      {
         get { return GetIntProperty("detailsWiegandInterface"); }
      }

      public int DetailsAccessReaderId
      {
         get { return GetIntProperty("detailsAccessReaderId"); }
      }

      public int DetailsAccessUserId
      {
         get { return GetIntProperty("detailsAccessUserId"); }
      }

      public int DetailsAccessRegionId
      {
         get { return GetIntProperty("detailsAccessRegionId"); }
      }

      public int DetailsMainDGP
      {
         get { return GetIntProperty("detailsMainDGP"); }
      }

      public int DetailsSubDGP
      {
         get { return GetIntProperty("detailsSubDGP"); }
      }

      public int DetailsDoor
      {
         get { return GetIntProperty("detailsDoor"); }
      }

      public int DetailsStatus
      {
         get { return GetIntProperty("detailsStatus"); }
      }

      public int DetailsRegionId
      {
         get { return GetIntProperty("detailsRegionId"); }
      }

      public int DetailsNote
      {
         get { return GetIntProperty("detailsNote"); }
      }

      public int DetailsRSSI
      {
         get { return GetIntProperty("detailsRSSI"); }
      }

      public int DetailsSubdeviceUserId
      {
         get { return GetIntProperty("detailsSubdeviceUserId"); }
      }

      public int DetailsSystemFaultId
      {
         get { return GetIntProperty("detailsSystemFaultId"); }
      }

      /// <summary>
      /// Trailing NUL characters are trimmed and an unavailable text comes back as an empty string,
      /// so "" can mean either absent or empty.
      /// </summary>
      public string Event_text
      {
         get { return GetStringProperty("event_text"); }
      }

      /// <summary>
      /// These two property names contain hyphens, unlike the others, and are passed through
      /// unchanged.
      /// </summary>
      public int User_card_size
      {
         get { return GetIntProperty("user-card-size"); }
      }

      public int User_card_number
      {
         get { return GetIntProperty("user-card-number"); }
      }
   }
}

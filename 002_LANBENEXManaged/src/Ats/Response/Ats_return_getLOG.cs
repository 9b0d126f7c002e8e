/*
 * Presents a return.getLOG panel reply as typed properties, one per log field. Each getter reads
 * its key from the wrapped message on every access, and nothing is cached.
 */
using Ace;
using System;

namespace LANBENEX.Managed.Ats.Response
{
    /// <summary>
    /// The property names mirror the message keys. Two keys are spelled differently from their
    /// properties: "Area" uses a capital A, and the user-card keys contain hyphens.
    /// </summary>
    internal class Ats_return_getLOG : AtsResponse
    {
        /// <summary>
        /// Passes the expected reply id "return.getLOG" to the base wrapper along with the message.
        /// </summary>
        public Ats_return_getLOG(IMessage response) : base(response, "return.getLOG")
        { }

        /// <summary>
        /// Both timestamps go through the date-time reader rather than the integer one.
        /// </summary>
        public DateTime TimeStamp { get { return GetDateTimeProperty("timeStamp"); } }
        public int Unique_id { get { return GetIntProperty("unique_id"); } }
        public int LogType { get { return GetIntProperty("logType"); } }
        public int Event_ID { get { return GetIntProperty("event_ID"); } }
        /// <summary>
        /// Event_source, Area, DetailsSiren, DetailsTamper and DetailsObjClass are declared int?
        /// but read through the same integer getter as the plain int properties.
        /// </summary>
        public int? Event_source { get { return GetIntProperty("event_source"); } }
        public int Source_ID { get { return GetIntProperty("source_ID"); } }
        /// <summary>
        /// The key is passed exactly as written, "Area" with a capital A, unlike the lower-camel
        /// keys around it.
        /// </summary>
        public int? Area { get { return GetIntProperty("Area"); } }
        public int DetailsFuse { get { return GetIntProperty("detailsFuse"); } }
        public int DetailsUserID { get { return GetIntProperty("detailsUserID"); } }
        public int? DetailsSiren { get { return GetIntProperty("detailsSiren"); } }
        public int? DetailsTamper { get { return GetIntProperty("detailsTamper"); } }
        public int DetailsCS { get { return GetIntProperty("detailsCS"); } }
        public DateTime DetailsTimestamp { get { return GetDateTimeProperty("detailsTimestamp"); } }
        public int DetailsShockGross { get { return GetIntProperty("detailsShockGross"); } }
        public int DetailsShockPulse { get { return GetIntProperty("detailsShockPulse"); } }
        public int DetailsSmsCnt { get { return GetIntProperty("detailsSmsCnt"); } }
        public int SessionType { get { return GetIntProperty("sessionType"); } }
        public int DetailsRAS { get { return GetIntProperty("detailsRAS"); } }
        public int DetailsPictureId { get { return GetIntProperty("detailsPictureId"); } }
        public int DetailsPictureSource { get { return GetIntProperty("detailsPictureSource"); } }
        public int DetailsPictureSourceId { get { return GetIntProperty("detailsPictureSourceId"); } }
        public int DetailsCameraMode { get { return GetIntProperty("detailsCameraMode"); } }
        public int? DetailsObjClass { get { return GetIntProperty("detailsObjClass"); } }
        public int DetailsDlrLogDL { get { return GetIntProperty("detailsDlrLogDL"); } }
        public int DetailsDlrLogRepEV { get { return GetIntProperty("detailsDlrLogRepEV"); } }
        public int DetailsDlrLogPwrSrc { get { return GetIntProperty("detailsDlrLogPwrSrc"); } }
        public int DetailsDlrLogChgSrc { get { return GetIntProperty("detailsDlrLogChgSrc"); } }
        public int DetailsBatteryRes { get { return GetIntProperty("detailsBatteryRes"); } }
        public int DetailsPCConn { get { return GetIntProperty("detailsPCConn"); } }
        public int DetailsInput { get { return GetIntProperty("detailsInput"); } }
        public int DetailsRegion { get { return GetIntProperty("detailsRegion"); } }
        public int DetailsPath { get { return GetIntProperty("detailsPath"); } }
        public int DetailsLocation { get { return GetIntProperty("detailsLocation"); } }
        public int DetailsLift { get { return GetIntProperty("detailsLift"); } }
        public int DetailsBattery { get { return GetIntProperty("detailsBattery"); } }
        public int DetailsCharger { get { return GetIntProperty("detailsCharger"); } }
        public int DetailsWiegandInterface { get { return GetIntProperty("detailsWiegandInterface"); } }
        public int DetailsAccessReaderId { get { return GetIntProperty("detailsAccessReaderId"); } }
        public int DetailsAccessUserId { get { return GetIntProperty("detailsAccessUserId"); } }
        public int DetailsAccessRegionId { get { return GetIntProperty("detailsAccessRegionId"); } }
        public int DetailsMainDGP { get { return GetIntProperty("detailsMainDGP"); } }
        public int DetailsSubDGP { get { return GetIntProperty("detailsSubDGP"); } }
        public int DetailsDoor { get { return GetIntProperty("detailsDoor"); } }
        public int DetailsStatus { get { return GetIntProperty("detailsStatus"); } }
        public int DetailsRegionId { get { return GetIntProperty("detailsRegionId"); } }
        public int DetailsNote { get { return GetIntProperty("detailsNote"); } }
        public int DetailsRSSI { get { return GetIntProperty("detailsRSSI"); } }
        public int DetailsSubdeviceUserId { get { return GetIntProperty("detailsSubdeviceUserId"); } }
        public int DetailsSystemFaultId { get { return GetIntProperty("detailsSystemFaultId"); } }
        /// <summary>
        /// This is the only text field in the log record.
        /// </summary>
        public string Event_text { get { return GetStringProperty("event_text"); } }
        /// <summary>
        /// These keys are hyphenated ("user-card-size", "user-card-number"), so they cannot be
        /// derived from the property names.
        /// </summary>
        public int User_card_size { get { return GetIntProperty("user-card-size"); } }
        public int User_card_number { get { return GetIntProperty("user-card-number"); } }
    }
}

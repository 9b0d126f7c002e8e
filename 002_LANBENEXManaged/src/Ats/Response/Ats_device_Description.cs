/*
 * Presents a device description message as named properties: identity strings, a MAC address and
 * several integer settings. Strings fall back to an empty string and integers to -1 when
 * unavailable. The exceptions are FWID_EncMode, which falls back to 0, and the MAC, which becomes
 * null.
 */
using System.Net.NetworkInformation;
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
   internal class Ats_device_Description : AtsResponse
   {
      public Ats_device_Description(IMessage response)
         : base(response, "device.Description")
      {
      }

      public string DeviceName
      {
         // Trailing NUL padding is trimmed from the name.
         get { return GetStringProperty("device.name"); }
      }

      public string FWID_ProductName
      {
         get { return GetStringProperty("device.FWID_ProductName"); }
      }

      public string FWID_FirmwareVersion
      {
         get { return GetStringProperty("device.FWID_FirmwareVersion"); }
      }

      public string FWID_SerialNumber
      {
         get { return GetStringProperty("device.FWID_SerialNumber"); }
      }

      public int hwVariant
      {
         get { return GetIntProperty("hwVariant"); }
      }

      /// <summary>
      /// Each read builds a new PhysicalAddress from the raw bytes.
      /// </summary>
      public PhysicalAddress Mac
      {
         get
         {
            if (response.GetPropertyStatus("device.FWID_MAC", 0) != PropertyStatus.Ok)
            {
               return null;
            }
            var mac = (byte[]) response.GetProperty("device.FWID_MAC", 0, typeof(byte[]));

            // Bytes that are all zero, such as 00-00-00-00-00-00, are reported as no address
            // (null) rather than as a MAC.
            if (System.Array.TrueForAll(mac, b => b == 0x00))
               return null;
            return new PhysicalAddress(mac);
         }
      }

      /// <summary>
      /// Uses 0, not the -1 of GetIntProperty, when the status is not Ok.
      /// </summary>
      public int FWID_EncMode
      {
         get
         {
            if (response.GetPropertyStatus("device.FWID_EncMode", 0) != PropertyStatus.Ok)
            {
               return 0;
            }
            return (int) response.GetProperty("device.FWID_EncMode", 0, typeof(int));
         }
      }

      public int panelNorm
      {
         get { return GetIntProperty("panelNorm"); }
      }

      /// <summary>
      /// The SYSM_ values below are plain ints with the usual -1 fallback, so a -1 from them means
      /// either unavailable or a stored -1.
      /// </summary>
      public int SYSM_DST1_MTH
      {
         get { return GetIntProperty("SYSM_DST1_MTH"); }
      }

      public int SYSM_DST2_MTH
      {
         get { return GetIntProperty("SYSM_DST2_MTH"); }
      }

      public int SYSM_DST1_MODE
      {
         get { return GetIntProperty("SYSM_DST1_MODE"); }
      }

      public int SYSM_DST2_MODE
      {
         get { return GetIntProperty("SYSM_DST2_MODE"); }
      }

      public int SYSM_UTC_OFFSET
      {
         get { return GetIntProperty("SYSM_UTC_OFFSET"); }
      }

      public int customer
      {
         get { return GetIntProperty("customer"); }
      }

      public int region
      {
         get { return GetIntProperty("region"); }
      }

      public int sysPanelLang
      {
         get { return GetIntProperty("sysPanelLang"); }
      }
   }
}

/*
 * Groups a pixel-format converter with a list of timestamped object regions and a rectangle in
 * image coordinates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace DaltaDor.Utils
{
  public class PixelFormatCoverterConfig
  {
    #region Properties

    public IPixelFormatConverter Converter { get; set; }
    public List<MetaActualPosition> LifePath { get; set; }
    public Rectangle ImageCoordinatesROI { get; set; }
    #endregion
  }
}

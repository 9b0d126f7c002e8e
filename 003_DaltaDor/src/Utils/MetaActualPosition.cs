/*
 * Pairs an object's rectangular region with a timestamp.
 */
using System;
using System.Drawing;

namespace DaltaDor.Utils
{
  public class MetaActualPosition
  {
    public Rectangle ObjectRegion { get; set; }
    public DateTime TimeStamp { get; set; }
  }
}

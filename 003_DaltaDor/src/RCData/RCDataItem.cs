namespace DaltaDor.RCData
{
  /// <summary>
  /// One RC parameter "IDENTIFIER=VALUE"
  /// </summary>
  public sealed class RCDataItem
  {
    #region Fields

    /// <summary>
    /// The IDENTIFIER part of the parameter.
    /// </summary>
    public string RcName;
    /// <summary>
    /// Initialized at construction so the value is never null on a new item.
    /// </summary>
    public RCItem RcItem = new RCItem();

    #endregion
  }
}

namespace ZenviLorManaged.Parser.HIK
{
    /// <summary>
    /// https://www.hikvision.com/content/dam/hikvision/ww_central/support/knowledge-base/How_to_Parse_SEI.pdf#:~:text=In%20the%20SEI%20message%2C%2090,type%3DATTRIBUTES%20%2B%20SCENE%2DINFO.
    /// </summary>
    public enum HIKTypes
    {
        /// <summary>
        /// These values are explicit, so unknown is 4, not 0.
        /// </summary>
        unknown = 4,
        human = 1,
        vehicle = 2,
        /// <summary>
        /// Non-motor vehicles such as bicycles.
        /// </summary>
        nonMotor = 3
    }
}

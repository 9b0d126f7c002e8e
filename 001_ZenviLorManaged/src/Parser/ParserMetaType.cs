/*
 * Declares four parser metadata kinds; HIK is 0, the default value.
 */
namespace ZenviLorManaged.Parser
{
    public enum ParserMetaType
    {
        HIK,
        HANWHA,
        DAHUA,
        AI
    }
}

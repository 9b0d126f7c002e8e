/*
 * Declares MovelessLiveDetector, a MovelessDetector that adds no members of its own.
 */
namespace ZenviLorManaged.Calculator
{
    public class MovelessLiveDetector : MovelessDetector
    {

    }
}

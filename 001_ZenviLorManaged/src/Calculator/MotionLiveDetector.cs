/*
 * Declares MotionLiveDetector, a MotionDetector that adds no members of its own.
 */
namespace ZenviLorManaged.Calculator
{
    public class MotionLiveDetector : MotionDetector
    {
    }
}

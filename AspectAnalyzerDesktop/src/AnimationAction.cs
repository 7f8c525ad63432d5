/*
 * Names whether an animation shows or hides something.
 */
namespace AspectAnalyzerDesktop
{
    public enum AnimationAction
    {
        Show,
        Hide
    }
}

// Stand-in for FullScreenDetector, which asks the desktop shell whether the window in front fills
// the main display. There is no desktop shell here to ask, so no application is ever full screen.
namespace FullScreenDetector
{
    public class CFullScreenDetector
    {
        public static readonly CFullScreenDetector Instance = new CFullScreenDetector();

        public bool CurrentAppFullScreenOnMainDisplay()
        {
            return false;
        }
    }
}

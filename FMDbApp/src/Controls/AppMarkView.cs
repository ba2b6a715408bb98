using Microsoft.Maui.Controls;

namespace FMDbApp.Controls
{
    // The app's own mark, shown from the bundled appmark.png at a fixed size.
    public sealed class AppMarkView : Image
    {
        public AppMarkView()
        {
            Source = "appmark.png";
            // AspectFit fits the image inside the 38×38 box without cropping.
            Aspect = Aspect.AspectFit;
            WidthRequest = 38;
            HeightRequest = 38;
        }
    }
}

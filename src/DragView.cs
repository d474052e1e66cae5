using System.Windows.Controls;
using System.Windows.Media;

namespace PanoramaServer
{
    /// <summary>
    /// The small box over the live panorama; MainWindow moves it when it is dragged.
    /// </summary>
    public class DragView : Border
    {
        public DragView()
        {
            Width = 80;
            Height = 60;
            Background = new SolidColorBrush(Color.FromArgb(0x60, 0x00, 0x78, 0xD7));
        }
    }
}

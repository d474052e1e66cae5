/*
 * A WPF window that shows one picture and lets the user zoom it with the mouse wheel and drag it
 * to pan. A picture can come from a file path, a System.Drawing bitmap or an ImageSource, and each
 * ends up as the Source of imageSrc. Zoom lives in sfr.ScaleX/ScaleY and pan in tlt.X/Y. A mouse
 * press records a start point and sets a flag, and moves then shift tlt within limits set by the
 * scaled size versus scrollviewerImageSelected. Release or leaving clears the flag, while a size
 * change resets zoom and pan.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PanoramaServer
{
    /// <summary>
    /// 预览窗口
    /// </summary>
    public partial class Previwer : Window
    {
        /// <summary>
        /// Set by any mouse-down on the image and cleared on mouse-up or leave; MouseMove pans only
        /// while it is true.
        /// </summary>
        private bool isMouseLeftButtonDown = false;
        /// <summary>
        /// Measured in imageSrc coordinates and updated only in MouseDown, so each move's offset is
        /// taken from this recorded point.
        /// </summary>
        private Point previousMousePoint = new Point(0.0, 0.0);

        /// <summary>
        /// 构造函数
        /// </summary>
        public Previwer()
        {
            InitializeComponent();
            // Hooked in code so the image is detached whenever the window begins closing.
            this.Closing += Previwer_Closing;
        }

        /// <summary>
        /// 关闭窗口时，释放图片资源
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Previwer_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Dropping the reference means the window no longer holds the bitmap after it closes.
            this.imageSrc.Source = null;
        }

        /// <summary>
        /// 设置要预览的图片
        /// </summary>
        /// <param name="path"></param>
        public void SetPicture(string path)
        {
            // FileInfo rejects a null or empty path with an exception before anything is shown.
            System.IO.FileInfo f = new System.IO.FileInfo(path);
            this.Title = f.Name;
            // The file length is narrowed to int and passed with 0 to GFunction.GetBitmapImage,
            // which builds the bitmap.
            BitmapImage bi = GFunction.GetBitmapImage(path, (int)f.Length, 0);
            this.imageSrc.Source = bi;
        }

        /// <summary>
        /// 设置要预览的图片
        /// </summary>
        /// <param name="bitmap"></param>
        public void SetPicture(System.Drawing.Bitmap bitmap)
        {
            BitmapImage bi = GFunction.BitmapToBitmapImage(bitmap);
            this.imageSrc.Source = bi;
        }

        /// <summary>
        /// 设置要预览的图片
        /// </summary>
        /// <param name="bitmap"></param>
        public void SetPicture(ImageSource bitmap)
        {
            // Assigned as given; passing null clears the preview.
            this.imageSrc.Source = bitmap;
        }

        /// <summary>
        /// 窗口已关闭
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closed(object sender, EventArgs e)
        {

        }
        #region 图像放大代码
        /// <summary>
        /// 鼠标按下，记录小手的位置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void imageSelected_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.isMouseLeftButtonDown = true;
            this.previousMousePoint = e.GetPosition(this.imageSrc);
        }

        /// <summary>
        /// 鼠标离开图像区域
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void imageSelected_MouseLeave(object sender, MouseEventArgs e)
        {
            this.isMouseLeftButtonDown = false;
        }
        /// <summary>
        /// 鼠标移动代码：处理移动图像
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void imageSelected_MouseMove(object sender, MouseEventArgs e)
        {
            if (isMouseLeftButtonDown)
            {
                Point mousePt = e.GetPosition(this.imageSrc);
                double offsetX = mousePt.X - this.previousMousePoint.X;
                double offsetY = mousePt.Y - this.previousMousePoint.Y;
                // Rendered size after zoom. For example, ActualWidth 400 at ScaleX 2 gives 800,
                // and a 500-wide viewer leaves xScalMax 300, so tlt.X stays within ±150. The bound
                // is split in half because scaling is centred, so overflow sits equally on both
                // sides.
                double actW = this.sfr.ScaleX * this.imageSrc.ActualWidth;
                double actH = this.sfr.ScaleY * this.imageSrc.ActualHeight;
                // When the scaled image fits the viewer horizontally, the X pan is left unchanged.
                if (actW > this.scrollviewerImageSelected.ActualWidth && offsetX > 0)
                {
                    double xScalMax = actW - this.scrollviewerImageSelected.ActualWidth;
                    this.tlt.X = this.tlt.X + offsetX < xScalMax / 2 ? this.tlt.X + offsetX : xScalMax / 2;
                }
                else if (actW > this.scrollviewerImageSelected.ActualWidth && offsetX < 0)
                {
                    double xScalMax = actW - this.scrollviewerImageSelected.ActualWidth;
                    this.tlt.X = this.tlt.X + offsetX > -xScalMax / 2 ? this.tlt.X + offsetX : -xScalMax / 2;
                }

                // Vertical pan follows the same clamp as the horizontal one, using height and
                // offsetY.
                if (actH > this.scrollviewerImageSelected.ActualHeight && offsetY > 0)
                {
                    double yScalMax = actH - this.scrollviewerImageSelected.ActualHeight;
                    this.tlt.Y = this.tlt.Y + offsetY < yScalMax / 2 ? this.tlt.Y + offsetY : yScalMax / 2;
                }
                else if (actH > this.scrollviewerImageSelected.ActualHeight && offsetY < 0)
                {
                    double yScalMax = actH - this.scrollviewerImageSelected.ActualHeight;
                    this.tlt.Y = this.tlt.Y + offsetY > -yScalMax / 2 ? this.tlt.Y + offsetY : -yScalMax / 2;
                }
            }
        }
        /// <summary>
        /// 鼠标抬起
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void imageSelected_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.isMouseLeftButtonDown = false;
        }
        /// <summary>
        /// 鼠标滚轮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void imageSelected_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Source must already be set, or this throws; its Width/Height bound how far zoom may
            // go.
            double previewHeight = this.imageSrc.Source.Height;
            double previewWidth = this.imageSrc.Source.Width;
            System.Windows.Point imgPoint = e.GetPosition(this.imageSrc);
            // Image's top-left corner in dockPanel coordinates, taken before the scale changes
            // below; the zoom-out branch uses it to tell which edge is inside the viewer.
            System.Windows.Point p = this.imageSrc.TransformToAncestor(this.dockPanel).Transform(new System.Windows.Point(0, 0));
            // With the usual wheel step of 120 per notch, each notch changes the scale by 0.06.
            double delt = e.Delta / 2000.0;
            // Scaling about the element's centre keeps growth symmetric, which the ±half clamps in
            // MouseMove rely on.
            this.sfr.CenterX = this.imageSrc.ActualWidth / 2;
            this.sfr.CenterY = this.imageSrc.ActualHeight / 2;
            this.sfr.ScaleX = this.sfr.ScaleX + delt;
            this.sfr.ScaleY = this.sfr.ScaleY + delt;
            // Caps rendered size at the source's own size; for example, ActualWidth 400 with a
            // 1200-wide source allows ScaleX at most 3.
            if (this.sfr.ScaleX * this.imageSrc.ActualWidth >= previewWidth)
            {
                this.sfr.ScaleX = previewWidth / this.imageSrc.ActualWidth;
            }
            if (this.sfr.ScaleY * this.imageSrc.ActualHeight >= previewHeight)
            {
                this.sfr.ScaleY = previewHeight / this.imageSrc.ActualHeight;
            }

            // Zooming out to scale 1 or less snaps back to normal size with no pan, since the
            // layout centres the unscaled image.
            if (this.sfr.ScaleX <= 1 && this.sfr.ScaleY <= 1 && e.Delta < 0)//缩小小于原图，位置返回(0,0)；因为图片都会居中显示  
            {
                this.sfr.ScaleX = 1;//还原图片大小

                this.sfr.ScaleY = 1;
                this.tlt.X = 0;//还原图片位置  

                this.tlt.Y = 0;
            }
            else
            {
                double imageWidth = this.imageSrc.ActualWidth * this.sfr.ScaleX;//放大后的宽度  

                double imageHeight = this.imageSrc.ActualHeight * this.sfr.ScaleY;//放大后的长度  

                // Only on zoom-out with the image still wider than the viewer: if the left edge
                // was inside, pan is set to +overflow/2; if the right edge was, it is set to
                // −overflow/2. For example, 800 wide in a 500-wide viewer gives ±150.
                if (imageWidth >= this.scrollviewerImageSelected.ActualWidth && e.Delta < 0)//当图片宽度大于父窗体时，图片边缘不能超出父窗体边缘  
                {
                    if (p.X >= 0)//图片左侧边缘在父窗体内部  
                    {
                        this.tlt.X = (imageWidth - this.scrollviewerImageSelected.ActualWidth) / 2.0;
                    }
                    else if (p.X + imageWidth <= this.scrollviewerImageSelected.ActualWidth)//图片右侧边缘在父窗体内部  
                    {
                        this.tlt.X = -(imageWidth - this.scrollviewerImageSelected.ActualWidth) / 2.0;
                    }
                }
                // Vertical counterpart, pinning the top or bottom edge the same way.
                if (imageHeight >= this.scrollviewerImageSelected.ActualHeight && e.Delta < 0)
                {
                    if (p.Y >= 0)//图片上侧侧边缘在父窗体内部  
                    {
                        this.tlt.Y = (imageHeight - this.scrollviewerImageSelected.ActualHeight) / 2.0;
                    }
                    else if (p.Y + imageHeight <= this.scrollviewerImageSelected.ActualHeight)//图片下侧边缘在父窗体内部  
                    {
                        this.tlt.Y = -(imageHeight - this.scrollviewerImageSelected.ActualHeight) / 2.0;
                    }
                }
            }
        }

        /// <summary>
        /// 大小变化：恢复图片的缩放与平移
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void imageSelected_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Any size change resets pan and zoom, because the clamps above depend on
            // ActualWidth/ActualHeight.
            this.tlt.X = 0.0;
            this.tlt.Y = 0.0;
            this.sfr.ScaleX = 1.0;
            this.sfr.ScaleY = 1.0;
        }
        #endregion
    }
}

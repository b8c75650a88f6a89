/*
 * Resizes the image on a form's button named "button1" to suit the screen DPI.
 * InitializeDpiAwareIcons finds the button anywhere in the form and passes it to ScaleButtonIcon.
 * That method scales from the first image it saw for that button, kept in a weak table, and swaps
 * the result in. HandleDpiChanged repeats the same steps, and any error along the way is
 * swallowed.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AldaLia
{
    public static class IconScalingManager
    {
        // 每个按钮的原始图标：每次缩放都从原图计算，不会在已缩放的图上再缩放
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Button, Image> _originalImages =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Button, Image>();

        // DPI感知方法，自动检测并设置正确的图标缩放比例
        public static void InitializeDpiAwareIcons(Form form)
        {
            try
            {
                // 获取需要调整的图标控件
                var button1 = form.Controls.Find("button1", true).FirstOrDefault() as Button;
                // A button without an image is skipped, so it never gets an entry in the table.
                if (button1?.Image != null)
                {
                    ScaleButtonIcon(button1);
                }
            }
            catch
            {
                // 静默处理任何错误，不会影响程序运行
            }
        }
        
        // 缩放按钮图标的辅助方法
        private static void ScaleButtonIcon(Button button)
        {
            using (Graphics g = button.CreateGraphics())
            {
                // 获取当前DPI
                float dpiX = g.DpiX;
                
                // 计算缩放比例 - 不高于100% DPI为0.8f，否则为1.2f
                float scaleFactor = (dpiX / 96f) <= 1.0f ? 0.8f : 1.2f;
                
                // 创建缩放后的图标
                Image originalImage = _originalImages.GetValue(button, b => b.Image);
                // At 96 DPI or less the factor is 0.8, and above it 1.2; a 32x32 original gives
                // 25x25 at 96 DPI (25.6 truncated) and 38x38 at 144 DPI.
                int newWidth = (int)(originalImage.Width * scaleFactor);
                int newHeight = (int)(originalImage.Height * scaleFactor);
                
                // 只有当需要缩放时才进行缩放操作
                if (newWidth != originalImage.Width || newHeight != originalImage.Height)
                {
                    Bitmap scaledImage = new Bitmap(newWidth, newHeight);
                    using (Graphics newG = Graphics.FromImage(scaledImage))
                    {
                        newG.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        newG.DrawImage(originalImage, 0, 0, newWidth, newHeight);
                    }
                    
                    // 设置缩放后的图标，释放上一次缩放出的图标
                    Image previousImage = button.Image;
                    button.Image = scaledImage;
                    // The original stays alive for the next rescale, so only an image made by an
                    // earlier call is disposed.
                    if (previousImage != originalImage)
                    {
                        previousImage.Dispose();
                    }
                }
            }
        }
        
        // 处理DPI变化事件
        public static void HandleDpiChanged(Form form)
        {
            // The button's original image is scaled again on each call, so repeated DPI changes do
            // not compound the factor.
            InitializeDpiAwareIcons(form);
        }
    }
}

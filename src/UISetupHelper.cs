/*
 * Applies fixed position, size, font and colour settings to text boxes, labels and buttons created
 * in code. The label and button helpers hard-code most of the geometry, while SetupTextBox takes
 * it from its arguments.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AldaLia
{
    public class UISetupHelper
    {
        public static void SetupTextBox(TextBox textBox, string placeholderText, int x, int y, int width, bool visible)
        {
            textBox.AutoSize = true;
            textBox.Location = new Point(x, y);
            textBox.Visible = visible;
            textBox.Width = width;
        }
        public static void SetLabelProperties(Label label, string text, bool visible)
        {
            label.Font = new Font("Arial Rounded MT Bold", 24F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label.BackColor = Color.White;
            // Every label set up here gets the same location and size, so two such labels overlap
            // unless only one is visible at a time.
            label.Location = new Point(0, 20);
            label.Size = new Size(510, 35);
            label.TabIndex = 8;
            label.Text = text;
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.Visible = visible;
        }
        public static void SetButton(Button button, int y, EventHandler clickHandler, string text)
        {
            button.BackColor = SystemColors.AppWorkspace;
            button.Font = new Font("Arial Rounded MT Bold", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            button.FlatAppearance.BorderColor = Color.Black;
            button.FlatStyle = FlatStyle.Flat;
            button.Size = new Size(137, 20);
            button.UseVisualStyleBackColor = false;
            // Buttons start hidden until something later sets Visible. Each call adds clickHandler
            // again, so setting up one button twice makes it run the handler twice.
            button.Visible = false;
            button.Location = new Point(350, y);
            button.Click += clickHandler;
            button.Text = text;
        }
    }
}

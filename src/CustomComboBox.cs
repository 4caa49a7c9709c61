/*
 * A panel that works as a hand-built combo box: a borderless text box fills it, a narrow flat
 * button is docked on the right, and a list box opens just below the panel. Clicking the button
 * calls ToggleDropDown, which uses the isDroppedDown flag to pick ShowDropDown or HideDropDown.
 * ShowDropDown moves the list into the parent's controls so it can extend past the panel's own
 * bounds, and HideDropDown takes it out again. Choosing a row copies its text into the text box
 * and closes the list. Rows are owner-drawn so that an optional background image can show under
 * each item.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PcLancher
{
    public class CustomComboBox : Panel
    {
        private TextBox textBox;
        private Button dropButton;
        private ListBox listBox;
        private bool isDroppedDown;

        public CustomComboBox()
        {
            this.Height = 40;
            this.BackColor = Color.Red;

            this.BorderStyle = BorderStyle.FixedSingle;

            // 文本框
            textBox = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                Width = 30,
                BackColor = Color.Green,


            };

            // 下拉按钮
            dropButton = new Button
            {
                Dock = DockStyle.Right,
                Width = 15,
                Text = "▼",
                FlatStyle = FlatStyle.Flat,
            };
            // The button is the only thing that opens or closes the list; the text box has no
            // handler for this.
            dropButton.Click += ToggleDropDown;

            // 下拉列表
            listBox = new ListBox()
            {
                Width = textBox.Width + dropButton.Width,
                Visible = false,
                BorderStyle = BorderStyle.FixedSingle,
               
            };
            // SelectedItem can be null, for example when the selection is cleared, and the ?. then
            // writes null into Text. Picking an item also hides the list, so one click both
            // chooses and closes.
            listBox.SelectedIndexChanged += (s, e) =>
            {
                textBox.Text = listBox.SelectedItem?.ToString();
                HideDropDown();
            };

            // 添加到控件
            this.Controls.Add(textBox);
            this.Controls.Add(dropButton);
            // The list starts hidden inside the panel itself; it only moves into the parent when
            // ShowDropDown runs.
            this.Controls.Add(listBox);

            //item添加设置样式
            for (int i = 1; i <= 5; i++)
            {
                // Five items are added, labelled with the numbers 1 to 5.
                listBox.Items.Add($"选项 {i}");
            }

            // With OwnerDrawFixed nothing is painted for a row unless ListBox_DrawItem draws it.
            listBox.DrawMode = DrawMode.OwnerDrawFixed;
            listBox.DrawItem += ListBox_DrawItem;
        }


        /// <summary>
        /// Setting the image invalidates the list so every row is repainted with the new background
        /// straight away.
        /// </summary>
        public Image DropdownBackground
        {
            get { return dropdownBackground; }
            set
            {
                dropdownBackground = value;
                listBox.Invalidate(); // 刷新下拉框背景
            }
        }

        private Image dropdownBackground;

        /// <summary>
        /// The background image, when set, is drawn under each row; real rows get their item text
        /// in the fore colour.
        /// </summary>
        private void ListBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Painting order is the default background, then the image, then the text, so the text
            // always ends up on top.
            e.DrawBackground();
            if (dropdownBackground != null)
            {
                e.Graphics.DrawImage(dropdownBackground, e.Bounds);
            }
            // Index is -1 when there is no item to paint, so that case gets only the background.
            if (e.Index >= 0)
            {
                using (Brush brush = new SolidBrush(e.ForeColor))
                {
                    e.Graphics.DrawString(listBox.Items[e.Index].ToString(), e.Font, brush, e.Bounds);
                }
            }
        }

        private void ToggleDropDown(object sender, EventArgs e)
        {
            if (isDroppedDown)
                HideDropDown();
            else
                ShowDropDown();
        }

        private void ShowDropDown()
        {
            // Left and Bottom are in the parent's coordinates, which is the space the list is
            // added to, so the list sits flush under the panel at the same width.
            listBox.Location = new Point(this.Left, this.Bottom);
            listBox.Width = this.Width;
            listBox.Visible = true;
            isDroppedDown = true;
            // Both calls need the panel to already be inside a parent container. BringToFront
            // keeps the list above sibling controls it overlaps.
            this.Parent.Controls.Add(listBox);
            listBox.BringToFront();
        }

        private void HideDropDown()
        {
            listBox.Visible = false;
            isDroppedDown = false;
            // After removal the list belongs to no container until the next ShowDropDown adds it
            // again.
            this.Parent.Controls.Remove(listBox);
        }
    }
}

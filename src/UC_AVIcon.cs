/*
 * A selectable icon for one device in a WinForms layout. It shows a button with an online or
 * offline image, a caption label, an optional checkbox and a small picture shown while MonitorOn
 * is true. Mouse down, move and up on the control, its button or its label are raised again as
 * UCMouseDown, UCMouseMove and UCMouseUp, with the icon itself as sender. Clicks from all of these
 * and the checkbox pass through checkBox1_Click to UCClick. Selection is stored as the background
 * colour, LightGray when focused, with the checkbox checked in step. When a UCMouseDown handler
 * exists, a plain left press clears the other icons in the parent and then focuses this one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BriroNia
{
    public partial class UC_AVIcon : UserControl
    {
        /// <summary>
        /// These three events are raised with this icon as sender, whichever part of it got the
        /// input.
        /// </summary>
        public event MouseEventHandler UCMouseDown;
        public event MouseEventHandler UCMouseMove;
        public event MouseEventHandler UCMouseUp;
        public event EventHandler UCMouseHover;
        public event EventHandler UCClick;

        public const int WIDTH = 95;
        public const int HEIGHT = 117;

        private string _ip;
        public string IP
        {
            get
            {
                return _ip;
            }
            set
            {
                _ip = value;
            }
        }

        //2016-01-01 拖拉到VW格子, 欲知道拖岔入位置　　for  AVModeSwitch_TabUC.cs
        private int vw_x;
        public int VW_X
        {
            get
            {
                return vw_x;
            }
            set
            {
                vw_x = value;
            }
        }

        private int vw_y;
        public int VW_Y
        {
            get
            {
                return vw_y;
            }
            set
            {
                vw_y = value;
            }
        }

        private int vw_type;
        public int VW_Type
        {
            get
            {
                return vw_type;
            }
            set
            {
                vw_type = value;
            }
        }

        private int vw_cols;
        //2015-11-01 PS: VW在 UC_AVIcon(Buddy) 的大小
        public int VW_COLS
        {
            get
            {
                return vw_cols;
            }
            set
            {
                vw_cols = value;
            }
        }

        private int vw_rows;
        public int VW_ROWS
        {
            get
            {
                return vw_rows;
            }
            set
            {
                vw_rows = value;
            }
        }

        private int outer_vw_index;
        public int Outer_VW_Index
        {
            get
            {
                return outer_vw_index;
            }
            set
            {
                outer_vw_index = value;
            }
        }

        private string _customname;
        public string CustomName
        {
            get { return _customname; }
            set { _customname = value; }
        }

        private AVInfo target_tx;
        public AVInfo TargetTx
        {
            get
            {
                return target_tx;
            }
            set
            {
                target_tx = value;
            }
        }

        public string Label
        {
            get
            {
                return this.label1.Text;
            }
            set
            {
                this.label1.Text = value;
            }
        }

        public int ImageIndex
        {
            get
            {
                return this.btnIcon.ImageIndex;
            }
            set
            {
                this.btnIcon.ImageIndex = value;
            }
        }

        public ImageList ImageList
        {
            get
            {
                return this.btnIcon.ImageList;
            }
            set
            {
                this.btnIcon.ImageList = value;
            }
        }

        /// <summary>
        /// Hiding the checkbox also disables it, and checkBox1_Click ignores every click while it
        /// is disabled, so UCClick stops too.
        /// </summary>
        public bool UseCheckbox
        {
            get
            {
                return checkBox1.Visible;
            }
            set
            {
                checkBox1.Visible = checkBox1.Enabled = value;
            }
        }

        public bool IsChecked
        {
            get
            {
                return checkBox1.Checked;
            }
        }

        /// <summary>
        /// Focus exists only as the background colour set by SetFocus and ClearFocus, so setting
        /// BackColor elsewhere changes this result.
        /// </summary>
        public bool IsFocused
        {
            get
            {
                return this.BackColor == Color.LightGray;
            }
        }

        private int vw_index;
        public int VWIndex
        {
            get { return vw_index; }
            set { vw_index = value; }
        }

        public bool MonitorOn
        {
            get { return pictureBox1.Visible; }
            set { pictureBox1.Visible = value; }
        }

        public bool CheckboxEnabled
        {
            get { return checkBox1.Enabled; }
            set { checkBox1.Enabled = value; }
        }

        public VWScreenMode ScreenMode
        {
            get;
            set;
        }

        public UC_AVIcon()
        {
            InitializeComponent();

            init();
        }

        /// <summary>
        /// Sets the -1 defaults for position, type and outer index and 1×1 for columns and rows.
        /// The icon starts online (image 0) with the picture hidden.
        /// </summary>
        private void init()
        {
            vw_x = -1;
            vw_y = -1;
            vw_type = -1;
            vw_cols = 1;
            vw_rows = 1;
            outer_vw_index = -1;

            SetStatus("1");
            this.ImageList = imageList1;
            pictureBox1.Visible = false;
            ScreenMode = VWScreenMode.LandScape;

            target_tx = new AVInfo(0);
            
        }

        public void SetChecked(bool yesno)
        {
            checkBox1.Checked = yesno;
        }

        /// <summary>
        /// Only the exact string "1" counts as online. Any other value, including "0" or "", shows
        /// image 1 and resets VW_X and VW_Y to -1. A null argument throws.
        /// </summary>
        public void SetStatus(string onoff)
        {
            if (onoff.Equals("1"))
            {
                this.btnIcon.ImageIndex = 0;    //set ON_LINE is green LIGHT
            }
            else
            {
                this.btnIcon.ImageIndex = 1;    //set OFF_LINE is red LIGHT
                vw_x = -1;
                vw_y = -1;
            }
        }

        /// <summary>
        /// Example: SetSize(96, 61) with a label 29 high makes the control 111 wide and 100 high,
        /// the button 96×61, and the label 96 wide.
        /// </summary>
        public void SetSize(int width, int height)
        {
            this.Width = width + 15;
            this.btnIcon.Width = this.label1.Width = width;
            this.Height = height + label1.Height + 10;
            this.btnIcon.Height = height;
        }

        private void UC_AVIcon_MouseDown(object sender, MouseEventArgs e)
        {
            UC_MouseDown(sender, e);
        }

        private void UC_MouseHover(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Selection changes happen only when a UCMouseDown handler is subscribed, and only after
        /// it runs. The right button changes nothing. Ctrl+left toggles this icon alone and leaves
        /// other icons selected.
        /// </summary>
        private void UC_MouseDown(object sender, MouseEventArgs e)
        {
            if (UCMouseDown != null)
            {
                UCMouseDown(this, e);

                // on pressed right buttom
                if (e.Button == MouseButtons.Right)
                {
                    return;
                }
                // with ctrl key
                else if ((ModifierKeys & Keys.Control) == Keys.Control)
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        if (this.IsFocused)
                        {
                            this.ClearFocus();
                        }
                        else
                        {
                            this.SetFocus();
                        }
                    }
                }
                // without ctrl key
                else if (e.Button == MouseButtons.Left)
                {
                    // On pressed left buttom and mouse move
                    if (Parent is Panel)
                    {
                        ClearAll((Panel)Parent);
                    }
                    else if (Parent is System.Windows.Forms.Form)
                    {
                        // On a form, controls that are not icons are skipped.
                        foreach (Control ctrl in ((System.Windows.Forms.Form)Parent).Controls)
                        {
                            if (ctrl is UC_AVIcon)
                            {
                                ((UC_AVIcon)ctrl).ClearFocus();
                            }
                        }
                    }
                    this.SetFocus();
                }
            }
        }

        private void btnIcon_MouseDown(object sender, MouseEventArgs e)
        {
            // Passes this as sender so subscribers see the icon rather than the inner button or
            // label.
            UC_MouseDown(this, e);
        }

        private void label1_MouseDown(object sender, MouseEventArgs e)
        {
            UC_MouseDown(this, e);
        }
        private void UC_AVIcon_MouseMove(object sender, MouseEventArgs e)
        {
            UC_MouseMove(sender, e);
        }

        private void UC_MouseMove(object sender, MouseEventArgs e)
        {
            if (UCMouseMove != null)
            {
                UCMouseMove(this, e);
            }
        }

        private void btnIcon_MouseMove(object sender, MouseEventArgs e)
        {
            UC_MouseMove(this, e);
        }

        private void label1_MouseMove(object sender, MouseEventArgs e)
        {
            UC_MouseMove(this, e);
        }

        private void UC_MouseUp(object sender, MouseEventArgs e)
        {
            if (UCMouseUp != null)
            {
                UCMouseUp(this, e);
            }
        }

        private void UC_AVIcon_MouseUp(object sender, MouseEventArgs e)
        {
            UC_MouseUp(sender, e);
        }

        private void btnIcon_MouseUp(object sender, MouseEventArgs e)
        {
            UC_MouseUp(this, e);
        }

        private void label1_MouseUp(object sender, MouseEventArgs e)
        {
            UC_MouseUp(this, e);
        }

        /// <summary>
        /// ClearFocus and SetFocus keep the checkbox in step with the focus colour, which is what
        /// IsFocused and IsChecked read.
        /// </summary>
        public void ClearFocus()
        {
            this.BackColor = Color.White;
            this.checkBox1.Checked = false;
        }

        public void SetFocus()
        {
            this.BackColor = Color.LightGray;
            this.checkBox1.Checked = true;
        }

        /// <summary>
        /// Every control in the panel must be a UC_AVIcon, because the foreach casts each one and
        /// throws on any other type.
        /// </summary>
        public static void ClearAll(Panel pn)
        {
            foreach (UC_AVIcon ai in pn.Controls)
            {
                ai.ClearFocus();
            }
        }

        private void btnIcon_MouseHover(object sender, EventArgs e)
        {
            UC_MouseHover(sender, e);
        }
        
        /// <summary>
        /// Shared by the button, label, control and checkbox clicks. The checkbox toggles itself,
        /// and a UCMouseDown handler has already set it through SetFocus / ClearFocus, so only
        /// the other senders flip it here, when no such handler is subscribed.
        /// </summary>
        private void checkBox1_Click(object sender, EventArgs e)
        {
            // A disabled checkbox blocks both the toggle and UCClick.
            if (!checkBox1.Enabled)
            {
                return;
            }

            if (!(sender is CheckBox) && UCMouseDown == null)
            {
                checkBox1.Checked = !checkBox1.Checked;
            }
            
            if (UCClick != null)
            {
                UCClick(this, e);
            }
        }
    }
}

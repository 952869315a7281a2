/*
 * Builds modal input forms and paints a themed frame around their typed inputs. FormDialog stacks
 * a title, an optional intro, a two-column caption/field grid, an error label and a right-to-left
 * button row in one column. Its Add helpers create fields and route them through AddRow, which
 * passes text boxes and NumericUpDowns to FluentInput.Apply. Apply removes the native border, pads
 * the box through its margin or bounds, and records the vertical pad in a weak table. It then
 * hooks the parent's Paint so that PaintFrames draws every framed child on the parent's surface.
 * Focus, size, colour and visibility changes on a framed box invalidate its parent so the frame is
 * repainted.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace SelroNix.Ui;

/// <summary>
/// A themed dialog with a title, optional intro, a label/control grid and OK/Cancel buttons.
/// <para>
/// Validation runs on the accept button: a failing <see cref="Check"/> keeps the form open and
/// shows the reason under the grid in the danger colour; a passing one closes with OK.
/// </para>
/// </summary>
internal sealed class FormDialog : Form
{
    /// <summary>
    /// Two columns: captions go in column 0 and fields in column 1, and AddRow appends rows by
    /// incrementing RowCount.
    /// </summary>
    private readonly TableLayoutPanel _grid;
    /// <summary>
    /// Stays hidden until the accept button gets a failure reason from Check; the 520 width cap
    /// makes long messages wrap instead of widening the form.
    /// </summary>
    private readonly Label _error;
    /// <summary>
    /// Flows right to left, so the first control added (accept) sits rightmost and Cancel sits to
    /// its left.
    /// </summary>
    private readonly FlowLayoutPanel _buttons;

    /// <summary>Returns null when the dialog is valid, otherwise the message shown under the grid.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<string?>? Check { get; set; }

    /// <summary>
    /// When intro is non-null, a secondary-coloured line is added under the title, and the title's
    /// bottom margin shrinks from 12 to 4 so the intro's own 12 provides the gap.
    /// </summary>
    public FormDialog(string title, Icon icon, string acceptText = "OK", string? intro = null)
    {
        _grid = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Dock = DockStyle.Top
        };
        _error = new Label
        {
            AutoSize = true,
            ForeColor = Fluent.Danger,
            BackColor = Color.Transparent,
            Visible = false,
            Margin = new Padding(0, 8, 0, 0),
            MaximumSize = new Size(520, 0)
        };
        _buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Color.Transparent,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 18, 0, 0)
        };

        Text = title;
        Icon = icon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        // AutoSize with GrowAndShrink fits the form to its content as rows are added, while
        // MinimumSize keeps it at least 420 wide.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Fluent.Layer;
        ForeColor = Fluent.TextPrimary;
        Font = Fluent.Body();
        Padding = new Padding(24, 20, 24, 18);
        MinimumSize = new Size(420, 0);

        // Title, intro, grid, error line and buttons stack in one filling column panel.
        var top = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 1,
            BackColor = Color.Transparent,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty
        };
        top.Controls.Add(new Label
        {
            Text = title,
            AutoSize = true,
            Font = Fluent.Subtitle(),
            ForeColor = Fluent.TextPrimary,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 0, 0, intro == null ? 12 : 4)
        });
        if (intro != null)
        {
            top.Controls.Add(new Label
            {
                Text = intro,
                AutoSize = true,
                MaximumSize = new Size(520, 0),
                ForeColor = Fluent.TextSecondary,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 0, 0, 12)
            });
        }
        // With both columns auto-sized, the caption column takes the width of the widest label and
        // the field column the width of the widest field.
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        top.Controls.Add(_grid);
        top.Controls.Add(_error);
        top.Controls.Add(_buttons);
        Controls.Add(top);

        // The accept button has no DialogResult of its own, so the form closes only through the
        // Click handler below once Check passes.
        var ok = new FluentButton(FluentButtonKind.Accent)
        {
            Text = acceptText,
            Margin = Padding.Empty,
            MinimumSize = new Size(88, 32)
        };
        // Cancel carries DialogResult.Cancel and also becomes CancelButton, so both a click and
        // Esc close the form without running Check.
        var cancel = new FluentButton(FluentButtonKind.Standard)
        {
            Text = "Cancel",
            Margin = new Padding(0, 0, 8, 0),
            MinimumSize = new Size(88, 32),
            DialogResult = DialogResult.Cancel
        };
        // With no Check assigned, Check?.Invoke() yields null and the form closes with OK at once.
        // Any non-null reason, even an empty string, keeps the form open and shows the error
        // label.
        ok.Click += (_, _) =>
        {
            string? reason = Check?.Invoke();
            _error.Text = reason ?? "";
            _error.Visible = reason != null;
            if (reason == null)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        };
        _buttons.Controls.Add(ok);
        _buttons.Controls.Add(cancel);
        // As the AcceptButton, ok also handles Enter, so keyboard confirmation goes through the
        // same validation.
        AcceptButton = ok;
        CancelButton = cancel;

        // Chrome after handle creation.
        Load += (_, _) =>
        {
            Fluent.ApplyWindowChrome(this);
            Fluent.ThemeClassicControls(this);
        };
    }

    /// <summary>Adds a caption + control row, returns the control for reading afterwards.</summary>
    public T AddRow<T>(string? label, T field, string? hint = null) where T : Control
    {
        // RowCount++ returns the old count, so the first row is 0. Each call adds one row, plus
        // one more when a hint is given.
        int row = _grid.RowCount++;
        if (label != null)
        {
            _grid.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                ForeColor = Fluent.TextPrimary,
                BackColor = Color.Transparent,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 16, 6)
            }, 0, row);
        }
        // The bottom margin drops from 8 to 2 when a hint follows, which keeps the hint close to
        // its field.
        field.Margin = new Padding(0, 4, 0, hint == null ? 8 : 2);
        // Checkboxes and heading labels keep their own anchoring.
        if (field is not CheckBox and not Label)
        {
            field.Anchor = AnchorStyles.Left;
        }
        _grid.Controls.Add(field, 1, row);
        // With no caption, the field moves to column 0 and spans both columns, as AddCheck relies
        // on.
        if (label == null)
        {
            _grid.SetColumn(field, 0);
            _grid.SetColumnSpan(field, 2);
        }
        if (hint != null)
        {
            // The hint gets a row of its own. It goes in column 1 under a captioned field, or in
            // column 0 spanning both columns when there is no caption.
            int hintRow = _grid.RowCount++;
            _grid.Controls.Add(new Label
            {
                Text = hint,
                AutoSize = true,
                MaximumSize = new Size(380, 0),
                Font = Fluent.Caption(8.5f),
                ForeColor = Fluent.TextSecondary,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 0, 0, 8)
            }, label != null ? 1 : 0, hintRow);
            if (label == null)
            {
                // label is null in this branch, so the lookup reads column 0 of the hint row and
                // returns the hint label just added, which is then widened across both columns.
                _grid.SetColumnSpan(_grid.GetControlFromPosition(label != null ? 1 : 0, hintRow)!, 2);
            }
        }

        // Typed inputs get the painted themed frame.
        if (field is TextBoxBase or NumericUpDown)
        {
            // This runs after the field is in the grid, so Apply finds a parent. If the handle
            // does not exist yet, Apply defers itself.
            FluentInput.Apply(field);
        }
        return field;
    }

    /// <summary>
    /// password masks input with the system password character. width is the box's initial width,
    /// and Apply later adds the frame padding to the margins rather than to this width.
    /// </summary>
    public TextBox AddText(string label, string text = "", string? hint = null, int width = 320, bool password = false)
        => AddRow(label, new TextBox
        {
            Text = text,
            Width = width,
            BackColor = Fluent.ControlFill,
            ForeColor = Fluent.TextPrimary,
            UseSystemPasswordChar = password
        }, hint);

    /// <summary>
    /// value is clamped into [min, max] before it is assigned, so an out-of-range default cannot
    /// throw. For example, 150 with min 0 and max 100 becomes 100. Minimum and Maximum are set
    /// before Value in the initializer.
    /// </summary>
    public NumericUpDown AddNumber(string label, decimal value, decimal min, decimal max, string? hint = null, int width = 100)
        => AddRow(label, new NumericUpDown
        {
            Minimum = min,
            Maximum = max,
            Value = Math.Clamp(value, min, max),
            Width = width,
            BackColor = Fluent.ControlFill,
            ForeColor = Fluent.TextPrimary
        }, hint);

    public ComboBox AddChoice(string label, System.Collections.Generic.IEnumerable<string> items, int selected = 0, string? hint = null, int width = 240)
    {
        var combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = width,
            BackColor = Fluent.ControlFill,
            ForeColor = Fluent.TextPrimary
        };
        combo.Items.AddRange(items.Cast<object>().ToArray());
        if (combo.Items.Count > 0)
        {
            // Clamping keeps any requested index valid: selected 5 with three items picks index 2,
            // and -1 picks 0. An empty list leaves no selection.
            combo.SelectedIndex = Math.Clamp(selected, 0, combo.Items.Count - 1);
        }
        return AddRow(label, combo, hint);
    }

    /// <summary>
    /// A null caption makes the checkbox span both grid columns, and its own Text acts as the
    /// caption.
    /// </summary>
    public CheckBox AddCheck(string text, bool isChecked = false, string? hint = null)
        => AddRow<CheckBox>(null, new CheckBox
        {
            Text = text,
            Checked = isChecked,
            AutoSize = true,
            ForeColor = Fluent.TextPrimary,
            BackColor = Color.Transparent
        }, hint);

    /// <summary>A time-of-day input (see <see cref="TimeOfDayBox"/>).</summary>
    public TimeOfDayBox AddTime(string label, TimeSpan value, string? hint = null)
        => AddRow(label, new TimeOfDayBox(5) { Value = value }, hint);
}

/// <summary>
/// The themed frame around typed inputs. The native edit control goes borderless and the frame is
/// painted by the host: a rounded fill in the control's own colour with a 1px stroke, a 2px accent
/// underline when focused, and a thin neutral underline at rest.
/// </summary>
internal static class FluentInput
{
    /// <summary>
    /// Horizontal frame padding in 96-DPI pixels, scaled per control by Scale.
    /// </summary>
    private const int PadX = 7;

    // Per-control frame record: the vertical pad around the framed control, so the painted frame hugs it.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, Frame> Framed = new();
    /// <summary>
    /// Parents whose Paint already has PaintFrames attached, so Hook subscribes each host only
    /// once.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, object> Hosts = new();
    /// <summary>
    /// Boxes with a deferred Apply outstanding. The weak tables let collected controls drop out
    /// without explicit cleanup.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, object> Pending = new();

    private sealed class Frame
    {
        public int PadY;
    }

    /// <summary>Forces the native dark window theme on a box's HWND ("DarkMode_Explorer") so its
    /// native scrollbars are dark as well. Only in the dark theme.</summary>
    public static void DarkScrollBars(Control box)
    {
        if (!Fluent.IsDark)
        {
            return;
        }
        // If the handle already exists, the theme is set now. The HandleCreated subscription
        // applies it again whenever the handle is recreated.
        if (box.IsHandleCreated)
        {
            TryDarkTheme(box, EventArgs.Empty);
        }
        box.HandleCreated += TryDarkTheme;
    }

    private static void TryDarkTheme(object? s, EventArgs e)
    {
        var box = (Control)s!;
        try
        {
            // The returned result is discarded, and any exception from the native call is
            // swallowed below.
            _ = SetWindowTheme(box.Handle, "DarkMode_Explorer", null);
        }
        catch
        {
            // Unsupported: leave the standard scrollbars.
        }
    }

    [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hwnd, string appName, string? idList);

    /// <summary>True when <see cref="Apply"/> gave the control the painted themed frame.</summary>
    public static bool IsFramed(Control box) => Framed.TryGetValue(box, out _);

    public static void Apply(Control box)
    {
        // Only TextBoxBase and NumericUpDown qualify, and a repeat call on an already framed box
        // does nothing.
        if (box is not (TextBoxBase or NumericUpDown) || IsFramed(box))
        {
            return;
        }
        if (box.Parent == null || !box.IsHandleCreated)
        {
            // Not placed yet: retry on the message loop once the handle exists, one pending retry per box.
            if (Pending.TryGetValue(box, out _))
            {
                return;
            }
            Pending.Add(box, new object());

            // Defer unsubscribes itself and posts the retry with BeginInvoke, so Apply runs later
            // on the message loop. Pending is cleared before the retry, so a box that is still
            // unplaced can defer again.
            void Defer(object? s, EventArgs e)
            {
                box.HandleCreated -= Defer;
                box.BeginInvoke(new Action(() =>
                {
                    Pending.Remove(box);
                    Apply(box);
                }));
            }

            // The handle exists but the box has no parent, so HandleCreated will not fire again;
            // the retry is queued immediately instead.
            if (box.IsHandleCreated)
            {
                Defer(null, EventArgs.Empty);
            }
            else
            {
                box.HandleCreated += Defer;
            }
            return;
        }
        var parent = box.Parent!;

        // Docked boxes and boxes hosted inside composite controls keep their own look.
        if (box.Dock != DockStyle.None || parent is UpDownBase or ComboBox or ToolStrip or DataGridView)
        {
            return;
        }

        // For example, at 192 DPI padX = Scale(7) = 14, so boxes narrower than 56 or shorter than
        // 12 are left unframed.
        var r = box.Bounds;
        int padX = Scale(box, PadX);
        if (r.Width < 4 * padX || r.Height < 12)
        {
            return;   // too small to frame without collapsing, leave it with its own border
        }
        var tb = box as TextBoxBase;
        bool multiline = tb?.Multiline == true;
        SetBorderNone(box);

        // r was captured before SetBorderNone, so for single-line boxes padY is half the height
        // lost by removing the border. For example, 23 before and 17 after gives 3 above and 3
        // below. Multiline boxes get a scaled 4.
        int padY = multiline ? Scale(box, 4) : System.Math.Max(0, (r.Height - box.Height) / 2);

        // Layout-managed boxes reserve the frame through their margin; others are moved inside it.
        if (parent is TableLayoutPanel or FlowLayoutPanel)
        {
            var m = box.Margin;
            box.Margin = new Padding(m.Left + padX, m.Top + padY, m.Right + padX, m.Bottom + padY);
            if (multiline)
            {
                // A multiline box shrinks by twice the pad so the frame keeps its original height,
                // with a floor of 16.
                box.Height = System.Math.Max(16, r.Height - 2 * padY);
            }
        }
        else
        {
            box.SetBounds(
                r.X + padX,
                r.Y + padY,
                r.Width - 2 * padX,
                multiline ? System.Math.Max(16, r.Height - 2 * padY) : box.Height);
        }

        // PadY is stored so that FrameBounds can inflate the box back to the same frame rectangle.
        Framed.Add(box, new Frame { PadY = padY });
        Hook(parent);
        box.ParentChanged += (_, _) =>
        {
            var p = box.Parent;
            if (p != null)
            {
                Hook(p);
                p.Invalidate();
            }
        };
        // The frame is painted on the parent's surface outside the box, so each state change
        // repaints the parent rather than the box.
        box.GotFocus += (_, _) => box.Parent?.Invalidate();
        box.LostFocus += (_, _) => box.Parent?.Invalidate();
        box.EnabledChanged += (_, _) => box.Parent?.Invalidate();
        box.VisibleChanged += (_, _) => box.Parent?.Invalidate();
        box.LocationChanged += (_, _) => box.Parent?.Invalidate();
        box.SizeChanged += (_, _) => box.Parent?.Invalidate();
        box.BackColorChanged += (_, _) => box.Parent?.Invalidate();

        // The NumericUpDown's inner controls take focus: repaint the frame for them too.
        if (box is NumericUpDown nud)
        {
            // This subscribes the inner controls present at the time Apply runs.
            foreach (Control child in nud.Controls)
            {
                child.GotFocus += (_, _) => box.Parent?.Invalidate();
                child.LostFocus += (_, _) => box.Parent?.Invalidate();
            }
        }
        parent.Invalidate();
    }

    /// <summary>Bounds of the framed control's painted rect (inflated frame around the control).</summary>
    public static Rectangle FrameBounds(Control box)
    {
        // Unframed boxes get no vertical pad but still get the scaled horizontal one. For example,
        // bounds (10,20,100,17) with padX 7 and PadY 3 become (3,17,114,23).
        int pad = Framed.TryGetValue(box, out var fr) ? fr.PadY : 0;
        var r = box.Bounds;
        r.Inflate(Scale(box, PadX), pad);
        return r;
    }

    /// <summary>Removes the native edit border: the frame is painted instead.</summary>
    private static void SetBorderNone(Control box)
    {
        if (box is TextBoxBase tb)
        {
            tb.BorderStyle = BorderStyle.None;
        }
        else if (box is NumericUpDown nud)
        {
            nud.BorderStyle = BorderStyle.None;
        }
    }

    private static void Hook(Control parent)
    {
        if (Hosts.TryGetValue(parent, out _))
        {
            return;
        }
        Hosts.Add(parent, new object());
        parent.Paint += PaintFrames;
    }

    /// <summary>Paints every framed typed control of its host: filled rounded frame + 1px stroke,
    /// a 2px accent underline when focused and editable, otherwise a thin neutral underline.</summary>
    private static void PaintFrames(object? sender, PaintEventArgs e)
    {
        if (sender is not Control container)
        {
            return;
        }
        var g = e.Graphics;
        // Saving and restoring the state keeps the smoothing mode and clip changes from leaking
        // into other Paint handlers on the same Graphics.
        var state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var clip = e.ClipRectangle;
        foreach (Control child in container.Controls)
        {
            if (!child.Visible || !IsFramed(child))
            {
                continue;
            }
            var r = FrameBounds(child);
            // Frames outside the invalidated area are skipped.
            if (!r.IntersectsWith(clip))
            {
                continue;
            }
            bool focused = child.ContainsFocus;

            // The frame fills with the control's own colour, with one stroke around it.
            using (var field = Fluent.RoundedRect(new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f), 4f))
            {
                using (var fill = new SolidBrush(child.BackColor))
                {
                    g.FillPath(fill, field);
                }
                using (var line = new Pen(child.Enabled ? Fluent.ControlStroke : Fluent.CardStroke))
                {
                    g.DrawPath(line, field);
                }
                // Read-only text boxes and disabled controls get no accent. Disabled controls get
                // no underline at all.
                if (focused && child.Enabled && child is not TextBoxBase { ReadOnly: true })
                {
                    // The accent keyline only on focused, editable inputs.
                    using var clipRegion = g.Clip;
                    // Clipping to the rounded path makes the 2px bar follow the rounded bottom
                    // corners. The previous clip is put back afterwards.
                    g.SetClip(field, CombineMode.Intersect);
                    using (var keyline = new SolidBrush(Fluent.Accent))
                    {
                        g.FillRectangle(keyline, r.X, r.Bottom - 2, r.Width, 2);
                    }
                    g.Clip = clipRegion;
                }
                else if (child.Enabled)
                {
                    // At rest: a thin neutral underline inset from the rounded corners.
                    using (var rest = new Pen(Fluent.IsDark ? Color.FromArgb(154, 154, 154) : Color.FromArgb(134, 134, 134)))
                    {
                        int y = r.Bottom - 1;
                        const int inset = 4;
                        // The 4px inset matches the corner radius, so the line stays clear of the
                        // curves.
                        g.DrawLine(rest, r.X + inset, y - 0.5f, r.Right - inset - 1, y - 0.5f);
                    }
                }
            }
        }
        g.Restore(state);
    }

    private static int Scale(Control c, int px)
        => (int)System.Math.Round(px * (c.DeviceDpi > 0 ? c.DeviceDpi : 96) / 96.0);
}

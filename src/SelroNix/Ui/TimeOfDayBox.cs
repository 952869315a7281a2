/*
 * A time-of-day picker: a drop-down list of the times of one day at a fixed minute step, read and
 * set as a TimeSpan. A value between two steps selects the step at or before it.
 */
using System.ComponentModel;

namespace SelroNix.Ui;

/// <summary>Picks a time of day ("HH:mm") in steps of whole minutes.</summary>
internal sealed class TimeOfDayBox : ComboBox
{
    private readonly int _step;

    public TimeOfDayBox(int minuteStep)
    {
        _step = Math.Clamp(minuteStep, 1, 60);
        DropDownStyle = ComboBoxStyle.DropDownList;
        Width = 100;
        BackColor = Fluent.ControlFill;
        ForeColor = Fluent.TextPrimary;
        for (int m = 0; m < 24 * 60; m += _step)
            Items.Add(TimeSpan.FromMinutes(m).ToString(@"hh\:mm"));
        SelectedIndex = 0;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public TimeSpan Value
    {
        get => TimeSpan.FromMinutes(Math.Max(0, SelectedIndex) * _step);
        set => SelectedIndex = Math.Clamp((int)(value.TotalMinutes % (24 * 60)) / _step, 0, Items.Count - 1);
    }
}

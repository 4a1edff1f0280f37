/*
 * Edits a nullable date-time through a DatePicker for the date and a TextBox for HH:mm:ss. Pick
 * combines both parts into SelectedDateTime when the date changes or the text box loses focus, and
 * Show writes the property back to both parts whenever it changes. _showing keeps Show's own
 * updates from running Pick again.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace DaldaRen.Controls.WPF
{
    /// <summary>
    /// 选择日期并输入时间（HH:mm:ss）的控件；SelectedDateTime 默认双向绑定。
    /// </summary>
    public class DateTimePicker : UserControl
    {
        private readonly DatePicker _date = new DatePicker();
        private readonly TextBox _time = new TextBox { Width = 64, VerticalContentAlignment = VerticalAlignment.Center };
        /// <summary>
        /// 正在把 SelectedDateTime 显示到两部分上，此时两部分的变化不回写。
        /// </summary>
        private bool _showing;

        public DateTimePicker()
        {
            DockPanel.SetDock(this._time, Dock.Right);
            var panel = new DockPanel();
            panel.Children.Add(this._time);
            panel.Children.Add(this._date);
            this.Content = panel;
            this._date.SelectedDateChanged += (s, e) => this.Pick();
            this._time.LostFocus += (s, e) => this.Pick();
        }

        public static readonly DependencyProperty SelectedDateTimeProperty = DependencyProperty.Register("SelectedDateTime", typeof(DateTime?), typeof(DateTimePicker), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((DateTimePicker)d).Show()));

        /// <summary>
        /// 选定的日期和时间；未选日期时为 null。
        /// </summary>
        public DateTime? SelectedDateTime
        {
            get { return (DateTime?)GetValue(SelectedDateTimeProperty); }
            set { SetValue(SelectedDateTimeProperty, value); }
        }

        private void Show()
        {
            this._showing = true;
            var value = this.SelectedDateTime;
            this._date.SelectedDate = value.HasValue ? value.Value.Date : (DateTime?)null;
            this._time.Text = value.HasValue ? value.Value.ToString("HH:mm:ss") : string.Empty;
            this._showing = false;
        }

        /// <summary>
        /// 由两部分合成 SelectedDateTime；时间无法识别时保留原来的时间（没有则为 00:00:00）。
        /// </summary>
        private void Pick()
        {
            // Show setting the date raises SelectedDateChanged; returning here keeps that from
            // being written back.
            if (this._showing)
                return;
            // Clearing the date clears the whole value, whatever the time text says.
            if (!this._date.SelectedDate.HasValue)
            {
                this.SelectedDateTime = null;
                return;
            }
            TimeSpan time;
            // Unparsable text keeps the previous time of day, e.g. "abc" with a previous 08:30:00
            // gives the new date at 08:30:00.
            if (!TimeSpan.TryParseExact(this._time.Text, @"hh\:mm\:ss", CultureInfo.InvariantCulture, out time))
                time = this.SelectedDateTime.HasValue ? this.SelectedDateTime.Value.TimeOfDay : TimeSpan.Zero;
            this.SelectedDateTime = this._date.SelectedDate.Value.Date + time;
            // Puts the resulting time back into the text box; when the value didn't change the
            // property callback doesn't fire, so bad text would otherwise stay visible.
            this.Show();
        }
    }
}

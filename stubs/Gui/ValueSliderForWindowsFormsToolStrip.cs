// Replacement for the maker's DentalGUIHelper.ValueSliderForWindowsFormsToolStrip: a real Windows Forms menu item with a label and a TrackBar for a number.
using System;
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Windows.Forms;

namespace DentalGUIHelper
{
    /// <summary>
    /// A context-menu item with a slider for a number between a minimum and a maximum, shown with Decimals decimals and
    /// a unit. Its ValueChanged event has the WPF form the module's handlers take; only raising it touches WPF.
    /// </summary>
    public class ValueSliderForWindowsFormsToolStrip : ToolStripControlHost
    {
        private readonly Label label;
        private readonly TrackBar trackBar;
        private double minimum, maximum = 1;
        private double? value;
        private int decimals = 1;
        private string description, unit;
        private bool settingTrackBar;
        private Delegate valueChanged;

        public ValueSliderForWindowsFormsToolStrip() : base(new Panel { Height = 52, Width = 200 })
        {
            label = new Label { Dock = DockStyle.Top, Height = 18, AutoSize = false };
            trackBar = new TrackBar { Dock = DockStyle.Fill, TickStyle = TickStyle.None, Minimum = 0, Maximum = 10 };
            trackBar.ValueChanged += (s, e) => { if (!settingTrackBar) SetValue(FromTrackBar(trackBar.Value), true); };
            Control.Controls.Add(trackBar);
            Control.Controls.Add(label);
            UpdateLabel();
        }

        /// <summary>The text before the value.</summary>
        public string Description { get => description; set { description = value; UpdateLabel(); } }
        public string Unit { get => unit; set { unit = value; UpdateLabel(); } }
        /// <summary>The value shown while none is set.</summary>
        public double DefaultValue { get; set; }
        public int Decimals { get => decimals; set { decimals = Math.Max(0, Math.Min(6, value)); ConfigureTrackBar(); UpdateLabel(); } }
        public double MinWidth { get => Control.MinimumSize.Width; set => Control.MinimumSize = new System.Drawing.Size((int)value, Control.MinimumSize.Height); }
        public bool IsEnabled { get => Enabled; set => Enabled = value; }
        public double Minimum => minimum;
        public double Maximum => maximum;

        /// <summary>The current value (null: none); setting it moves the slider and raises ValueChanged.</summary>
        public double? Value { get => value; set => SetValue(value, true); }

        /// <summary>Sets the range and the value (null: none, DefaultValue shown); raises nothing. The last three arguments are kept for the maker's options (logarithmic scale, step sizes) and not used.</summary>
        public void ConfigureSlider(double minimum, double maximum, double? value, bool logarithmic = false, double? smallChange = null, double? largeChange = null)
        {
            this.minimum = Math.Min(minimum, maximum);
            this.maximum = Math.Max(minimum, maximum);
            ConfigureTrackBar();
            SetValue(value, false);
        }

        /// <summary>Raised when the user (or Value) changes the value.</summary>
        public event RoutedPropertyChangedEventHandler<double?> ValueChanged
        {
            add => valueChanged = Delegate.Combine(valueChanged, value);
            remove => valueChanged = Delegate.Remove(valueChanged, value);
        }

        private void SetValue(double? newValue, bool raise)
        {
            if (newValue.HasValue && !double.IsNaN(newValue.Value))
                newValue = Math.Round(Math.Max(minimum, Math.Min(maximum, newValue.Value)), decimals);
            double? old = value;
            value = newValue;
            settingTrackBar = true;
            try { trackBar.Value = ToTrackBar(value ?? DefaultValue); }
            finally { settingTrackBar = false; }
            UpdateLabel();
            if (raise && valueChanged != null && !Equals(old, newValue)) RaiseValueChanged(old, newValue);
        }

        // Kept apart: only this method names WPF types in its body.
        private void RaiseValueChanged(double? oldValue, double? newValue) =>
            valueChanged.DynamicInvoke(this, new RoutedPropertyChangedEventArgs<double?>(oldValue, newValue));

        private double Scale => Math.Pow(10, decimals);

        private void ConfigureTrackBar()
        {
            settingTrackBar = true;
            try
            {
                trackBar.Minimum = 0;
                trackBar.Maximum = Math.Max(1, (int)Math.Round((maximum - minimum) * Scale));
            }
            finally { settingTrackBar = false; }
        }

        private int ToTrackBar(double v) =>
            double.IsNaN(v) ? trackBar.Minimum : Math.Max(trackBar.Minimum, Math.Min(trackBar.Maximum, (int)Math.Round((v - minimum) * Scale)));

        private double FromTrackBar(int position) => minimum + position / Scale;

        private void UpdateLabel()
        {
            double shown = value ?? DefaultValue;
            string number = double.IsNaN(shown) ? "-" : shown.ToString("F" + decimals, CultureInfo.CurrentCulture);
            label.Text = (string.IsNullOrEmpty(description) ? "" : description + ": ") + number + (string.IsNullOrEmpty(unit) ? "" : " " + unit);
        }
    }
}

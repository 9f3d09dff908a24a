/*
 * Converts TimeSpan or Duration values to a double of total seconds for data binding, and converts
 * seconds back into whichever of the two types the binding target asks for.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WpfApp.Converters
{
    public class TimeSpanToSecondsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is TimeSpan)
            {
                return ((TimeSpan)value).TotalSeconds;
            }
            else if (value is Duration) // implicitly covers nullable types as well
            {
                // A Duration with no time span, such as Automatic or Forever, becomes 0.0, so
                // converting it back gives a zero-length Duration rather than the original value.
                return ((Duration)value).HasTimeSpan ? ((Duration)value).TimeSpan.TotalSeconds : 0.0;
                // NOTICE: this will return [0.0] if it does not have time span!
            }
            else return 0.0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Seconds are rounded to whole ticks, so 1.5 becomes 15,000,000 ticks; the value must
            // be a boxed double or the cast throws.
            var ts = TimeSpan.FromTicks((long)Math.Round(TimeSpan.TicksPerSecond * (double)value, 0));

            if (targetType == typeof(TimeSpan))
            {
                return ts;
            }
            else if (targetType == typeof(Duration))
            {
                return new Duration(ts);
            }
            else return Activator.CreateInstance(targetType);
        }
    }
}

/*
 * Builds a spinner in code: a "<" button, a TextBlock and a ">" button. Step moves an index
 * through the Values array with wraparound, refreshes the text and raises ValueChanged with the
 * old and new trimmed values. Setting Values resets the index to the first entry and raises no
 * event.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DalreMex.Controls
{
    /// <summary>
    /// Steps through a fixed list of strings (Values, comma separated) with two arrow buttons.
    /// </summary>
    public class StringValuesSpinnerControl : UserControl
    {
        private readonly TextBlock _text = new TextBlock { MinWidth = 70, Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
        /// <summary>
        /// The default single entry lets FormattedValue work before Values is assigned.
        /// </summary>
        private string[] _values = { "None" };
        private int _index;

        public event RoutedPropertyChangedEventHandler<string> ValueChanged;

        public StringValuesSpinnerControl()
        {
            var down = new Button { Content = "<", Width = 20 };
            var up = new Button { Content = ">", Width = 20 };
            down.Click += (s, e) => Step(-1);
            up.Click += (s, e) => Step(1);
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(down);
            panel.Children.Add(_text);
            panel.Children.Add(up);
            Content = panel;
            _text.Text = FormattedValue;
        }

        public string Values
        {
            get => string.Join(",", _values);
            set
            {
                // Empty entries from ",," are dropped, but " " is kept and shows as empty after
                // Trim. An empty string leaves no values, so Step does nothing.
                _values = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                _index = 0;
                _text.Text = FormattedValue;
            }
        }

        public string FormattedValue => _values.Length > 0 ? _values[_index].Trim() : string.Empty;

        private void Step(int delta)
        {
            if (_values.Length == 0)
                return;
            var old = FormattedValue;
            // Adding the length keeps the index non-negative: with 3 values at index 0, a step of
            // -1 gives (0 - 1 + 3) % 3 = 2.
            _index = (_index + delta + _values.Length) % _values.Length;
            _text.Text = FormattedValue;
            // Raised on every step, even with a single value, when the old and new values are
            // equal.
            ValueChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<string>(old, FormattedValue));
        }
    }
}

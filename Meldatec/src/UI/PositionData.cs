using System;
using System.Windows;
using System.Windows.Controls;

namespace Meldatec.UI
{
    /// <summary>
    /// A saved window position, grid splitter position or size value, kept by name in
    /// UserSettings.Positions. An entry that was never saved has no values, and applying it
    /// changes nothing.
    /// </summary>
    [Serializable]
    public class PositionData
    {
        public string Name;

        // Window bounds, in the normal (not maximized) state.
        public double? Left;
        public double? Top;
        public double? Width;
        public double? Height;
        public bool IsMaximized;

        // A plain value, or a column width / row height (pixels, or a star share when IsStar).
        public double? Value;
        public bool IsStar;

        public PositionData()
        {
        }

        public PositionData(double value)
        {
            Value = value;
        }

        /// <summary>
        /// The position of a Window, or the width of a ColumnDefinition / height of a
        /// RowDefinition. (Typed DependencyObject so that reading the settings file needs no
        /// more than WindowsBase.)
        /// </summary>
        public PositionData(DependencyObject element)
        {
            Window window = element as Window;
            if (window != null)
            {
                Rect bounds = (window.WindowState == WindowState.Normal)
                    ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                    : window.RestoreBounds;
                if (!bounds.IsEmpty)
                {
                    Left = bounds.Left;
                    Top = bounds.Top;
                    Width = bounds.Width;
                    Height = bounds.Height;
                }
                IsMaximized = (window.WindowState == WindowState.Maximized);
            }
            else if (element is ColumnDefinition)
            {
                SetLength(((ColumnDefinition)element).Width);
            }
            else if (element is RowDefinition)
            {
                SetLength(((RowDefinition)element).Height);
            }
        }

        private void SetLength(GridLength length)
        {
            if (!length.IsAuto)
            {
                Value = length.Value;
                IsStar = length.IsStar;
            }
        }

        /// <summary>
        /// Moves the window back to where it was; a window that sizes to its content keeps its
        /// size. A position that is no longer on any screen is not used.
        /// </summary>
        public void Apply(Window window)
        {
            if (Left == null || Top == null || Width == null || Height == null)
                return;

            Rect screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                   SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (!screen.IntersectsWith(new Rect(Left.Value, Top.Value, Width.Value, Height.Value)))
                return;

            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = Left.Value;
            window.Top = Top.Value;
            if (window.SizeToContent == SizeToContent.Manual)
            {
                window.Width = Width.Value;
                window.Height = Height.Value;
            }
            if (IsMaximized)
                window.WindowState = WindowState.Maximized;
        }

        public void Apply(ColumnDefinition column)
        {
            if (Value != null)
                column.Width = new GridLength(Value.Value, IsStar ? GridUnitType.Star : GridUnitType.Pixel);
        }

        public void Apply(RowDefinition row)
        {
            if (Value != null)
                row.Height = new GridLength(Value.Value, IsStar ? GridUnitType.Star : GridUnitType.Pixel);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AlvaRel.Core.Models;

namespace AlvaRel.UI.Controls
{
    /// <summary>
    /// Draws the applications as a squarified tree map: each one a rectangle whose area is in
    /// proportion to its EstimatedSize, labelled with its name and size. Clicking one raises
    /// OnItemSelected.
    /// </summary>
    public class WpfSquarifiedTreeMap : FrameworkElement
    {
        private static readonly Brush[] Palette =
        {
            Frozen("#2563EB"), Frozen("#7C3AED"), Frozen("#DB2777"), Frozen("#EA580C"),
            Frozen("#16A34A"), Frozen("#0891B2"), Frozen("#CA8A04"), Frozen("#4F46E5"),
        };
        private static readonly Pen Border = new Pen(Frozen("#0F172A"), 1);

        private List<ApplicationUninstallerEntry> _items = new();
        private readonly List<(Rect Rect, ApplicationUninstallerEntry Entry)> _layout = new();

        public event Action<ApplicationUninstallerEntry>? OnItemSelected;

        public WpfSquarifiedTreeMap()
        {
            Cursor = Cursors.Hand;
            ClipToBounds = true;
        }

        /// <summary>
        /// Entries without a known size are left out, largest first.
        /// </summary>
        public void SetData(List<ApplicationUninstallerEntry> entries)
        {
            _items = entries.Where(e => e.EstimatedSize.Bytes > 0).OrderByDescending(e => e.EstimatedSize.Bytes).ToList();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            Layout(new Rect(RenderSize));

            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            for (int i = 0; i < _layout.Count; i++)
            {
                var (rect, entry) = _layout[i];
                dc.DrawRectangle(Palette[i % Palette.Length], Border, rect);
                // Rectangles too small for text stay unlabelled.
                if (rect.Width < 48 || rect.Height < 28) continue;

                var text = new FormattedText($"{entry.DisplayName}\n{entry.EstimatedSize}", CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, Brushes.White, pixelsPerDip)
                {
                    MaxTextWidth = rect.Width - 8,
                    MaxTextHeight = rect.Height - 6,
                    Trimming = TextTrimming.CharacterEllipsis
                };
                dc.DrawText(text, new Point(rect.X + 4, rect.Y + 3));
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            var point = e.GetPosition(this);
            foreach (var (rect, entry) in _layout)
            {
                if (rect.Contains(point))
                {
                    OnItemSelected?.Invoke(entry);
                    break;
                }
            }
        }

        /// <summary>
        /// Squarified layout: items are added to the current row while that does not make its
        /// worst aspect ratio worse; then the row is laid along the shorter side and the rest of
        /// the area is filled the same way.
        /// </summary>
        private void Layout(Rect area)
        {
            _layout.Clear();
            double total = _items.Sum(e => (double)e.EstimatedSize.Bytes);
            if (total <= 0 || area.Width <= 0 || area.Height <= 0) return;

            double scale = area.Width * area.Height / total;
            int start = 0;
            while (start < _items.Count && area.Width > 0 && area.Height > 0)
            {
                double side = Math.Min(area.Width, area.Height);
                double rowSum = 0, worst = double.MaxValue;
                int end = start;
                while (end < _items.Count)
                {
                    double size = _items[end].EstimatedSize.Bytes * scale;
                    // Items are sorted largest first, so the row's largest is its first and its
                    // smallest the one being added.
                    double largest = _items[start].EstimatedSize.Bytes * scale;
                    double sum = rowSum + size;
                    double ratio = Math.Max(side * side * largest / (sum * sum), sum * sum / (side * side * size));
                    if (end > start && ratio > worst) break;
                    rowSum = sum;
                    worst = ratio;
                    end++;
                }

                bool vertical = area.Width >= area.Height;
                double thickness = rowSum / side;
                double offset = 0;
                for (int i = start; i < end; i++)
                {
                    double length = _items[i].EstimatedSize.Bytes * scale / thickness;
                    var rect = vertical
                        ? new Rect(area.X, area.Y + offset, thickness, length)
                        : new Rect(area.X + offset, area.Y, length, thickness);
                    _layout.Add((rect, _items[i]));
                    offset += length;
                }
                area = vertical
                    ? new Rect(area.X + thickness, area.Y, Math.Max(0, area.Width - thickness), area.Height)
                    : new Rect(area.X, area.Y + thickness, area.Width, Math.Max(0, area.Height - thickness));
                start = end;
            }
        }

        private static Brush Frozen(string color)
        {
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
            brush.Freeze();
            return brush;
        }
    }
}

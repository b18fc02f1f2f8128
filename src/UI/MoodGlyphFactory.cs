using MoodOn.Core;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MoodOn.UI
{
    /// <summary>Outline glyph per mood, drawn over its circle: sun, wave, bolt, moon.</summary>
    public static class MoodGlyphFactory
    {
        public static Path MakePath(Mood mood, Color stroke, double size)
        {
            string data;
            switch (mood)
            {
                case Mood.Bright:
                    data = "M 16,12 A 4,4 0 1 1 8,12 A 4,4 0 1 1 16,12 Z M 12,2 L 12,5 M 12,19 L 12,22 M 2,12 L 5,12 M 19,12 L 22,12 M 4.9,4.9 L 7,7 M 17,17 L 19.1,19.1 M 4.9,19.1 L 7,17 M 17,7 L 19.1,4.9";
                    break;
                case Mood.Calm:
                    data = "M 2,9 C 5,6 8,6 12,9 C 16,12 19,12 22,9 M 2,15 C 5,12 8,12 12,15 C 16,18 19,18 22,15";
                    break;
                case Mood.Energy:
                    data = "M 13,2 L 5,13.5 L 11.5,13.5 L 10.5,22 L 19,10.5 L 12.5,10.5 Z";
                    break;
                default:
                    data = "M 20,14.5 A 8.5,8.5 0 1 1 9.5,4 A 7,7 0 0 0 20,14.5 Z";
                    break;
            }
            return new Path
            {
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                Data = Geometry.Parse(data),
                Stroke = new SolidColorBrush(stroke),
                StrokeThickness = 1.8,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
        }
    }
}

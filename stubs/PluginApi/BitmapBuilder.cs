// Stand-in for Loupedeck's PluginApi drawing types. BitmapBuilder is no renderer: it keeps the
// resource the background came from and the texts drawn, so the host can say what a key shows.
namespace Loupedeck
{
    using System;
    using System.Collections.Generic;

    public enum PluginImageSize
    {
        Small,
        Large,
    }

    // Nothing is rendered, so a color is only a name.
    public readonly struct BitmapColor
    {
        public static readonly BitmapColor White = new BitmapColor();
    }

    public class BitmapImage
    {
        public BitmapImage(String resource, IReadOnlyList<String> texts)
        {
            this.Resource = resource;
            this.Texts = texts;
        }

        // Full name of the embedded resource the image, or its background, was read from.
        public String Resource { get; }

        public IReadOnlyList<String> Texts { get; }
    }

    public class BitmapBuilder : IDisposable
    {
        private readonly List<String> _texts = new List<String>();
        private String _background;

        public BitmapBuilder(PluginImageSize imageSize)
        {
        }

        public void SetBackgroundImage(BitmapImage image) => this._background = image.Resource;

        public void DrawText(String text, BitmapColor color, Int32 fontSize = 12, Int32 x = 0, Int32 y = 0, Int32 maxLines = 1) => this._texts.Add(text);

        public BitmapImage ToImage() => new BitmapImage(this._background, this._texts.ToArray());

        public void Dispose()
        {
        }
    }
}

using System.Collections.Generic;

namespace CaldaTra.Messages;

public enum NavigationType { SetFocus, PageUp, PageDown, Uri }

/// <summary>The image formats SkiaSharp can encode.</summary>
public enum ImageFormat { Png, Jpeg, Webp }

/// <summary>The viewer's copy of a dialog a form script asks for with app.execDialog.</summary>
public class DialogDescription
{
    public string Name { get; set; }
    public IList<DialogElement> Elements { get; set; } = new List<DialogElement>();
}

public class DialogElement
{
    public string Type { get; set; }
    public string Name { get; set; }
    public string ItemId { get; set; }
    public IList<DialogElement> Elements { get; set; } = new List<DialogElement>();
}

// Stand-in for the TallComponents PDF library: the dialog description that app.execDialog hands to the application.
using System.Collections.Generic;

namespace TallComponents.PDF.JavaScript.Scripting.Dialog;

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

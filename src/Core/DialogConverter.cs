/*
 * Copies a library dialog description into the viewer's own types. It recurses through nested
 * elements to any depth.
 */
using System.Collections.Generic;
using System.Linq;
using TCDialog = TallComponents.PDF.JavaScript.Scripting.Dialog;

namespace CaldaTra.Widgets.Util;

public static partial class Converters
{
    /// <summary>The viewer's copy of a dialog description, element by element.</summary>
    public static DialogDescription ConvertDialogDescription(TCDialog.DialogDescription description) => new()
    {
        Name = description.Name,
        Elements = ConvertDialogElements(description.Elements),
    };

    /// <summary>
    /// A null list becomes an empty one, so every element at every level, leaves included, gets a
    /// non-null Elements list.
    /// </summary>
    private static IList<DialogElement> ConvertDialogElements(IList<TCDialog.DialogElement> elements) =>
        (elements ?? new List<TCDialog.DialogElement>()).Select(e => new DialogElement
        {
            Type = e.Type,
            Name = e.Name,
            ItemId = e.ItemId,
            Elements = ConvertDialogElements(e.Elements),
        }).ToList();
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace CaldaTra;

/// <summary>
/// Calculates the difference between two contents, page by page. Each kind of item has its own detector;
/// a null detector means the plain one: items are added and removed by their content, and widgets matched by
/// type and name whose content differs are updated. A page on one side only, or of another size, is a change too.
/// </summary>
public class ChangeDetector
{
    private readonly ChangeDetector<BaseShape, ChangeCollections.GenericChanges<BaseShape>> shapeDetector;
    private readonly ChangeDetector<BaseWidget, ChangeCollections.GenericChangesWithUpdates<BaseWidget>> widgetDetector;
    private readonly ChangeDetector<BaseAnnotation, ChangeCollections.GenericChanges<BaseAnnotation>> annotationDetector;

    public ChangeDetector(ChangeDetector<BaseShape, ChangeCollections.GenericChanges<BaseShape>> shapeDetector,
        ChangeDetector<BaseWidget, ChangeCollections.GenericChangesWithUpdates<BaseWidget>> widgetDetector,
        ChangeDetector<BaseAnnotation, ChangeCollections.GenericChanges<BaseAnnotation>> annotationDetector)
    {
        this.shapeDetector = shapeDetector;
        this.widgetDetector = widgetDetector;
        this.annotationDetector = annotationDetector;
    }

    public ChangeCollections.DocumentDifference CalculateDifference(DocumentContent before, DocumentContent after)
    {
        var difference = new ChangeCollections.DocumentDifference();
        var beforePages = before?.Pages ?? new List<ContentPage>();
        var afterPages = after?.Pages ?? new List<ContentPage>();
        for (int i = 0; i < Math.Max(beforePages.Count, afterPages.Count); i++)
        {
            var b = i < beforePages.Count ? beforePages[i] : null;
            var a = i < afterPages.Count ? afterPages[i] : null;
            var page = new ChangeCollections.DifferencePage
            {
                PageIndex = i,
                PageChanged = b == null || a == null || b.Width != a.Width || b.Height != a.Height,
                Widgets = widgetDetector?.DetectChanges(Items(b?.Widgets), Items(a?.Widgets)) ?? PlainWidgetChanges(Items(b?.Widgets), Items(a?.Widgets)),
                Shapes = shapeDetector?.DetectChanges(Items(b?.Shapes), Items(a?.Shapes)) ?? PlainChanges(Items(b?.Shapes), Items(a?.Shapes)),
                Annotations = annotationDetector?.DetectChanges(Items(b?.Annotations), Items(a?.Annotations)) ?? PlainChanges(Items(b?.Annotations), Items(a?.Annotations)),
            };
            if (!page.IsEmpty())
            {
                difference.Pages.Add(page);
            }
        }
        return difference;
    }

    private static IList<T> Items<T>(ChangeCollections.GenericAdditions<T> additions) => additions?.Added ?? new List<T>();

    private static ChangeCollections.GenericChanges<T> PlainChanges<T>(IList<T> before, IList<T> after)
    {
        var beforeKeys = before.Select(ContentKey).ToList();
        var afterKeys = after.Select(ContentKey).ToList();
        return new()
        {
            Added = Except(after, afterKeys, beforeKeys),
            Removed = Except(before, beforeKeys, afterKeys),
        };
    }

    private static ChangeCollections.GenericChangesWithUpdates<BaseWidget> PlainWidgetChanges(IList<BaseWidget> before, IList<BaseWidget> after)
    {
        var shallow = new ShallowWidgetComparison();
        var beforeByWidget = before.ToLookup(w => w, ContentKey, shallow);
        return new ChangeCollections.GenericChangesWithUpdates<BaseWidget>
        {
            Added = after.Except(before, shallow).ToList(),
            Removed = before.Except(after, shallow).ToList(),
            Updated = after.Where(a => beforeByWidget[a].Any(key => key != ContentKey(a))).ToList(),
        };
    }

    /// <summary>Items are equal when their serialized content is; each item is serialized once.</summary>
    private static string ContentKey<T>(T item) => item == null ? "" : item.GetType().Name + JsonSerializer.Serialize(item, item.GetType());

    /// <summary>The distinct items whose key the other side lacks, as Enumerable.Except gives them.</summary>
    private static IList<T> Except<T>(IList<T> items, IList<string> keys, IList<string> otherKeys)
    {
        var seen = otherKeys.ToHashSet();
        return items.Where((item, i) => seen.Add(keys[i])).ToList();
    }
}

/// <summary>Matches widgets by type and name only.</summary>
public class ShallowWidgetComparison : IEqualityComparer<BaseWidget>
{
    public virtual bool Equals(BaseWidget first, BaseWidget second)
    {
        if (first == null || second == null)
            return first == second;
        return first.GetType() == second.GetType() && first.Name == second.Name;
    }

    public virtual int GetHashCode(BaseWidget obj) => HashCode.Combine(obj.GetType(), obj.Name);
}

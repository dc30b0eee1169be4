using System.Collections.Generic;
using System.Linq;

namespace CaldaTra;

/// <summary>What a viewer shows of a document: one entry per page.</summary>
public class DocumentContent
{
    public IList<ContentPage> Pages { get; set; } = new List<ContentPage>();
}

public class ContentPage
{
    public int PageIndex { get; set; }
    public OrientationType PageOrientation { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public ChangeCollections.GenericAdditions<BaseWidget> Widgets { get; set; } = new();
    public ChangeCollections.GenericAdditions<BaseShape> Shapes { get; set; } = new();
    public ChangeCollections.GenericAdditions<BaseAnnotation> Annotations { get; set; } = new();
}

public static class ChangeCollections
{
    public class GenericAdditions<T>
    {
        public IList<T> Added { get; set; } = new List<T>();
    }

    public class GenericChanges<T> : GenericAdditions<T>
    {
        public IList<T> Removed { get; set; } = new List<T>();
    }

    public class GenericChangesWithUpdates<T> : GenericChanges<T>
    {
        public IList<T> Updated { get; set; } = new List<T>();
    }

    /// <summary>The changes of one page.</summary>
    public class DifferencePage
    {
        public int PageIndex { get; set; }
        public GenericChangesWithUpdates<BaseWidget> Widgets { get; set; } = new();
        public GenericChanges<BaseShape> Shapes { get; set; } = new();
        public GenericChanges<BaseAnnotation> Annotations { get; set; } = new();
        /// <summary>The page is on one side only, or its size differs: a change even when it holds nothing.</summary>
        internal bool PageChanged { get; init; }

        public bool IsEmpty() => !PageChanged &&
            Widgets.Added.Count + Widgets.Removed.Count + Widgets.Updated.Count
            + Shapes.Added.Count + Shapes.Removed.Count + Annotations.Added.Count + Annotations.Removed.Count == 0;
    }

    /// <summary>The difference between two contents; only pages with changes are listed.</summary>
    public class DocumentDifference
    {
        public IList<DifferencePage> Pages { get; set; } = new List<DifferencePage>();

        public bool IsEmpty() => Pages.All(p => p.IsEmpty());
    }
}

using Serilog;
using System.Collections.Generic;
using System.Diagnostics;

namespace CaldaTra;

using XFADifference = ChangeCollections.DocumentDifference;
using XFADifferencePage = ChangeCollections.DifferencePage;

/// <summary>
/// Manages the content and the extracted shapes and annotations received from native PDF processing, together with the difference to the previous content.
/// </summary>
public class ContentHandler
{
    private readonly ChangeDetector changeDetector;

    /// <summary>
    /// Starts empty. The first call to UpdateIfDifferent therefore compares against an empty
    /// content.
    /// </summary>
    private ContentWithExtractedData contentWithExtractedData = new();
    private readonly AnnotationIDMap annotationIDMap;

    /// <summary>
    /// Holds the last non-empty difference. An update with no difference leaves it unchanged.
    /// </summary>
    public XFADifference Difference { get; private set; } = new();


    public ContentHandler(AnnotationIDMap annotationIDMap, ChangeDetector changeDetector)
    {
        this.annotationIDMap = annotationIDMap;
        this.changeDetector = changeDetector;
    }

    public IList<IList<ExtractedShapeData>> ExtractedShapes
    {
        get => contentWithExtractedData.ExtractedShapes;
        set => contentWithExtractedData.ExtractedShapes = value;
    }

    public IList<IDictionary<int, ExtractedAnnotationData>> ExtractedAnnotations
    {
        get => contentWithExtractedData.ExtractedAnnotations;
        set => contentWithExtractedData.ExtractedAnnotations = value;
    }

    public DocumentContent NativeContent
    {
        get => contentWithExtractedData.Content;
        set { contentWithExtractedData.Content = value; }
    }

    private void UpdateAnnotationIDMap(XFADifference diff)
    {
        // Reused for each page and cleared after that page, so a match on one page never filters
        // annotations on another.
        var changedIds = new HashSet<string>();

        foreach (var page in diff.Pages)
        {
            foreach (var added in page.Annotations.Added)
            {
                foreach (var removed in page.Annotations.Removed)
                {
                    var oldId = removed.UID;

                    // Try to match the added and removed annotations
                    removed.UID = added.UID; // BaseAnnotation.Equals() compares the ID
                    if (added == removed)
                    {
                        // Update the ID mapping
                        if (!int.TryParse(oldId, out var oldIndex) || !int.TryParse(added.UID, out var newIndex))
                        {
                            Log.Error("Cannot parse annotation ID.");
                        }
                        else
                        {
                            // The pair is recorded under the new UID. The removed entry now
                            // carries the same UID, so it is filtered out together with the added
                            // one.
                            changedIds.Add(added.UID);
                            annotationIDMap.MapID(oldIndex, newIndex);
                        }
                    }
                    else
                    {
                        // Without this reset, the removed annotation would keep a foreign UID
                        // while the other added candidates are tested against it.
                        removed.UID = oldId; // Reset changed state
                    }
                }
            }

            // Remove changed items from the difference to be returned to message handler
            static IList<BaseAnnotation> FilterNewAnnotations(IList<BaseAnnotation> annotations, ICollection<string> toRemove)
            {
                IList<BaseAnnotation> filtered = new List<BaseAnnotation>(annotations.Count);
                foreach (var a in annotations)
                {
                    if (!toRemove.Contains(a.UID))
                    {
                        filtered.Add(a);
                    }
                }
                return filtered;
            }

            // Renamed annotations are dropped from the difference. The message handler then sees
            // only real additions and removals.
            page.Annotations.Added = FilterNewAnnotations(page.Annotations.Added, changedIds);
            page.Annotations.Removed = FilterNewAnnotations(page.Annotations.Removed, changedIds);
            changedIds.Clear();
        }
    }

    /// <summary>
    /// Receives the updated state (Content) and the shapes extracted from this content.
    /// If the state differs from the current one, the content and the difference are updated.
    /// </summary>
    /// <param name="newContent">Data marked for update with extracted information.</param>
    /// <param name="customChangeDetector">Use custom <see cref="ChangeDetector"/> if needed</param>
    /// <returns>If content was updated</returns>
    public bool UpdateIfDifferent(ContentWithExtractedData newContent, ChangeDetector customChangeDetector = null)
    {
        var timer = new Stopwatch();
        timer.Start();
        // Get the difference and update the annotation IDs
        var diff = (customChangeDetector ?? changeDetector).CalculateDifference(NativeContent, newContent.Content);
        if (!diff.IsEmpty())
        {
            // Must run before the difference is stored, because it rewrites the difference's Added
            // and Removed lists.
            UpdateAnnotationIDMap(diff);
        }
        timer.Stop();
        if (diff.IsEmpty())
        {
            // Content and Difference keep their previous values when nothing changed.
            return false;
        }

        Log.Information($"Difference calculation took {timer.ElapsedMilliseconds} ms");

        // Update the content
        contentWithExtractedData = newContent;

        // Update the difference
        Difference = diff;

        return true;
    }
}

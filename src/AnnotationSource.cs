using System.Collections.Generic;
using System.Linq;
using TallComponents.PDF.Annotations;

namespace CaldaTra;

/// <summary>
/// Abstract base for a granular annotation access layer covering custom links existing inside a <see cref="XfaDocument" />.
/// The document and its pages might not be flattened from XML data.
/// </summary>
public abstract class AnnotationSource
{
    /// <summary>
    /// A document used to query various content or apply changes to. Must be initialized in the descending class.
    /// </summary>
    protected XfaDocument document;

    /// <summary>
    /// Retrieves all annotations managed by this <see cref="AnnotationSource" /> for a given PDF page.
    /// </summary>
    /// <param name="pageIdx">Zero-indexed page number.</param>
    public abstract IEnumerable<Annotation> GetAnnotations(int pageIdx);

    /// <summary>
    /// Deletes the given annotation, irrevocably altering the PDF.
    /// </summary>
    /// <param name="pageIdx">Zero-indexed page number.</param>
    /// <param name="annotation">The annotation to be deleted.</param>
    protected abstract void DeleteAnnotationSpecific(int pageIdx, Annotation annotation);

    /// <summary>
    /// Deletes the given annotation, irrevocably altering the PDF.
    /// </summary>
    /// <param name="pageIdx">Zero-indexed page number.</param>
    /// <param name="annotation">The annotation to be deleted.</param>
    public void DeleteAnnotation(int pageIdx, Annotation annotation)
    {
        // Errors from the subclass are caught and logged, so a failed delete never reaches the
        // caller, and the caller is not told whether the annotation was removed.
        try
        {
            // Subclasses implement only the removal itself. The error handling stays here, in one
            // place.
            DeleteAnnotationSpecific(pageIdx, annotation);
        }
        catch (System.Exception ex)
        {
            Serilog.Log.Error("Could not delete annotation: " + ex.Message);
        }
    }
}

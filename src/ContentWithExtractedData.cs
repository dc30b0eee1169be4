using System.Collections.Generic;

namespace CaldaTra;

/// <summary>
/// <see cref="ContentWithExtractedData"/> stores the information extracted from native PDF processing together with its <see cref="DocumentContent"/>.
/// </summary>
public class ContentWithExtractedData
{
    /// <summary>
    /// One inner list per page, with pages indexed from zero.
    /// </summary>
    public IList<IList<ExtractedShapeData>> ExtractedShapes { get; set; }
    /// <summary>
    /// One dictionary per page, keyed by the annotation's integer index.
    /// </summary>
    public IList<IDictionary<int, ExtractedAnnotationData>> ExtractedAnnotations { get; set; }

    public DocumentContent Content { get; set; } = new();
}

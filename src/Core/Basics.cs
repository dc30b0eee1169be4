using System;
using System.Collections.Generic;
using TallComponents.PDF.Annotations;
using TallComponents.PDF.Shapes;

namespace CaldaTra;

/// <summary>A point in viewer coordinates (top-left origin).</summary>
public readonly record struct Position(double X, double Y);

public record Dimensions
{
    public double Width { get; set; }
    public double Height { get; set; }
}

public class SpatialContext
{
    public float PageHeight { get; set; }
    public ShapeCollection RootShape { get; set; }
}

/// <summary>A library shape found while walking a page's shape tree, with where it was found.</summary>
public class ExtractedShapeData
{
    public Shape shape;
    public string id;
    public ShapeCollection parent;
    public int pageIdx;
    public int? ZIndex;
    public string widgetID;
}

public class ExtractedAnnotationData
{
    public Annotation Annotation { get; set; }
    public AnnotationSource AnnotationSource { get; set; }
}

public enum ChangeState { Unchanged, Uncertain, Changed }

public enum UpdateEventType { Click, MouseEnter, MouseExit, MouseUp, MouseDown, Enter, Exit, Change, Update }

public class UpdateParamaters
{
    public string Name { get; set; }
    public string Value { get; set; }
    public UpdateEventType EventType { get; set; }
}

/// <summary>The menu items a form script may ask for with app.execMenuItem; names as the scripts write them.</summary>
public enum MenuItem { Print, Save, SaveAs, Close, Open, Find, FirstPage, PrevPage, NextPage, LastPage, ZoomViewIn, ZoomViewOut, FitPage, FitWidth }

public enum FilePickerType { Open, Save }

public enum FileLaunchType { None, Default, Temp, View }

public enum MessageType { Information, Warning, Error }

public enum SubmissionFormat { Unknown, Xml, Html, Urlencoded, Pdf, Xdp, XfaDatasets, XfaFormDataFdf, XfaFormDataXfdf }

public enum SubmissionHttpMethod { Get, Post }

public class OpenOptions
{
    public bool WarnIfDocIsNotXFA { get; set; }
}

public class PrintParameters
{
    public bool DisplayPrintDialog { get; set; }
    public int StartPage { get; set; }
    public int EndPage { get; set; }
    public bool DisplayCancelDialog { get; set; }
    public bool ShrinkPage { get; set; }
    public bool PrintAsImage { get; set; }
    public bool PrintInReverseOrder { get; set; }
    public bool PrintAnnotations { get; set; }
}

public class NavigationParameters
{
    public NavigationType NavigationType { get; set; }
    public string Destination { get; set; }
    public string RadioButtonValue { get; set; }
    public int PageNumber { get; set; }
}

/// <summary>A match's box in viewer coordinates (top-left origin).</summary>
public class TextSearchTarget
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

public class TextSearchHit
{
    public int PageIndex { get; set; }
    public string PageLabel { get; set; }
    public string PreviewBefore { get; set; }
    public string PreviewMatch { get; set; }
    public string PreviewAfter { get; set; }
    public TextSearchTarget Target { get; set; }
}

public class EmbeddedFontInfo
{
    public string Id { get; set; }
    public string FamilyName { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool FromAppearance { get; set; }
}

/// <summary>Held by XfaDocument for ordering work on the document; nothing takes it yet, so it has no members.</summary>
public class FIFOLock
{
}

/// <summary>Details of one signature; XfaDocument names the type, no member is read yet.</summary>
public class SignatureDetails
{
}

/// <summary>Where a new markup's appearance comes from: the first markup on a page of another open document.</summary>
public class DocumentAppearanceSource
{
    public Native.INativeXfaAPI Document { get; set; }
    public int PageIndex { get; set; }
    public string SourcePdf { get; set; }
}

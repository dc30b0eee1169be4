/*
 * Opens the form file named by the first argument, then applies each later name=value argument to
 * it as an Update event. It then prints the document's summary, every widget, shape and annotation
 * per page, and the widget counts of the last change. It returns 1 when no argument is given or
 * the file cannot be opened, and 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using CaldaTra;

// Opens a JSON form through XfaDocument, sets the given fields, and prints what a viewer would show.
// Usage: dotnet run --project example -- <document.json> [name=value ...]
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <document.json> [name=value ...]");
    return 1;
}

var document = new XfaDocument();
// Each message box is printed and answered "Ok" at once, so the run needs no user. The handler is
// attached before Open, so it also covers any box raised while opening.
document.MessageBoxRequested += (sender, box) =>
{
    Console.WriteLine($"[message] {box.Title}: {box.Description}");
    document.OnMessageBoxResultReceived("Ok");
};
if (!document.Open(File.ReadAllBytes(args[0]), Path.GetFileName(args[0])))
{
    Console.Error.WriteLine("Could not open " + args[0]);
    return 1;
}

foreach (var assignment in args.Skip(1))
{
    // A count of 2 keeps any later '=' in the value, so "a=b=c" gives the name "a" and the value
    // "b=c". An argument without '=' sets that field to the empty string.
    var parts = assignment.Split('=', 2);
    document.UpdateWidgets(new UpdateParamaters { Name = parts[0], Value = parts.Length > 1 ? parts[1] : "", EventType = UpdateEventType.Update });
}

Console.WriteLine($"{document.GetFileName()}: {document.GetDocumentType()}, {document.GetNumPages()} page(s), {document.GetNumFields()} field(s)");
foreach (var page in document.GetContent().Pages)
{
    Console.WriteLine($"page {page.PageIndex}: {page.Width} x {page.Height}");
    foreach (var widget in page.Widgets.Added)
        Console.WriteLine($"  widget {widget.Name} ({widget.GetType().Name}) = {widget.Value}");
    foreach (var shape in page.Shapes.Added)
        Console.WriteLine($"  shape {shape.ID} ({shape.GetType().Name})");
    foreach (var annotation in page.Annotations.Added)
        Console.WriteLine($"  annotation {annotation.UID} ({annotation.GetType().Name}) {annotation.Contents}");
}
foreach (var page in document.LastChange().Pages)
    Console.WriteLine($"last change on page {page.PageIndex}: {page.Widgets.Updated.Count} widget(s) updated, {page.Widgets.Added.Count} added");
return 0;

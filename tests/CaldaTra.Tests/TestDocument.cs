using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaldaTra;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaldaTra.Tests;

/// <summary>Opens the shared test forms and records what the document asks of the viewer.</summary>
public static class TestDocument
{
    public static byte[] Bytes(string form) => File.ReadAllBytes(Path.Combine(System.AppContext.BaseDirectory, "Forms", form));

    public static XfaDocument Open(string form, List<MessageBoxEventArgs> messages = null, string answer = "Ok")
    {
        var document = new XfaDocument();
        document.MessageBoxRequested += (sender, args) =>
        {
            messages?.Add(args);
            document.OnMessageBoxResultReceived(answer);
        };
        // The warning is turned off so normal forms open quietly; any other message box gets the
        // given answer.
        Assert.True(document.Open(Bytes(form), form, new OpenOptions { WarnIfDocIsNotXFA = false }));
        return document;
    }

    /// <summary>
    /// Single throws if no page, or more than one, holds a widget with that name.
    /// </summary>
    public static BaseWidget Widget(XfaDocument document, string name) =>
        document.GetContent().Pages.SelectMany(p => p.Widgets.Added).Single(w => w.Name == name);

    public static void Update(XfaDocument document, string name, string value, UpdateEventType eventType = UpdateEventType.Update) =>
        document.UpdateWidgets(new UpdateParamaters { Name = name, Value = value, EventType = eventType });
}

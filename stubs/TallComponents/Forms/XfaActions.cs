// Stand-in for the TallComponents PDF library: XFA actions (scripts and submits) of fields and widgets.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.JavaScript.Scripting;

namespace TallComponents.PDF.Forms.Fields;

public class XfaActionCollection : Collection<XfaAction>
{
    [JsonIgnore] public Field Owner { get; set; }
    [JsonIgnore] public Widget OwnerWidget { get; set; }

    public void Execute(XfaActionArgs args)
    {
        var field = Owner ?? OwnerWidget?.Field;
        var document = field?.Document;
        var run = new ScriptRun(document?.ScriptFactory, document, field, args ?? new XfaActionArgs());
        foreach (var action in this.ToList())
        {
            if (action.Submit != null && document != null)
                document.Fields.RaiseXfaSubmit(new XfaSubmitEventArgs
                {
                    Target = action.Submit.Target,
                    Format = action.Submit.Format,
                    TextEncoding = action.Submit.TextEncoding,
                    XdpContent = ScriptRun.DataXmlText(document, true)
                });
            else if (!string.IsNullOrEmpty(action.Script))
                run.Run(action.Script);
        }
        run.Finish();
    }
}

[JsonConverter(typeof(XfaActionConverter))]
public class XfaAction
{
    public string Script { get; set; }
    public XfaSubmitAction Submit { get; set; }
}

public class XfaSubmitAction
{
    public string Target { get; set; }
    public XfaSubmitFormat Format { get; set; }
    public XfaTextEncoding TextEncoding { get; set; }
}

public class XfaActionArgs
{
    public string PrevText { get; set; }
    public string Change { get; set; }
    public string FullText { get; set; }
    public string NewText { get; set; }
    public int SelStart { get; set; }
    public int SelEnd { get; set; }
}

// In JSON an action is either its script text or {"submit": {"target", "format", "textEncoding"}}.
internal class XfaActionConverter : JsonConverter<XfaAction>
{
    private static readonly JsonSerializerOptions Inner = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private class Wrapper { public XfaSubmitAction Submit { get; set; } }

    public override XfaAction Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.String
            ? new XfaAction { Script = reader.GetString() }
            : new XfaAction { Submit = JsonSerializer.Deserialize<Wrapper>(ref reader, Inner)?.Submit };

    public override void Write(Utf8JsonWriter writer, XfaAction value, JsonSerializerOptions options)
    {
        if (value.Submit == null) writer.WriteStringValue(value.Script);
        else JsonSerializer.Serialize(writer, new Wrapper { Submit = value.Submit }, Inner);
    }
}

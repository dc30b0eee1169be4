using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using CaldaTra.Native.Pdfkit;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra;

/// <summary>Builds what a form submission sends: its target, method and body in the asked format.</summary>
public class DocumentSubmission
{
    public enum TextEncoding { Utf8, Utf16 }

    public class SubmitParams
    {
        public string Target { get; set; }
        public SubmissionHttpMethod HttpMethod { get; set; } = SubmissionHttpMethod.Post;
        public SubmissionFormat Format { get; set; }
        public bool IncludeEmpty { get; set; }
        public TextEncoding TextEncoding { get; set; }
        public string XdpContent { get; set; }
    }

    public class SubmitResult
    {
        public string Target { get; set; }
        public SubmissionHttpMethod HttpMethod { get; set; }
        public string ContentType { get; set; }
        public byte[] Body { get; set; }
    }

    private readonly PdfKitDocProxy docProxy;

    public DocumentSubmission(PdfKitDocProxy docProxy)
    {
        this.docProxy = docProxy;
    }

    public SubmitResult ExtractSubmitData(SubmitParams submitParams)
    {
        Encoding encoding = submitParams.TextEncoding == TextEncoding.Utf16 ? Encoding.Unicode : Encoding.UTF8;
        var values = docProxy.Fields.OfType<ValueField>()
            .Where(f => submitParams.IncludeEmpty || !string.IsNullOrEmpty(f.Value))
            .Select(f => (Name: f.FullName, Value: f.Value ?? ""))
            .ToList();
        string Xml(string name, string value) => $"<{name}>{SecurityElement.Escape(value)}</{name}>";
        string datasets = "<form1>" + string.Concat(values.Select(v => Xml(v.Name.Substring(v.Name.LastIndexOf('.') + 1), v.Value))) + "</form1>";

        (string contentType, string text) = submitParams.Format switch
        {
            SubmissionFormat.Pdf => ("application/pdf", null),
            SubmissionFormat.Xdp => ("application/vnd.adobe.xdp+xml", submitParams.XdpContent),
            SubmissionFormat.Xml or SubmissionFormat.XfaDatasets => ("text/xml", datasets),
            SubmissionFormat.Html or SubmissionFormat.Urlencoded => ("application/x-www-form-urlencoded",
                string.Join("&", values.Select(v => WebUtility.UrlEncode(v.Name) + "=" + WebUtility.UrlEncode(v.Value)))),
            SubmissionFormat.XfaFormDataFdf => ("application/vnd.fdf",
                "%FDF-1.2\n1 0 obj\n<< /FDF << /Fields [" + string.Concat(values.Select(v => $"<< /T ({FdfEscape(v.Name)}) /V ({FdfEscape(v.Value)}) >>")) + "] >> >>\nendobj\ntrailer\n<< /Root 1 0 R >>\n%%EOF\n"),
            SubmissionFormat.XfaFormDataXfdf => ("application/vnd.adobe.xfdf",
                "<?xml version=\"1.0\" encoding=\"" + encoding.WebName + "\"?><xfdf xmlns=\"http://ns.adobe.com/xfdf/\"><fields>"
                + string.Concat(values.Select(v => $"<field name=\"{SecurityElement.Escape(v.Name)}\"><value>{SecurityElement.Escape(v.Value)}</value></field>")) + "</fields></xfdf>"),
            _ => throw new NotSupportedException("Unknown submission format: " + submitParams.Format),
        };

        return new SubmitResult
        {
            Target = submitParams.Target,
            HttpMethod = submitParams.HttpMethod,
            ContentType = contentType,
            Body = text == null ? docProxy.GetBinary() : encoding.GetBytes(text),
        };
    }

    private static string FdfEscape(string text) => text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
}

/*
 * Builds the data a form submission sends from the value fields of the document behind
 * PdfKitDocProxy. Empty values are dropped unless IncludeEmpty is set. The format picks the
 * content type and a text body, either a datasets XML tree, urlencoded pairs, FDF, XFDF, or the
 * given XDP. Pdf sends the document's own bytes instead of text. The chosen encoding turns the
 * text into bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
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
        /// <summary>
        /// XdpContent is sent as-is for the Xdp format; every other format ignores it.
        /// </summary>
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
        // Utf16 maps to Encoding.Unicode, which is little-endian. The same encoding's web name is
        // written into the XFDF declaration.
        Encoding encoding = submitParams.TextEncoding == TextEncoding.Utf16 ? Encoding.Unicode : Encoding.UTF8;
        // Only ValueField fields count. When IncludeEmpty lets a null value through, it is sent as
        // "".
        var values = docProxy.Fields.OfType<ValueField>()
            .Where(f => submitParams.IncludeEmpty || !string.IsNullOrEmpty(f.Value))
            .Select(f => (Name: f.FullName, Value: f.Value ?? ""))
            .ToList();
        string datasets = DataXml(values).ToString(SaveOptions.DisableFormatting);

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

    /// <summary>
    /// The values as XML: each dotted part of a full name is an element, SOM indexes such as [0] dropped. The one
    /// subform all names start with is the root; values without one share a form1 root.
    /// </summary>
    private static XElement DataXml(IEnumerable<(string Name, string Value)> values)
    {
        // Example: "form1[0].address[0].city" becomes the parts form1, address and city, which
        // nest under this root. At the end the single child form1 has children, so it becomes the
        // returned root. A lone undotted "name" stays under this form1 element.
        var data = new XElement("form1");
        foreach (var (name, value) in values)
        {
            // EncodeLocalName escapes characters that XML names do not allow, so each part becomes
            // a legal element name.
            var parts = Regex.Replace(name, @"\[\d+\]", "").Split('.').Select(XmlConvert.EncodeLocalName).ToList();
            var parent = data;
            foreach (var part in parts.SkipLast(1))
            {
                // An existing element of that name is reused. With indexes dropped, repeated
                // instances such as item[0] and item[1] merge into one element.
                var child = parent.Element(part);
                if (child == null) parent.Add(child = new XElement(part));
                parent = child;
            }
            // Leaves are always added, never merged, so two values with the same stripped name
            // become sibling elements.
            parent.Add(new XElement(parts[^1], value));
        }
        return data.Elements().Count() == 1 && data.Elements().First().HasElements ? data.Elements().First() : data;
    }

    /// <summary>
    /// Backslashes are escaped first, so the backslashes added before parentheses are not doubled.
    /// </summary>
    private static string FdfEscape(string text) => text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
}

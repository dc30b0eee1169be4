/*
 * Adapts the scripting engine's document object so that data-object import, attachment export and
 * form submission go through an IXfaHostDocument. When a script gives no path, import asks the
 * host for a file and rewrites the chosen path into slash-separated form. Import reports every
 * failure as false instead of throwing. Export and submission translate the engine's enums into
 * the host's types and throw for values they do not map.
 */
using System;
using System.IO;
using Serilog;
using TallComponents.PDF;
using TallComponents.PDF.Actions;
using TallComponents.PDF.JavaScript.Scripting;
using TCSubmissionFormat = TallComponents.PDF.Actions.SubmitFormat;

namespace CaldaTra;

public class CustomJSDoc : Doc
{
    private readonly IXfaHostDocument doc;

    protected internal CustomJSDoc(Document document, IXfaHostDocument doc) : base(document)
    {
        this.doc = doc;
    }

    protected override bool ImportDataObject(string name, string path, string cryptFilter)
    {
        if (path is null)
        {
            // The picker offers all files; a null or empty result means nothing was chosen, and
            // the import fails with false.
            var newPath = doc.RequestFilePicker(FilePickerType.Open, "All Files (*.*)|*.*", false, true);
            if (newPath is null || newPath.Count == 0)
                return false;
            // Strips leading separators and turns the platform separator into forward slashes; on
            // Windows, C:\dir\file becomes C:/dir/file here and then /c/dir/file below, with the
            // drive letter lowercased.
            path = newPath[0].TrimStart(Path.DirectorySeparatorChar, '/').Replace(Path.DirectorySeparatorChar, '/');
            // Convert Windows drive paths "C:\dir\file" to Unix-style "/c/dir/file".
            if (path.Length >= 2 && path[1] == ':')
            {
                var driveLetter = path.Substring(0, 1).ToLower();
                path = "/" + driveLetter + path.Substring(2);
            }
        }

        // Exceptions from the base import are logged by kind and become a false result, so the
        // script never sees them as exceptions.
        try
        {
            return base.ImportDataObject(name, path, cryptFilter);
        }
        catch (IOException ex)
        {
            Log.Error(ex, "File is currently opened: {Filename}", path);
        }
        catch (ArgumentException ex)
        {
            Log.Error(ex, "No file was selected.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unexpected error. See stacktrace for details:");
        }

        return false;
    }
    
    protected override void ExportDataObject(EmbeddedFile embeddedFile, bool allowAuthorization, int launchType)
    {
        
        // Only launch types 0, 1 and 2 are mapped; any other value throws to the caller.
        var type = launchType switch
        {
            0 => FileLaunchType.Default,
            1 => FileLaunchType.Temp,
            2 => FileLaunchType.View,
            _ => throw new ArgumentOutOfRangeException()
        };

        // The third argument is true for Temp and View and false for Default.
        doc.OpenAttachment(embeddedFile, allowAuthorization, type != FileLaunchType.Default, type, false);
    }
    
    /// <summary>
    /// Submit a document to the specified URL.
    /// </summary>
    protected override void SubmitForm(SubmitFormOptions options)
    {
        // Converts TallComponents enums to message ones
        var submissionParams = new DocumentSubmission.SubmitParams
        {
            HttpMethod = options.HttpGet ? SubmissionHttpMethod.Get : SubmissionHttpMethod.Post,
            Format = options.SubmitAs switch
            {
                TCSubmissionFormat.Xml => SubmissionFormat.Xml,
                TCSubmissionFormat.Html => SubmissionFormat.Html,
                TCSubmissionFormat.Unknown => SubmissionFormat.Unknown,
                TCSubmissionFormat.Fdf => SubmissionFormat.XfaFormDataFdf,
                TCSubmissionFormat.PDF => SubmissionFormat.Pdf,
                TCSubmissionFormat.XfdfFormat => SubmissionFormat.XfaFormDataXfdf,
                _ => throw new ArgumentOutOfRangeException()
            },
            Target = options.URL,
            IncludeEmpty = options.IncludeEmpty
        };

        // The format switch above throws ArgumentOutOfRangeException for any SubmitAs value it
        // does not list, before anything is sent.
        doc.SubmitDocument(submissionParams);
    }
}

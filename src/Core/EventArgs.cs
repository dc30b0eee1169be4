/*
 * Event argument types for viewer requests and document-state changes. The first five carry no
 * data; the others only hold values given at construction or through their setters.
 */
using System;
using System.Collections.Generic;

namespace CaldaTra;

public class DocumentOpenedEventArgs : EventArgs { }

public class DocumentFailedToOpenEventArgs : EventArgs { }

public class DocumentClosedEventArgs : EventArgs { }

public class SignaturesListArgs : EventArgs { }

public class DocumentSignedArgs : EventArgs { }

public class DocumentUpdatedEventArgs : EventArgs
{
    public DocumentUpdatedEventArgs(bool contentChanged) { ContentChanged = contentChanged; }
    public bool ContentChanged { get; }
}

public class DocumentPagesRequestedEventArgs : EventArgs
{
    /// <summary>
    /// Gives a page range as a start and a count, the same pair INativeXfaAPI.RequestPages takes;
    /// neither value is checked.
    /// </summary>
    public DocumentPagesRequestedEventArgs(int firstPage, int numPages)
    {
        FirstPage = firstPage;
        NumPages = numPages;
    }
    public int FirstPage { get; }
    public int NumPages { get; }
}

public class SendFileEventArgs : EventArgs
{
    /// <summary>
    /// Holds the same values IAttachmentOpener.OpenAttachment receives, all read-only once
    /// constructed.
    /// </summary>
    public SendFileEventArgs(string path, string fileData, bool allowAuthorization, bool warnIfNotPdf, FileLaunchType launchType)
    {
        Path = path;
        FileData = fileData;
        AllowAuthorization = allowAuthorization;
        WarnIfNotPdf = warnIfNotPdf;
        LaunchType = launchType;
    }
    public string Path { get; }
    /// <summary>A data URI with the file's content when it was serialized, else null.</summary>
    public string FileData { get; }
    public bool AllowAuthorization { get; }
    public bool WarnIfNotPdf { get; }
    public FileLaunchType LaunchType { get; }
}

public class DocumentNavigationEventArgs : EventArgs
{
    public NavigationParameters NavigationParameters { get; set; }
}

public class ExecuteMenuItemEventArgs : EventArgs
{
    public MenuItem MenuItem { get; set; }
}

/// <summary>
/// Description holds the dialog tree that IXfaHostDocument.RequestExecDialog is given.
/// </summary>
public class ExecDialogEventArgs : EventArgs
{
    public DialogDescription Description { get; set; }
}

/// <summary>
/// Its four properties mirror the parameters of IXfaHostDocument.RequestMessageBox.
/// </summary>
public class MessageBoxEventArgs : EventArgs
{
    public IList<string> ButtonLabels { get; set; }
    public string Description { get; set; }
    public string Title { get; set; }
    public string Type { get; set; }
}

public class SubmissionEventArgs : EventArgs
{
    public DocumentSubmission.SubmitResult SubmitResult { get; set; }
}

/// <summary>
/// Mirrors the parameters of IXfaHostDocument.RequestFilePicker.
/// </summary>
public class FilePickerRequestedEventArgs : EventArgs
{
    public string Filter { get; set; }
    public bool AllowMultipleFiles { get; set; }
    public bool AllowAllFilesFilter { get; set; }
    public FilePickerType Type { get; set; }
}

/// <summary>
/// Mirrors IXfaHostDocument.NotifyRuntimeHighlightChanged; Color is kept as the string given.
/// </summary>
public class RuntimeHighlightChangedEventArgs : EventArgs
{
    public bool Enabled { get; set; }
    public string Color { get; set; }
}

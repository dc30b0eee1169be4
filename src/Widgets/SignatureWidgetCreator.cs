/*
 * Turns a PDF signature field into a signature-widget message and applies viewer updates to it.
 * The signer name is sent as Value only while the field is signed. Update signs, re-signs or
 * clears the field, and raises DocumentSigned only after a signing.
 */
using System;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra;

/// <summary>A non-empty value signs the field with that signer name; an empty value clears the signature.</summary>
public class SignatureWidgetCreator : WidgetCreator
{
    /// <summary>Raised after a field was signed; the sender is the signed field.</summary>
    public static event EventHandler<DocumentSignedArgs> DocumentSigned;

    public override BaseWidget CreateSpecific(Page page, Widget widget)
    {
        var field = widget.Field as SignatureField;
        return new SignatureWidget
        {
            Name = field.FullName,
            Value = field.IsSigned ? field.SignerName : null,
            Tooltip = field.ToolTip,
            SignatureData = new SignatureData { Signed = field.IsSigned, SignerName = field.SignerName, SigningTime = field.SigningTime },
            Visuals = new BaseVisualSettings()
        };
    }

    public override bool Update(Field field, UpdateParamaters updateParameters)
    {
        var signatureField = field as SignatureField;
        if (string.IsNullOrEmpty(updateParameters.Value))
        {
            // Clearing an unsigned field reports no change.
            if (!signatureField.IsSigned) return false;
            signatureField.ClearSignature();
            return true;
        }
        // The same signer on a signed field is no change; a different name signs the field again
        // over the existing signature.
        if (signatureField.IsSigned && signatureField.SignerName == updateParameters.Value) return false;
        signatureField.Sign(updateParameters.Value);
        DocumentSigned?.Invoke(signatureField, new DocumentSignedArgs());
        return true;
    }
}

/*
 * Supplies the scripting engine with host-aware XFA host, document, app and SOAP objects. Each
 * Create call returns a new factory. Each factory builds each object on first request and returns
 * that same instance afterward, so every object shares the one IXfaHostDocument given at
 * construction.
 */
using TallComponents.PDF;
using TallComponents.PDF.JavaScript.Scripting;
using TallComponents.PDF.JavaScript.Scripting.Soap;

namespace CaldaTra;

/// <summary>
/// <see cref="JavaScriptFactory"/> is basically a constructor for the different JavaScript handlers, layering it with our custom ones.
/// </summary>
public class WelvitorHostManager
{
    private IXfaHostDocument doc;
    public WelvitorHostManager(IXfaHostDocument doc)
    {
        this.doc = doc;
    }

    public JavaScriptFactory Create()
    {
        return new WelvitorJSFactory(doc);
    }
}

public class WelvitorJSFactory:JavaScriptFactory
{
    private readonly IXfaHostDocument doc;
    public WelvitorJSFactory(IXfaHostDocument doc)
    {
        this.doc = doc;
    }
    
    private CaldaTraHost xfaHost;
    protected override XFAHost CreateXFAHost()
    {
        if (xfaHost is null)
        { 
            xfaHost = new CaldaTraHost(doc);
        }
        return xfaHost;
    }
    
    private CustomJSDoc jsDoc;
    protected override Doc CreateDoc(Document document)
    {
        // Only the first Document passed in is used; later calls get the object built for it, even
        // with a different Document.
        if (jsDoc is null)
        {
            jsDoc = new CustomJSDoc(document, doc);
        }
        return jsDoc;
    }
    
    private WelvitorJSApp welvitorJSApp;
    protected override App CreateApp()
    {
        if (welvitorJSApp is null)
        {
            welvitorJSApp = new WelvitorJSApp(doc);
        }
        return welvitorJSApp;
    }
    
    private Soap soap;
    protected override Soap CreateSoap()
    {
        if(soap is null)
        {
            soap = new WelvitorSoap();
        }
        return soap;
    }
}

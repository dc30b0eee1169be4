// Stand-in for the TallComponents PDF library: the scripts' SOAP object (no web-service calls here).
namespace TallComponents.PDF.JavaScript.Scripting.Soap;

public class Soap
{
}

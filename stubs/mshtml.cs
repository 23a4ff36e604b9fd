// Stand-in for the mshtml interop assembly, which no registry here serves: the browser's document
// interfaces as the program uses them. Each is IDispatch itself, so a cast of the WebBrowser's
// document or element succeeds and every member is called late-bound by its name.
using System.Runtime.InteropServices;

namespace mshtml
{
    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface HTMLDocument
    {
        IHTMLElementCollection getElementsByName(string v);
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElementCollection
    {
        int length { get; }

        object item(object name, object index);
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLOptionButtonElement
    {
        bool @checked { get; }
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElement
    {
        string id { get; }
    }
}

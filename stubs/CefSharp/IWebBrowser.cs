// Stand-in for CefSharp's IWebBrowser (no browser engine): only the members the plug-in uses.
namespace CefSharp
{
    /// <summary>
    /// The browser as the plug-in sees it: the address shown, loading another one, and the objects
    /// the page can call.
    /// </summary>
    public interface IWebBrowser
    {
        /// <summary>The address currently loaded.</summary>
        string Address { get; }

        /// <summary>Loads the given address.</summary>
        void Load(string url);

        /// <summary>The objects registered for the page, by name.</summary>
        JavascriptObjectRepository JavascriptObjectRepository { get; }
    }
}

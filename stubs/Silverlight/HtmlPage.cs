// Stand-in for Silverlight's System.Windows.Browser (HtmlPage, HtmlWindow, ScriptObject): the page that hosts the
// screen and its script objects. There is no browser here, so the window starts with no properties; what the host
// page would hold (Xrm.Page.context ...) is set with SetProperty, and a function is a property whose value is a
// Func<object[], object>. The page's script engine is its "eval" function: Eval hands it the script.
using System.Collections.Generic;

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlWindow Window { get; } = new HtmlWindow();
    }

    public class HtmlWindow : ScriptObject
    {
        public object Eval(string code)
        {
            return Invoke("eval", code);
        }
    }

    public class ScriptObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public object GetProperty(string name)
        {
            object value;
            return _properties.TryGetValue(name, out value) ? value : null;
        }

        public void SetProperty(string name, object value)
        {
            _properties[name] = value;
        }

        public object Invoke(string name, params object[] args)
        {
            Func<object[], object> function = GetProperty(name) as Func<object[], object>;
            if (function == null)
            {
                throw new InvalidOperationException("The script object has no function '" + name + "'.");
            }
            return function(args);
        }
    }
}

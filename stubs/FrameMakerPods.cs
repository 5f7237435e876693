// Stand-in for FrameMaker's WPF pods: its XML editor and the task interfaces that the pods call on the wrapper.
using System.Collections.Generic;
using ActiproSoftware.Text.Languages.Xml;
using Adobe.FrameMaker.FMWPFUtils;

namespace Adobe.FrameMaker
{
    public class XmlEditor
    {
        public XmlEditor(IXmlEntityResolver entityResolver, IFsaManager fsaManager)
        {
            EntityResolver = entityResolver;
            FsaManager = fsaManager;
        }

        public IXmlEntityResolver EntityResolver { get; }
        public IFsaManager FsaManager { get; }
    }
}

namespace Adobe.FrameMaker.FMWPFUtils
{
    public interface IFMUtilsTaskExecuter
    {
        string GetActiveDocPath();
        int GetActiveDocIntProp(string prop);
        string GetActiveDocStringProp(string prop);
        int GetActiveSessionIntProp(string prop);
        string GetActiveSessionStringProp(string prop);
        void LogString(string message);
    }
}

namespace Adobe.FrameMaker.XPathEvaluator
{
    public interface IFMInternalTaskExecuter : IFMUtilsTaskExecuter
    {
        XmlEditor GetEditor(string path, bool openDoc);
        void GetActiveXmlEditorsAndDocPaths(IList<XmlEditor> xmlEditors, IList<string> activeDocPaths);
        bool IsAutoSuggestValid();
    }
}

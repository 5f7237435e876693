using System.Collections.Generic;
using ActiproSoftware.Text.Languages.Xml;
using ManagedCode.EntityResolver;
using ManagedCode.Fsa;
using XPathEvaluatorWrapperManaged.Tasker;
using Adobe.FrameMaker;
using Adobe.FrameMaker.XPathEvaluator;

namespace ManagedCode
{
    public static class Globals
    {
        public static IDictionary<uint, XmlEditor> Editors = new Dictionary<uint, XmlEditor>();
        public static IDictionary<XmlEditor, long> XmlDocs = new Dictionary<XmlEditor, long>();
    }
}

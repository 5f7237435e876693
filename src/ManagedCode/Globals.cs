/*
 * Holds two static maps shared across the wrapper and the entry point the host calls. Start
 * registers a cleanup handler that runs on domain unload or process exit, then returns a fresh
 * Tasker as the task executer.
 */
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

    public static class XPathEvaluatorWrapper
    {
        // The call FrameMaker makes when it loads the wrapper.
        public static IFMInternalTaskExecuter Start()
        {
            // The handler disposes each registered editor's EntityResolver before clearing both
            // maps, because once cleared those resolvers can no longer be reached through Globals.
            CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(delegate
            {
                foreach (XmlEditor editor in Globals.Editors.Values)
                    editor.EntityResolver.Dispose();
                Globals.Editors.Clear();
                Globals.XmlDocs.Clear();
            });
            return new Tasker();
        }
    }
}

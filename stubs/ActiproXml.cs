// Stand-in for FrameMaker's build of Actipro's XML language (ActiproSoftware.Text.Languages.Xml), which no registry
// serves: the interfaces that the wrapper implements, with the members that the host calls.
using System;

namespace ActiproSoftware.Text.Languages.Xml
{
    public unsafe interface IXmlEntityResolver : IDisposable
    {
        void SetAppName(byte* appName);
        byte* GetAppName();
        byte* GetSrcDir();
        string ResolveUri(string baseUri, string relativeUri);
    }

    public interface IFsa
    {
        void Compile(string wRegex);
    }

    public interface IFsaManager
    {
        IFsa CreateFsa();
        void DestroyFsa(IFsa fsa);
    }
}

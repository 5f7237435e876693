/*
 * Drives the wrapper through IFMInternalTaskExecuter against the in-memory FrameMakerSession. The
 * tests check editors, property lookup by name, the list of open documents, console logging, the
 * string helpers, the auto-suggest flag, FSA lifetime, the entity resolver and module cleanup.
 * Each test makes its own temporary files, but the session's static state and Globals persist from
 * test to test. For that reason the assertions look only at the newest entries or compare against
 * a count taken first. Native strings the wrapper hands back are read and freed through
 * TakeString.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ActiproSoftware.Text.Languages.Xml;
using Adobe.FrameMaker;
using Adobe.FrameMaker.XPathEvaluator;
using CrtImplementationDetails;
using ManagedCode;
using Xunit;

// FrameMaker's stand-in is one session: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class WrapperTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so Start runs once per test while the session
    /// behind it stays shared.
    /// </summary>
    private readonly IFMInternalTaskExecuter m_tasker = XPathEvaluatorWrapper.Start();

    private static string NewFile(string name = "doc.xml")
    {
        // A fresh temporary directory for every file keeps two files from ever sharing a
        // directory, which the ResolveUri test relies on.
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllText(path, "<doc/>");
        return path;
    }

    /// <summary>
    /// Property 51 of the session, object 0, holds the active document's id.
    /// </summary>
    private static uint ActiveDoc() { return FrameMakerSession.F_ApiViewGetId(0, 0, 51); }

    /// <summary>
    /// Reads a string and then frees it, for buffers whose ownership passes to the caller.
    /// </summary>
    private static string TakeString(byte* value)
    {
        string result = extns.FramePointerToStringUnicode(value);
        extns.F_Free(value);
        return result;
    }

    [Fact]
    public void GetEditorOpensTheFileMakesItActiveAndKeepsOneEditorForIt()
    {
        string first = NewFile(), second = NewFile();
        XmlEditor editor = m_tasker.GetEditor(first, true);
        Assert.Equal(Path.GetDirectoryName(first), TakeString(editor.EntityResolver.GetSrcDir()));
        m_tasker.GetEditor(second, true);
        Assert.Equal(second, m_tasker.GetActiveDocPath());
        // false means the file is not opened. first is already open, so its existing editor comes
        // back and first becomes the active document again.
        Assert.Same(editor, m_tasker.GetEditor(first, false));
        Assert.Equal(first, m_tasker.GetActiveDocPath());
        // A file that exists but is not open gives null when openDoc is false.
        Assert.Null(m_tasker.GetEditor(NewFile(), false));
        Assert.Null(m_tasker.GetEditor(first + ".missing", true));
        Assert.Null(m_tasker.GetEditor("", true));
    }

    [Fact]
    public void PropertiesByNameAndTheLabelWhereTheDocumentHasNoPath()
    {
        string path = NewFile("chapter.xml");
        m_tasker.GetEditor(path, true);
        Assert.Equal(path, m_tasker.GetActiveDocStringProp("Name"));
        Assert.Equal("chapter.xml", m_tasker.GetActiveDocStringProp("Label"));
        // 17 is the major version the session is seeded with.
        Assert.Equal(17, m_tasker.GetActiveSessionIntProp("VersionMajor"));
        Assert.Equal(0, m_tasker.GetActiveDocIntProp("Unknown"));
        Assert.Null(m_tasker.GetActiveDocStringProp("Unknown"));
        Assert.Null(m_tasker.GetActiveSessionStringProp("Unknown"));
        // Clearing property 20, the path, should make GetActiveDocPath fall back to the label.
        FrameMakerSession.Set(ActiveDoc(), 20, "");
        Assert.Equal("chapter.xml", m_tasker.GetActiveDocPath());
    }

    [Fact]
    public void GetActiveXmlEditorsAndDocPathsListsTheOpenDocumentsLastOpenedFirst()
    {
        string first = NewFile(), second = NewFile();
        XmlEditor firstEditor = m_tasker.GetEditor(first, true), secondEditor = m_tasker.GetEditor(second, true);
        var editors = new List<XmlEditor>();
        var paths = new List<string>();
        m_tasker.GetActiveXmlEditorsAndDocPaths(editors, paths);
        // Only the first two entries are checked, since documents from earlier tests stay open.
        // The session puts each new document at the head of its list, so newest comes first.
        Assert.Equal(new[] { secondEditor, firstEditor }, editors.GetRange(0, 2));
        Assert.Equal(new[] { second, first }, paths.GetRange(0, 2));
    }

    [Fact]
    public void LogStringReachesFrameMakersConsole()
    {
        m_tasker.LogString("XPath: 3 nodes");
        // ^1 takes the last console line, since output from earlier tests remains.
        Assert.Equal("XPath: 3 nodes", FrameMakerSession.ConsoleLines[^1]);
    }

    [Fact]
    public void StringHelpersRoundTripNonAsciiText()
    {
        // Covers multi-byte UTF-8: "Ü" takes 2 bytes, and "—" and "章" take 3 each.
        Assert.Equal("Kapitel Ü — 章", TakeString(extns.StringToFramePointerUnicode("Kapitel Ü — 章")));
    }

    [Fact]
    public void AutoSuggestIsNotValidWhileTrackTextEditsIsOn()
    {
        m_tasker.GetEditor(NewFile(), true);
        // A new document has no property 2332, so auto-suggest starts out valid.
        Assert.True(m_tasker.IsAutoSuggestValid());
        FrameMakerSession.Set(ActiveDoc(), 2332, 1);
        Assert.False(m_tasker.IsAutoSuggestValid());
    }

    [Fact]
    public void ACompiledFsaLivesInFrameMakerUntilDestroyed()
    {
        IFsaManager fsaManager = m_tasker.GetEditor(NewFile(), true).FsaManager;
        // The count is taken first, so FSAs left alive elsewhere do not affect the check.
        int before = FrameMakerSession.LiveFsaCount;
        IFsa fsa = fsaManager.CreateFsa();
        fsa.Compile("(title, para+)");
        Assert.Equal(before + 1, FrameMakerSession.LiveFsaCount);
        fsaManager.DestroyFsa(fsa);
        Assert.Equal(before, FrameMakerSession.LiveFsaCount);
    }

    [Fact]
    public void ResolverKeepsACopyOfItsAppNameAndNullOrEmptyLeavesNone()
    {
        IXmlEntityResolver resolver = m_tasker.GetEditor(NewFile(), true).EntityResolver;
        byte* name = extns.StringToFramePointerUnicode("Structured");
        resolver.SetAppName(name);
        // The name is freed right after SetAppName, so the read below passes only if the resolver
        // copied it.
        extns.F_Free(name);
        Assert.Equal("Structured", extns.FramePointerToStringUnicode(resolver.GetAppName()));
        byte* empty = extns.StringToFramePointerUnicode("");
        // An empty name is expected to leave no name at all, just as null does.
        resolver.SetAppName(empty);
        extns.F_Free(empty);
        Assert.True(resolver.GetAppName() == null);
        resolver.SetAppName(null);
        Assert.True(resolver.GetAppName() == null);
        // Unlike GetActiveDocPath, which falls back to the label, the source directory is expected
        // to be null once the path is cleared.
        FrameMakerSession.Set(ActiveDoc(), 20, "");
        Assert.True(resolver.GetSrcDir() == null);
    }

    [Fact]
    public void ModuleCleanupRunsHandlersLastRegisteredFirstAndEmptiesGlobals()
    {
        m_tasker.GetEditor(NewFile(), true);
        var order = new List<int>();
        ModuleUninitializer._ModuleUninitializer.AddHandler((source, arguments) => order.Add(1));
        ModuleUninitializer._ModuleUninitializer.AddHandler((source, arguments) => order.Add(2));
        // SingletonDomainUnload is non-public, so reflection calls it with a null sender and
        // EventArgs.Empty.
        typeof(ModuleUninitializer).GetMethod("SingletonDomainUnload", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(ModuleUninitializer._ModuleUninitializer, new object[] { null, EventArgs.Empty });
        // Handlers are expected to run last registered first.
        Assert.Equal(new[] { 2, 1 }, order);
        Assert.Empty(Globals.Editors);
        Assert.Empty(Globals.XmlDocs);
    }

    [Fact]
    public void ResolveUriTakesARelativeEntityAgainstTheBaseUriOrTheDocumentsDirectory()
    {
        string path = NewFile(), moved = NewFile();
        IXmlEntityResolver resolver = m_tasker.GetEditor(path, true).EntityResolver;
        string directory = Path.GetDirectoryName(path), movedDirectory = Path.GetDirectoryName(moved);
        // A null base resolves against the document's own directory.
        Assert.Equal(Path.Combine(directory, "chapter.ent"), resolver.ResolveUri(null, "chapter.ent"));
        Assert.Equal(Path.Combine(movedDirectory, "chapter.ent"), resolver.ResolveUri(moved, "chapter.ent"));
        // An absolute relative URI is expected back unchanged.
        Assert.Equal(moved, resolver.ResolveUri(path, moved));
        // Changing the document's path changes the result, so the resolver must read the path on
        // each call.
        FrameMakerSession.Set(ActiveDoc(), 20, moved);
        Assert.Equal(Path.Combine(movedDirectory, "chapter.ent"), resolver.ResolveUri(null, "chapter.ent"));
    }
}

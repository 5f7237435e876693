// Does FrameMaker's part: loads the wrapper, opens each file through it, and prints what each of its jobs answers.
// Usage: dotnet run --project example -- APPNAME FILE...
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using ActiproSoftware.Text.Languages.Xml;
using Adobe.FrameMaker;
using ManagedCode;

// Needs the app name plus at least one file. With fewer arguments it prints the usage and exits
// with code 1.
if (args.Length < 2)
{
    Console.WriteLine("usage: dotnet run --project example -- APPNAME FILE...");
    return 1;
}
var tasker = XPathEvaluatorWrapper.Start();
var editors = new List<XmlEditor>();
unsafe
{
    // The app name is pinned only inside this block, yet GetAppName is read after the block ends.
    // That works only because the resolver keeps its own copy, as the tests expect.
    fixed (byte* appName = Encoding.UTF8.GetBytes(args[0] + "\0"))
    {
        // args[1..] skips the app name, which is args[0].
        foreach (string path in args[1..])
        {
            // true lets GetEditor open the file. A file that does not exist gives null, so it is
            // reported and skipped.
            XmlEditor editor = tasker.GetEditor(path, true);
            Console.WriteLine($"GetEditor({path}): {(editor == null ? "none" : "an XML editor")}");
            if (editor == null) continue;
            editor.EntityResolver.SetAppName(appName);
            editors.Add(editor);
        }
    }
}
// The active document is the file opened last in the loop above.
Console.WriteLine($"Active document: path {tasker.GetActiveDocPath()}, Label {tasker.GetActiveDocStringProp("Label")}, Name {tasker.GetActiveDocStringProp("Name")}");
Console.WriteLine($"Session VersionMajor: {tasker.GetActiveSessionIntProp("VersionMajor")}");
var openEditors = new List<XmlEditor>();
var openPaths = new List<string>();
tasker.GetActiveXmlEditorsAndDocPaths(openEditors, openPaths);
Console.WriteLine($"Open XML editors ({openEditors.Count}): {string.Join(", ", openPaths)}");
foreach (XmlEditor editor in editors)
{
    unsafe
    {
        // GetSrcDir hands back a buffer the caller owns, so it is freed below. The app name
        // pointer is not freed because the resolver keeps it.
        byte* srcDir = editor.EntityResolver.GetSrcDir();
        // A null base makes ResolveUri resolve "chapter.ent" against the document's directory.
        Console.WriteLine($"Resolver: app name {Marshal.PtrToStringUTF8((IntPtr)editor.EntityResolver.GetAppName())}, source directory {Marshal.PtrToStringUTF8((IntPtr)srcDir)}, chapter.ent resolves to {editor.EntityResolver.ResolveUri(null, "chapter.ent")}");
        FrameMakerSession.F_Free(srcDir);
    }
}
if (editors.Count > 0)
{
    // The counts printed around Compile and DestroyFsa show one FSA appearing in the host and then
    // going away.
    IFsaManager fsaManager = editors[0].FsaManager;
    Console.WriteLine($"FSAs alive in FrameMaker: {FrameMakerSession.LiveFsaCount}");
    IFsa fsa = fsaManager.CreateFsa();
    fsa.Compile("(title, para+)");
    Console.WriteLine($"FSAs alive after Compile: {FrameMakerSession.LiveFsaCount}");
    fsaManager.DestroyFsa(fsa);
    Console.WriteLine($"FSAs alive after DestroyFsa: {FrameMakerSession.LiveFsaCount}");
}
Console.WriteLine($"IsAutoSuggestValid: {tasker.IsAutoSuggestValid()}");
// Property 51 of the session is the active document's id, so the flag lands on the last file
// opened.
FrameMakerSession.Set(FrameMakerSession.F_ApiViewGetId(0, 0, 51), 2332, 1); // the user turns on Track Text Edits
Console.WriteLine($"IsAutoSuggestValid with Track Text Edits on: {tasker.IsAutoSuggestValid()}");
Console.WriteLine("LogString, on FrameMaker's console:");
// The message goes to the host's console as the session's event string.
tasker.LogString($"{args[0]}: {editors.Count} XML editors open");
return 0;

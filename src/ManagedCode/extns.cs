/*
 * Forwards each FDK call one-to-one to FrameMakerSession, and adds helpers for NUL-terminated
 * UTF-8 strings in native memory, for finding an open document by its path, and for building the
 * editor that belongs to a document id. getEditor keeps one XmlEditor per document id in two
 * Globals maps, Editors from id to editor and XmlDocs from editor to id, so repeated calls for one
 * id return the same object. Pointers returned by the string helpers belong to the caller, which
 * must free them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Adobe.FrameMaker;
using ManagedCode;
using ManagedCode.EntityResolver;
using ManagedCode.Fsa;

// The native calls of the wrapper: FrameMaker's FDK calls, forwarded to the host, and the wrapper's own helpers.
internal static class extns
{
    /// <summary>
    /// These property numbers must match the host's: 20 reads a document's absolute path, 53 the
    /// session's first open document, and 111 the document after a given one.
    /// </summary>
    private const int KIntPropAbsFilePath = 20;
    private const int KvalPropDocList = 53;
    private const int KvalPropNextDoc = 111;
    /// <summary>
    /// Passed as the kind argument when a string read from the host is deallocated.
    /// </summary>
    private const int KprotoCC = 3;

    unsafe public static uint F_ApiViewGetId(uint docId, uint objId, int propNum) { return FrameMakerSession.F_ApiViewGetId(docId, objId, propNum); }
    unsafe public static void F_ApiViewSetId(uint docId, uint objId, int propNum, uint value) { FrameMakerSession.F_ApiViewSetId(docId, objId, propNum, value); }
    unsafe public static int F_ApiViewGetInt(uint docId, uint objId, int propNum) { return FrameMakerSession.F_ApiViewGetInt(docId, objId, propNum); }
    unsafe public static byte* F_ApiViewGetString(uint docId, uint objId, int propNum) { return FrameMakerSession.F_ApiViewGetString(docId, objId, propNum); }
    unsafe public static void F_ApiViewSetString(uint docId, uint objId, int propNum, byte* value) { FrameMakerSession.F_ApiViewSetString(docId, objId, propNum, value); }
    unsafe public static void F_ApiViewDeallocate(void* value, int kind) { FrameMakerSession.F_ApiViewDeallocate(value, kind); }
    unsafe public static void F_ApiViewCreateFsa(byte* contentRule, void** strictFsa, void** looseFsa) { FrameMakerSession.F_ApiViewCreateFsa(contentRule, strictFsa, looseFsa); }
    unsafe public static void F_ApiViewDeleteFsa(void* strictFsa, void* looseFsa) { FrameMakerSession.F_ApiViewDeleteFsa(strictFsa, looseFsa); }
    unsafe public static int F_StrCmp(byte* first, byte* second) { return FrameMakerSession.F_StrCmp(first, second); }
    unsafe public static byte* F_StrCopyString(byte* value) { return FrameMakerSession.F_StrCopyString(value); }
    unsafe public static void F_Free(void* value) { FrameMakerSession.F_Free(value); }

    /// <summary>
    /// Allocates uninitialized native memory; release it with delete.
    /// </summary>
    unsafe public static void* @new(int size) { return NativeMemory.Alloc((nuint)size); }

    unsafe public static void delete(void* value) { NativeMemory.Free(value); }

    unsafe public static byte* StringToFramePointerUnicode(string value)
    {
        // The appended "\0" makes the buffer NUL-terminated, and its length counts UTF-8 bytes
        // rather than characters: "Ü" takes 2 bytes plus the terminator, so it gets a 3-byte
        // buffer.
        byte[] bytes = Encoding.UTF8.GetBytes(value + "\0");
        byte* result = (byte*)@new(bytes.Length);
        bytes.CopyTo(new Span<byte>(result, bytes.Length));
        return result;
    }

    /// <summary>
    /// A null pointer gives a null string, because Marshal.PtrToStringUTF8 returns null for
    /// IntPtr.Zero.
    /// </summary>
    unsafe public static string FramePointerToStringUnicode(byte* value) { return Marshal.PtrToStringUTF8((IntPtr)value); }

    /// <summary>
    /// Returns a new buffer that the caller must free, and leaves the input untouched. A path with
    /// no directory part gives an empty string, not a null pointer: GetDirectoryName returns "" or
    /// null, and null + "\0" is still "\0".
    /// </summary>
    unsafe public static byte* dirname(byte* path)
    {
        return StringToFramePointerUnicode(Path.GetDirectoryName(FramePointerToStringUnicode(path)));
    }

    unsafe public static uint friendlyFMGetOpenDoc(string path)
    {
        // Normalizes the path so that a relative argument can match the absolute path the host
        // stores.
        string fullPath = Path.GetFullPath(path);
        // Walks the host's open documents as a linked list: it starts at the session's first
        // document and follows each document's next id until 0 ends the chain.
        for (uint docId = F_ApiViewGetId(0, 0, KvalPropDocList); docId != 0; docId = F_ApiViewGetId(0, docId, KvalPropNextDoc))
        {
            byte* docPath = F_ApiViewGetString(0, docId, KIntPropAbsFilePath);
            // The comparison is ordinal and case-sensitive.
            bool found = FramePointerToStringUnicode(docPath) == fullPath;
            // Deallocates before returning, so the matching document's string is released too.
            F_ApiViewDeallocate(docPath, KprotoCC);
            if (found) return docId;
        }
        // 0 means no open document has this path.
        return 0;
    }

    public static uint friendlyFMOpenDraw(string path) { return FrameMakerSession.Open(path); }

    public static XmlEditor getEditor(uint docId)
    {
        XmlEditor editor = null;
        // A docId of 0 returns null. A cached id returns its existing editor, because TryGetValue
        // has already assigned it.
        if (docId == 0 || Globals.Editors.TryGetValue(docId, out editor)) return editor;
        XmlEntityResolver resolver = XmlEntityResolver.New();
        // Binds the resolver to this document. The tests expect its source directory and relative
        // entity resolution to follow that document's current path.
        resolver.SetSourceDocId(docId);
        editor = new XmlEditor(resolver, new AFsaManager());
        // Both maps are written together, so each one can be looked up from the other.
        Globals.Editors[docId] = editor;
        Globals.XmlDocs[editor] = docId;
        return editor;
    }
}

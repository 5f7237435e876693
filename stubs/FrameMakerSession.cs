// Stand-in for FrameMaker itself, the host that loads the wrapper, which is not rebuilt: an in-memory session with
// FrameMaker's FDK calls as static methods. It keeps every property per object (the session is object 0), opens files
// as documents, shows the session's event string as its console would, and hands out FSA handles. The example and the
// tests call it for what FrameMaker's user does: open a file, set a property, read the console and the live FSA count.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Adobe.FrameMaker
{
    public static unsafe class FrameMakerSession
    {
        private const int KIntPropAbsFilePath = 20;
        private const int KIntPropLabel = 30;
        private const int KIntPropVersionMajor = 43;
        private const int kActiveDoc = 51;
        private const int KvalPropDocList = 53;
        private const int KvalPropNextDoc = 111;
        private const int KValPropEventString = 826;

        private static readonly Dictionary<(uint, int), object> m_properties = new Dictionary<(uint, int), object> { [(0, KIntPropVersionMajor)] = 17 };
        private static readonly Dictionary<IntPtr, IntPtr> m_fsas = new Dictionary<IntPtr, IntPtr>();
        private static uint m_lastDocId;

        public static readonly List<string> ConsoleLines = new List<string>();

        public static int LiveFsaCount { get { lock (m_fsas) return m_fsas.Count; } }

        public static void Set(uint objId, int propNum, object value) { m_properties[(objId, propNum)] = value; }

        public static uint Open(string path)
        {
            if (!File.Exists(path)) return 0;
            uint docId = ++m_lastDocId;
            Set(docId, KIntPropAbsFilePath, Path.GetFullPath(path));
            Set(docId, KIntPropLabel, Path.GetFileName(path));
            Set(docId, KvalPropNextDoc, F_ApiViewGetId(0, 0, KvalPropDocList));
            Set(0, KvalPropDocList, docId);
            Set(0, kActiveDoc, docId);
            return docId;
        }

        public static uint F_ApiViewGetId(uint docId, uint objId, int propNum) { return Get(objId, propNum, 0u); }

        public static void F_ApiViewSetId(uint docId, uint objId, int propNum, uint value) { Set(objId, propNum, value); }

        public static int F_ApiViewGetInt(uint docId, uint objId, int propNum) { return Get(objId, propNum, 0); }

        public static byte* F_ApiViewGetString(uint docId, uint objId, int propNum) { return NewString(Get(objId, propNum, "")); }

        public static void F_ApiViewSetString(uint docId, uint objId, int propNum, byte* value)
        {
            string text = ReadString(value);
            Set(objId, propNum, text);
            if (objId == 0 && propNum == KValPropEventString)
            {
                Console.WriteLine(text);
                ConsoleLines.Add(text);
            }
        }

        public static void F_ApiViewDeallocate(void* value, int kind) { NativeMemory.Free(value); }

        public static void F_ApiViewCreateFsa(byte* contentRule, void** strictFsa, void** looseFsa)
        {
            *strictFsa = F_StrCopyString(contentRule);
            *looseFsa = F_StrCopyString(contentRule);
            lock (m_fsas) m_fsas[(IntPtr)(*strictFsa)] = (IntPtr)(*looseFsa);
        }

        public static void F_ApiViewDeleteFsa(void* strictFsa, void* looseFsa)
        {
            lock (m_fsas)
            {
                if (!m_fsas.Remove((IntPtr)strictFsa)) return;
            }
            NativeMemory.Free(strictFsa);
            NativeMemory.Free(looseFsa);
        }

        public static int F_StrCmp(byte* first, byte* second) { return string.CompareOrdinal(ReadString(first), ReadString(second)); }

        public static byte* F_StrCopyString(byte* value) { return value == null ? null : NewString(ReadString(value)); }

        public static void F_Free(void* value) { NativeMemory.Free(value); }

        private static T Get<T>(uint objId, int propNum, T unset)
        {
            return m_properties.TryGetValue((objId, propNum), out object value) && value is T typed ? typed : unset;
        }

        private static string ReadString(byte* value) { return value == null ? "" : Marshal.PtrToStringUTF8((IntPtr)value); }

        private static byte* NewString(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text + "\0");
            byte* result = (byte*)NativeMemory.Alloc((nuint)bytes.Length);
            bytes.CopyTo(new Span<byte>(result, bytes.Length));
            return result;
        }
    }
}

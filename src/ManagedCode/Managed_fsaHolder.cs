/*
 * Wraps a pair of native automaton handles, strict and loose, built from one pattern string, and a
 * manager that creates and destroys these wrappers through IFsaManager. The handles stay null
 * until Compile fills both from a single native call. Disposal hands both handles to
 * F_ApiViewDeleteFsa.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using ActiproSoftware.Text.Languages.Xml;


using ActiproSoftware.Text;

namespace ManagedCode.Fsa
{
    internal class Fsa : IFsa, IDisposable
    {
        /// <summary>
        /// Both handles are null from construction until Compile succeeds.
        /// </summary>
        private unsafe void* strictFsa;
        private unsafe void* looseFsa;

        protected unsafe void disposeUnmanaged()
        {
            extns.F_ApiViewDeleteFsa(this.strictFsa, this.looseFsa);
        }

        unsafe public Fsa()
        {
            this.looseFsa = null;
            this.strictFsa = null;
        }

        unsafe ~Fsa() { releaseOnFinalize(); }

        unsafe private void releaseOnDispose() { extns.F_ApiViewDeleteFsa(this.strictFsa, this.looseFsa); }

        unsafe private void releaseOnFinalize() { extns.F_ApiViewDeleteFsa(this.strictFsa, this.looseFsa); }

        unsafe public virtual void Compile(string wRegex)
        {
            // Two pointer-sized native slots receive the handles from F_ApiViewCreateFsa; their
            // contents are copied into the fields before the slots are deleted.
            void** pstrictFsa = (void**)extns.@new(sizeof(void*));
            void** plooseFsa = (void**)extns.@new(sizeof(void*));

            // The pattern is converted to a native buffer that is released with F_Free after the
            // create call has used it.
            byte* wRegexUtf8 = extns.StringToFramePointerUnicode(wRegex);
            extns.F_ApiViewCreateFsa(wRegexUtf8, pstrictFsa, plooseFsa);
            this.strictFsa = *pstrictFsa;
            this.looseFsa = *plooseFsa;
            extns.delete(pstrictFsa);
            extns.delete(plooseFsa);
            extns.F_Free(wRegexUtf8);
        }

        [HandleProcessCorruptedStateExceptions]
        unsafe protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            extns.F_ApiViewDeleteFsa(this.strictFsa, this.looseFsa);
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization keeps the finalizer from handing the same handles to the
            // delete call a second time after Dispose.
            GC.SuppressFinalize(this);
        }
    }

    internal class AFsaManager : IFsaManager
    {
        public AFsaManager()
        {
        }

        public virtual IFsa CreateFsa()
        {
            return new Fsa();
        }

        public virtual void DestroyFsa(IFsa fsa)
        {
            // Only Fsa instances are disposed; any other IFsa passed in is left untouched.
            if (fsa is Fsa)
                (fsa as Fsa).Dispose();
        }
    }
}

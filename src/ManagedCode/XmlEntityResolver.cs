/*
 * Resolves entity URIs for one source document, memoizing results per (baseUri, relativeUri) pair.
 * Relative URIs are joined to the directory of baseUri, or to the source document's directory when
 * baseUri is empty. The cache belongs to one source directory: startCache clears it whenever the
 * directory changes, and SetAppName clears it when the app name changes. Native strings held in
 * fields are released by disposeUnmanaged.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.ExceptionServices;

using System.Collections;
using System.Collections.Generic;
using System.IO;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Languages.Xml;

namespace ManagedCode.EntityResolver
{
    internal class XmlEntityResolver : IXmlEntityResolver
    {
        private const int KIntPropAbsFilePath = 20;
        private const int KprotoCC = 3;

        unsafe public static XmlEntityResolver New()
        {
            return new XmlEntityResolver();
        }

        unsafe public void SetSourceDocId(uint srcDocId)
        {
            m_srcDocId = srcDocId;
        }


        /// <summary>
        /// A differing name replaces the stored copy; a null or empty name stores null. Either
        /// change empties the cache.
        /// </summary>
        unsafe public void SetAppName(byte* appName)
        {
            if (extns.F_StrCmp(m_strAppName, appName) != 0)
            {
                extns.F_Free(m_strAppName);
                if (appName != null && *appName != 0)
                    m_strAppName = extns.F_StrCopyString(appName);
                else
                    m_strAppName = null;

                mCache.Clear();
            }
        }
        unsafe public byte* GetAppName() { return m_strAppName; }

        /// <summary>
        /// Returns null when no source document is set or it has no path. A non-null result comes
        /// from dirname and must be released by the caller with F_Free, as ResolveUri does.
        /// </summary>
        unsafe public byte* GetSrcDir()
        {
            byte* strTemp;
            byte* result = null;

            uint srcDocId = this.m_srcDocId;
            if (srcDocId == 0) return null;

            strTemp = extns.F_ApiViewGetString(0, srcDocId, KIntPropAbsFilePath);
            if (strTemp != null && *strTemp != 0)
            {
                result = extns.dirname(strTemp);
            }

            extns.F_ApiViewDeallocate(strTemp, KprotoCC);

            return result;
        }

        unsafe public string ResolveUri(string baseUri, string relativeUri)
        {
            byte* srcDir = GetSrcDir();
            // startCache runs before the lookup, so entries cached for a previous source directory
            // are dropped rather than returned.
            startCache(srcDir);
            string srcDirPath = extns.FramePointerToStringUnicode(srcDir);
            extns.F_Free(srcDir);

            string resolvedPath = relativeUri;
            // On a hit, resolvedPath is replaced with the cached value.
            if (updatePathsFromCache(baseUri, ref resolvedPath) == 1)
                return resolvedPath;

            // Rooted URIs pass through unchanged. Example: base "/x/y/main.xml" and relative
            // "a.dtd" give "/x/y/a.dtd"; an empty base with source directory "/docs" gives
            // "/docs/a.dtd".
            if (!Path.IsPathRooted(relativeUri))
                resolvedPath = Path.Join(String.IsNullOrEmpty(baseUri) ? srcDirPath : Path.GetDirectoryName(baseUri), relativeUri);
            // Rooted results are cached as well, so every miss adds one entry.
            updatePathsInCache(baseUri, relativeUri, resolvedPath);
            return resolvedPath;
        }

        #region private

        unsafe private XmlEntityResolver()
        {
            this.m_srcDocId = 0;
            this.m_strAppName = null;
            this.mCache = new Dictionary<Tuple<string, string>, string>();
            this.m_strCacheSrcPath = null;
        }

        /// <summary>
        /// Comparing before copying means the cache survives repeated calls for the same directory
        /// and is cleared only on a change.
        /// </summary>
        unsafe private void startCache(byte* srcDir)
        {
            if (0 != extns.F_StrCmp(m_strCacheSrcPath, srcDir))
            {
                extns.F_Free(m_strCacheSrcPath);
                m_strCacheSrcPath = extns.F_StrCopyString(srcDir);
                clearCache();
            }
        }

        private void clearCache() { this.mCache.Clear(); }

        /// <summary>
        /// Returns 1 and overwrites the ref argument on a hit; returns 0 and leaves it unchanged on
        /// a miss.
        /// </summary>
        private int updatePathsFromCache(string baseUri, ref string relativeUri)
        {
            var key = new Tuple<string, string>(baseUri, relativeUri);
            if (this.mCache.ContainsKey(key))
            {
                relativeUri = this.mCache[key];
                return 1;
            }
            else
                return 0;
        }

        private void updatePathsInCache(string baseUri, string relativeUri, string resolvedPath)
        {
            var key = new Tuple<string, string>(baseUri, relativeUri);
            // The indexer overwrites any existing entry for the pair instead of throwing on a
            // duplicate key.
            this.mCache[key] = resolvedPath;
        }
        #endregion private


        unsafe ~XmlEntityResolver() { releaseOnFinalize(); }

        /// <summary>
        /// Both pointers are set to null after freeing, so a later call, such as the finalizer
        /// running after Dispose, passes null to F_Free.
        /// </summary>
        unsafe protected void disposeUnmanaged()
        {
            extns.F_Free(m_strAppName);
            m_strAppName = null;

            extns.F_Free(m_strCacheSrcPath);
            m_strCacheSrcPath = null;
        }


        unsafe protected byte* getAppName()
        { return m_strAppName; }


        private void releaseOnDispose() { disposeUnmanaged(); }
        private void releaseOnFinalize() { disposeUnmanaged(); }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            disposeUnmanaged();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Zero means no source document, which makes GetSrcDir return null.
        /// </summary>
        private UInt32 m_srcDocId;
        private unsafe byte* m_strAppName;

        private static object m_resolverLock = new object();
        private IDictionary<Tuple<string, string>, string> mCache;

        //for a given source path, manages the cache
        private unsafe byte* m_strCacheSrcPath;
    }
}

/*
 * Serves the host's task requests by translating them into F_ApiView calls on native object ids,
 * where id 0 stands for the session and kActiveDoc reads or sets the active document. String
 * properties come back as native buffers, which are converted to .NET strings and passed to
 * F_ApiViewDeallocate once each. Property names are mapped to numeric ids by getPropIdentifier,
 * and editors are looked up per document id through extns.getEditor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using ActiproSoftware.Text.Languages.Xml;
using Adobe.FrameMaker;
using Adobe.FrameMaker.FMWPFUtils;
using Adobe.FrameMaker.XPathEvaluator;

namespace XPathEvaluatorWrapperManaged.Tasker
{
    class Tasker : IFMInternalTaskExecuter, IFMUtilsTaskExecuter
    {
        /// <summary>
        /// Property and type identifiers passed to the F_ApiView calls below; they are used as
        /// given.
        /// </summary>
        private const int kActiveDoc = 51;
        private const int KvalPropDocList = 53;
        private const int KvalPropNextDoc = 111;
        private const int KIntPropAbsFilePath = 20;
        private const int KIntPropName = 20;
        private const int KIntPropLabel = 30;
        private const int KIntPropVersionMajor = 43;
        private const int KNilProp = 0;
        private const int KprotoCC = 3;
        private const int KValPropEventString = 826;
        private const int KIntPropIsTracking = 2332;

        public Tasker()
        {
        }

        /// <summary>
        /// Returns null for an empty path. A document that is not open is opened only when openDoc
        /// is true; if either lookup still gives id 0, the result is null. Otherwise the document
        /// is made active before its editor is fetched.
        /// </summary>
        public virtual XmlEditor GetEditor(string path, [MarshalAs(UnmanagedType.U1)] bool openDoc)
        {
            XmlEditor result = null;
            if (String.IsNullOrEmpty(path))
                return result;
            uint srcDocId = extns.friendlyFMGetOpenDoc(path);
            if (srcDocId == 0)
            {
                if (!openDoc) return result;
                srcDocId = extns.friendlyFMOpenDraw(path);
                if (srcDocId == 0) return result;
            }
             
            extns.F_ApiViewSetId(0, 0, kActiveDoc, srcDocId);
            result = extns.getEditor(srcDocId);

            return result;
        }

        unsafe public virtual String GetActiveDocPath()
        {
            String result = null;

            var target = extns.F_ApiViewGetId(0, 0, kActiveDoc);
            if (target == 0) return result;
            byte* strTemp = extns.F_ApiViewGetString(0, target, KIntPropAbsFilePath);

            // A null or empty absolute path falls back to the label, so an unsaved document still
            // yields a name; the first buffer is deallocated before being replaced.
            if ((strTemp == null) || (*strTemp == 0))
            {
                extns.F_ApiViewDeallocate(strTemp, KprotoCC);
                strTemp = extns.F_ApiViewGetString(0, target, KIntPropLabel);
            }
            if ((strTemp != null) && (*strTemp != 0))
            {
                result = extns.FramePointerToStringUnicode(strTemp);
                extns.F_ApiViewDeallocate(strTemp, KprotoCC);
                return result;
            }

            extns.F_ApiViewDeallocate(strTemp, KprotoCC);

            return result;
        }

        /// <summary>
        /// The match is exact and case-sensitive; for example "name" or null both give KNilProp
        /// (0).
        /// </summary>
        private Int32 getPropIdentifier(string propName)
        {
            if (propName == "Name")
                return KIntPropName;
            else if (propName == "VersionMajor")
                return KIntPropVersionMajor;
            else if (propName == "Label")
                return KIntPropLabel;
            else
                return KNilProp;
        }

        /// <summary>
        /// The active document id is passed on unchecked, even when it is 0.
        /// </summary>
        public virtual Int32 GetActiveDocIntProp(string prop)
        {
            var propId = getPropIdentifier(prop);
            var target = extns.F_ApiViewGetId(0, 0, kActiveDoc);
            return extns.F_ApiViewGetInt(0, target, propId);
        }

        unsafe public virtual String GetActiveDocStringProp(String prop)
        {
            string result = null;
            var propId = getPropIdentifier(prop);
            var target = extns.F_ApiViewGetId(0, 0, kActiveDoc);
            if (target == 0) return result;
            byte* strTemp = extns.F_ApiViewGetString(0, target, propId);

            if ((strTemp != null) && (*strTemp != 0))
            {
                result = extns.FramePointerToStringUnicode(strTemp);
                extns.F_ApiViewDeallocate(strTemp, KprotoCC);
                return result;
            }

            extns.F_ApiViewDeallocate(strTemp, KprotoCC);
            return result;
        }

        /// <summary>
        /// Object id 0 queries the session itself rather than a document.
        /// </summary>
        public virtual Int32 GetActiveSessionIntProp(string prop)
        {
            var propId = getPropIdentifier(prop);
            return extns.F_ApiViewGetInt(0, 0, propId);
        }

        unsafe public virtual String GetActiveSessionStringProp(String prop)
        {
            string result = null;
            var propId = getPropIdentifier(prop);
            // The active document only gates the call: with none open the result is null, although
            // the string is read from the session.
            var activeDoc = extns.F_ApiViewGetId(0, 0, kActiveDoc);
            if (activeDoc == 0) return result;
            byte* strTemp = extns.F_ApiViewGetString(0, 0, propId);

            if ((strTemp != null) && (*strTemp != 0))
            {
                result = extns.FramePointerToStringUnicode(strTemp);
                extns.F_ApiViewDeallocate(strTemp, KprotoCC);
                return result;
            }

            extns.F_ApiViewDeallocate(strTemp, KprotoCC);
            return result;
        }

        public virtual void dosomething()
        {
        }

        /// <summary>
        /// Walks the document list from its first id through each document's next-document id until
        /// the next id is 0. For each document the editor and a path are gathered, using the label
        /// when there is no absolute path and "" when there is neither. A pair is appended only
        /// when an editor exists, so both lists stay index-aligned.
        /// </summary>
        unsafe public virtual void GetActiveXmlEditorsAndDocPaths(IList<XmlEditor> xmlEditors, IList<string> activeDocPaths)
        {
            byte* strTemp;
            var cid = extns.F_ApiViewGetId(0, 0, KvalPropDocList);
            if (cid != 0)
            {
                do
                {
                    String editorPath;
                    XmlEditor xmlEditor = extns.getEditor(cid);

                    strTemp = extns.F_ApiViewGetString(0, cid, KIntPropAbsFilePath);

                    if ((strTemp == null) || (*strTemp == 0))
                    {
                        extns.F_ApiViewDeallocate(strTemp, KprotoCC);
                        strTemp = extns.F_ApiViewGetString(0, cid, KIntPropLabel);
                    }

                    editorPath = "";

                    if ((strTemp != null) && (*strTemp != 0))
                    {
                        editorPath = extns.FramePointerToStringUnicode(strTemp);
                    }

                    if ((xmlEditor != null) && (editorPath != null))
                    {
                        xmlEditors.Add(xmlEditor);
                        activeDocPaths.Add(editorPath);
                    }

                    // The next id is read before the current string is deallocated; the string is
                    // freed on every iteration, including ones that add nothing.
                    cid = extns.F_ApiViewGetId(0, cid, KvalPropNextDoc);

                    extns.F_ApiViewDeallocate(strTemp, KprotoCC);
                }
                while (cid != 0);
            }
        }

        unsafe public virtual void LogString(string message)
        {
            // The message is copied into a native buffer, written to the session's event string
            // property, then freed.
            byte* tempMessage = extns.StringToFramePointerUnicode(message);
            extns.F_ApiViewSetString(0, 0, KValPropEventString, tempMessage);
            extns.F_Free(tempMessage);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool IsAutoSuggestValid()
        {
            // True only when a document is active and its tracking property reads 0; with no
            // active document it is false.
            var activeDoc = extns.F_ApiViewGetId(0, 0, kActiveDoc);
            if (activeDoc == 0) return false;
            var isTracking = extns.F_ApiViewGetInt(0, activeDoc, KIntPropIsTracking);
            return isTracking == 0;
        }
    }//class
}//namespace

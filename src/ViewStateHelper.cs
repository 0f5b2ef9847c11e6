/*
 * Static helpers for a view state storage layer. They resolve a storage folder from settings, open
 * a per-ID stream either on disk or in the user's isolated storage, read a stream back as ASCII
 * text, call members by reflection without letting errors escape, and pick a view state ID for a
 * page. GetViewStateStoragePath feeds OpenViewStateStream, which refuses any file name that
 * resolves outside that folder. No state is shared between calls, and the private constructor
 * blocks outside instantiation.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.UI;
using Dralenia.Accelerator.Viewstate;

namespace Dralenia.Accelerator
{
    internal class ViewStateHelper
    {
        private ViewStateHelper() { }

        #region Path

        /// <summary>
        /// Returns null when StorageVirtualPath is null. For File, a relative path such as "~/vs"
        /// is mapped to a physical path by the server, while a rooted path is kept as is. Any other
        /// method returns the setting unchanged.
        /// </summary>
        internal static string GetViewStateStoragePath(ViewStateStorageSettings s, HttpContext c)
        {
            string serverLocation = s.StorageVirtualPath;
            if (serverLocation != null)
            {
                switch (s.Method)
                {
                    case ViewStateStorageMethod.File:
                        if (!Path.IsPathRooted(serverLocation))
                            serverLocation = c.Server.MapPath(serverLocation);
                        break;
                    case ViewStateStorageMethod.IsolatedStorage:
                        // Isolated storage takes only relative names, so a rooted path loses its
                        // root and the same folders are used inside the store.
                        if (Path.IsPathRooted(serverLocation))
                            serverLocation = serverLocation.Substring(Path.GetPathRoot(serverLocation).Length);
                        break;
                }
            }
            return serverLocation;
        }

        #endregion

        #region Stream unpacking

        /// <summary>
        /// Returns null when the folder is null or empty, when the ID makes the name leave the
        /// folder, or when the method matches neither case. The caller must dispose the stream.
        /// Example: folder C:\vs and ID "abc" give C:\vs\abc.viewstate, but ID "..\x" resolves to
        /// C:\x.viewstate and is rejected.
        /// </summary>
        internal static Stream OpenViewStateStream(ViewStateStorageSettings s, HttpContext context, string viewStateID, FileAccess access)
        {
            Stream stream = null;
            string serverLocation = ViewStateHelper.GetViewStateStoragePath(s, context);
            if ((serverLocation != null) && (serverLocation.Length > 0))
            {
                string fileName = Path.Combine(serverLocation, string.Format("{0}.viewstate", viewStateID));
                if (!IsWithinFolder(serverLocation, fileName))
                    return null;
                string directory = Path.GetDirectoryName(fileName);
                FileMode mode;
                switch (s.Method)
                {
                    case ViewStateStorageMethod.File:
                        // A failed create is not fatal here, since the FileStream below throws if
                        // the folder is still absent.
                        try
                        {
                            if (!Directory.Exists(directory))
                                Directory.CreateDirectory(directory);
                        }
                        catch
                        {
                            // lets see if stream structure already exists...
                        }
                        // Reads use OpenOrCreate, so an unknown ID yields an empty new file.
                        // Writes to an existing file truncate it, so a shorter view state leaves
                        // no old trailing bytes.
                        mode = FileMode.OpenOrCreate;
                        if ((access == FileAccess.Write) && (File.Exists(fileName)))
                            mode = FileMode.Truncate;
                        stream = new FileStream(fileName, mode, access);
                        break;
                    case ViewStateStorageMethod.IsolatedStorage:
                        // The store is scoped to the current user and application domain.
                        System.IO.IsolatedStorage.IsolatedStorageFile isoStorage = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForDomain();
                        // An empty match list means the folder does not exist yet in the store.
                        if (isoStorage.GetDirectoryNames(directory).Length == 0)
                            isoStorage.CreateDirectory(directory);
                        // A write replaces the file's content, as in the File case.
                        stream = new System.IO.IsolatedStorage.IsolatedStorageFileStream(fileName, (access == FileAccess.Write) ? FileMode.Create : FileMode.OpenOrCreate, access, isoStorage);
                        break;
                }
            }
            return stream;
        }

        /// <summary>
        /// Both paths are made absolute before comparing. The added trailing separator stops
        /// C:\vs2\a from passing as inside C:\vs, and the comparison ignores case.
        /// </summary>
        private static bool IsWithinFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Stream Object to String object

        /// <summary>
        /// Reads until Read returns zero, decoding each chunk separately as ASCII. bufferSize must
        /// be positive, or the byte array cannot be created.
        /// </summary>
        internal static string ReadStreamAsString(Stream stream, int bufferSize)
        {
            StringBuilder result = new StringBuilder();
            byte[] bytes = new byte[bufferSize];
            int read = bytes.Length;
            while (true)
            {
                read = stream.Read(bytes, 0, read);
                if (read == 0)
                    break;
                result.Append(Encoding.ASCII.GetString(bytes, 0, read));
            }
            return result.ToString();
        }

        internal static string ReadStreamAsString(Stream stream)
        {
            // Uses a 2048-byte buffer.
            return ReadStreamAsString(stream, 2048);
        }
        #endregion

        #region Invoke
        /// <summary>
        /// Calls an instance method of any visibility by name. Any exception, including a null obj,
        /// a missing method or one thrown by the method itself, yields null. A null result is
        /// therefore ambiguous with void or null-returning methods.
        /// </summary>
        internal static object InvokeMemberSafely(object obj, string method, object[] args)
        {
            object ret = null;
            try
            {
                ret = obj.GetType().InvokeMember(method, BindingFlagSets.MethodInvokeFlags, null, obj, args);
            }
            catch (Exception)
            {
            }
            return ret;

        }
        #endregion

        #region Constant Flag Bindings
        /// <summary>
        /// Shared reflection flag sets. Field and property lookups ignore case, and property
        /// setters reach only public members, while the getters also reach non-public ones.
        /// </summary>
        internal sealed class BindingFlagSets
        {
            private static readonly BindingFlags InstanceAnyVisibility = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            public static readonly BindingFlags FieldSetFlags = BindingFlags.SetField | BindingFlagSets.InstanceAnyVisibility | BindingFlags.IgnoreCase;
            public static readonly BindingFlags PropertySetFlags = BindingFlags.SetProperty | BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            public static readonly BindingFlags FieldGetFlags = BindingFlagSets.InstanceAnyVisibility | BindingFlags.GetField | BindingFlags.IgnoreCase;
            public static readonly BindingFlags PropertyGetFlags = BindingFlagSets.InstanceAnyVisibility | BindingFlags.GetProperty | BindingFlags.IgnoreCase;
            public static readonly BindingFlags InstanceCreationFlags = BindingFlags.CreateInstance | BindingFlagSets.InstanceAnyVisibility;
            public static readonly BindingFlags MethodInvokeFlags = BindingFlagSets.InstanceAnyVisibility | BindingFlags.InvokeMethod;
        }
        #endregion

        #region Control Specific
        /// <summary>
        /// On postback, returns the posted form field, which is null if absent. On a first request,
        /// a new GUID string gives each fresh page view its own ID.
        /// </summary>
        internal static string GetPostedValueOrNewGuid(Page p, string postbackName)
        {
            if (p.IsPostBack)
                return p.Request.Form[postbackName];
            return Guid.NewGuid().ToString();
        }


        #endregion
    }

}

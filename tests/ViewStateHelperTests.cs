/*
 * Tests ViewStateHelper inside a fake ASP.NET host. The static constructor points HttpRuntime at a
 * temporary folder, NewContext builds a request context from a SimpleWorkerRequest, and Write and
 * Read go through OpenViewStateStream and ReadStreamAsString so each storage test round-trips real
 * bytes. The tests cover path resolution for both storage methods, refusal of IDs that leave the
 * folder, rewrites with shorter content, chunked reads, the posted-or-new ID, and reflective
 * calls. Every test shares AppFolder, so tests must use different folder names within it.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using Dralenia.Accelerator.Viewstate;
using Xunit;

namespace Dralenia.Accelerator.Tests
{
    public class ViewStateHelperTests
    {
        // HttpRuntime reads the application's folder once per AppDomain, so every test shares one.
        private static readonly string AppFolder = Path.Combine(Path.GetTempPath(), "viewstate-tests-" + Guid.NewGuid().ToString("N"));

        static ViewStateHelperTests()
        {
            Directory.CreateDirectory(AppFolder);
            // These AppDomain keys are where HttpRuntime reads the application's virtual and
            // physical root. The static constructor sets them before any test can build an
            // HttpContext.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppFolder + Path.DirectorySeparatorChar);
        }

        private static HttpContext NewContext()
        {
            return new HttpContext(new SimpleWorkerRequest("Default.aspx", "", new StringWriter()));
        }

        private static ViewStateStorageSettings Settings(ViewStateStorageMethod method, string location)
        {
            ViewStateStorageSettings s = new ViewStateStorageSettings();
            s.Method = method;
            s.StorageVirtualPath = location;
            return s;
        }

        private static void Write(ViewStateStorageSettings s, string id, string text)
        {
            using (Stream stream = ViewStateHelper.OpenViewStateStream(s, NewContext(), id, FileAccess.Write))
            {
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private static string Read(ViewStateStorageSettings s, string id)
        {
            using (Stream stream = ViewStateHelper.OpenViewStateStream(s, NewContext(), id, FileAccess.Read))
            {
                return ViewStateHelper.ReadStreamAsString(stream);
            }
        }

        // A postback writes under the ID it was posted, so a shorter state must not keep the old tail.
        private static void AssertRewriteReadsBack(ViewStateStorageSettings s)
        {
            Write(s, "page", "hello world");
            Assert.Equal("hello world", Read(s, "page"));
            Write(s, "page", "bye");
            Assert.Equal("bye", Read(s, "page"));
        }

        [Fact]
        public void StoragePath_DependsOnMethodAndLocation()
        {
            string rooted = Path.Combine(AppFolder, "rooted");
            // A relative File location resolves under the application folder, so "state" becomes
            // AppFolder/state. A rooted path stays as given. For IsolatedStorage the leading
            // separator is trimmed, and a null location yields null.
            Assert.Equal(Path.Combine(AppFolder, "state"), ViewStateHelper.GetViewStateStoragePath(Settings(ViewStateStorageMethod.File, "state"), NewContext()));
            Assert.Equal(rooted, ViewStateHelper.GetViewStateStoragePath(Settings(ViewStateStorageMethod.File, rooted), NewContext()));
            Assert.Equal(rooted.TrimStart(Path.DirectorySeparatorChar), ViewStateHelper.GetViewStateStoragePath(Settings(ViewStateStorageMethod.IsolatedStorage, rooted), NewContext()));
            Assert.Null(ViewStateHelper.GetViewStateStoragePath(Settings(ViewStateStorageMethod.File, null), NewContext()));
        }

        [Fact]
        public void FileStorage_CreatesFolderAndRewritesState()
        {
            AssertRewriteReadsBack(Settings(ViewStateStorageMethod.File, "file-state"));
            // The write itself creates the folder, and the file is named by the ID plus
            // ".viewstate".
            Assert.True(File.Exists(Path.Combine(AppFolder, "file-state", "page.viewstate")));
        }

        [Fact]
        public void OpenViewStateStream_RefusesIdsOutsideFolderAndEmptyLocation()
        {
            // state2 exists, so refusing "../state2/x" cannot be put down to a missing folder. Its
            // name also begins with "state", so this case catches a check that only compares path
            // prefixes.
            Directory.CreateDirectory(Path.Combine(AppFolder, "state2"));
            ViewStateStorageSettings s = Settings(ViewStateStorageMethod.File, "state");
            Assert.Null(ViewStateHelper.OpenViewStateStream(s, NewContext(), "../x", FileAccess.Write));
            Assert.Null(ViewStateHelper.OpenViewStateStream(s, NewContext(), "../state2/x", FileAccess.Write));
            // An empty IsolatedStorage location gives no stream at all rather than one at the
            // store's root.
            Assert.Null(ViewStateHelper.OpenViewStateStream(Settings(ViewStateStorageMethod.IsolatedStorage, ""), NewContext(), "x", FileAccess.Write));
        }

        [Fact]
        public void IsolatedStorage_RewritesState()
        {
            // Mono's isolated storage takes only a one-level name whose parent exists.
            AssertRewriteReadsBack(Settings(ViewStateStorageMethod.IsolatedStorage, "vs" + Guid.NewGuid().ToString("N")));
            // The leading separator is trimmed, as the path test shows, so this is still a
            // one-level name.
            AssertRewriteReadsBack(Settings(ViewStateStorageMethod.IsolatedStorage, Path.DirectorySeparatorChar + "vs" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void ReadStreamAsString_SmallBufferReadsWholeStream()
        {
            // A 3-byte buffer over 10 bytes needs four reads, the last returning 1 byte, so this
            // only passes if ReadStreamAsString keeps reading until the stream ends.
            Assert.Equal("abcdefghij", ViewStateHelper.ReadStreamAsString(new MemoryStream(Encoding.ASCII.GetBytes("abcdefghij")), 3));
        }

        /// <summary>
        /// Fakes a form POST. The content type and length headers let HttpRequest parse the
        /// preloaded body into Form values.
        /// </summary>
        private class PostRequest : SimpleWorkerRequest
        {
            private readonly byte[] body;

            public PostRequest(string body) : base("Default.aspx", "", new StringWriter())
            {
                this.body = Encoding.ASCII.GetBytes(body);
            }

            public override string GetHttpVerbName() { return "POST"; }

            public override string GetKnownRequestHeader(int index)
            {
                if (index == HeaderContentType)
                    return "application/x-www-form-urlencoded";
                if (index == HeaderContentLength)
                    return body.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }

            public override byte[] GetPreloadedEntityBody() { return body; }

            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        }

        private class IdPage : Page
        {
            public string ViewStateID;

            protected override void OnLoad(EventArgs e)
            {
                // Called in OnLoad, after the posted form has been read, so a postback sees the
                // posted field.
                ViewStateID = ViewStateHelper.GetPostedValueOrNewGuid(this, "__VIEWSTATEID");
                base.OnLoad(e);
            }
        }

        private static string RunPage(HttpContext context)
        {
            IdPage page = new IdPage();
            page.ProcessRequest(context);
            return page.ViewStateID;
        }

        [Fact]
        public void GetPostedValueOrNewGuid_NewOnFirstRequestPostedOnPostback()
        {
            Guid unused;
            Assert.True(Guid.TryParse(RunPage(NewContext()), out unused));
            // The __VIEWSTATE field, even empty, makes ASP.NET treat the request as a postback, so
            // the posted ID is returned instead of a new Guid.
            Assert.Equal("posted-id", RunPage(new HttpContext(new PostRequest("__VIEWSTATE=&__VIEWSTATEID=posted-id"))));
        }

        private class Target
        {
            /// <summary>
            /// Private, so InvokeMemberSafely must reach non-public methods. Join("a", 1) gives
            /// "a1".
            /// </summary>
            private string Join(string a, int b) { return a + b; }
        }

        [Fact]
        public void InvokeMemberSafely_CallsNonPublicMethodOrGivesNull()
        {
            Assert.Equal("a1", ViewStateHelper.InvokeMemberSafely(new Target(), "Join", new object[] { "a", 1 }));
            // An unknown member name returns null instead of throwing.
            Assert.Null(ViewStateHelper.InvokeMemberSafely(new Target(), "Missing", new object[0]));
        }
    }
}

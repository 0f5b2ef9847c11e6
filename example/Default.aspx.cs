using System;
using System.IO;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;
using Dralenia.Accelerator.Viewstate;

namespace Dralenia.Accelerator.Example
{
    /// <summary>
    /// Keeps the page's view state in a file on the server, named by an ID that the browser
    /// posts back in a hidden field; the page's own __VIEWSTATE field stays empty.
    /// </summary>
    public class DefaultPage : Page
    {
        protected TextBox Note;
        protected Label Notes;

        private string viewStateID;

        private static ViewStateStorageSettings Settings()
        {
            ViewStateStorageSettings s = new ViewStateStorageSettings();
            s.Method = (ViewStateStorageMethod)Enum.Parse(typeof(ViewStateStorageMethod), WebConfigurationManager.AppSettings["ViewStateStorageMethod"]);
            s.StorageVirtualPath = WebConfigurationManager.AppSettings["ViewStateStoragePath"];
            return s;
        }

        // A first request gets a new Guid on every call, so the ID is taken once.
        private string ViewStateID
        {
            get
            {
                if (viewStateID == null)
                    viewStateID = ViewStateHelper.GetPostedValueOrNewGuid(this, "__VIEWSTATEID");
                return viewStateID;
            }
        }

        protected override void SavePageStateToPersistenceMedium(object state)
        {
            ClientScript.RegisterHiddenField("__VIEWSTATEID", ViewStateID);
            using (Stream stream = ViewStateHelper.OpenViewStateStream(Settings(), Context, ViewStateID, FileAccess.Write))
            {
                new LosFormatter().Serialize(stream, state);
            }
        }

        protected override object LoadPageStateFromPersistenceMedium()
        {
            using (Stream stream = ViewStateHelper.OpenViewStateStream(Settings(), Context, ViewStateID, FileAccess.Read))
            {
                string text = ViewStateHelper.ReadStreamAsString(stream);
                // A first request's state may have been written as nothing.
                if (text.Length == 0)
                    return null;
                return new LosFormatter().Deserialize(text);
            }
        }

        protected void Add_Click(object sender, EventArgs e)
        {
            Notes.Text += Note.Text + " ";
        }
    }
}

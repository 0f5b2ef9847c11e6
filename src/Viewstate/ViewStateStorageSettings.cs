namespace Dralenia.Accelerator.Viewstate
{
    /// <summary>
    /// The configured storage location: a virtual or rooted folder for File, a relative name for
    /// IsolatedStorage.
    /// </summary>
    public class ViewStateStorageSettings
    {
        public string StorageVirtualPath { get; set; }

        public ViewStateStorageMethod Method { get; set; }
    }
}

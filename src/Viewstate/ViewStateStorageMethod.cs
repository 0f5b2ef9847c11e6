namespace Dralenia.Accelerator.Viewstate
{
    /// <summary>
    /// Where ViewStateHelper keeps a page's view-state file.
    /// </summary>
    public enum ViewStateStorageMethod
    {
        File,
        IsolatedStorage
    }
}

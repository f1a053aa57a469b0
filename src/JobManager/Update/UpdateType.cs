namespace JobManager.Update
{
    /// <summary>
    /// The two lists of the form: local, the zip files beside the program (right); web, the zip
    /// files of the update server (left).
    /// </summary>
    public enum UpdateType
    {
        local,
        web
    }
}

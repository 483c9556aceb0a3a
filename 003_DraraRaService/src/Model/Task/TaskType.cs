namespace DraraRa.Service.Model.Task
{
    /// <summary>
    /// What an upload is, as PathExtensions.GetUploadTaskTypeFromPath reads it from the file's place.
    /// </summary>
    public enum TaskType
    {
        Unknown,
        App3DDevelopmemt,
        CloVise,
        Block3D,
        HeaderEdit,
        Universal,
        StyleRecord
    }
}

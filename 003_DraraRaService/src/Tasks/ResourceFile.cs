namespace DraraRa.Service.Tasks
{
    /// <summary>
    /// One entry of a library asset's resource.json: [{"path":"u3m.u3ma"}].
    /// </summary>
    public class ResourceFile<T>
    {
        public ResourceFile(T path)
        {
            this.path = path;
        }

        public T path { get; set; }
    }
}

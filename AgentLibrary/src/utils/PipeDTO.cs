namespace AgentLibrary.utils
{
    /// <summary>
    /// One line of JSON on the service-to-tray pipe: a request, or the response carrying the request's Id.
    /// </summary>
    public class PipeDTO
    {
        public string Id { get; set; }

        public bool IsRequest { get; set; }

        public string Path { get; set; }

        public string Body { get; set; }
    }
}

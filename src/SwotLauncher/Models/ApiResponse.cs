namespace SwotLauncher.Models
{
    /// <summary>
    /// The server's answer to login, password change, support token and player count calls; each
    /// call fills only its own fields.
    /// </summary>
    public class ApiResponse
    {
        public string status { get; set; }
        public string message { get; set; }
        public string username { get; set; }
        public string token { get; set; }
        public int count { get; set; }
    }
}

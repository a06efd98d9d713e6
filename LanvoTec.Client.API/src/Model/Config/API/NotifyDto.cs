using System.Collections.Generic;

namespace LanvoTec.Client.API.Model.Config.API
{
    /// <summary>
    /// What the LiveLink hub sends with "Notify".
    /// </summary>
    public class NotifyDto
    {
        public string? Topic { get; set; }
        public string? Message { get; set; }
        public List<string>? ServiceNames { get; set; }
    }
}

namespace LanvoTec.Services.DigitalPlaformClient.Dto
{
    /// <summary>
    /// A desktop notification shown by the LanvoTec client: a title, its text and the location
    /// (folder) it is about.
    /// </summary>
    public record NotificationDto(string Title, string Body, string Location);
}

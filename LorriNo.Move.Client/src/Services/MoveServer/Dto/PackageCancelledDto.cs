using LorriNo.Move.Client.Models.Enums;

namespace LorriNo.Move.Client.Services.MoveServer.Dto
{
    public class PackageCancelledDto
    {
        public Guid PackageId { get; set; }
        public CancelPackageType CancelType { get; set; }
    }
}

/*
 * Direction of a package being cancelled: Upload 0, Download 1.
 */
namespace LorriNo.Move.Client.Models.Enums
{
    public enum CancelPackageType
    {
        Upload = 0,
        Download = 1
    }
}

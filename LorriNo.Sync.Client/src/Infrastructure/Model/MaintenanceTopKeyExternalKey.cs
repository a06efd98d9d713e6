/*
 * Entity whose only column, ExternalKey, is also its primary key.
 */
using System.ComponentModel.DataAnnotations;

namespace LorriNo.Sync.Client.Infrastructure.Model;

public class MaintenanceTopKeyExternalKey
{
    [Key]
    public Guid ExternalKey { get; set; }
}

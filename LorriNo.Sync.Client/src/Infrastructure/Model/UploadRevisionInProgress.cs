/*
 * Pairs its own Id with a TaskId and has no behavior.
 */
using System;

namespace LorriNo.Sync.Client.Infrastructure.Model;

public class UploadRevisionInProgress
{
    public Guid Id { get; set; }
    public Guid TaskId { get; set; }
}

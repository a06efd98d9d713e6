/*
 * Records an error code and optional text under a ConfigComputedId, with an integer key.
 */
using System;
using LorriNo.Sync.Rest.v2;

namespace LorriNo.Sync.Client.Infrastructure.Model;

public class TaskError
{
    public int Id { get; set; }
    public Guid ConfigComputedId { get; set; }
    public TaskErrorCode ErrorCode { get; set; }
    public string? ErrorText { get; set; }
}

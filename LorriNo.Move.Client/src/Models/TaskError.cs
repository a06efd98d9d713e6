/*
 * Records one configuration-level error with its code, text and creation time, keyed by
 * ConfigComputedId, plus Reported and IsSource flags.
 */
using System;
using LorriNo.Move.Client.Services.MoveServer.Dto;

namespace LorriNo.Move.Client.Models
{
    public class TaskError
    {
        public int Id { get; set; }
        public Guid ConfigComputedId { get; set; }
        public TaskErrorCode ErrorCode { get; set; }
        public string ErrorText { get; set; }
        public DateTime CreatedTime { get; set; }
        public bool Reported { get; set; }
        public bool IsSource { get; set; }
    }
}

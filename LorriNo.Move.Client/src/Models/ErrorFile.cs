/*
 * Holds one file-level error tied to a configuration by ConfigComputedId, with a code, text, a
 * Reported flag and the IsSource flag also found on MoveConfig.
 */
using System;
using LorriNo.Move.Client.Services.MoveServer.Dto;

namespace LorriNo.Move.Client.Models
{
    public class ErrorFile
    {
        public int Id { get; set; }
        public Guid ConfigComputedId { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public DateTime ModTime { get; set; }
        public bool Error { get; set; }
        public FileErrorCode ErrorCode { get; set; }
        public string ErrorText { get; set; }
        public bool Reported { get; set; }
        public bool IsSource { get; set; }
    }
}

/*
 * Records the outcome reported for one package, linked by PackageId to that package's Guid.
 */
using System;

namespace LorriNo.Move.Client.Models
{
    public class Acknowledge
    {
        public int Id { get; set; }
        public OnServerStatus OnServerStatus { get; set; }
        public Guid PackageId { get; set; }
        public bool Success { get; set; }
        public string ErrorText { get; set; }
    }
}

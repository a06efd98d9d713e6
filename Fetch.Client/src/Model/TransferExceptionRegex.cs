/*
 * Groups a hostname pattern and a message pattern with a TransferException value.
 */
using System.Text.RegularExpressions;

namespace Fetch.Client.Model
{
    public class TransferExceptionRegex
    {
        public Regex Hostname { get; set; }
        public Regex Message { get; set; }
        public TransferException Exception { get; set; }
    }
}

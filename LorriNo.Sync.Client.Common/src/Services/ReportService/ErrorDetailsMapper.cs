/*
 * Maps file-level sync errors to the REST ErrorDetailsDto, field by field; ToDtos converts a whole
 * sequence into an array.
 */
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Rest.v2;

namespace LorriNo.Sync.Client.Services.ReportService
{


    public static class ErrorDetailsMapper
    {
        /// <summary>
        /// StateChange becomes ChangeType, ErrorMessage becomes Description, and the Folder
        /// segments are copied into a list for ParentPath.
        /// </summary>
        public static ErrorDetailsDto ToDto(FileEntryException src) => new()
        {
            Name = src.Name,
            IsFolder = src.IsFolder,
            ChangeType = src.StateChange,    
            FileErrorCode = src.FileErrorCode,
            Description = src.ErrorMessage,  
            ParentPath = src.Folder.ToList(),
        };

        public static ErrorDetailsDto[] ToDtos(IEnumerable<FileEntryException> src)
                => src.Select(ToDto).ToArray();
    }


    public class FileEntryException
    {
        public string Name { get; set; }
        public bool IsFolder { get; set; }
        public StateChange StateChange { get; init; }
        /// <summary>
        /// Defaults to an empty sequence so that ToList in the mapper has something to enumerate
        /// when no folder is set.
        /// </summary>
        public IEnumerable<string> Folder { get; init; } = [];
        public FileErrorCode FileErrorCode { get; set; }
        public string ErrorMessage { get; init; }
    }
}

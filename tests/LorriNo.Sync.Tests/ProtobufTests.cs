using Google.Protobuf;
using LorriNo.Sync.Protobuf;
using LorriNo.Sync.Protobuf.DownloadReport;
using LorriNo.Sync.Protobuf.DownloadState;
using LorriNo.Sync.Protobuf.Shared;

namespace LorriNo.Sync.Tests;

public class ProtobufTests
{
    private static readonly ByteString Id = ByteString.CopyFrom(Guid.NewGuid().ToByteArray());

    public static TheoryData<IMessage> Messages => new()
    {
        new WsStatusServiceRequest { FileComplete = new FileCompleteRequest { TaskId = Id, BlobStoreFileId = Id, BytesTransferred = 42, UniqueFileId = Id } },
        new WsDownloadStatusResponse { StartDownload = new StartDownloadResponse { Error = new GrpcErrorResult { ErrorCode = 404, Message = "Version not found" } } },
        new ReportRequest { TaskId = Id, Revision = 7, Errors = { new ErrorDetailsDto { ParentPath = { "a", "b" }, Name = "c.txt", CHangeType = ChangeTypeDto.DeleteFile } } },
    };

    [Theory]
    [MemberData(nameof(Messages))]
    public void Message_round_trips(IMessage message)
    {
        var parsed = message.Descriptor.Parser.ParseFrom(message.ToByteArray());

        Assert.Equal(message, parsed);
    }
}
